/*
 * A WPF control that turns a measured driver frequency-response file and an impedance file into
 * the transfer functions published by a DriverImportModel, and plots each stage on the ap plotter.
 * Settings changes record in ChangeLevel and ChangeLevel_IMP the earliest pipeline stage that must
 * rerun. RefreshThings_IMP and RefreshThings then rebuild from that stage onward and reuse the
 * cached FrequencyResponse fields for earlier stages. The frequency pipeline runs import,
 * smoothing, phase choice, merging with a near-field sum from MergeSettings, offset, resampling to
 * the calc and display grids, and optional division by a series-capacitor circuit solved with
 * Solver. MergeSettings rebuilds its combined response on each property change and reports it
 * through OutputChanged, which re-enters the frequency pipeline at the Merge stage; impedance is
 * refreshed before frequency response because compensation reads DATA.IMP_Calc and
 * DATA.IMP_Display.
 */
using Microsoft.Win32;
using milaNo.SPICE;
using static milaNo.SPICE.Calculator;
using milaNo.Tools;
using milaNo.Tools.Filters;
using milaNo.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace XCalc
{
    /// <summary>
    /// Interaction logic for DriverImportControl.xaml
    /// </summary>
    public partial class DriverImport : UserControl
    {
        /// <summary>
        /// DATA holds the settings and the published results. The fields after it cache each
        /// pipeline stage, so a refresh can start at the level that changed instead of reading the
        /// files again.
        /// </summary>
        public DriverImportModel DATA;
        /// <summary>
        /// Frequency stages in order: fr_import from file, fr_smooth, fr_phase (resampled onto
        /// Sequences.FreqDisplay on every refresh), fr_merge, and fr_output after offset. A refresh
        /// that starts past a stage reuses what that stage stored last time.
        /// </summary>
        FrequencyResponse fr_import;
        FrequencyResponse fr_merge;
        FrequencyResponse fr_smooth;
        FrequencyResponse fr_phase;
        FrequencyResponse fr_output;
        /// <summary>
        /// The impedance pipeline's two cached stages, imported and smoothed.
        /// </summary>
        FrequencyResponse imp_import;
        FrequencyResponse imp_smooth;
        /// <summary>
        /// sfr is the cached compensation circuit and sfr_val the capacitance it was built with;
        /// see Compensate.
        /// </summary>
        Solver sfr;
        double sfr_val;

        /// <summary>
        /// Values follow pipeline order. A refresh reruns every stage whose value is at or above
        /// the current level, so Phase (3) reruns phase, merge and offset but reuses the imported
        /// and smoothed data. NONE (99) is above every stage and means nothing is pending, so a new
        /// stage must be given a value that fits this order.
        /// </summary>
        public enum FR_Change { Input = 0, Smoothing = 2, Phase = 3, Merge = 4, Offset = 5, Compensation = 6, NONE = 99 }

        /// <summary>
        /// Bindable inputs for a low-frequency sum built from near-field, port and baffle files,
        /// each with a dB gain and an enable flag, plus a splice Frequency and a phase shift. Every
        /// setter ignores an unchanged value and otherwise goes through OnPropertyChanged, so
        /// FR_Total is rebuilt synchronously on each real change.
        /// </summary>
        [Serializable]
        public class MergeSettings : ChangesNotifier, INotifyPropertyChanged
        {
            string _NF;
            double _NF_DB;
            string _Port;
            double _Port_DB;
            bool _Port_INV;
            bool _Phase_INV;
            string _Baffle;
            double _Baffle_DB;
            double _Frequency;
            double _Phase;
            bool _CanMerge;
            bool _CanNF;
            bool _CanBaffle;
            bool _CanPort;

            public string NF { get{ return _NF; } set { if (_NF == value) return; _NF = value; OnPropertyChanged("NF");}}
            public double NF_DB { get { return _NF_DB; } set { if (_NF_DB == value) return; _NF_DB = value; OnPropertyChanged("NF_DB"); } }
            public string Port { get { return _Port; } set { if (_Port == value) return; _Port = value; OnPropertyChanged("Port"); } }
            public double Port_DB { get { return _Port_DB; } set { if (_Port_DB == value) return; _Port_DB = value; OnPropertyChanged("Port_DB"); } }
            public bool Port_INV { get { return _Port_INV; } set { if (_Port_INV == value) return; _Port_INV = value; OnPropertyChanged("Port_INV"); } }
            public bool Phase_INV { get { return _Phase_INV; } set { if (_Phase_INV == value) return; _Phase_INV = value; OnPropertyChanged("Phase_INV"); } }
            public string Baffle { get { return _Baffle; } set { if (_Baffle == value) return; _Baffle = value; OnPropertyChanged("Baffle"); } }
            public double Baffle_DB { get { return _Baffle_DB; } set { if (_Baffle_DB == value) return; _Baffle_DB = value; OnPropertyChanged("Baffle_DB"); } }
            public double Frequency { get { return _Frequency; } set { if (_Frequency == value) return; _Frequency = value; OnPropertyChanged("Frequency"); } }
            public double Phase { get { return _Phase; } set { if (_Phase == value) return; _Phase = value; OnPropertyChanged("Phase"); } }
            public bool CanMerge { get { return _CanMerge; } set { if (_CanMerge == value) return; _CanMerge = value; OnPropertyChanged("CanMerge"); } }
            public bool CanNF { get { return _CanNF; } set { if (_CanNF == value) return; _CanNF = value; OnPropertyChanged("CanNF"); } }
            public bool CanBaffle { get { return _CanBaffle; } set { if (_CanBaffle == value) return; _CanBaffle = value; OnPropertyChanged("CanBaffle"); } }
            public bool CanPort { get { return _CanPort; } set { if (_CanPort == value) return; _CanPort = value; OnPropertyChanged("CanPort"); } }
            /// <summary>
            /// InputChanged is raised first, so a listener that reacts to CanMerge or Frequency
            /// still sees FR_Total as it was before Process. Process then recomputes and raises
            /// OutputChanged, and PropertyChanged for the bindings comes last.
            /// </summary>
            public void OnPropertyChanged(string propertyName)
            {
                OnInputChanged(propertyName);
                Process(propertyName);
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Results of Process: the three components after their dB gain, and FR_Total, the
            /// combined sum. Each is null when its file failed to load or its flag turned it off.
            /// </summary>
            public TransferFunction FR_Nearfield;
            public TransferFunction FR_Baffle;
            public TransferFunction FR_Port;
            public TransferFunction FR_Total;
            /// <summary>
            /// Unscaled imports, kept so that a gain or enable change can rescale without reading
            /// the file again.
            /// </summary>
            TransferFunction IN_FR_Nearfield;
            TransferFunction IN_FR_Baffle;
            TransferFunction IN_FR_Port;
            /// <summary>
            /// Reads a response file, resamples it onto Sequences.FreqDisplay and converts it to
            /// complex form. Any exception returns null, for example from a missing path, and
            /// Process treats null as no component.
            /// </summary>
            public TransferFunction Import(String f)
            {
                try
                {
                    FrequencyResponse FR = ResponseIO.Simplify(ResponseIO.Import(f), Sequences.FreqDisplay);
                    FR.CalcResponse();
                    return new TransferFunction(FR.Response);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Handles one changed property name in passes: reimport a changed file, reapply gain
            /// when a dB value or flag changes, and clear a component whose flag was turned off.
            /// Then, for any property name, it rebuilds FR_Total. Gain is converted from dB to
            /// linear: 6 dB gives 10^(6/20), about 1.995, and -6 dB about 0.501.
            /// </summary>
            public void Process(String changeProp)
            {
                // A newly chosen file is scaled and stored even when its Can flag is off; the flag
                // gates only the rescale passes and the sum.
                if (changeProp == "NF")
                {
                    IN_FR_Nearfield = Import(NF);
                    if (IN_FR_Nearfield != null)
                        FR_Nearfield = IN_FR_Nearfield * Math.Pow(10, NF_DB / 20); else
                        FR_Nearfield = null;
                    OnOutputChanged("FR_Nearfield");
                }
                if (changeProp == "Baffle")
                {
                    IN_FR_Baffle = Import(Baffle);
                    if (IN_FR_Baffle != null)
                        FR_Baffle = IN_FR_Baffle * Math.Pow(10, Baffle_DB / 20); else
                        FR_Baffle = null;
                    OnOutputChanged("FR_Baffle");
                }
                if (changeProp == "Port")
                {
                    IN_FR_Port = Import(Port);
                    if (IN_FR_Port != null)
                        FR_Port = IN_FR_Port * Math.Pow(10, Port_DB / 20); else
                        FR_Port = null;
                    OnOutputChanged("FR_Port");
                }

                // Rescaling starts from the cached import. A change to NF_DB while CanNF is false
                // leaves FR_Nearfield as it is until the flag turns on again, which reaches this
                // branch through the CanNF name.
                if (changeProp == "NF_DB" || changeProp == "CanNF")
                {
                    if (IN_FR_Nearfield != null && CanNF)
                    {
                        FR_Nearfield = IN_FR_Nearfield * Math.Pow(10, NF_DB / 20);
                        OnOutputChanged("FR_Nearfield");
                    }
                }
                if (changeProp == "Baffle_DB" || changeProp == "CanBaffle")
                {
                    if (IN_FR_Baffle != null && CanBaffle)
                    {
                        FR_Baffle = IN_FR_Baffle * Math.Pow(10, Baffle_DB / 20);
                        OnOutputChanged("FR_Baffle");
                    }
                }
                if (changeProp == "Port_DB" || changeProp == "CanPort")
                {
                    if (IN_FR_Port != null && CanPort)
                    {
                        FR_Port = IN_FR_Port * Math.Pow(10, Port_DB / 20);
                        OnOutputChanged("FR_Port");
                    }
                }

                // These run after the rescale passes, which do nothing while the flag is false, so
                // turning a flag off always ends with a null component.
                if (changeProp == "CanBaffle" && !CanBaffle)
                { FR_Baffle = null; OnOutputChanged("FR_Baffle"); }
                if (changeProp == "CanPort" && !CanPort)
                { FR_Port = null; OnOutputChanged("FR_Port");}
                if (changeProp == "CanNF" && !CanNF)
                { FR_Nearfield = null; OnOutputChanged("FR_Nearfield"); }

                // With no near-field response there is no sum. When CanNF is false but
                // FR_Nearfield is set, neither branch runs and FR_Total keeps its previous value.
                if (FR_Nearfield == null)
                { FR_Total = null; OnOutputChanged("FR_Total"); }
                // The sum starts from the near-field response. The baffle response multiplies it
                // as a transfer function, and the port response is added, or subtracted when
                // Port_INV is set, on complex values so that relative phase counts.
                if (CanNF && FR_Nearfield != null)
                {
                    TransferFunction result = new TransferFunction(FR_Nearfield);
                    if (CanBaffle && FR_Baffle != null)
                    {
                        result *= FR_Baffle;
                    }
                    if (CanPort && FR_Port != null)
                    {
                        if (Port_INV)
                            result -= FR_Port; else
                            result += FR_Port;
                    }

                    // Index i assumes the response lies on Sequences.FreqDisplay, which Import
                    // guarantees. The added phase is 2π·d/λ, with Phase in mm. At 1000 Hz and a
                    // sound speed of 343 m/s, λ is 0.343 m, so 100 mm adds about 1.83 rad. Invert
                    // adds another π, at any distance.
                    if (Phase != 0 || Phase_INV)
                        result.Response = result.Response.Select((a, i) => Complex.FromPolarCoordinates(
                                a.Magnitude,
                                a.Phase + (Phase_INV ? Math.PI : 0) + 2 * Math.PI * (Phase / 1000) / (Constants.SoundSpeed / Sequences.FreqDisplay[i]))
                                ).ToArray();


                    // Raising FR_Total reaches MergeSettings_OutputChanged, which plots it and
                    // reruns the frequency pipeline from the Merge stage.
                    FR_Total = result;
                    OnOutputChanged("FR_Total");
                }
                
            }
        }

        /// <summary>
        /// Bound settings of the control. Each setter records in ChangeLevel or ChangeLevel_IMP the
        /// earliest stage it affects, then raises its change. The level is assigned, not lowered,
        /// so two changes with no refresh between them leave only the later level.
        /// </summary>
        [Serializable]
        public class DriverImportSettings : ChangesNotifier, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Flat impedance, 8 by default, used only when the impedance file cannot be read, so
            /// it reruns the impedance Input stage. With compensation on, it also reruns
            /// compensation of the frequency response.
            /// </summary>
            double _Dummy_Impedance = 8;
            public double Dummy_Impedance { get { return _Dummy_Impedance; } set { if (_Dummy_Impedance == value) return; _Dummy_Impedance = value; ChangeLevel_IMP = FR_Change.Input; if (FR_Compensation) ChangeLevel = FR_Change.Compensation; OnPropertyChanged("Dummy_Impedance"); } }
            public DriverImport.FR_Change ChangeLevel;
            public DriverImport.FR_Change ChangeLevel_IMP;
            String _FR_File = "";
            public String FR_File { get { return _FR_File; } set { if (_FR_File == value) return; _FR_File = value; ChangeLevel = FR_Change.Input; OnPropertyChanged("FR_File"); } }
            double _FR_Smoothing;
            public double FR_Smoothing { get { return _FR_Smoothing; } set {  if (_FR_Smoothing == value) return;  _FR_Smoothing = value; ChangeLevel = FR_Change.Smoothing; OnPropertyChanged("FR_Smoothing"); } }
            double _FR_Offset_MM;
            public double FR_Offset_MM { get { return _FR_Offset_MM; } set {  if (_FR_Offset_MM == value) return;  _FR_Offset_MM = value; ChangeLevel = FR_Change.Offset; OnPropertyChanged("FR_Offset_MM"); } }
            double _FR_Offset_DB;
            public double FR_Offset_DB { get { return _FR_Offset_DB; } set { if (_FR_Offset_DB == value) return; _FR_Offset_DB = value; ChangeLevel = FR_Change.Offset; OnPropertyChanged("FR_Offset_DB"); } }
            bool _FR_Smooth_Power = true;
            public bool FR_Smooth_Power { get { return _FR_Smooth_Power; } set { if (_FR_Smooth_Power == value) return; _FR_Smooth_Power = value; ChangeLevel = FR_Change.Smoothing; OnPropertyChanged("FR_Smooth_Power"); } }
            bool _FR_Smooth_Complex;
            public bool FR_Smooth_Complex { get { return _FR_Smooth_Complex; } set { if (_FR_Smooth_Complex == value) return; _FR_Smooth_Complex = value; ChangeLevel = FR_Change.Smoothing; OnPropertyChanged("FR_Smooth_Complex"); } }
            bool _FR_Phase_Invert;
            public bool FR_Phase_Invert { get { return _FR_Phase_Invert; } set { if (_FR_Phase_Invert == value) return; _FR_Phase_Invert = value; ChangeLevel = FR_Change.Phase; OnPropertyChanged("FR_Phase_Invert"); } }
            bool _FR_Phase_File = true;
            public bool FR_Phase_File { get { return _FR_Phase_File; } set { if (_FR_Phase_File == value) return; _FR_Phase_File = value; ChangeLevel = FR_Change.Phase; OnPropertyChanged("FR_Phase_File"); } }
            bool _FR_Phase_Minimal;
            public bool FR_Phase_Minimal { get { return _FR_Phase_Minimal; } set { if (_FR_Phase_Minimal == value) return; _FR_Phase_Minimal = value; ChangeLevel = FR_Change.Phase; OnPropertyChanged("FR_Phase_Minimal"); } }
            /// <summary>
            /// Series capacitance for compensation in microfarads, because Compensate appends E-06;
            /// 4.7 becomes 4.7E-06. A value of zero skips compensation.
            /// </summary>
            double _FR_HP_CompensationValue = 4.7;
            public double FR_HP_CompensationValue { get { return _FR_HP_CompensationValue; } set { if (_FR_HP_CompensationValue == value) return; _FR_HP_CompensationValue = value; ChangeLevel = FR_Change.Compensation; OnPropertyChanged("FR_HP_CompensationValue"); } }
            bool _FR_Compensation;
            public bool FR_Compensation { get { return _FR_Compensation; } set { if (_FR_Compensation == value) return; _FR_Compensation = value; ChangeLevel = FR_Change.Compensation; OnPropertyChanged("FR_Compensation"); } }
            String _IMP_File = "";
            /// <summary>
            /// Impedance setters also set ChangeLevel to Compensation when compensation is on,
            /// because the compensated frequency response depends on the impedance. With
            /// compensation off, ChangeLevel is left as it is.
            /// </summary>
            public String IMP_File { get { return _IMP_File; } set { if (_IMP_File == value) return; _IMP_File = value; ChangeLevel_IMP = FR_Change.Input; if (FR_Compensation) ChangeLevel = FR_Change.Compensation; OnPropertyChanged("IMP_File"); } }
            double _IMP_Smoothing;
            public double IMP_Smoothing { get { return _IMP_Smoothing; } set {  if (_IMP_Smoothing == value) return; _IMP_Smoothing = value; ChangeLevel_IMP = FR_Change.Smoothing; if (FR_Compensation) ChangeLevel = FR_Change.Compensation; OnPropertyChanged("IMP_Smoothing"); } }
            bool _IMP_Smooth_Power = true;
            public bool IMP_Smooth_Power { get { return _IMP_Smooth_Power; } set { if (_IMP_Smooth_Power == value) return; _IMP_Smooth_Power = value; ChangeLevel_IMP = FR_Change.Smoothing; if (FR_Compensation) ChangeLevel = FR_Change.Compensation; OnPropertyChanged("IMP_Smooth_Power"); } }
            bool _IMP_Smooth_Complex;
            public bool IMP_Smooth_Complex { get { return _IMP_Smooth_Complex; } set { if (_IMP_Smooth_Complex == value) return; _IMP_Smooth_Complex = value; ChangeLevel_IMP = FR_Change.Smoothing; if (FR_Compensation) ChangeLevel = FR_Change.Compensation; OnPropertyChanged("IMP_Smooth_Complex");}}
            /// <summary>
            /// This setter has no equality check. The control also raises this name directly to
            /// force a refresh after merge changes.
            /// </summary>
            MergeSettings _mergeSettings;
            public MergeSettings mergeSettings { get { return _mergeSettings; } set { _mergeSettings = value; OnPropertyChanged("mergeSettings"); } }

            /// <summary>
            /// InputChanged goes out before PropertyChanged, and the control refreshes from
            /// PropertyChanged.
            /// </summary>
            public void OnPropertyChanged(string propertyName)
            {
                OnInputChanged(propertyName);
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Input side is Settings, which raises InputChanged when replaced. Each TransferFunction
        /// property raises OutputChanged on every assignment, and the control redraws from that.
        /// The Calc values lie on Sequences.FreqCalc and the Display values on
        /// Sequences.FreqDisplay.
        /// </summary>
        [Serializable]
        public class DriverImportModel: ChangesNotifier
        {
            DriverImportSettings _Settings = new DriverImportSettings();
            public DriverImportSettings Settings { get { return _Settings; } set { _Settings = value; OnInputChanged("Settings"); } }
             
            public TransferFunction _FR_Display;
            public TransferFunction _FR_Calc;
            public TransferFunction _IMP_Display;
            public TransferFunction _IMP_Calc;


            public TransferFunction FR_Display { get { return _FR_Display; } set { _FR_Display = value; OnOutputChanged("FR_Display"); } }
            public TransferFunction FR_Calc { get { return _FR_Calc; } set { _FR_Calc = value; OnOutputChanged("FR_Calc"); } }
            public TransferFunction IMP_Display { get { return _IMP_Display; } set { _IMP_Display = value; OnOutputChanged("IMP_Display"); } }
            public TransferFunction IMP_Calc { get { return _IMP_Calc; } set { _IMP_Calc = value; OnOutputChanged("IMP_Calc"); } }
        }

        /// <summary>
        /// Builds only the visuals; with no DATA, none of the handlers below are wired.
        /// </summary>
        public DriverImport()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs for every settings change, and each refresh returns at once when its level is NONE.
        /// Impedance goes first because RefreshThings may compensate with DATA.IMP_Calc and
        /// DATA.IMP_Display.
        /// </summary>
        void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshThings_IMP();
            RefreshThings();

        }

        /// <summary>
        /// Wires the control to a model and draws any merge layers the model holds. It then either
        /// plots the stored results or forces a full rebuild.
        /// </summary>
        public DriverImport(String name, DriverImportModel data)
        {
            InitializeComponent();
            // Gives the plotter the display grid when no frequencies were set.
            if (ap.DefaultFreq == null)
                ap.DefaultFreq = Sequences.FreqDisplay;
            // WPF radio buttons that share a GroupName act as one group across the window, so a
            // fresh GUID keeps the smoothing and phase choices of each control instance separate.
            String x = Guid.NewGuid().ToString();
            FR_Smooth_Complex.GroupName = "a" + x;
            FR_Smooth_Power.GroupName = "a" + x;
            FR_Phase_File.GroupName = "b" + x;
            FR_Phase_Minimal.GroupName = "b" + x;

            DATA = data;
            
            // A model with no merge settings gets an empty one, because the handlers below read
            // it.
            if (data.Settings.mergeSettings == null) data.Settings.mergeSettings = new MergeSettings();
            DATA.Name = name;

            DataContext = DATA.Settings;

            DATA.Settings.PropertyChanged += Settings_PropertyChanged;
            DATA.InputChanged += DATA_InputChanged;
            DATA.OutputChanged += DATA_OutputChanged;

            DATA.Settings.mergeSettings.OutputChanged += MergeSettings_OutputChanged;
            DATA.Settings.mergeSettings.InputChanged += MergeSettings_InputChanged;

            // Redraws the merge responses held by the model. Raising FR_Total also marks the Merge
            // level and raises the mergeSettings change, so a refresh already runs here.
            DATA.Settings.mergeSettings.OnOutputChanged("FR_Port");
            DATA.Settings.mergeSettings.OnOutputChanged("FR_Nearfield");
            DATA.Settings.mergeSettings.OnOutputChanged("FR_Baffle");
            DATA.Settings.mergeSettings.OnOutputChanged("FR_Total");

            // Missing results force a rebuild of both pipelines through DATA_InputChanged;
            // otherwise the stored results are only plotted.
            if (DATA.FR_Display == null || DATA.IMP_Display == null)
            {
                DATA.Settings.ChangeLevel_IMP = FR_Change.Input;
                DATA.Settings.ChangeLevel = FR_Change.Input;
                // DATA_InputChanged ignores the name and refreshes, so RELOAD need not match any
                // property.
                DATA.OnInputChanged("RELOAD");
            }
            else 
            {
                DATA.OnOutputChanged("IMP_Display");
                DATA.OnOutputChanged("FR_Display");
            }
        }

        /// <summary>
        /// Only CanMerge and Frequency change the splice itself; other merge inputs reach the
        /// pipeline through FR_Total in MergeSettings_OutputChanged. This runs before Process, so
        /// this refresh splices with the earlier FR_Total.
        /// </summary>
        void MergeSettings_InputChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CanMerge" || e.PropertyName == "Frequency")
            {
                DATA.Settings.ChangeLevel = FR_Change.Merge;
                DATA.Settings.OnPropertyChanged("mergeSettings");
            }
        }

        /// <summary>
        /// Maps each MergeSettings output to its own plot layer and clears the layer when the
        /// output is null. Only FR_Total goes on to rerun the frequency pipeline from the Merge
        /// stage.
        /// </summary>
        void MergeSettings_OutputChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "FR_Nearfield")
            {
                if (DATA.Settings.mergeSettings.FR_Nearfield != null)
                    ap.SetLayer("_1Nearfield", Brushes.Red, Brushes.Transparent, DATA.Settings.mergeSettings.FR_Nearfield.Response);
                else
                    ap.ClearLayer("_1Nearfield");
                ap.Refresh();
            }
            if (e.PropertyName == "FR_Port")
            {
                if (DATA.Settings.mergeSettings.FR_Port != null)
                    ap.SetLayer("_5Port", Brushes.Orange, Brushes.Transparent, DATA.Settings.mergeSettings.FR_Port.Response);
                else
                    ap.ClearLayer("_5Port");
                ap.Refresh();
            }
            if (e.PropertyName == "FR_Baffle")
            {
                if (DATA.Settings.mergeSettings.FR_Baffle != null)
                    ap.SetLayer("_3Baffle", Brushes.HotPink, Brushes.Transparent, DATA.Settings.mergeSettings.FR_Baffle.Response);
                else
                    ap.ClearLayer("_3Baffle");
                ap.Refresh();

            }

            if (e.PropertyName == "FR_Total")
            {
                if (DATA.Settings.mergeSettings.FR_Total != null)
                    ap.SetLayer("_7Merge_Response", Brushes.Blue, Brushes.LightSteelBlue, DATA.Settings.mergeSettings.FR_Total.Response);
                else
                    ap.ClearLayer("_7Merge_Response");
                ap.Refresh();
                DATA.Settings.ChangeLevel = FR_Change.Merge;
                DATA.Settings.OnPropertyChanged("mergeSettings");
            }
        }

        /// <summary>
        /// Plots the display results only. Changes to FR_Calc and IMP_Calc are ignored, and a null
        /// display leaves its old layer on the plot.
        /// </summary>
        void DATA_OutputChanged(object sender, PropertyChangedEventArgs e)
        {
            if (DATA.FR_Display != null)
                if (e.PropertyName == "FR_Display")
                {
                    ap.SetLayer("_8Response", Brushes.Black, Brushes.Gray, DATA.FR_Display.Response);
                    ap.Refresh();
                }

            if (DATA.IMP_Display != null)
                if (e.PropertyName == "IMP_Display")
                {
                    ap.SetLayer("_9Impedance", Brushes.Green, Brushes.DarkGreen, DATA.IMP_Display.Response, AudioPlotter.GraphTypes.HP_Response);
                    ap.Refresh();
                }
        }

        /// <summary>
        /// Runs for model input changes such as RELOAD, with impedance first for the same reason as
        /// in Settings_PropertyChanged.
        /// </summary>
        void DATA_InputChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshThings_IMP();
            RefreshThings();
        }

        

        /// <summary>
        /// ValueChanged can fire while the XAML loads, before both named elements exist, hence the
        /// null checks. The text is the distance divided by Constants.SoundSpeed: with 343, 100 mm
        /// shows (0.2915mS).
        /// </summary>
        private void FR_Offset_MM_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if(FR_Offset_MM!=null && FR_Offset_MS!=null )
            {
                if (FR_Offset_MM.Value.HasValue)
                FR_Offset_MS.Text = "(" + ((double)FR_Offset_MM.Value.Value/Constants.SoundSpeed).ToString("N4") + "mS)";

            }

        }

        /// <summary>
        /// Divides a response by the solved result of a circuit in which a capacitor of val
        /// microfarads sits in series between source V01 and driver S01, with the driver given the
        /// impedance IMP. F, FR and IMP must lie on the same grid, since Zip pairs points by index
        /// and stops at the shorter array.
        /// </summary>
        private TransferFunction Compensate(Double[] F, Complex[] FR, Complex[] IMP, double val)
        {
            
            //construct model
            if(Math.Abs(sfr_val-val)>0.01)
                sfr = null;
            if (sfr == null)
            {
                sfr_val = val;
                // In this PADS netlist, net 0 joins V01.2 and S01.2, N01 joins C01.1 to V01.1, and
                // N02 joins C01.2 to S01.1, which puts C01 in series with the driver.
                String netl = "*PART*" + "\r\n" +
            "S01	8	8" + "\r\n" +
            "V01	1	1" + "\r\n" +
            "C01	" + val.ToString() + "E-06	0..0.0002" + "\r\n" +
            "*NET*" + "\r\n" +
            "*SIGNAL* 0" + "\r\n" +
            "V01.2 S01.2" + "\r\n" +
            "*SIGNAL* N01" + "\r\n" +
            "C01.1 V01.1" + "\r\n" +
            "*SIGNAL* N02" + "\r\n" +
            "C01.2 S01.1";
                sfr = new Solver(netl.Split(("\r\n").ToCharArray()), NetListFormat.PADS);
            }
            // Finds the driver by its S designator. Impedance is set and the solver prepared again
            // on every call, because IMP can change while the circuit stays cached.
            Element sp = sfr.Elements.Where(a => a.Designator.StartsWith("S")).First();
            sp.SetImpedance(IMP);
            sfr.PrepareSolver();
            sfr.RebuildStaticMatrix();
            Complex[] res = sfr.SolveFor(sp, F);
            // Each FR point is divided by the solver result at the same frequency.
            var compensate_FR = FR.Zip(res, (a, b) => a / b).ToArray();

            return new TransferFunction(compensate_FR);

        }

        



        

        /// <summary>
        /// Rebuilds the frequency pipeline from DATA.Settings.ChangeLevel onward and publishes
        /// FR_Calc and FR_Display. A stage block runs when the level is at or below its enum value,
        /// and a skipped stage keeps its cached result.
        /// </summary>
        void RefreshThings()
        {
            if (DATA.Settings.ChangeLevel == FR_Change.NONE) return;
            // Later stages read the cached earlier ones, so before the first import the level is
            // forced to Input.
            if (fr_import == null)
                DATA.Settings.ChangeLevel = FR_Change.Input;

            // An unreadable FR_File yields a flat 0 magnitude with zero phase on the display grid,
            // so the later stages still have data.
            if (DATA.Settings.ChangeLevel <= FR_Change.Input)
                try { fr_import = ResponseIO.Import(DATA.Settings.FR_File); }
                catch (Exception) { fr_import = new FrequencyResponse { HasMagnitude = true, Frequency = Sequences.FreqDisplay, Magnitude = Sequences.FreqDisplay.Select(a => 0.0).ToArray(), Phase = Sequences.FreqDisplay.Select(a => 0.0).ToArray() }; }


            if (DATA.Settings.ChangeLevel <= FR_Change.Smoothing)
            {
                // A smoothing width of 0 or less passes the import through. The Complex flag picks
                // the smoothing mode, and Power is its radio-button alternative.
                if (DATA.Settings.FR_Smoothing > 0)
                    fr_smooth = ResponseIO.SmoothComplex(fr_import, DATA.Settings.FR_Smoothing, DATA.Settings.FR_Smooth_Complex);
                else
                    fr_smooth = fr_import;
            }

            if (DATA.Settings.ChangeLevel <= FR_Change.Phase)
            {
                // Minimal phase derives the phase with ResponseIO.HilbertPhase; otherwise the
                // phase from the file, after any smoothing, is kept.
                if (DATA.Settings.FR_Phase_Minimal)
                    fr_phase = ResponseIO.HilbertPhase(fr_smooth);
                else
                    fr_phase = fr_smooth;
            }

            // Resamples onto the display grid on every refresh, even when the phase stage was
            // skipped, and reassigns fr_phase. The merge below reads fr_phase by its own
            // frequencies.
            fr_phase = ResponseIO.Simplify(fr_phase, Sequences.FreqDisplay);

            if (DATA.Settings.ChangeLevel <= FR_Change.Merge)
            {
                
                // Merging needs CanMerge, a total from MergeSettings and a splice frequency above
                // 30 Hz; otherwise fr_phase passes through.
                if (DATA.Settings.mergeSettings.CanMerge && DATA.Settings.mergeSettings.FR_Total!=null && DATA.Settings.mergeSettings.Frequency>30)
                {
                    Double frq = DATA.Settings.mergeSettings.Frequency;
                    List<Double> npF = new List<Double>();
                    List<Double> npH = new List<Double>();
                    List<Double> npP = new List<Double>();

                    // Below the splice, points come from FR_Total, whose index matches
                    // Sequences.FreqDisplay. Its complex values are turned into dB and degrees to
                    // fit the fields of fr_phase. The loop stops at the first display frequency at
                    // or above frq, which relies on a rising grid.
                    for (int i = 0; i < DATA.Settings.mergeSettings.FR_Total.Response.Length; i++)
                        if (Sequences.FreqDisplay[i] < frq)
                        {
                            npF.Add(Sequences.FreqDisplay[i]);
                            npH.Add(20 * Math.Log10(DATA.Settings.mergeSettings.FR_Total.Response[i].Magnitude));
                            npP.Add(DATA.Settings.mergeSettings.FR_Total.Response[i].Phase * 180 / Math.PI);
                        }
                        else
                            break;

                    // At and above frq the main measurement is used as it is. With frq at 200, a
                    // point at 150 comes from the near-field sum and a point at 200 from the file;
                    // levels at the join are taken as given.
                    for (int i = 0; i < fr_phase.Frequency.Length; i++)
                        if (fr_phase.Frequency[i]>=frq)
                        {
                             npF.Add(fr_phase.Frequency[i]);
                             npH.Add(fr_phase.Magnitude[i]);
                             npP.Add(fr_phase.Phase[i]);
                        }
                        
                    fr_merge = new FrequencyResponse { Frequency = npF.ToArray(), Magnitude = npH.ToArray(), Phase = npP.ToArray(), HasMagnitude = true };
                } else
                    fr_merge = fr_phase;
            }

            // Applies FR_Offset_DB, FR_Offset_MM and the invert flag to the merged response. The
            // Compensation level skips this step and reuses fr_output.
            if (DATA.Settings.ChangeLevel <= FR_Change.Offset)
                fr_output = ResponseIO.Offset(fr_merge, DATA.Settings.FR_Offset_DB, DATA.Settings.FR_Offset_MM, DATA.Settings.FR_Phase_Invert);

            // The level is kept for the compensation test and cleared before the results are
            // assigned, so the settings show no pending work while output listeners run.
            FR_Change level = DATA.Settings.ChangeLevel;
            DATA.Settings.ChangeLevel = FR_Change.NONE;
            // Both grids are rebuilt from fr_output on every refresh, so compensation always
            // starts from uncompensated data and does not stack.
            TransferFunction FR_Calc = new TransferFunction(ResponseIO.Simplify(fr_output, Sequences.FreqCalc).GetComplex());
            TransferFunction FR_Display = new TransferFunction(ResponseIO.Simplify(fr_output, Sequences.FreqDisplay).GetComplex());

            // Every level other than NONE passes this test. So with compensation on and a nonzero
            // value, each refresh compensates using the impedance that RefreshThings_IMP has
            // already published.
            if (level <= FR_Change.Compensation)
                if (DATA.Settings.FR_Compensation)
                    if (DATA.Settings.FR_HP_CompensationValue != 0)
                    {
                        FR_Calc = Compensate(Sequences.FreqCalc, FR_Calc.Response, DATA.IMP_Calc.Response, DATA.Settings.FR_HP_CompensationValue);
                        FR_Display = Compensate(Sequences.FreqDisplay, FR_Display.Response, DATA.IMP_Display.Response, DATA.Settings.FR_HP_CompensationValue);

                    }
            DATA.FR_Calc = FR_Calc;
            DATA.FR_Display = FR_Display;
        }

        

        /// <summary>
        /// Uses the same staged scheme for impedance with ChangeLevel_IMP, which has only the Input
        /// and Smoothing stages. Resampling onto both grids and publishing happen on every call not
        /// stopped by NONE.
        /// </summary>
        void RefreshThings_IMP()
        {
            if (DATA.Settings.ChangeLevel_IMP == FR_Change.NONE) return;
            if (imp_import==null)
                DATA.Settings.ChangeLevel_IMP = FR_Change.Input;

            if (DATA.Settings.ChangeLevel_IMP <= FR_Change.Input)
            {
                // An unreadable IMP_File gives a flat Dummy_Impedance with zero phase. The
                // smoothing branch reads its result back from Amplitude, and the code keeps
                // Magnitude and Amplitude equal at each stage by copying.
                try { imp_import = ResponseIO.Import(DATA.Settings.IMP_File); }
                catch (Exception) { imp_import = new FrequencyResponse { HasMagnitude = true, Frequency = Sequences.FreqDisplay, Magnitude = Sequences.FreqDisplay.Select(a => DATA.Settings.Dummy_Impedance).ToArray(), Phase = Sequences.FreqDisplay.Select(a => 0.0).ToArray() }; }
                imp_import.Amplitude = imp_import.Magnitude;
                imp_import.HasAmplitude = true;
            }

            if (DATA.Settings.ChangeLevel_IMP <= FR_Change.Smoothing)
            {
                if (DATA.Settings.IMP_Smoothing > 0)
                {
                    imp_smooth = ResponseIO.SmoothComplex(imp_import, DATA.Settings.IMP_Smoothing, DATA.Settings.IMP_Smooth_Complex);
                    imp_smooth.Magnitude = imp_smooth.Amplitude;
                    imp_smooth.HasMagnitude = true;
                }
                else
                {
                    imp_smooth = imp_import;
                }
            }
            // Each resampled copy gets the same Magnitude-to-Amplitude copy before GetComplex
            // builds the published values.
            FrequencyResponse fr_inter = ResponseIO.Simplify(imp_smooth, Sequences.FreqCalc);
            fr_inter.Amplitude = fr_inter.Magnitude;
            fr_inter.HasAmplitude = true;

            FrequencyResponse fr_disp = ResponseIO.Simplify(imp_smooth, Sequences.FreqDisplay);
            fr_disp.Amplitude = fr_disp.Magnitude;
            fr_disp.HasAmplitude = true;

            // Cleared before publishing, as in RefreshThings.
            DATA.Settings.ChangeLevel_IMP = FR_Change.NONE;
            DATA.IMP_Calc = new TransferFunction(fr_inter.GetComplex());
            DATA.IMP_Display = new TransferFunction(fr_disp.GetComplex());

           
        }

        /// <summary>
        /// Puts the chosen path in the IMP_File box; a cancelled dialog changes nothing.
        /// </summary>
        private void IMP_File_Select_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.RestoreDirectory = true;

            if (fileDialog.ShowDialog() == true)
            {
                IMP_File.Text = fileDialog.FileName;
            }
        }

        /// <summary>
        /// Puts the chosen path in the frequency-response file box, following the same pattern.
        /// </summary>
        private void FR_File_Select_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.RestoreDirectory = true;

            if (fileDialog.ShowDialog() == true)
            {
                FR_File.Text = fileDialog.FileName;
            }
        }

        /// <summary>
        /// Puts the chosen path in the near-field box of the merge section.
        /// </summary>
        private void Merge_NF_Select_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.RestoreDirectory = true;

            if (fileDialog.ShowDialog() == true)
            {
                Merge_NF.Text = fileDialog.FileName;
            }

        }

        /// <summary>
        /// Puts the chosen path in the port box of the merge section.
        /// </summary>
        private void Merge_Port_Select_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.RestoreDirectory = true;

            if (fileDialog.ShowDialog() == true)
            {
                Merge_Port.Text = fileDialog.FileName;
            }
        }

        /// <summary>
        /// Puts the chosen path in the baffle box of the merge section.
        /// </summary>
        private void Merge_Baffle_Select_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.RestoreDirectory = true;

            if (fileDialog.ShowDialog() == true)
            {
                Merge_Baffle.Text = fileDialog.FileName;
            }
        }
    }
}
