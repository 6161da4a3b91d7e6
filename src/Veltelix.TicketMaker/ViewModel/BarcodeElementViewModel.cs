/*
 * Holds a barcode element's size for the ticket designer and raises change notifications, so
 * bindings follow Width and Height. The save and remove commands come from the
 * IAddSaveCommandHandler passed to the constructor, so every element built with one handler shares
 * the same command objects.
 */
using System.Windows.Input;

namespace Veltelix.TicketMaker.ViewModel
{
    /// <summary>
    /// View model for a barcode element; its width and height are set by dragging on the ticket.
    /// </summary>
    public class BarcodeElementViewModel : BaseElementViewModel
    {
        private double _width;
        private double _height;

        public double Width
        {
            get
            {
                return _width;
            }
            set
            {
                _width = value;
                // Notifies on every assignment, even when the width is unchanged.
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

        public ICommand SaveCommand { get; set; }

        public ICommand RemoveCommand { get; set; }

        public BarcodeElementViewModel(IAddSaveCommandHandler addSaveCommandHandler)
        {
            SaveCommand = addSaveCommandHandler.SaveCommand;
            RemoveCommand = addSaveCommandHandler.RemoveCommand;
        }
    }
}
