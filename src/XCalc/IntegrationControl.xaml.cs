/*
 * A WPF control that overlays the summed response of two drivers on measured reference responses,
 * and can search for the gain, delay and polarity of D1 that best match those references. The
 * nested model holds the reference file paths, the series high-pass capacitor and the polarity
 * flags, and the control handles its input changes by reloading references or discarding the
 * solved filter. Output events from both drivers and both reference imports go to
 * Drivers_OutputChanged. That handler solves the capacitor filter with the SPICE solver when
 * needed, sums the two responses and redraws the chart. Model changes call
 * D1.OnOutputChanged("FR_Display") to ask for the same redraw. AutoTune works on the calc
 * frequency grid, using a filter solved next to the display one, and writes its result into D1's
 * settings.
 */
namespace XCalc
{
	using milaNo.SPICE;
	using milaNo.Tools;
	using milaNo.Tools.Filters;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.ComponentModel;
	using System.Linq;
	using System.Numerics;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Media;
	using System.Windows.Media.Media3D;
	using System.Windows.Controls;
	using MathNet.Numerics;

	/// <summary>
	/// Interaction logic for IntegrationControl.xaml
	/// </summary>
	public partial class IntegrationControl : UserControl
	{
		/// <summary>
		/// Each setter stores its value and passes the property name to OnPropertyChanged, so these
		/// strings must match the names that bindings and DATA_InputChanged test for.
		/// </summary>
		public class IntegrationControlModel : ChangesNotifier, INotifyPropertyChanged
		{
			private string _Driver_High;
			public string Driver_High
			{
				get { return _Driver_High; }
				set
				{
					_Driver_High = value;
					this.OnPropertyChanged("Driver_High");

				}
			}

			private string _Driver_Low;
			public string Driver_Low
			{
				get { return _Driver_Low; }
				set
				{
					_Driver_Low = value;
					this.OnPropertyChanged("Driver_Low");

				}
			}


			private string _File_Direct;
			public string File_Direct
			{
				get { return _File_Direct; }
				set
				{
					_File_Direct = value;
					this.OnPropertyChanged("File_Direct");
				}
			}

			private string _File_Reverse;
			public string File_Reverse
			{
				get { return _File_Reverse; }
				set
				{
					_File_Reverse = value; 
					this.OnPropertyChanged("File_Reverse");
				}
			}

            private double _HighPassCapacitor = 4.7;
            public double HighPassCapacitor
            {
                get { return _HighPassCapacitor; }
                set
                {
                    _HighPassCapacitor = value;
                    this.OnPropertyChanged("HighPassCapacitor");
                }
            }

            private bool _HasHighPassCapacitor = true; //by default
            public bool HasHighPassCapacitor
            {
                get { return _HasHighPassCapacitor; }
                set
                {
                    _HasHighPassCapacitor = value;
                    this.OnPropertyChanged("HasHighPassCapacitor");
                }
            }

            /// <summary>
            /// Chooses which reference file is drawn: true shows the direct file, false the reverse
            /// one.
            /// </summary>
            private bool _DirectPolarity = true;
            public bool DirectPolarity
            {
                get { return _DirectPolarity; }
                set { 
                    _DirectPolarity = value; 
                    this.OnPropertyChanged("DirectPolarity");
                }
            }
            private bool _ReversePolarity=false;


            public bool ReversePolarity
            {
                get { return _ReversePolarity; }
                set { _ReversePolarity = value;
                    this.OnPropertyChanged("ReversePolarity");
                }
            }

			public void OnPropertyChanged(string propertyName)
			{
                // ReversePolarity is the one name not passed to the base input notification; it
                // still raises PropertyChanged for bindings.
                if (propertyName != "ReversePolarity")
                { 
                base.OnInputChanged(propertyName); 
                }

                if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				}
			}

            public event PropertyChangedEventHandler PropertyChanged;


            public IntegrationControlModel() : base()
            {
            }
        }

        private IntegrationControlModel DATA;
        Dictionary<string, DriverImport.DriverImportModel> Drivers;

        /// <summary>
        /// name must hold two keys joined by '+': the first key is used for D1's import and the
        /// second for D2's; a name with no '+' makes the index [1] throw.
        /// </summary>
        public IntegrationControl(string name, IntegrationControlModel model, DriverImport.DriverImportModel d1, DriverImport.DriverImportModel d2)
        {
            this.DATA = model;
            DATA.Name = name;
            DATA.InputChanged += DATA_InputChanged;
            this.InitializeComponent();
            // WPF groups radio buttons by GroupName across the window, so a fresh GUID suffix
            // keeps this instance's three pairs apart from other instances of the control.
            string gr = System.Guid.NewGuid().ToString();
            this.RB1.GroupName = "a" + gr;
            this.RB2.GroupName = "a" + gr;
            this.RB3.GroupName = "b" + gr;
            this.RB4.GroupName = "b" + gr;
            this.RB5.GroupName = "c" + gr;
            this.RB6.GroupName = "c" + gr;

            // The imports get the driver keys the pair was opened under ("Tweeter+Midrange"), as
            // the Drivers tab gives them.
            D1 = d1; 
            DD1 = new DriverImport(name.Split('+')[0], D1);
            D1.OutputChanged += Drivers_OutputChanged;
            // GB2 shows D1's settings and GB1 shows D2's.
            this.GB2.DataContext = D1.Settings;
            this.GB2.Header = D1.Name;

            D2 = d2; 
            DD2 = new DriverImport(name.Split('+')[1], D2);
            D2.OutputChanged += Drivers_OutputChanged;
            this.GB1.DataContext = D2.Settings;
            this.GB1.Header = D2.Name;


            // References are built after D1 is assigned because ChangeReference copies D1's
            // smoothing and phase-file settings.
            ChangeReference();

            this.GB_IN.DataContext = this.DATA;

            this.ap.DefaultFreq = Sequences.FreqDisplay;
            // Asks for the first draw; Drivers_OutputChanged returns early until both drivers have
            // a display response.
            D1.OnOutputChanged("FR_Display");
        }

        /// <summary>
        /// Replaces both reference models with new ones that point at the model's direct and
        /// reverse files. Each one reuses D1's smoothing and phase-file settings, so the references
        /// are processed like D1. Each one is also hooked to Drivers_OutputChanged.
        /// </summary>
        private void ChangeReference()
        {
            DREF1 = new DriverImport.DriverImportModel() { Settings = new DriverImport.DriverImportSettings() { FR_File = DATA.File_Direct, FR_Smoothing = D1.Settings.FR_Smoothing, FR_Phase_File = D1.Settings.FR_Phase_File, FR_Smooth_Complex = D1.Settings.FR_Smooth_Complex, FR_Smooth_Power = D1.Settings.FR_Smooth_Power } };
            DREF1.OutputChanged += Drivers_OutputChanged;

            DREF2 = new DriverImport.DriverImportModel() { Settings = new DriverImport.DriverImportSettings() { FR_File = DATA.File_Reverse, FR_Smoothing = D1.Settings.FR_Smoothing, FR_Phase_File = D1.Settings.FR_Phase_File, FR_Smooth_Complex = D1.Settings.FR_Smooth_Complex, FR_Smooth_Power = D1.Settings.FR_Smooth_Power } };
            DREF2.OutputChanged += Drivers_OutputChanged;

            DDREF1 = new DriverImport("DREF1", DREF1);
            DDREF2 = new DriverImport("DREF2", DREF2);
        }


        private void DATA_InputChanged(object sender, PropertyChangedEventArgs e)
        {
            // A new reference file is imported and a new capacitor solved before the redraw.
            if (e.PropertyName.StartsWith("File_")) ChangeReference();
            // Clearing the filter makes the next FR_Display redraw solve it again with the new
            // capacitor value.
            if (e.PropertyName == "HighPassCapacitor") HighPass = null;
            D1.OnOutputChanged("FR_Display");
        }


        /// <summary>
        /// Import wrappers built over D1, D2 and the two reference models.
        /// </summary>
        DriverImport          DD1;
        DriverImport          DD2;

        DriverImport          DDREF1;
        DriverImport          DDREF2;
        public DriverImport.DriverImportModel         D1;
        public DriverImport.DriverImportModel         D2;
        public DriverImport.DriverImportModel         DREF1;
        public DriverImport.DriverImportModel         DREF2;
        /// <summary>
        /// The series capacitor filter solved with D1's impedance: HighPass on the display grid for
        /// drawing, HighPass_Calc on the calc grid for AutoTune. Both are null until first solved.
        /// </summary>
        TransferFunction HighPass;
        TransferFunction HighPass_Calc;
        /// <summary>
        /// Builds a PADS netlist in which source V01 drives speaker S01 through capacitor C01 in
        /// series: N01 joins V01.1 to C01.1, N02 joins C01.2 to S01.1, and both return pins sit on
        /// net 0. The value is the model's microfarads with an E-06 suffix, so 4.7 becomes 4.7E-06.
        /// </summary>
        private void CalcHighPass()
        {            
            string s;
            s = "*PART*\r\n";
            s += "S01	8	8\r\n";
            s += "V01	1	1\r\n";
            s += "C01	" + DATA.HighPassCapacitor.ToString() + "E-06	0..0.0002\r\n";
            s += "*NET*\r\n";
            s += "*SIGNAL* 0\r\n";
            s += "V01.2 S01.2\r\n";
            s += "*SIGNAL* N01\r\n";
            s += "C01.1 V01.1\r\n";
            s += "*SIGNAL* N02\r\n";
            s += "C01.2 S01.1";

            milaNo.SPICE.Calculator.Solver solver = new milaNo.SPICE.Calculator.Solver(s.Split("\r\n".ToCharArray()), milaNo.SPICE.NetListFormat.PADS);

            // The speaker is the first element whose designator starts with S. It is given D1's
            // display impedance, and the solver is asked for the response at that element.
            milaNo.SPICE.Calculator.Element p = solver.Elements.Where(a => a.Designator.StartsWith("S")).First();
            p.SetImpedance(D1.IMP_Display.Response);

            solver.PrepareSolver();
            solver.RebuildStaticMatrix();

            var res = solver.SolveFor(p, Sequences.FreqDisplay);
            HighPass = new TransferFunction(res);


            // The same circuit is solved again with D1's calc impedance, because AutoTune indexes
            // its arrays by Sequences.FreqCalc.
            milaNo.SPICE.Calculator.Solver solverCalc = new milaNo.SPICE.Calculator.Solver(s.Split("\r\n".ToCharArray()), milaNo.SPICE.NetListFormat.PADS);

            milaNo.SPICE.Calculator.Element pCalc = solverCalc.Elements.Where(a => a.Designator.StartsWith("S")).First();
            pCalc.SetImpedance(D1.IMP_Calc.Response);

            solverCalc.PrepareSolver();
            solverCalc.RebuildStaticMatrix();

            var resCalc = solverCalc.SolveFor(pCalc, Sequences.FreqCalc);
            HighPass_Calc = new TransferFunction(resCalc);
        }

        /// <summary>
        /// Shared handler for D1, D2 and both reference models.
        /// </summary>
        private void Drivers_OutputChanged(object sender, PropertyChangedEventArgs e)
        {
            if (D1.FR_Display == null)
                return;

            if (D2.FR_Display == null)
                return;

            // With the capacitor on, nothing is drawn until D1's impedance exists, since the
            // filter needs it.
            if (D1.IMP_Display == null && DATA.HasHighPassCapacitor)
                return;

            // EndsWith matches any property name ending in IMP_Display. A new impedance re-solves
            // the filter even though this event then stops at the FR_Display check.
            if (e.PropertyName.EndsWith("IMP_Display") && DATA.HasHighPassCapacitor)
            {
                CalcHighPass();
            }

            if(!e.PropertyName.EndsWith ("FR_Display"))
            {
                return;
            }

            // Covers a filter cleared by a capacitor change, or one never solved because the
            // responses arrived before the impedance.
            if(HighPass==null && DATA.HasHighPassCapacitor)
            {
                CalcHighPass();
            }

            TransferFunction a = D1.FR_Display;
            TransferFunction b = D2.FR_Display;
            TransferFunction c;

            // Only D1 passes through the capacitor; D2 is added unfiltered. The addition is
            // complex, so a polarity or delay difference shows up as cancellation in the red sum.
            if (DATA.HasHighPassCapacitor)
            {
                c = HighPass * a + b;
            }
            else
            {
                c = a + b;
            }
            ap.SetLayer(D1.Name + "_" + D2.Name, Brushes.Red, Brushes.Transparent, c.Response);
            ap.SetLayer(D1.Name ?? "", Brushes.LightGreen, Brushes.Transparent, a.Response);
            ap.SetLayer(D2.Name ?? "", Brushes.LightBlue, Brushes.Transparent, b.Response);

            // Both references write the layer named Reference, and DirectPolarity selects which
            // file fills it.
            if (DREF1.FR_Display != null)
            {
                if(DATA.DirectPolarity)
                ap.SetLayer("Reference", Brushes.Black, Brushes.Transparent, DREF1.FR_Display.Response);
            }

            if (DREF2.FR_Display != null)
            {
                if (!DATA.DirectPolarity)
                    ap.SetLayer("Reference", Brushes.Black, Brushes.Transparent, DREF2.FR_Display.Response);
            }

            ap.Refresh();
        }

		private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{

		}

		public IntegrationControl()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Each driver's offset field shows its delay in the text block under it, as the Drivers
		/// tab does. The capacitor field shares this handler and shows nothing.
		/// </summary>
		private void FR_Offset_MM_ValueChanged(object sender, RoutedPropertyChangedEventArgs<Object> e)
		{
			TextBlock ms = sender == FR_Offset_MM ? FR_Offset_MS : sender == FR_Offset_MM1 ? FR_Offset_MS1 : null;
			// The offset is in millimetres, so mm / SoundSpeed (in m/s) gives milliseconds: with
			// 343, an offset of 343 mm shows (1.0000mS). Senders other than the two offset fields
			// map to null and are ignored.
			if (ms != null && e.NewValue != null)
				ms.Text = "(" + (Convert.ToDouble(e.NewValue) / Constants.SoundSpeed).ToString("N4") + "mS)";
		}

		private void FR_Offset_DB_ValueChanged(object sender, RoutedPropertyChangedEventArgs<Object> e)
		{

		}

		private void FR_Smooth_Power_Checked(object sender, RoutedEventArgs e)
		{

		}


        private void FR_Smooth_Complex_Checked(object sender, RoutedEventArgs e)
		{

		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{

		}




		private void button_Save_Click(object sender, RoutedEventArgs e)
		{
		}

        private void FR_File_Direct_Select_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fd = new Microsoft.Win32.OpenFileDialog();
            fd.RestoreDirectory = true;
            // Only a confirmed dialog changes the path text; cancelling leaves it as it was.
            if (fd.ShowDialog() == true)
                this.FR_File_Direct.Text = fd.FileName;
        }
        private void FR_File_Reverse_Select_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fd = new Microsoft.Win32.OpenFileDialog();
            fd.RestoreDirectory = true;
            if (fd.ShowDialog() == true)
                this.FR_File_Reverse.Text = fd.FileName;
        }

        /// <summary>
        /// Tries every gain, delay and polarity change of D1 in a fixed grid and keeps the one
        /// whose predicted sum best matches both reference measurements. Each candidate compares D1
        /// in one polarity plus D2 with the direct reference, and D1 in the opposite polarity plus
        /// D2 with the reverse reference. The score is the sum of absolute magnitude differences
        /// over the calc grid.
        /// </summary>
        private void AutoTune_Click(object sender, RoutedEventArgs e)
        {
            // Resetting the flags makes the direct reference the one shown.
            DATA.ReversePolarity = false;
            DATA.DirectPolarity = true;
            // Uses calc-grid responses; with the capacitor on, D1 is first multiplied by
            // HighPass_Calc.
            TransferFunction T1 = DATA.HasHighPassCapacitor ? HighPass_Calc * D1.FR_Calc : new TransferFunction(D1.FR_Calc);
            TransferFunction T2 = new TransferFunction(D2.FR_Calc);
            TransferFunction TR1 = new TransferFunction(DREF1.FR_Calc);
            TransferFunction TR2 = new TransferFunction(DREF2.FR_Calc);

            Result res1 = new Result();
            res1.Distance = 1e9;
            // k picks which prediction gets the extra π: k=0 flips D1 for the direct comparison
            // and k=1 for the reverse one. Over both passes that is 2 × 200 delays × 20 gains =
            // 8000 trials.
            for (var k=0;k<2;k++)
            {
                Result[] rr = new Result[200];

                // The upper bound is exclusive, so mm runs from -100 to 99. A parallelism degree
                // of one runs the iterations one at a time.
                Parallel.For(
                    -100,
                    100,
                    new ParallelOptions { MaxDegreeOfParallelism = 1 },
                    mm =>
                    {
                        Result res = new Result(); res.Distance = 1e9;

                        // db steps by 1 from -10 to 9.
                        for (double db = -10; db < 10; db++)
                        {
                            TransferFunction TA1 = new TransferFunction(
                                T1.Response.Select( (a,i) =>
                                {
                                    // Adding db to the level in decibels scales the magnitude by
                                    // 10^(db/20): db = -6 gives about 0.501.
                                    double AMP_RE = Math.Pow(10, (20 * Math.Log10(a.Magnitude) + db) / 20d);
                                    // Per-frequency phase for the trial delay:
                                    // 2π·(mm/1000)/(SoundSpeed/f), mm being a path offset in
                                    // millimetres. With a sound speed near 343
                                    // m/s, 100 mm at 1 kHz adds about 2π·0.1/0.343 ≈ 1.83 rad. The
                                    // π term flips polarity only when k is 0.
                                    double PH_RE = a.Phase + 2 * Math.PI * (mm / 1000d) / (Constants.SoundSpeed / Sequences.FreqCalc[i]) + Math.PI * (k == 0 ? 1 : 0);
                                    return Complex.FromPolarCoordinates(AMP_RE, PH_RE);
                                }
                                ).ToArray()
                                );

                            TransferFunction PR = T2 + TA1;

                            TransferFunction TA2 = new TransferFunction(
                                T1.Response.Select((a, i) =>
                                {
                                    return Complex.FromPolarCoordinates(
                                        Math.Pow(10, (20 * Math.Log10(a.Magnitude) + db) / 20d),
                                        a.Phase + 2 * Math.PI * (mm / 1000d) / (Constants.SoundSpeed / Sequences.FreqCalc[i]) + Math.PI * (k==1?1:0));
                                }
                                ).ToArray()
                                );

                            TransferFunction PR1 = T2 + TA2;

                            // A lower d means a closer match; the two comparisons count equally.
                            double d = MathNet.Numerics.Distance.SAD(PR.Magnitude, TR1.Magnitude);
                            d += MathNet.Numerics.Distance.SAD(PR1.Magnitude, TR2.Magnitude);
                        
                            // Strict less-than keeps the first of equal scores, so the lowest db
                            // wins a tie.
                            if (d < res.Distance)
                            {
                                res = new Result() { Distance = d, PH = k, MM = mm, DB = db };
                            }
                        }
                        // The slot index mm+100 maps -100..99 onto 0..199. Each mm writes only its
                        // own slot.
                        rr[mm + 100] = new Result() { Distance = res.Distance, PH = res.PH, MM = res.MM, DB = res.DB };
                        
                    });


                // res1 carries over between the two k passes, so the final result is the best over
                // both polarities, and ties keep the earlier one.
                for (int i = 0; i < 200; i++)
				{
                    if (res1.Distance > rr[i].Distance)
                    {
                        res1 = new Result() { Distance = rr[i].Distance, PH = rr[i].PH, MM = rr[i].MM, DB = rr[i].DB };
                    }
                }
            }

            // The results are added to D1's current offsets rather than replacing them, because
            // the search was run against D1's present response.
            this.D1.Settings.FR_Offset_DB += res1.DB;

            this.D1.Settings.FR_Offset_MM += res1.MM;

            // PH 0 means the best match had D1 flipped against the direct reference, so D1's
            // inversion setting is toggled.
            if (res1.PH == 0)
                this.D1.Settings.FR_Phase_Invert = !this.D1.Settings.FR_Phase_Invert;


        }

        /// <summary>
        /// Each call adds a new layer, because the GUID name never repeats; its dashes become 'A'.
        /// </summary>
        void DebugChart(TransferFunction f)
        {
            ap.SetLayer(Guid.NewGuid().ToString().Replace('-','A'), Brushes.Green, Brushes.Transparent, Sequences.FreqCalc, f.Magnitude, f.Phase);
            ap.Refresh();
        }


        /// <summary>
        /// One search candidate: its score, the k pass it came from (PH), and the delay in mm and
        /// gain in dB that produced it.
        /// </summary>
        private class Result
        {
            public double Distance;
            public int PH;
            public double MM;
            public double DB;
        }
    }
}
