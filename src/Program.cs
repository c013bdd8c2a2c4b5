/*
 * Entry point: hands one SystemUpdate instance to the service host, and ServiceBase.Run blocks
 * until the service control manager stops it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;

namespace SystemUpdateService
{
    internal static class Program
    {
        private static CancellationTokenSource _cancellationTokenSource;

        [STAThread]
        static async Task Main()
        {
            ServiceBase[] servicesToRun = new ServiceBase[]
            {
                new SystemUpdate(),
            };

            ServiceBase.Run(servicesToRun);
        }
    }
}
