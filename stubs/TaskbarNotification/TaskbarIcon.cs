// Stand-in for Hardcodet.Wpf.TaskbarNotification.TaskbarIcon (Hardcodet.NotifyIcon.Wpf, not served by any registry
// here), as 003's App.xaml declares it and App.xaml.cs finds and disposes it. It hands on to H.NotifyIcon.Wpf's
// TaskbarIcon, which takes the same IconSource, ToolTipText, ContextMenu and DataContext.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        // Kept as a resource, the icon never joins a visual tree, so it is created once XAML has set it up;
        // false leaves the agent's process out of Windows' efficiency (throttled) mode.
        public override void EndInit()
        {
            base.EndInit();
            ForceCreate(false);
        }
    }
}
