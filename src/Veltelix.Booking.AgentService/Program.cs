/*
 * Hosts the agent as a Windows service through Topshelf, which constructs, starts and stops a
 * Runner under the LocalService account and restarts the service after a failure. The working
 * directory is first set to the executable's folder.
 */
using System;
using System.IO;
using System.Reflection;
using Veltelix.Booking.AgentService.Controllers;
using Topshelf;

namespace Veltelix.Booking.AgentService
{
    public class Program
    {        
        public static void Main(string[] args)
        {
            HostFactory.Run(x =>
            {
                var currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // A Windows service starts in the system directory, so without this the relative
                // "log" folder used by FileLogger would not resolve next to the program.
                Directory.SetCurrentDirectory(currentDirectory);

                x.SetStartTimeout(TimeSpan.FromSeconds(30));
                x.RunAsLocalService();
                x.Service<Runner>(s =>
                {
                    s.ConstructUsing(name => new Runner());
                    s.WhenStopped(runner => runner.Stop());
                    s.WhenStarted(runner => runner.Start());
                });

                x.SetDescription(Constants.ServiceDisplayName);
                x.SetDisplayName(Constants.ServiceDisplayName);
                x.SetServiceName(Assembly.GetExecutingAssembly().GetName().Name);

                // A delay of zero restarts the service at once after a failure.
                x.EnableServiceRecovery(r => r.RestartService(0));
            });
        }
    }
}
