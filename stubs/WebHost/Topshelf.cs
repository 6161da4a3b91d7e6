// Stand-in for Topshelf: HostFactory.Run builds the service with ConstructUsing (given the service name), calls
// WhenStarted, runs until Ctrl+C, then calls WhenStopped. The Windows service settings (start timeout, account,
// description, display name, recovery) are taken and do nothing here.
using System;
using System.Threading;

namespace Topshelf
{
    public static class HostFactory
    {
        /// <summary>
        /// Returns nothing, where Topshelf's HostFactory.Run returns a TopshelfExitCode. Here it
        /// blocks in the console until Ctrl+C, and only then returns.
        /// </summary>
        public static void Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            host.Run?.Invoke(host.ServiceName);
        }
    }

    public class HostConfigurator
    {
        internal Action<string> Run;
        internal string ServiceName;

        public void SetStartTimeout(TimeSpan timeout) { }
        public void RunAsLocalService() { }
        public void SetDescription(string description) { }
        public void SetDisplayName(string name) { }
        public void SetServiceName(string name) { ServiceName = name; }
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) { configure(new ServiceRecoveryConfigurator()); }

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            Run = service.Run;
        }
    }

    public class ServiceRecoveryConfigurator
    {
        public ServiceRecoveryConfigurator RestartService(int delayInMinutes) => this;
    }

    public class ServiceConfigurator<T> where T : class
    {
        private Func<string, T> _factory;
        private Action<T> _start;
        private Action<T> _stop;

        public void ConstructUsing(Func<string, T> factory) { _factory = factory; }
        public void WhenStarted(Action<T> start) { _start = start; }
        public void WhenStopped(Action<T> stop) { _stop = stop; }

        internal void Run(string name)
        {
            var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
            var service = _factory(name);
            _start(service);
            Console.WriteLine($"{name} is running; Ctrl+C stops it.");
            stopped.Wait();
            _stop(service);
        }
    }
}
