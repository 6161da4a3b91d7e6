/*
 * Forwards mouse gestures on the ticket image to callbacks set through CaptureOnTicket. A mouse
 * down starts a capture and reports the start point, and each move reports the current point. A
 * mouse up reports the final point and clears the callbacks, so each drag needs a fresh
 * CaptureOnTicket call. Points are fractions of the image's rendered size, not pixels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Veltelix.TicketGenerator;
using Point = System.Windows.Point;
using System.Windows.Threading;
using Veltelix.TicketMaker.ViewModel;
using Button = System.Windows.Controls.Button;
using UserControl = System.Windows.Controls.UserControl;

namespace Veltelix.TicketMaker
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, ViewModel.ICursorCapture
    {
        private Action<Point> _positionChangingCallback;
        private Action<Point> _positionChangedCallback;
        private Action<Point> _startChangingCallback;
        /// <summary>
        /// True from a mouse down on the image until a completing mouse up; move and up events are
        /// ignored while it is false.
        /// </summary>
        private bool _isCapturing;

        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += MainWindow_Loaded;

            image.MouseMove += Image_MouseMove;
            image.MouseDown += Image_MouseDown;
            image.MouseUp += Image_MouseUp;
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isCapturing)
            {
                return;
            }
            if (_positionChangedCallback != null)
            {
                Point p = e.GetPosition(image);
                // Reports the release point as fractions of the image's rendered size; a release
                // at 150 px on a 300 px wide image gives X = 0.5.
                _positionChangedCallback.Invoke(new Point
                {
                    X = p.X / image.ActualWidth,
                    Y = p.Y / image.ActualHeight
                });
                _positionChangedCallback = null;
                _positionChangingCallback = null;
                _startChangingCallback = null;
                _isCapturing = false;
            }
        }

        public void CaptureOnTicket(Action<Point> startChangingCallback, Action<Point> positionChangingCallback, Action<Point> positionChangedCallback)
        {
            // Arms the capture without starting it; capturing begins only at the next mouse down
            // on the image.
            _isCapturing = false;
            _positionChangingCallback = positionChangingCallback;
            _positionChangedCallback = positionChangedCallback;
            _startChangingCallback = startChangingCallback;
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isCapturing)
            {
                return;
            }
            if (_positionChangingCallback != null)
            {
                Point p = e.GetPosition(image);
                _positionChangingCallback.Invoke(new Point
                {
                    X = p.X / image.ActualWidth,
                    Y = p.Y / image.ActualHeight
                });
            }
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Capture starts on any mouse down, even when no start callback is set.
            _isCapturing = true;
            if (_startChangingCallback != null)
            {
                Point p = e.GetPosition(image);
                _startChangingCallback.Invoke(new Point
                {
                    X = p.X / image.ActualWidth,
                    Y = p.Y / image.ActualHeight
                });
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The view model receives this window as its ICursorCapture, which is how it reaches
            // CaptureOnTicket.
            DataContext = new PageViewModel(this);
        }
    }
}
