using System;
using System.Windows;

namespace Veltelix.TicketMaker
{
  public interface ICursorCapture
  {
    /// <summary>
    /// Each callback receives a point: the first when a change starts, the second while it moves,
    /// the third when it ends.
    /// </summary>
    void CaptureOnTicket(Action<Point> startChangingCallback, Action<Point> positionChangingCallback, Action<Point> positionChangedCallback);
  }
}
