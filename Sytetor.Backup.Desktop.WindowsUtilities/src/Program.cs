using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.WindowsUtilities
{
    class Program
    {
        static void Main(string[] args)
        {
            // Picks the first argument containing "-reservice", for example "-reservice:Spooler";
            // without one, Main does nothing.
            var restartService = args.FirstOrDefault(item => item.Contains("-reservice"));

            if (restartService != null)
            {
                // Takes the text between the first and second colon, so "-reservice:Spooler" gives
                // "Spooler"; an argument with no colon throws here, outside the try block.
                var serviceName = restartService.Split(':')[1];

                Console.WriteLine("Restarting service " + serviceName);
                var service = new ServiceController(serviceName);
                try
                {
                    // Stop is skipped for a service that is already stopped or stopping, where
                    // ServiceController.Stop would throw.
                    if (service.Status != ServiceControllerStatus.Stopped &&
                        service.Status != ServiceControllerStatus.StopPending)
                    {
                        service.Stop();
                    }

                    // After 15 seconds without reaching Stopped, WaitForStatus throws, and Start
                    // is skipped.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    Task.Delay(TimeSpan.FromSeconds(5)).Wait();
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                }
                catch (Exception e)
                {
                    // A failure at any step is written to standard error, and Main then returns.
                    Console.Error.WriteLineAsync(e.ToString());
                }
            }
        }
    }
}
