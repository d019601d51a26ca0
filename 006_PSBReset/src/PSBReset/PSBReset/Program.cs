/*
 * Resets a PServiceBus installation by stopping its Windows services, clearing Redis snapshot
 * files and bringing the services back up. It first locates the install folder under the 32-bit
 * Program Files directory and exits with a message if none is found. Services are matched by name:
 * the monitor service, the Redis service, and every other service starting with "PServiceBus.".
 * The monitor stops first and restarts only after Redis is running again, and the program ends by
 * waiting for the remaining services to reach Running.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace PSBReset
{
    class Program
    {
        static void Main(string[] args)
        {
            var programfiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

            // Entries are full paths, so a match like "C:\Program Files (x86)\PServiceBus" has a
            // positive index; the result is null when no folder matches.
            var psbInstall = Directory.GetDirectories(programfiles)
                .FirstOrDefault(x => x.IndexOf("PServiceBus", StringComparison.OrdinalIgnoreCase) > 0);

            if (string.IsNullOrWhiteSpace(psbInstall))
            {
                Console.WriteLine("Could not find any installation of PServiceBus on this machine. Press enter to exit");
                Console.ReadLine();
                return;
            }

            var services = ServiceController.GetServices();

            var monitorService = services.FirstOrDefault(x => x.ServiceName.IndexOf("PServiceBus.ServiceMonitor", StringComparison.OrdinalIgnoreCase) >= 0);
            var redisService = services.FirstOrDefault(x => x.ServiceName.IndexOf("PServiceBus.Redis Server", StringComparison.OrdinalIgnoreCase) >= 0);

            // Uses an ordinal, case-sensitive prefix test, unlike the case-insensitive lookups
            // above. The list is built once and reused for both the stop and wait phases.
            var serviceBusServices = services
                .Where(x => 
                    x.ServiceName.IndexOf("PServiceBus.ServiceMonitor", StringComparison.OrdinalIgnoreCase) < 0
                    && x.ServiceName.IndexOf("PServiceBus.Redis Server", StringComparison.OrdinalIgnoreCase) < 0
                    && x.ServiceName.StartsWith("PServiceBus.")
                ).ToList();

            // Redis is touched only if both its folder and its service exist.
            var redisInstalled = Directory.Exists(string.Format("{0}/Redis Server/", psbInstall)) && redisService != null;

            Console.WriteLine("Stopping PServiceBus.Monitor Service");
            // Stop is called only if the service is not already stopped; WaitForStatus has no
            // timeout and blocks until the state is reached.
            if (monitorService.Status != ServiceControllerStatus.Stopped) monitorService.Stop();
            monitorService.WaitForStatus(ServiceControllerStatus.Stopped);
            Console.WriteLine("Stopping PServiceBus.Monitor Service Completed");

            Console.WriteLine("Stopping all PServiceBus Services");
            // The stops and waits run in parallel, so the slowest service sets the total time.
            serviceBusServices.AsParallel().ForAll(x =>
            {
                if (x.Status != ServiceControllerStatus.Stopped) x.Stop();
                x.WaitForStatus(ServiceControllerStatus.Stopped);
            });
            Console.WriteLine("Stopping PServiceBus Services Completed");

            if (redisInstalled)
            {
                Console.WriteLine("Stopping PServiceBus.Redis Server");
                if (redisService.Status != ServiceControllerStatus.Stopped) redisService.Stop();
                redisService.WaitForStatus(ServiceControllerStatus.Stopped);
                Console.WriteLine("Stopping PServiceBus.Redis Server Completed");

                Console.WriteLine("Clearing Redis database files");
                var databaseFiles = Directory.GetFiles(string.Format("{0}/Redis Server/", psbInstall), "*.rdb", SearchOption.TopDirectoryOnly).ToList();
                // A failed delete is ignored, and that file stays in place.
                databaseFiles.ForEach(x =>
                {
                    try
                    {
                        File.Delete(x);
                    }
                    catch
                    { }
                });
                Console.WriteLine("Clearing Redis database files Completed");

                Console.WriteLine("Starting PServiceBus.Redis Server");
                if (redisService.Status != ServiceControllerStatus.Running) redisService.Start();
                redisService.WaitForStatus(ServiceControllerStatus.Running);
                Console.WriteLine("Starting PServiceBus.Redis Server Completed");
            }

            Console.WriteLine("Starting PServiceBus.Monitor Service");
            if (monitorService.Status != ServiceControllerStatus.Running) monitorService.Start();
            monitorService.WaitForStatus(ServiceControllerStatus.Running);
            Console.WriteLine("Starting PServiceBus.Monitor Service Completed");


            Console.WriteLine("Waiting for all PServiceBus Services to Start");
            // Nothing here calls Start; each wait blocks until that service reports Running.
            serviceBusServices.AsParallel().ForAll(x =>
            {
                x.WaitForStatus(ServiceControllerStatus.Running);
            });

            Console.WriteLine("PServiceBus Reset Successfully. Press enter to exit");
            Console.ReadLine();         
        }
    }
}
