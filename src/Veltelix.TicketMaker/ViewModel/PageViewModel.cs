/*
 * Drives the ticket layout editor: it holds the elements placed on a ticket, the chosen blank
 * image and the calibration settings, and renders a preview into Image. Changing the blank, shift,
 * scale, size, opacity or visibility settings, or the selected event, ends in DrawElements. That
 * method loads the blank or an empty bitmap, applies the pixel shift and optional calibration
 * lines, and draws the visible elements with sample ticket data. Drags reported by ICursorCapture
 * move and size the selected element in millimetres. Save and load go through FileSaver, with
 * elements converted by ConvertHelper.
 */
using Newtonsoft.Json;
using Veltelix.TicketGenerator;
using Veltelix.TicketGenerator.Config;
using Veltelix.TicketMaker.Commands;
using Veltelix.TicketMaker.Helpers;
using Veltelix.TicketMaker.Logger;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Point = System.Windows.Point;

namespace Veltelix.TicketMaker.ViewModel
{
    public class PageViewModel : BaseViewModel, IAddSaveCommandHandler
    {
        /// <summary>
        /// The current preview, which also serves as the basis for turning capture points into
        /// millimetres. The constructor's DrawElements sets it before any drag can start.
        /// </summary>
        private Image _image;
        private BaseElementViewModel _selectedElement;
        private ILogger _logger = new DefaultLogger();
        private QRElementViewModel _editingQRElement;
        private TextElementViewModel _editingTextElement;
        private BarcodeElementViewModel _editingBarcodeElement;
        /// <summary>
        /// Pixel offset (this field and _shiftImageY) at which the blank is redrawn onto a canvas
        /// of the same size; zero on both axes skips that step.
        /// </summary>
        private int _shiftImageX;
        private int _shiftImageY;
        /// <summary>
        /// Folder under the current working directory that is scanned for blank images at
        /// construction.
        /// </summary>
        private const string BLANKS_PATH = "blanks";
        private float _opacity = 1;
        /// <summary>
        /// Hides elements only in the preview; saving still writes all of them.
        /// </summary>
        private bool _isHideAllElements;
        private float _scaleX = 1;
        private float _scaleY = 1;
        /// <summary>
        /// When true, DrawElements overlays calibration lines and resets the image resolution from
        /// BlankWidth.
        /// </summary>
        private bool _isNeedingShowCalibrateLines;
        private BlankViewModel _selectedBlank;
        /// <summary>
        /// Blank size in millimetres: BlankWidth / 25.4 is used as inches, and the empty fallback
        /// image uses 10 px per mm, giving 1524 by 700 with these defaults.
        /// </summary>
        private float _blankWidth = 152.4f;
        private float _blankHeight = 70;
        private readonly ICommand _saveCommand;
        private readonly ICommand _removeCommand;
        private readonly ICursorCapture _cursorCapture;
        /// <summary>
        /// Drag origin in millimetres (with _startCaptureY), set when a drag starts. Barcodes and
        /// QR codes stay anchored here while the drag sets their size.
        /// </summary>
        private double _startCaptureX;
        private double _startCaptureY;
        /// <summary>
        /// True during a drag, so the per-property redraws from the selected element are
        /// suppressed; HandleCapturing redraws once per move instead.
        /// </summary>
        private bool _isCapturing;
        private HostComboboxItem _selectedHost;
        /// <summary>
        /// Every event from the last download; SelectedHost filters it into HostEvents.
        /// </summary>
        private List<VeltelixEvent> _cachedEvents = new List<VeltelixEvent>();
        private List<HostComboboxItem> _cachedHosts = new List<HostComboboxItem>();
        private List<VeltelixEvent> _hostEvents;
        private VeltelixEvent _selectedEvent;
        private bool _isLoadingEvents;

        /// <summary>
        /// Every element on the ticket. Saving converts all of them, while drawing uses only the
        /// visible ones.
        /// </summary>
        public ObservableCollection<BaseElementViewModel> Elements { get; set; }

        /// <summary>
        /// Setter only: choosing an event redraws the preview, using that event's data as sample
        /// ticket content.
        /// </summary>
        public VeltelixEvent SelectedEvent
        {
            set
            {
                _selectedEvent = value;
                DrawElements();
            }
        }

        public List<VeltelixEvent> HostEvents
        {
            get { return _hostEvents; }
            set
            {
                _hostEvents = value;
                RaisePropertyChanged("HostEvents");
            }
        }

        public List<HostComboboxItem> Hosts
        {
            get { return _cachedHosts; }
            set
            {
                _cachedHosts = value;
                RaisePropertyChanged("Hosts");
            }
        }

        public HostComboboxItem SelectedHost
        {
            get { return _selectedHost; }
            set
            {
                _selectedHost = value;
                // Expects a non-null host, because its Id is read to filter the cached events by
                // company.
                HostEvents = _cachedEvents.Where(x => x.CompanyId == _selectedHost.Id).ToList();
            }
        }

        /// <summary>
        /// Order matters here. The CollectionChanged handler is attached before any element is
        /// added, so every element gets its visibility listener. The early DrawElements calls (one
        /// of them triggered by setting IsHideAllElements) produce the initial empty-blank Image
        /// that capture conversions need.
        /// </summary>
        public PageViewModel(ICursorCapture cursorCapture)
        {
            _cursorCapture = cursorCapture;

            Elements = new ObservableCollection<BaseElementViewModel>();
            Elements.CollectionChanged += Elements_CollectionChanged;
            IsHideAllElements = false;
            DrawElements();
            CreateTextElementCommand = new DelegateCommand(OnCreateTextElementCommand);
            CreateBarcodeElementCommand = new DelegateCommand(OnCreateBarcodeElementCommand);
            CreateQRElementCommand = new DelegateCommand(OnCreateQRElementCommand);
            LoadEventsCommand = new DelegateCommand(OnLoadEventsCommand);
            SaveIntoFileCommand = new DelegateCommand(OnSaveIntoFileCommand);
            LoadFromFileCommand = new DelegateCommand(OnLoadFromFile);
            CaptureCursorCommand = new DelegateCommand(OnCaptureCursor);
            _saveCommand = new DelegateCommand(OnSaveElement);
            _removeCommand = new DelegateCommand(OnRemoveElement);
            AvailableBlanks = new ObservableCollection<BlankViewModel>();
            ReadBlanks();
        }

        private void OnLoadEventsCommand()
        {
            // Events are downloaded off the UI thread so the window stays responsive while
            // loading; the UI thread's dispatcher is taken here, before the worker starts.
            var dispatcher = Dispatcher.CurrentDispatcher;
            var loadEventThread = new System.Threading.Thread(() =>
            {
                try
                {
                    _cachedEvents = VeltelixService.Instance.LoadAllEvents();
                    // Hosts and the loading flag are set through the UI thread's dispatcher
                    // because both raise change notifications.
                    dispatcher.Invoke(() =>
                    {
                        // Groups events by company id and takes each host's title from the first
                        // event of its group, so every host appears once. For example, three
                        // events of company 5 give a single item, 5 followed by the company title.
                        // The items are sorted by id.
                        Hosts = _cachedEvents.GroupBy(x => x.CompanyId)
                            .Select(x =>
                            {
                                var first = x.First();
                                return new HostComboboxItem
                                {
                                    Id = first.CompanyId,
                                    Title = first.CompanyId + " " + first.CompanyTitle
                                };
                            }).OrderBy(x => x.Id).ToList();
                        IsLoadingEvents = false;
                    });
                }
                catch (Exception e)
                {
                    // A failed download ends the loading state and tells the user.
                    if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
                    // The flag is cleared through the dispatcher for the same reason as on
                    // success.
                    dispatcher.Invoke(() => IsLoadingEvents = false);
                    MessageBox.Show("Не удалось загрузить события: " + e.Message);
                }
            });
            // Set before the thread starts, so the loading state is already on before the worker
            // can clear it.
            IsLoadingEvents = true;
            loadEventThread.Start();
        }

        /// <summary>
        /// Lists every file in the blanks folder as a blank, without checking that it is an image.
        /// A missing folder leaves the list empty, and errors are logged instead of thrown.
        /// </summary>
        private void ReadBlanks()
        {
            var directoryPath = Path.Combine(Directory.GetCurrentDirectory(), BLANKS_PATH);
            try
            {
                if (Directory.Exists(directoryPath))
                {
                    foreach (var img in Directory.GetFiles(directoryPath))
                    {

                        try
                        {
                            AvailableBlanks.Add(new BlankViewModel
                            {
                                Path = Path.Combine(directoryPath, img),
                                Title = Path.GetFileName(img)
                            });
                        }
                        catch (Exception ex)
                        {
                            _logger.Log("can't read blank", new
                            {
                                Img = img,
                                Exception = ex
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log("can't read blanks",
                    new
                    {
                        DirectoryPath = directoryPath,
                        Exception = ex
                    });
            }
        }

        private void OnCreateTextElementCommand()
        {
            var el = new TextElementViewModel(this)
            {
                Name = "new element",
                Text = "text",
                Font = "Arial",
                FontSize = 24 / 10.0,
                IsVisible = true
            };
            // Adding attaches the visibility listener, and selecting hooks the redraw on edits and
            // fills the matching editor.
            Elements.Add(el);
            SelectedElement = el;
            DrawElements();
        }

        private void OnCreateBarcodeElementCommand()
        {
            var el = new BarcodeElementViewModel(this)
            {
                IsVisible = true
            };
            Elements.Add(el);
            el.Name = "new barcode";
            SelectedElement = el;
            DrawElements();
        }

        private void OnCreateQRElementCommand()
        {
            var el = new QRElementViewModel(this)
            {
                Name = "new qr code"
            };
            Elements.Add(el);
            el.IsVisible = true;
            SelectedElement = el;
            DrawElements();
        }

        /// <summary>
        /// Returns the file name of the selected blank, or null when none is chosen. Saved configs
        /// store only this name, and loading matches it against AvailableBlanks by file name.
        /// </summary>
        private string GetCurrentBlankName()
        {
            try
            {
                var selectedBlankPath = SelectedBlank?.Path;
                if (selectedBlankPath != null)
                {
                    return Path.GetFileName(selectedBlankPath);
                }
            }
            catch(Exception ex)
            {
                _logger.Log("can't get selected blank path", new { Exception = ex });
            }
            return null;
        }

        /// <summary>
        /// Every element, visible or not, is converted and saved together with calibration, blank
        /// size, shift and blank name.
        /// </summary>
        private void OnSaveIntoFileCommand()
        {
            var elements = Elements.Select(ConvertHelper.ConvertToElementsModel).ToList();

            FileSaver.Save(
                new TicketRenderingConfig()
                {
                    Elements = elements,
                    CalibrateX = ScaleX,
                    CalibrateY = ScaleY,
                    Height = BlankHeight,
                    Width = BlankWidth,
                    ShiftViewXInPixels = ShiftImageX,
                    ShiftViewYInPixels = ShiftImageY,
                    BlankName = GetCurrentBlankName()
                });
        }

        /// <summary>
        /// Replaces the current layout with a loaded config. Each property setter below redraws on
        /// its own, so several renders happen before the final DrawElements.
        /// </summary>
        private void OnLoadFromFile()
        {
            var config = FileSaver.Load();

            Elements.Clear();
            foreach (var element in config.Elements)
            {
                var vm = ConvertHelper.ConvertToVM(this, element);
                Elements.Add(vm);
            }
            ScaleX = config.CalibrateX;
            ScaleY = config.CalibrateY;
            BlankHeight = config.Height;
            BlankWidth = config.Width;
            ShiftImageX = config.ShiftViewXInPixels;
            ShiftImageY = config.ShiftViewYInPixels;
            // A config without a blank name keeps whichever blank is already selected.
            if (config.BlankName != null)
            {
                // If no blank has that file name, the result is null, and the preview falls back
                // to an empty bitmap of the loaded size.
                SelectedBlank = AvailableBlanks.FirstOrDefault(x => Path.GetFileName(x.Path) == config.BlankName);
            }
            DrawElements();
        }

        /// <summary>
        /// Shared by every element's RemoveCommand. It acts on the current selection, not on the
        /// element whose command was invoked.
        /// </summary>
        private void OnRemoveElement()
        {
            if(SelectedElement!=null)
            {
                Elements.Remove(SelectedElement);
                DrawElements();
                SelectedElement = null;
            }
        }

        /// <summary>
        /// Shared by every element's SaveCommand. It only ends editing by clearing the selection
        /// and the editors; edits already live in the view model, and nothing is written to disk.
        /// </summary>
        private void OnSaveElement()
        {
            SelectedElement = null;
            EditingBarcodeElement = null;
            EditingTextElement = null;
            EditingQRElement = null;
            DrawElements();
        }

        /// <summary>
        /// Hands the three drag callbacks to the capture service; each of them does nothing unless
        /// an element is selected.
        /// </summary>
        private void OnCaptureCursor()
        {
            _cursorCapture.CaptureOnTicket(OnStartCapture, OnCapturing, OnEndCapture);
        }

        public bool IsLoadingEvents
        {
            get
            {
                return _isLoadingEvents;
            }
            set
            {
                _isLoadingEvents = value;
                RaisePropertyChanged("IsLoadingEvents");
            }
        }

        /// <summary>
        /// Records the drag origin in millimetres and enters capture mode, which pauses the
        /// selected element's per-property redraws.
        /// </summary>
        private void OnStartCapture(Point point)
        {
            if (SelectedElement != null)
            {
                _isCapturing = true;
                _startCaptureX = ToElementXPosition(point.X);
                _startCaptureY = ToElementYPosition(point.Y);
                DrawElements();
            }
        }

        private void OnCapturing(Point point)
        {
            if (SelectedElement != null)
            {
                HandleCapturing(point);
            }
        }

        private void OnEndCapture(Point point)
        {
            if (SelectedElement != null)
            {
                HandleCapturing(point);
            }
            // Reset even with no selection, so a drag never leaves capture mode on.
            _isCapturing = false;
        }

        /// <summary>
        /// First moves the selected element to the pointer. For barcodes and QR codes it then
        /// overrides that: the drag start stays as the anchor and the drag extent becomes the size.
        /// For example, a horizontal barcode dragged from (10, 20) to (50, 35) mm gets width 40 and
        /// height 15 at (10, 20). Dragging left or up gives negative sizes.
        /// </summary>
        private void HandleCapturing(Point point)
        {
            SelectedElement.X = ToElementXPosition(point.X);
            SelectedElement.Y = ToElementYPosition(point.Y);
            var selectedBarcode = SelectedElement as BarcodeElementViewModel;
            if (selectedBarcode != null)
            {
                var width = ToElementXPosition(point.X) - _startCaptureX;
                var height = ToElementYPosition(point.Y) - _startCaptureY;

                // A rotated barcode swaps axes so width runs along the drag's vertical direction,
                // e.g. VerticalDown turns a drag of (10, 30) into width 30, height -10.
                if (selectedBarcode.Orientation.Orientation == Orientation.VerticalDown)
                {
                    var widthBeforeTemp = width;
                    width = height;
                    height = -widthBeforeTemp;
                }
                else if (selectedBarcode.Orientation.Orientation == Orientation.VerticalUp)
                {
                    var widthBeforeTemp = width;
                    width = -height;
                    height = widthBeforeTemp;
                }

                selectedBarcode.Width = width;
                selectedBarcode.Height = height;
                selectedBarcode.X = _startCaptureX;
                selectedBarcode.Y = _startCaptureY;
            }

            var selectedQr = SelectedElement as QRElementViewModel;
            if (selectedQr != null)
            {
                // QR codes take only the horizontal extent as their size; vertical movement is
                // ignored.
                var width = ToElementXPosition(point.X) - _startCaptureX;

                selectedQr.Width = width;
                selectedQr.X = _startCaptureX;
                selectedQr.Y = _startCaptureY;
            }
            DrawElements();
        }

        /// <summary>
        /// The point is multiplied by the image's pixel width, so x acts as a fraction of the
        /// width. It becomes pixels, then inches via the resolution, then millimetres. For example,
        /// 0.5 on a 1524 px image at 254 dpi gives 3 in, which is 76.2 mm.
        /// </summary>
        private double ToElementXPosition(double x)
        {
            return x * _image.Width / _image.HorizontalResolution * 25.4;
        }

        /// <summary>
        /// Same conversion vertically, using the image height and the vertical resolution.
        /// </summary>
        private double ToElementYPosition(double y)
        {
            return y * _image.Height / _image.VerticalResolution * 25.4;
        }

        public bool IsHideAllElements
        {
            get
            {
                return _isHideAllElements;
            }
            set
            {
                _isHideAllElements = value;
                RaisePropertyChanged("IsHideAllElements");
                DrawElements();
            }
        }

        public Image Image
        {
            get
            {
                return _image;
            }
            set
            {
                _image = value;
                RaisePropertyChanged("Image");
            }
        }

        /// <summary>
        /// Moves the redraw subscription from the old selection to the new one. Then each Editing
        /// property is pointed at the new element if it has that type, and set to null otherwise.
        /// Setting null only unsubscribes; the Editing properties keep their values until
        /// OnSaveElement clears them.
        /// </summary>
        public BaseElementViewModel SelectedElement
        {
            get
            {
                return _selectedElement;
            }
            set
            {
                // Reselecting the same element returns early, so the handler is never attached
                // twice.
                if (_selectedElement == value)
                {
                    return;
                }

                if (_selectedElement != null)
                {
                    _selectedElement.PropertyChanged -= SelectedElement_PropertyChanged;
                }

                _selectedElement = value;
                RaisePropertyChanged("SelectedElement");

                if (_selectedElement != null)
                {
                    _selectedElement.PropertyChanged += SelectedElement_PropertyChanged;
                    //текущую ориентации нужно выставить
                    SelectedElement.Orientation = SelectedElement.Orientation;
                    EditingTextElement = _selectedElement as TextElementViewModel;
                    EditingBarcodeElement = _selectedElement as BarcodeElementViewModel;
                    EditingQRElement = _selectedElement as QRElementViewModel;
                }
            }
        }

        /// <summary>
        /// Redraws on any property change of the selected element, except during a drag.
        /// </summary>
        private void SelectedElement_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!_isCapturing)
            {
                DrawElements();
            }
        }

        public TextElementViewModel EditingTextElement
        {
            get
            {
                return _editingTextElement;
            }
            set
            {
                _editingTextElement = value;
                RaisePropertyChanged("EditingTextElement");
            }
        }

        public BarcodeElementViewModel EditingBarcodeElement
        {
            get
            {
                return _editingBarcodeElement;
            }
            set
            {
                _editingBarcodeElement = value;
                RaisePropertyChanged("EditingBarcodeElement");
            }
        }

        public QRElementViewModel EditingQRElement
        {
            get
            {
                return _editingQRElement;
            }
            set
            {
                _editingQRElement = value;
                RaisePropertyChanged("EditingQRElement");
            }
        }

        public int ShiftImageX
        {
            get
            {
                return _shiftImageX;
            }
            set
            {
                _shiftImageX = value;
                RaisePropertyChanged("ShiftImageX");
                DrawElements();
            }
        }

        public int ShiftImageY
        {
            get
            {
                return _shiftImageY;
            }
            set
            {
                _shiftImageY = value;
                RaisePropertyChanged("ShiftImageY");
                DrawElements();
            }
        }

        /// <summary>
        /// Calibration factor (and ScaleY) passed to the calibration lines and the element drawer,
        /// and saved as CalibrateX.
        /// </summary>
        public float ScaleX
        {
            get
            {
                return _scaleX;
            }
            set
            {
                _scaleX = value;
                RaisePropertyChanged("ScaleX");
                DrawElements();
            }
        }

        public float ScaleY
        {
            get
            {
                return _scaleY;
            }
            set
            {
                _scaleY = value;
                RaisePropertyChanged("ScaleY");
                DrawElements();
            }
        }

        public bool IsNeedingShowCalibrateLines
        {
            get
            {
                return _isNeedingShowCalibrateLines;
            }
            set
            {
                _isNeedingShowCalibrateLines = value;
                RaisePropertyChanged("IsNeedingShowCalibrateLines");
                DrawElements();
            }
        }

        public ObservableCollection<BlankViewModel> AvailableBlanks { get; set; }

        public BlankViewModel SelectedBlank
        {
            get
            {
                return _selectedBlank;
            }
            set
            {
                _selectedBlank = value;
                RaisePropertyChanged("SelectedBlank");
                DrawElements();
            }
        }

        /// <summary>
        /// Blank width in millimetres. It sets the empty-bitmap size and the calibration
        /// resolution, and is passed to the element drawer.
        /// </summary>
        public float BlankWidth
        {
            get
            {
                return _blankWidth;
            }
            set
            {
                _blankWidth = value;
                RaisePropertyChanged("BlankWidth");
                DrawElements();
            }
        }

        public float BlankHeight
        {
            get
            {
                return _blankHeight;
            }
            set
            {
                _blankHeight = value;
                RaisePropertyChanged("BlankHeight");
                DrawElements();
            }
        }

        public ICommand CreateTextElementCommand { get; private set; }

        public ICommand CreateBarcodeElementCommand { get; private set; }

        public ICommand CreateQRElementCommand { get; private set; }

        public ICommand SaveIntoFileCommand { get; private set; }

        public ICommand LoadFromFileCommand { get; private set; }

        public ICommand CaptureCursorCommand { get; private set; }

        public ICommand LoadEventsCommand { get; private set; }

        public float Opacity
        {
            get
            {
                return _opacity;
            }
            set
            {
                _opacity = value;
                RaisePropertyChanged("Opacity");
                DrawElements();
            }
        }

        /// <summary>
        /// These explicit interface members hand the shared save and remove commands to each
        /// element view model created with this page as its handler.
        /// </summary>
        ICommand IAddSaveCommandHandler.SaveCommand
        {
            get { return _saveCommand; }
        }

        ICommand IAddSaveCommandHandler.RemoveCommand
        {
            get { return _removeCommand; }
        }

        /// <summary>
        /// Builds the sample data used to prepare elements for the preview. With an event chosen,
        /// it combines the event's titles, age and parsed dates with fixed sample values. Without
        /// one, it reads model.json from the working directory. Any failure, such as an unparsable
        /// date or a missing file, falls back to a fully fixed sample.
        /// </summary>
        private PrintingTicket GetPrintingTicketModel()
        {
            PrintingTicket printingTicket;
            try
            {
                if (_selectedEvent != null)
                {
                    // Parsing needs the exact pattern with milliseconds and a UTC offset; any
                    // other text throws into the fallback.
                    var beginDatetime = DateTime.ParseExact(_selectedEvent.BeginDate, "yyyy-MM-ddTHH:mm:ss.fffzzz",
                        CultureInfo.InvariantCulture);
                    var endDatetime = DateTime.ParseExact(_selectedEvent.BeginDate, "yyyy-MM-ddTHH:mm:ss.fffzzz",
                        CultureInfo.InvariantCulture);
                    printingTicket = new PrintingTicket()
                    {
                        Age = _selectedEvent.Age,
                        Barcode = "001393420250",
                        QR = "ewfwfewfewfewfwef",
                        Number = "0052664116",
                        EventPlaceTitle = _selectedEvent.PlaceTitle,
                        EventTitle = _selectedEvent.Title,
                        INN = "1234567890",
                        Phone = "+7 (000) 000 00 00",
                        Price = "1 000 р",
                        Restrictions = "Фото и видео съемка запрещены",
                        TypeTitle = "VIP",
                        HostTitle = _selectedEvent.CompanyTitle,
                        EventBeginDate = beginDatetime.ToString("dd.MM.yyy"),
                        EventBeginTime = beginDatetime.ToString("HH:mm"),
                        EventEndDate = endDatetime.ToString("dd.MM.yyy"),
                        EventEndTime = endDatetime.ToString("HH:mm")
                    };
                }
                else
                {
                    printingTicket = JsonConvert.DeserializeObject<PrintingTicket>(File.ReadAllText("model.json"));
                }
            }
            catch
            {
                printingTicket = new PrintingTicket()
                {
                    Age = 0,
                    Barcode = "001393420250",
                    QR = "ewfwfewfewfewfwef",
                    Number = "0052664116",
                    EventPlaceTitle = "Arena hall",
                    EventTitle = "Last chance",
                    INN = "1234567890",
                    Phone = "+7 (000) 000 00 00",
                    Price = "1 000 р",
                    Restrictions = "Фото и видео съемка запрещены",
                    TypeTitle = "VIP",
                    HostTitle = "WHYNOT?",
                    EventBeginDate = "01.05.2016",
                    EventBeginTime = "07:01"
                };
            }
            return printingTicket;
        }

        /// <summary>
        /// Rebuilds the preview from scratch on every call, in stages: sample data, the blank from
        /// file or an empty bitmap, the shift, calibration lines, then the elements. Each stage
        /// that makes a new bitmap disposes the one before it.
        /// </summary>
        private void DrawElements()
        {
            var printingTicketModel = GetPrintingTicketModel();
            var selectedBlankPath = SelectedBlank?.Path;
            Image image;
            if (selectedBlankPath != null)
            {
                image = Image.FromFile(selectedBlankPath);
            }
            else
            {
                image = CreateEmptyImage();
            }


            // The shift redraws the blank at the offset onto a canvas with the same size and
            // resolution. Content moved past the edge is cut off, and the uncovered side is left
            // empty.
            if (_shiftImageX != 0 || _shiftImageY != 0)
            {
                var bitmap = new Bitmap(image.Width, image.Height);
                bitmap.SetResolution(image.HorizontalResolution, image.VerticalResolution);
                var graphics = Graphics.FromImage(bitmap);
                graphics.DrawImage(image, _shiftImageX, _shiftImageY);
                graphics.Dispose();
                image.Dispose();
                image = bitmap;
            }


            if (IsNeedingShowCalibrateLines)
            {
                var bitmap = new Bitmap(image);
                // The resolution is set so that the image width spans BlankWidth. For example,
                // 1524 px over 152.4 mm (6 in) gives 254 dpi, and the same value is used
                // vertically.
                bitmap.SetResolution(image.Width / (BlankWidth / 25.4f), image.Width / (BlankWidth / 25.4f));
                var graphics = Graphics.FromImage(bitmap);
                DrawingHelper.DrawCalibrationLines(graphics, ScaleX, ScaleY);
                graphics.Dispose();
                image.Dispose();
                image = bitmap;
            }

            var previousImage = Image;
            if (!IsHideAllElements)
            {
                // Only visible elements are converted and prepared with the sample ticket before
                // drawing.
                var elementsToDraw =
                    Elements.Where(x => x.IsVisible)
                        .Select(ConvertHelper.ConvertToElementsModel)
                        .Select(x => ElementPrepareHelper.PrepareElement(x, printingTicketModel));
                Image = ImageDrawerHelper.CreateFromImage(image, Opacity, BlankWidth, elementsToDraw, ScaleX, ScaleY, true);
                image.Dispose();
            }
            else
            {
                // With elements hidden, the blank itself becomes the preview, including any shift
                // and calibration lines.
                Image = image;
            }
            // The shown image is replaced, so the old one (and a blank file it holds) is released.
            previousImage?.Dispose();
        }

        /// <summary>
        /// Uses 10 pixels per millimetre, truncated, so the default 152.4 by 70 gives 1524 by 700.
        /// </summary>
        private Image CreateEmptyImage()
        {
            return new Bitmap((int)(BlankWidth * 10), (int)(BlankHeight * 10));
        }

        /// <summary>
        /// Hooks each added element so that toggling its visibility redraws, and unhooks removed
        /// ones; only the Add and Remove actions are handled.
        /// </summary>
        private void Elements_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if(e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach(var element in e.NewItems.Cast<BaseElementViewModel>())
                {
                    element.PropertyChanged += Element_PropertyChanged;
                }
            }
            if(e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach(var element in e.OldItems.Cast<BaseElementViewModel>())
                {
                    element.PropertyChanged -= Element_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Elements that are not selected redraw only when IsVisible changes; other edits reach the
        /// preview through the selected-element handler.
        /// </summary>
        private void Element_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "IsVisible")
            {
                DrawElements();
            }
        }
    }
}
