/*
 * Supplies the tray icon's commands: one shows the support window, one opens the booking page in
 * the default browser, and one shuts the application down. Each property getter builds a new
 * DelegateCommand every time it is read.
 */
using Veltelix.Booking.Core.Helpers;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace Veltelix.Booking.UserAgent
{
    public class TrayIconDataContext
    {
        public ICommand ShowWindowCommand
        {
            get
            {
                // The command can run only while no MainWindow is set, which stops a second
                // support window from opening while one is assigned.
                return new DelegateCommand()
                {
                    CanExecuteFunc = () => Application.Current.MainWindow == null,
                    CommandAction = () =>
                    {
                        Application.Current.MainWindow = new NeedSupportWindow();
                        Application.Current.MainWindow.Show();
                    }
                };
            }
        }
        public ICommand OpenVeltelixBookingCommand
        {
            get
            {
                return new DelegateCommand()
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () =>
                    {
                        var intermediateAgentArg = ArgumentsInstanceManager.Instance.GetValue("intermediate-agent");
                        // If the "intermediate-agent" argument is "true" in any letter case, the
                        // path is "/booking/login". If it is missing or has any other value, the
                        // path is "/booking/web-login". UrlHelper then turns the path into an
                        // absolute URL.
                        var resultUriString = UrlHelper.ToAbsoluteUrl(intermediateAgentArg != null && intermediateAgentArg.ToLower() == "true" ? "/booking/login" : "/booking/web-login");
                        try
                        {
                            Process.Start(resultUriString);
                        }
                        catch (Exception ex)
                        {
                            // A hidden window is shown first so the message box has a window to
                            // attach to while the app has no visible one, and closed after it.
                            var hiddenWindow = new Window { Visibility = Visibility.Hidden };
                            hiddenWindow.Show();
                            MessageBox.Show(ex.Message, "Ошибка при запуске браузера", MessageBoxButton.OK, MessageBoxImage.Error);
                            hiddenWindow.Close();
                            // The original exception is rethrown once the user has closed the
                            // message box.
                            throw;
                        }
                    }
                };
            }
        }
        public ICommand ExitApplicationCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () => Application.Current.Shutdown()
                };
            }
        }
    }
}
