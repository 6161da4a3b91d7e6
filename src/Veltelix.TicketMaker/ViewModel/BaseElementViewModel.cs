/*
 * View-model base types for data binding. BaseViewModel implements change notification, and
 * BaseElementViewModel holds a positioned, named, toggleable element with an orientation chosen
 * from a fixed list. OrientationVM pairs each orientation with its display title. Every settable
 * element property raises PropertyChanged after storing the value, even when the value is
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Veltelix.TicketGenerator;
using DataGrid = System.Windows.Controls.DataGrid;
using FontWeight = System.Windows.FontWeight;
using Orientation = Veltelix.TicketGenerator.Orientation;
using SelectionChangedEventHandler = System.Windows.Controls.SelectionChangedEventHandler;

namespace Veltelix.TicketMaker.ViewModel
{
    public class OrientationVM
    {
        public Orientation Orientation { get; set; }
        public string Title { get; set; }
    }

    public class BaseElementViewModel : BaseViewModel
    {
        private double _x;
        private double _y;
        private string _name;
        private bool _isVisible;
        private OrientationVM _orientation;
        public double X
        {
            get { return _x;}
            set
            {
                _x = value;
                RaisePropertyChanged(nameof(X));
            }
        }

        public double Y
        {
            get { return _y; }
            set
            {
                _y = value;
                RaisePropertyChanged(nameof(Y));
            }
        }
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                _isVisible = value;
                RaisePropertyChanged(nameof(IsVisible));
            }
        }
        /// <summary>
        /// Holds an entry of Orientations; OrientationVM does not override equality, so an
        /// equal-looking new instance is a different object.
        /// </summary>
        public OrientationVM Orientation
        {
            get
            {
                return _orientation;
            }
            set
            {
                _orientation = value;
                RaisePropertyChanged(nameof(Orientation));
            }
        }
        /// <summary>
        /// Built in the constructor, so each element has its own three OrientationVM objects.
        /// </summary>
        public List<OrientationVM> Orientations { get; private set; }
        public BaseElementViewModel()
        {
            Orientations = new List<OrientationVM>
            {
                new OrientationVM{Orientation = Veltelix.TicketGenerator.Orientation.Horizontal, Title  = "Горизонтальная"},
                new OrientationVM{Orientation = Veltelix.TicketGenerator.Orientation.VerticalDown, Title  = "Вертикальная вниз"},
                new OrientationVM{Orientation = Veltelix.TicketGenerator.Orientation.VerticalUp, Title  = "Вертикальная вверх"}
            };
            // Defaults to horizontal; Single would throw if the list held no horizontal entry or
            // more than one.
            Orientation = Orientations.Single(x => x.Orientation == Veltelix.TicketGenerator.Orientation.Horizontal);
        }
    }

    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        protected void RaisePropertyChanged(string propertyName)
        {
            // Copying the handler to a local keeps a subscriber removed on another thread from
            // leaving a null delegate between the check and the call.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Plain properties without change notification; bindings read them once.
    /// </summary>
    public class BlankViewModel : BaseViewModel
    {
        public string Title { get; set; }
        public string Path { get; set; }
    }
}
