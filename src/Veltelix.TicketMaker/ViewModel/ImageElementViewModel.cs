namespace Veltelix.TicketMaker.ViewModel
{
    /// <summary>
    /// View model for an image element: the picture's Uri and its size on the ticket. No editing
    /// form shows an image element, so it takes no commands from the handler.
    /// </summary>
    public class ImageElementViewModel : BaseElementViewModel
    {
        private string _uri;
        private double _width;
        private double _height;

        public string Uri
        {
            get
            {
                return _uri;
            }
            set
            {
                _uri = value;
                RaisePropertyChanged("Uri");
            }
        }

        public double Width
        {
            get
            {
                return _width;
            }
            set
            {
                _width = value;
                RaisePropertyChanged("Width");
            }
        }

        public double Height
        {
            get
            {
                return _height;
            }
            set
            {
                _height = value;
                RaisePropertyChanged("Height");
            }
        }

        public ImageElementViewModel(IAddSaveCommandHandler addSaveCommandHandler)
        {
        }
    }
}
