/*
 * Holds the editable state of a text element: text, font name and size, italic and bold flags,
 * optional line-width and line-count limits, and an age flag. Each setter stores the value and
 * raises PropertyChanged with the property's name. Because of this, PageViewModel redraws after
 * every edit while the element is selected. The commands are copied once from the handler passed
 * to the constructor.
 */
using Veltelix.TicketGenerator;
using System.Windows.Input;

namespace Veltelix.TicketMaker.ViewModel
{
    public class TextElementViewModel : BaseElementViewModel
    {
        /// <summary>
        /// PageViewModel gives new text elements 2.4 here, computed as 24 / 10.0.
        /// </summary>
        private double _fontSize;
        private string _text;
        private string _font;
        private bool _isItalics;
        private bool _isBold;
        /// <summary>
        /// Nullable, like _maxLineCount, so the limit can stay unset; the value is passed on as it
        /// is.
        /// </summary>
        private double? _maxLineWidth;
        private int? _maxLineCount;
        private bool _isAge;

        /// <summary>
        /// Commands are read only once, here; a handler that later changed its commands would not
        /// be seen by this element.
        /// </summary>
        public TextElementViewModel(IAddSaveCommandHandler addSaveCommandHandler)
        {
            SaveCommand = addSaveCommandHandler.SaveCommand;
            RemoveCommand = addSaveCommandHandler.RemoveCommand;
            CaptureCursorCommand = addSaveCommandHandler.CaptureCursorCommand;
        }

        public double FontSize
        {
            get
            {
                return _fontSize;
            }
            set
            {
                _fontSize = value;
                RaisePropertyChanged("FontSize");
            }
        }

        public string Font
        {
            get
            {
                return _font;
            }
            set
            {
                _font = value;
                RaisePropertyChanged("Font");
            }
        }

        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
                RaisePropertyChanged("Text");
            }
        }

        public bool IsItalics
        {
            get
            {
                return _isItalics;
            }
            set
            {
                _isItalics = value;
                RaisePropertyChanged("IsItalics");
            }
        }

        public bool IsBold
        {
            get
            {
                return _isBold;
            }
            set
            {
                _isBold = value;
                RaisePropertyChanged("IsBold");
            }
        }

        public double? MaxLineWidth
        {
            get
            {
                return _maxLineWidth;
            }
            set
            {
                _maxLineWidth = value;
                RaisePropertyChanged("MaxLineWidth");
            }
        }

        public int? MaxLineCount
        {
            get
            {
                return _maxLineCount;
            }
            set
            {
                _maxLineCount = value;
                RaisePropertyChanged("MaxLineCount");
            }
        }

        public bool IsAge
        {
            get
            {
                return _isAge;
            }
            set
            {
                _isAge = value;
                RaisePropertyChanged("IsAge");
            }
        }


        /// <summary>
        /// Private setters keep the commands fixed after construction, unlike QRElementViewModel,
        /// where they are public and settable.
        /// </summary>
        public ICommand SaveCommand { get; private set; }

        public ICommand RemoveCommand { get; private set; }

        public ICommand CaptureCursorCommand { get; private set; }


    }
}
