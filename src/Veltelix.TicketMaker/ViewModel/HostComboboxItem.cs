/*
 * Defines a simple id-and-title item for combo box lists and the ICursorCapture contract that
 * MainWindow implements for capturing ticket positions.
 */
using System.Windows;

namespace Veltelix.TicketMaker.ViewModel
{
    public class HostComboboxItem
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }
    public interface ICursorCapture
    {
        void CaptureOnTicket(System.Action<Point> startChangingCallback, System.Action<Point> positionChangingCallback, System.Action<Point> positionChangedCallback);
    }
}
