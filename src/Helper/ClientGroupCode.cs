/*
 * Names the group numbers 1 to 3; the company query compares GroupCode with a plain integer
 * setting.
 */
namespace SystemUpdateService.Helper
{
    public enum ClientGroupCode
    {
        Azure = 1,
        AliBaba = 2,
        Client = 3,
    }
}
