// Stand-in for IIS's Microsoft.Web.Administration, which can't run here and isn't served: only the members
// that UpdateSystemRepository calls. The sites are the lines of the text file named by the environment
// variable IIS_SITES_FILE; Stop and Start write the site's name and its new state to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager
    {
        public List<Site> Sites { get; } = File.ReadAllLines(Environment.GetEnvironmentVariable("IIS_SITES_FILE"))
            .Where(line => line.Trim() != "").Select(line => new Site { Name = line.Trim() }).ToList();
    }

    public class Site
    {
        public string Name { get; set; }

        /// <summary>
        /// Stop here only prints; IIS's Site.Stop stops the site.
        /// </summary>
        public void Stop()
        {
            Console.WriteLine(Name + " Stopped");
        }

        public void Start()
        {
            Console.WriteLine(Name + " Started");
        }
    }
}
