/*
 * Holds the editable state of a QR element: its width, plus the save, remove and cursor-capture
 * commands taken from the handler at construction. Setting Width raises a change notification,
 * which PageViewModel uses to redraw while this element is selected.
 */
using Veltelix.TicketGenerator;
using System.Windows.Input;

namespace Veltelix.TicketMaker.ViewModel
{
    public class QRElementViewModel : BaseElementViewModel
    {
        private double _width;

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


        public ICommand SaveCommand { get; set; }

        public ICommand RemoveCommand { get; set; }

        public ICommand CaptureCursorCommand { get; set; }

        public QRElementViewModel(IAddSaveCommandHandler addSaveCommandHandler)
        {
            SaveCommand = addSaveCommandHandler.SaveCommand;
            RemoveCommand = addSaveCommandHandler.RemoveCommand;
            CaptureCursorCommand = addSaveCommandHandler.CaptureCursorCommand;  
        }
    }
}
