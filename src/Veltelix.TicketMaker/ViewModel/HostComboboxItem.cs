using System.Windows;

namespace Veltelix.TicketMaker.ViewModel
{
    public class HostComboboxItem
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }
    /// <summary>
    /// Lets view models ask the view to track a press, drag and release on the ticket image.
    /// </summary>
    public interface ICursorCapture
    {
        void CaptureOnTicket(System.Action<Point> startChangingCallback, System.Action<Point> positionChangingCallback, System.Action<Point> positionChangedCallback);
    }
}
