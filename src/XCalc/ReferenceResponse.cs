/*
 * Keeps a plotter in sync with a target-response model, the project's drivers and its simulators.
 * The model holds per-driver lists of biquad filters stored as strings. Each filter is drawn as a
 * draggable control point whose key matches the filter's CP field, and edits made by dragging or
 * through the right-click menu are written back to the model and raised again as input changes. An
 * input change reloads the control points unless this instance raised it, then raises an output
 * change. That output change redraws the target curves: each driver's filter chain multiplied by
 * the Global chain, plus their sum. Driver and simulator changes redraw their own layers,
 * including a summed simulator response and a parallel-combined impedance.
 */
using Microsoft.Win32;
using milaNo.SPICE;
using milaNo.Tools;
using milaNo.Tools.Filters;
using milaNo.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Xml.Serialization;
using static XCalc.MainWindow;

namespace XCalc
{
    public class ReferenceResponse
    {
        public ReferenceResponseModel DATA;
        public AudioPlotter ap;
        public XCalcProject PRJ;
        /// <summary>
        /// Tags changes raised by this instance, so DATA_InputChanged skips reloading control
        /// points the plot already shows.
        /// </summary>
        public string InstanceID = Guid.NewGuid().ToString();

        public ReferenceResponse(AudioPlotter control, ReferenceResponseModel responseModel, XCalcProject prj)
        {
            ap = control;

            DATA = responseModel;
            DATA.InputChanged += DATA_InputChanged;
            DATA.OutputChanged += DATA_OutputChanged;

            ap.DefaultFreq = Sequences.FreqDisplay;
            if (ap != null)
            {
                ap.OnChange += ap_OnChange;
                ap.MouseDoubleClick += ap_MouseDoubleClick;
                ap.ContextMenuClosing += ap_ContextMenuClosing;
                ap.ContextMenuOpening += ap_ContextMenuOpening;
                // Changes made while the plot was hidden were not drawn, so all curves are drawn
                // when it is shown.
                ap.IsVisibleChanged += (s, e) =>
                {
                    if (!ap.IsVisible) return;
                    foreach (var name in PRJ.Drivers.Keys) RenderResponse("Drivers", name);
                    foreach (var name in PRJ.Simulators.Keys) RenderResponse("Simulators", name);
                    RenderTargetResponse();
                };
            }

            PRJ = prj;
            foreach (DriverImport.DriverImportModel a in PRJ.Drivers.Values)
            {
                a.OutputChanged += Driver_OutputChanged;
            }

            foreach (SimulatorControl.SimulatorModel s in PRJ.Simulators.Values)
            {
                s.OutputChanged += Simulator_OutputChanged;
            }

            // Passing a name other than InstanceID makes the input handler load control points
            // from the model and then draw the target curves.
            DATA.OnInputChanged("LOAD");
        }

        void Simulator_OutputChanged(object sender, PropertyChangedEventArgs e)
        {

            // Rendering is skipped while the plot is hidden unless the model forces it; the
            // visibility handler redraws everything once the plot appears.
            if (!ap.IsVisible && !DATA.AllowForce) return;

            RenderResponse("Simulators", ((ChangesNotifier)sender).Name);
        }

        void Driver_OutputChanged(object sender, PropertyChangedEventArgs e)
        {

            if (!ap.IsVisible && !DATA.AllowForce) return;

            RenderResponse("Drivers", ((ChangesNotifier)sender).Name);
        }



        void DATA_OutputChanged(object sender, PropertyChangedEventArgs e)
        {

            if (!ap.IsVisible && !DATA.AllowForce) return;

            RenderTargetResponse();

        }

        void DATA_InputChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != InstanceID) LoadControlPoints();

            // Every input change, whatever its source, is followed by an output change so the
            // target curves are redrawn.
            DATA.OnOutputChanged(this.InstanceID);
        }


        public void SetLayer(string layerName, LayerType type, Complex[] data)
        {
            var color = Brushes.Pink;

            switch (type)
            {
                case ReferenceResponse.LayerType.Impedance:
                    color = Brushes.LightBlue;
                    break;

                case ReferenceResponse.LayerType.Impedance_Total:
                    color = Brushes.Blue;
                    break;

                case ReferenceResponse.LayerType.Reference:
                    color = Brushes.LightGreen;
                    break;

                case ReferenceResponse.LayerType.Reference_Total:
                    color = Brushes.Green;
                    break;

                case ReferenceResponse.LayerType.Simulated:
                    color = Brushes.Gray;
                    break;

                case ReferenceResponse.LayerType.Simulated_Total:
                    color = Brushes.Black;
                    break;
            }

            // Only the two impedance types go on the impedance and phase graph; every other type
            // uses the frequency graph.
            var isImpedance = type == ReferenceResponse.LayerType.Impedance || type == ReferenceResponse.LayerType.Impedance_Total;
            var ctype = isImpedance ? AudioPlotter.GraphTypes.ImpedancePhase : AudioPlotter.GraphTypes.Frequency;
            ap.SetLayer(layerName, color, Brushes.Transparent, data, ctype);
        }



        public void ap_OnChange(string Name, double dB, double F, double Q)
        {
            // Control points with no matching filter, such as the temporary menu point, are
            // ignored.
            RefFilter f = DATA.Drivers.SelectMany(a => a.Filters).Where(a => a.CP == Name).FirstOrDefault();

            if (f == null) return;
            // Values are rounded to two decimals in the current culture, e.g. 1234.5678 becomes
            // "1234.57", the same culture the double.Parse calls use to read them back.
            f.dB = String.Format("{0:0.##}", dB);
            f.F  = String.Format("{0:0.##}", F);
            f.Q  = String.Format("{0:0.##}", Q);
            DATA.OnInputChanged(InstanceID);
        }

        public void mi_Click(object sender, RoutedEventArgs e)
        {
            // Menu items carry their action in DisplayMemberPath as driver|command|argument.
            // Headers, text blocks and separators have no path and only trigger the change
            // notification at the end.
            if (e.Source is MenuItem && ((MenuItem)e.Source).DisplayMemberPath != null && ((MenuItem)e.Source).DisplayMemberPath != "")
            {
                var arg = ((MenuItem)e.Source).DisplayMemberPath;
                var driver = arg.Split('|')[0];
                var command = arg.Split('|')[1];
                var arg1 = arg.Split('|')[2];
                // A driver named in the menu but missing from the model is added before the
                // command runs.
                if (DATA.Drivers.Where(a => a.Name == driver).Count() == 0)
                {
                    DATA.Drivers.Add(new RefDriver() { Name = driver });
                }

                var d = DATA.Drivers.Where(a => a.Name == driver).First();
                // Control point keys are an x followed by the 32 hex digits of a new GUID.
                String guid = "x" + Guid.NewGuid().ToString().Replace("-", "");
                if (command == "Add")
                {

                    // The default Q comes from building the chosen filter at 1000 Hz, 0 dB and a
                    // 96000 sample rate; the new filter and its point take the temporary point's
                    // dB and frequency.
                    double DefQ = DigiBiquadFilters.GetFilterByDesc(arg1, new FilterParam() { dB = 0, F = 1000, Q = 0.7 }, 96000).DefaultQ;
                    d.Filters.Add(new RefFilter() { Type = arg1, dB = ap.ControlPoints["temp"][0].ToString(), F = ap.ControlPoints["temp"][1].ToString(), CP = guid, Q = DefQ.ToString() });
                    ap.ControlPoints.Add(guid, new double[] { ap.ControlPoints["temp"][0], ap.ControlPoints["temp"][1], DefQ });
                }
                if (command == "Edit")
                {
                    // Edit moves an existing filter, found by its control point key, to the
                    // temporary point's dB and frequency and keeps its Q.
                    var f = DATA.Drivers.SelectMany(a => a.Filters).Where(a => a.CP == arg1).First();
                    f.dB = ap.ControlPoints["temp"][0].ToString();
                    f.F = ap.ControlPoints["temp"][1].ToString();
                }
                if (command == "Delete")
                {
                    var f = DATA.Drivers.SelectMany(a => a.Filters).Where(a => a.CP == arg1).First();
                    // The filter is removed from whichever driver owns that key, which need not be
                    // the driver named in the menu argument.
                    DATA.Drivers.Where(a => a.Filters.Where(b => b.CP == arg1).Count() > 0).First().Filters.Remove(f);
                    ap.ControlPoints.Remove(arg1);
                }

                // The temporary point is dropped once any command has run.
                ap.ControlPoints.Remove("temp");
                ap.AddControlPoints();
            }
            DATA.OnInputChanged(InstanceID);
        }

        public void RenderResponse(string Category, string Name)
        {
            if (Category == "Drivers")
            {
                if (PRJ.Drivers[Name].FR_Display != null)
                    this.SetLayer("FR_" + Name, ReferenceResponse.LayerType.Simulated, PRJ.Drivers[Name].FR_Display.Response);
                else
                    this.ap.ClearLayer("FR_" + Name);

                if (PRJ.Drivers[Name].IMP_Display != null)
                    this.SetLayer("IM_" + Name, ReferenceResponse.LayerType.Impedance, PRJ.Drivers[Name].IMP_Display.Response);
                else
                    this.ap.ClearLayer("IM_" + Name);
            }

            if (Category == "Simulators")
            {
                // A simulator is drawn only when both its response and its impedance exist.
                if (PRJ.Simulators[Name].Response == null) return;
                if (PRJ.Simulators[Name].Impedance == null) return;
                this.SetLayer("FR_Sim_" + Name, ReferenceResponse.LayerType.Simulated, PRJ.Simulators[Name].Response.Response);
                this.SetLayer("IM_Sim_" + Name, ReferenceResponse.LayerType.Impedance, PRJ.Simulators[Name].Impedance.Response);

                // The total response is the complex sum of the simulator responses, and the total
                // impedance is their parallel combination 1 / Σ(1/Z): two 8 ohm loads give 1 /
                // (1/8 + 1/8) = 4 ohms. Other simulators add whichever of the two curves they
                // have.
                TransferFunction TotalFR  = new TransferFunction(PRJ.Simulators[Name].Response);
                TransferFunction TotalIMP = 1.0 / PRJ.Simulators[Name].Impedance;

                foreach (string key in PRJ.Simulators.Keys)
                {
                    if (key == Name) continue;

                    if (PRJ.Simulators[key].Response   != null) TotalFR  += PRJ.Simulators[key].Response;
                    if (PRJ.Simulators[key].Impedance  != null) TotalIMP += 1.0 / PRJ.Simulators[key].Impedance;
                }

                TotalIMP = 1.0 / TotalIMP;

                SetLayer("FR_Sim_zTotal", ReferenceResponse.LayerType.Simulated_Total, TotalFR.Response);
                SetLayer("IM_Sim_zTotal", ReferenceResponse.LayerType.Impedance_Total, TotalIMP.Response);
            }

            ap.Refresh();
        }
        public void RenderTargetResponse()
        {
            if (ap == null) return;

            var freq = Sequences.FreqDisplay;

            TransferFunction total = null;
            // GetDriver also adds any missing default drivers. The Global chain is applied even
            // when Global has no filters, in which case only its PassThruFunction base is used.
            TransferFunction Global = DATA.GetDriver("Global").Response(freq);

            foreach (var d in DATA.Drivers)
            {
                // Drivers without filters are neither drawn nor summed, and their earlier layer
                // is cleared from the plot.
                if (d.Filters.Count == 0) { ap.ClearLayer("FR_Target_" + d.Name); continue; }
                var drv = d.Response(freq);

                if (d.Name != "Global")
                {
                    // Each driver's curve includes the Global filters, and the total sums these
                    // products; Global itself is never drawn as a layer of its own.
                    drv *= Global;
                    if (total == null) total = drv;
                    else total += drv;
                    SetLayer("FR_Target_" + d.Name, LayerType.Reference, drv.Response);
                }

            }

            // With no filtered drivers, the leftover total layer is cleared.
            if (total != null) SetLayer("FR_Target_zTotal", LayerType.Reference_Total, total.Response);
            else ap.ClearLayer("FR_Target_zTotal");

            ap.Refresh();
        }
        public void LoadControlPoints()
        {
            // Control points are rebuilt from scratch, one per filter keyed by its CP. Parsing
            // uses the current culture and throws on a missing or malformed value.
            ap.ControlPoints.Clear();
            foreach (RefDriver d in DATA.Drivers)
            {
                foreach (RefFilter f in d.Filters)
                {
                    ap.ControlPoints.Add(f.CP, new double[] { double.Parse(f.dB), double.Parse(f.F), double.Parse(f.Q) });
                    ap.AddControlPoints();
                }
            }
        }

        public void LoadFrom(string f)
        {
            using (var stream = File.Open(f, FileMode.Open, FileAccess.Read))
            {
                var ser = new XmlSerializer(typeof(List<RefDriver>));
                // The loaded list replaces the model's drivers as a whole. DTD processing is
                // prohibited and no XmlResolver is set, so external resources are not resolved.
                DATA.Drivers = (List<RefDriver>)ser.Deserialize(XmlReader.Create(stream, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                stream.Close();
            }
            // Raised as LOAD so the control points are rebuilt from the newly loaded filters.
            DATA.OnInputChanged("LOAD");
        }

        public void SaveAs(string f)
        {
            // FileMode.Create overwrites any existing file at the path.
            var stream = File.Open(f, FileMode.Create);
            var ser = new XmlSerializer(typeof(List<RefDriver>));
            ser.Serialize(stream, DATA.Drivers);
            stream.Close();
        }

        public void ap_MouseDoubleClick(object sender, MouseButtonEventArgs e) { }

        public void ap_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Marking the event handled cancels the element's default menu; the menu built below
            // is opened by hand at the end.
            e.Handled = true;
            if (ap.ControlPoints.ContainsKey("temp"))
                ap.ControlPoints.Remove("temp");

            // A temporary point at the cursor, with Q 0.7, marks where an Add or Edit will place
            // the filter.
            ap.ControlPoints.Add("temp", new double[] { ap.point2db(e.CursorTop), ap.point2f(e.CursorLeft), 0.7 });
            ap.AddControlPoints();

            ContextMenu _Editormenu = new ContextMenu();
            _Editormenu.Items.Add(new TextBlock() { Text = "Drivers:" });
            foreach (var d in DATA.Drivers)
            {
                MenuItem dmenu = new MenuItem() { Header = d.Name };

                dmenu.Items.Add(new TextBlock() { Text = "Delete:" }); ;
                foreach (RefFilter f in d.Filters)
                {
                    dmenu.Items.Add(new MenuItem() { Header = "Delete " + f.ToString(), DisplayMemberPath = string.Format("{0}|Delete|{1}", d.Name, f.CP) });
                }

                dmenu.Items.Add(new Separator());

                dmenu.Items.Add(new TextBlock() { Text = "Add:" });
                MenuItem categoryMenu = null;
                string lastCategory = "";
                string Category = "";

                // Descriptions of the form Category:Name are grouped into one submenu per run of
                // consecutive entries with the same category. A description without a colon, a
                // category change, or the end of the list closes the current submenu, so a
                // category that reappears later gets a second submenu.
                foreach (var f in DigiBiquadFilters.Filters.Values)
                {
                    if (f.Contains(":"))
                    {
                        Category = f.Split(':')[0];
                        var Name = f.Split(':')[1];

                        if (Category != lastCategory && categoryMenu != null)
                        {
                            dmenu.Items.Add(categoryMenu);
                            categoryMenu = null;
                        }

                        if (categoryMenu == null)
                            categoryMenu = new MenuItem() { Header = Category };
                        categoryMenu.Items.Add(new MenuItem() { Header = Name, DisplayMemberPath = string.Format("{0}|Add|{1}", d.Name, f) });

                        lastCategory = Category;
                    }
                    else
                    {
                        if (categoryMenu != null)
                        {
                            dmenu.Items.Add(categoryMenu);
                            categoryMenu = null;
                        }
                        dmenu.Items.Add(new MenuItem() { Header = f, DisplayMemberPath = string.Format("{0}|Add|{1}", d.Name, f) });
                    }

                }

                if (categoryMenu != null)
                {
                    dmenu.Items.Add(categoryMenu);
                    categoryMenu = null;
                }

                _Editormenu.Items.Add(dmenu);
            }


            // One handler on the menu receives the Click events that bubble up from every nested
            // item.
            _Editormenu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(mi_Click));

            FrameworkElement FE = (FrameworkElement)e.Source;
            FE.ContextMenu = _Editormenu;
            FE.ContextMenu.IsOpen = true;
        }

        public void ap_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            // If the menu closes while the temporary point is still present, the point is removed
            // and the change is raised again so the plot drops it.
            if (ap.ControlPoints.ContainsKey("temp"))
            {
                ap.ControlPoints.Remove("temp");
                ap.AddControlPoints();
                this.DATA.OnInputChanged(this.InstanceID);
            }
        }

        public enum LayerType
        {
            Reference,
            Reference_Total,
            Simulated,
            Simulated_Total,
            Impedance,
            Impedance_Total
        }

        [Serializable]
        public class ReferenceResponseModel : ChangesNotifier
        {
            public RefDriver GetDriver(string driverName)
            {
                // The four default drivers are ensured first; First still throws for any other
                // name that is absent.
                InitDrivers();
                return Drivers.Where(a => a.Name == driverName).First();
            }

            public void InitDrivers()
            {
                // Missing defaults are appended in the order Global, Tweeter, Midrange, Woofer;
                // existing drivers and their order are left unchanged.
                if (Drivers == null) Drivers = new List<RefDriver>();
                if (Drivers.Where(a => a.Name == "Global").Count() == 0) Drivers.Add(new RefDriver() { Name = "Global" });
                if (Drivers.Where(a => a.Name == "Tweeter").Count() == 0) Drivers.Add(new RefDriver() { Name = "Tweeter" });
                if (Drivers.Where(a => a.Name == "Midrange").Count() == 0) Drivers.Add(new RefDriver() { Name = "Midrange" });
                if (Drivers.Where(a => a.Name == "Woofer").Count() == 0) Drivers.Add(new RefDriver() { Name = "Woofer" });
            }

            public List<RefDriver> Drivers = new List<RefDriver>();
        }

        [Serializable]
        public class RefFilter
        {
            /// <summary>
            /// Numeric values are kept as strings and parsed only when a response is built. Q
            /// defaults to 0.7, while F and dB start as null.
            /// </summary>
            public string Q  = "0.7";
            public string F;
            public string dB;
            public string Type;
            public string CP;

            public override string ToString()
            {
                return string.Format("{0} (Q:{1:0.##} F:{2:0.##} dB:{3:0.##})",
                    this.Type, this.Q, this.F, this.dB);
            }
        }

        [Serializable]
        public class RefDriver
        {
            public string Name;
            public List<RefFilter> Filters = new List<RefFilter>();

            public TransferFunction Response(double[] Freq) { return this.Response(Freq, null); }
            public TransferFunction Response(double[] Freq, TransferFunction DriverFR)
            {
                // The chain starts from a pass-through filter at a 96000 sample rate. It then
                // multiplies in each filter's transfer function in list order, and finally the
                // optional driver response.
                var MasterFilter = "PassThruFunction";
                TransferFunction TFR = new TransferFunction(DigiBiquadFilters.GetFilter(MasterFilter, new FilterParam(), 96000), Freq);

                foreach (var f in this.Filters)
                    TFR *= new TransferFunction(DigiBiquadFilters.GetFilterByDesc(f.Type, new FilterParam() { F = double.Parse(f.F), Q = double.Parse(f.Q), dB = double.Parse(f.dB) }, 96000),
                                    Freq);

                if (DriverFR != null) TFR *= DriverFR;
                return TFR;
            }
        }
    }
}
