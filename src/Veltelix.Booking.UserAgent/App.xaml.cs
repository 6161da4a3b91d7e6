/*
 * Runs a single-instance tray agent. A named mutex makes any second launch end itself. The first
 * instance loads the tray icon resource, reads the current user's default browser from the
 * registry and checks it against an allowed list, then creates and starts a Runner. A browser
 * error, or a configuration error wrapped as an inner exception, is shown in a message box and
 * then rethrown. On exit the runner is stopped and the tray icon disposed.
 */
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using Veltelix.Booking.AgentService;
using Veltelix.Booking.AgentService.Exceptions;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Veltelix.Booking.UserAgent
{
    public partial class App : System.Windows.Application
    {
        private TaskbarIcon _trayIcon;
        private Runner _agent;
        /// <summary>
        /// Kept in a static field so the mutex stays referenced and owned for the life of the
        /// process.
        /// </summary>
        private static Mutex _instanceMutex;
        private const string OldBookingGuid = "{0582672a-86f1-45e0-9176-aac114a7e7b3}";

        protected override void OnStartup(StartupEventArgs e)
        {
            // Because initiallyOwned is true, createdNew is false only when another process
            // already holds this named mutex.
            _instanceMutex = new Mutex(true, OldBookingGuid, out bool createdNew);
            if (!createdNew)
            {
                // Kill ends the process at once without going through OnExit, so a duplicate
                // instance never builds a tray icon or runner.
                Process.GetCurrentProcess().Kill();
                return;
            }

            base.OnStartup(e);

            _trayIcon = (TaskbarIcon)FindResource("NotifyIcon");
            try
            {
                CheckDefaultBrowser();
                _agent = new Runner();
                _agent.Start();
            }
            catch (InvalidBrowserException ex)
            {
                MessageBox.Show(ex.Message, "Ошибка при проверке браузера", MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
            catch (Exception ex) when (ex.InnerException is InvalidConfigurationException configurationException)
            {
                MessageBox.Show(configurationException.Message, "Ошибка в файле конфигурации", MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void CheckDefaultBrowser()
        {
            string[] acceptableBrowsers =
            {
                "Chrome",
                "OperaStable",
                "Yandex",
            };

            // The registry view is chosen to match the OS bitness, so the UserChoice key is read
            // from the native view.
            RegistryKey key = Environment.Is64BitOperatingSystem ?
                RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64) :
                RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);

            // Everything from "HTML" onward is cut off, so "ChromeHTML" becomes "Chrome". A value
            // without "HTML", such as "MSEdgeHTM", stays whole. A missing key or value becomes
            // "Undefined".
            string defaultBrowser =
                (key.OpenSubKey("Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice")
                    ?.GetValue("Progid")?.ToString() ?? "Undefined").Split(new[] { "HTML" }, StringSplitOptions.None)[0];

            if (defaultBrowser.Contains("Undefined"))
            {
                throw new InvalidBrowserException("Браузер по умолчанию не установлен. Назначьте браузер по умолчанию.");
            }
            // The match is exact and case-sensitive, so "chrome" would be rejected.
            if (!acceptableBrowsers.Contains(defaultBrowser))
            {
                throw new InvalidBrowserException("Текущий браузер не поддерживается. \nПожалуйста установите Chrome браузером по умолчанию");
            }
        }
        public class InvalidBrowserException : Exception
        {
            public InvalidBrowserException(string message) : base(message)
            {
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // If startup threw before the agent was created, _agent is null and there is nothing to stop.
            _agent?.Stop();
            _trayIcon.Dispose();
            base.OnExit(e);
        }
    }
}
