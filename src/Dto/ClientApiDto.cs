/*
 * Row of the ClientApi table: ApiId picks the package, ClientCode matches a company's
 * CustomerCode, and SiteName is the IIS site stopped during the copy.
 */
namespace SystemUpdateService.Dto
{
    public class ClientApiDto
    {
        public int ClientApiId { get; set; }

        public int ApiId { get; set; }

        public int ClientCode { get; set; }

        public string SiteName { get; set; }

        public string FolderPath { get; set; }

        public bool NeedUpdate { get; set; }
    }
}
