/*
 * User control holding bindable settings for picking component values: a standard series, value
 * and part limits, whether series or parallel combinations are allowed, custom values and a
 * default unit suffix. The constructor fills the series selector with every ComponentRange value
 * and binds a fresh ComponentValueModel as DataContext. Every model setter stores the value and
 * raises PropertyChanged with the property's name, even when the value is unchanged. SetDefaults
 * applies per-component defaults just once per model, guarded by IsNew.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace XCalc
{
    /// <summary>
    /// Interaction logic for ComponentValue.xaml
    /// </summary>
    public partial class ComponentValue : UserControl
    {        
        public ComponentValue()
        {
            InitializeComponent();
            StdRange.ItemsSource = Enum.GetValues(typeof(ComponentValueController.ComponentRange));
            this.DataContext = new ComponentValueModel();
        }

        public class ComponentValueModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Cleared by SetDefaults, so later calls leave user edits alone.
            /// </summary>
            public bool IsNew = true;

            private ComponentValueController.ComponentRange _StdRange = ComponentValueController.ComponentRange.E12;
            public ComponentValueController.ComponentRange StdRange
            {
                get { return this._StdRange; }
                set        { this._StdRange = value; OnPropertyChanged("StdRange"); }
            }

            private string _MinValue = "0.1";
            public string MinValue
            {
                get { return this._MinValue; }
                set        { this._MinValue = value; OnPropertyChanged("MinValue"); }
            }

            private string _MaxValue = "100";
            public string MaxValue
            {
                get { return this._MaxValue; }
                set        { this._MaxValue = value; OnPropertyChanged("MaxValue"); }
            }

            private string _MinPart = "0.1";
            public string MinPart
            {
                get { return this._MinPart; }
                set        { this._MinPart = value; OnPropertyChanged("MinPart"); }
            }

            private string _MaxPart = "100";
            public string MaxPart
            {
                get { return this._MaxPart; }
                set        { this._MaxPart = value; OnPropertyChanged("MaxPart"); }
            }

            private bool _CanSeries = true;
            public bool CanSeries
            {
                get { return this._CanSeries; }
                set        { this._CanSeries = value; OnPropertyChanged("CanSeries"); }
            }
            private bool _CanParalel = true;
            public bool CanParalel
            {
                get { return this._CanParalel; }
                set        { this._CanParalel = value; OnPropertyChanged("CanParalel"); }
            }

            private bool _HasStdValues = true;
            public bool HasStdValues
            {
                get { return this._HasStdValues; }
                set        { this._HasStdValues = value; OnPropertyChanged("HasStdValues"); }
            }

            private bool _HasCustomValues = false;
            public bool HasCustomValues
            {
                get { return this._HasCustomValues; }
                set        { this._HasCustomValues = value; OnPropertyChanged("HasCustomValues"); }
            }

            /// <summary>
            /// Newline-separated entries, here two, each a value with suffix followed by "*" and a
            /// number.
            /// </summary>
            private string _CustomValues = "10u*5\r\n2.2u*10";
            public string CustomValues
            {
                get { return this._CustomValues; }
                set        { this._CustomValues = value; OnPropertyChanged("CustomValues"); }
            }

            private string _DefaultSuffix = "u";
            public string DefaultSuffix
            {
                get { return this._DefaultSuffix; }
                set        { this._DefaultSuffix = value; OnPropertyChanged("DefaultSuffix"); }
            }


            public string[] DefaultSuffixItems
            {
                // A new array on each read; the empty entry between "k" and "m" gives a choice
                // with no suffix.
                get { return "M,k,,m,u,n,p".Split(','); }
            }

            public void SetDefaults(string component)
            {
                // Only the first call takes effect; any string other than "R", "L" or "C" changes
                // no values but still clears IsNew.
                if (!this.IsNew) return;

                if (component == "R") { this.DefaultSuffix = ""; this.CanSeries = true; this.CanParalel = true; }
                if (component == "L") { this.DefaultSuffix = "m"; this.CanSeries = false; this.CanParalel = false; }
                if (component == "C") { this.DefaultSuffix = "u"; this.CanSeries = false; this.CanParalel = true; }

                this.IsNew = false;
            }

       
            public event PropertyChangedEventHandler PropertyChanged;
            public void OnPropertyChanged(string propertyName)
            {
                // Checked first because the event is null until a handler subscribes.
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
