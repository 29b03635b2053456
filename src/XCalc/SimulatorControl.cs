/*
 * Screen for one driver that simulates its crossover circuit and fits component values to a target
 * response. SimulatorModel listens to the driver import, the circuit editor and the reference
 * target. When display inputs change it re-simulates, and when calculation inputs change it drops
 * the learned data. Learn and Fine run the solver on a BackgroundWorker and write the resulting
 * values back into the editor's components when the worker completes. The control itself builds
 * the model from a project, connects the editor control, and shows the calculation progress.
 */
using System;
using System.Windows.Media.Animation;
using milaNo.Tools;
using milaNo.SPICE;
using milaNo.Tools.Filters;
using milaNo.UI;
using MathNet.Numerics;

using System.Linq;
using XCalc.ResponseEditor;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using static milaNo.UI.Editor;
using ComponentItem = milaNo.UI.Editor.ComponentItem;
using System.Collections.Generic;
using static milaNo.SPICE.Optimizer;
using System.Xml.Serialization;
using MathNet.Numerics.LinearAlgebra.Double;

namespace XCalc
{
    public partial class SimulatorControl : UserControl
    {
        /// <summary>
        /// The state behind the screen. Each setter of DRIVER, EDITOR and TARGET subscribes that
        /// model's OutputChanged to SimulatorModel_InputChanged.
        /// </summary>
        public class SimulatorModel : ChangesNotifier
        {
            public string DriverName;
            public int CalculationProgress = 0;

            public TransferFunction Response = null;
            public TransferFunction Impedance = null;

            public CircuitSolver Solver;

            private DriverImport.DriverImportModel _DRIVER;
            public DriverImport.DriverImportModel DRIVER { get { return _DRIVER; }
                // Each set adds the handler to the new model; nothing is removed from a previous
                // one.
                set { _DRIVER = value; _DRIVER.OutputChanged += SimulatorModel_InputChanged; }
            }

            private EditorModel _EDITOR;
            public EditorModel EDITOR
            { get { return _EDITOR; }
                set { _EDITOR = value; _EDITOR.OutputChanged += SimulatorModel_InputChanged; }
            }

            private ReferenceResponse.ReferenceResponseModel _TARGET;
            public ReferenceResponse.ReferenceResponseModel TARGET
            {
                get { return _TARGET; }
                set { _TARGET = value; _TARGET.OutputChanged += SimulatorModel_InputChanged; }
            }

            [XmlIgnore]
            private List<LearnData> LearnDB = new List<LearnData>();

            public SimulatorModel()
            {
                InputChanged += SimulatorModel_InputChanged;
                OutputChanged += SimulatorModel_OutputChanged;

                Solver = new CircuitSolver();
            }

            private void SimulatorModel_OutputChanged(object sender, PropertyChangedEventArgs e)
            {
            }

            private void SimulatorModel_InputChanged(object sender, PropertyChangedEventArgs e)
            {
                // Display
                if ("FR_Display,IMP_Display,Component,NetList,RELOAD".Contains(e.PropertyName))
                {
                    try
                    {
                        // The simulation uses the display curves. Any exception is swallowed, and
                        // the previous Response and Impedance stay.
                        var sim = Solver.Simulate(EDITOR.netList, DRIVER.FR_Display.Response, DRIVER.IMP_Display.Response);
                        Response = new TransferFunction(sim.Response);
                        Impedance = new TransferFunction(sim.Impedance);
                        base.OnOutputChanged("Response");
                    }
                    catch (Exception) { }
                }

                // Calc
                if ("FR_Calc,IMP_Calc,NetList,RELOAD".Contains(e.PropertyName))
                {
                    // Learned data belongs to the old calculation inputs. A new empty list also turns
                    // off the fast refit below until Learn runs again, and leaves a running Learn
                    // its own list.
                    LearnDB = new List<LearnData>();
                    CalculationProgress = 0;
                    OnOutputChanged("CalculationProgress");
                }

                // The fast refit needs a finished Learn (non-empty LearnDB, no worker running) and
                // both a target and a driver.
                if (e.PropertyName.Length == 36 && LearnDB.Count > 0 && !BW.IsBusy && TARGET != null && DRIVER != null)
                {

                    TransferFunction RES;

                    try
                    {
                        // The target is this driver's own target multiplied by the "Global"
                        // target, at the calculation frequencies. A missing entry or other failure
                        // ends the handler.
                        RES = TARGET.GetDriver(DRIVER.Name).Response(Sequences.FreqCalc) * TARGET.GetDriver("Global").Response(Sequences.FreqCalc);
                    }
                    catch (Exception) { return; }

                    // A fast solve from LearnDB with no progress callback, so it runs
                    // synchronously in this handler.
                    var r = Solver.Solve(EDITOR.netList, DRIVER.FR_Calc.Response, DRIVER.IMP_Calc.Response, RES.Response, CircuitSolver.CalcType.Fast, LearnDB, null);
                    foreach (string component in r.Keys)
                        (from c in EDITOR.simNetList.Components where c.Designator == component select c).First().V = r[component];
                    if (r.Count > 0)
                        EDITOR.OnInputChanged("Components");

                }

            }

            public void Learn()
            {
                // A run still going keeps its LearnDB; no second worker is started.
                if (BW != null && BW.IsBusy) return;
                // The same list is emptied rather than replaced, and Run then starts the learning
                // pass into it.
                LearnDB.Clear();
                Run(CircuitSolver.CalcType.Learn);
            }

            /// <summary>
            /// Fine-tunes the editor's present values on the same worker as Learn; LearnDB is kept.
            /// </summary>
            public void Fine()
            {
                // LearnDB is not cleared here. If a worker is already running, Run does nothing.
                Run(CircuitSolver.CalcType.FineTune);
            }

            private void Run(CircuitSolver.CalcType calcType)
            {
                if (BW != null && BW.IsBusy) return;
                // A fresh worker for each run, with handlers attached before RunWorkerAsync. The
                // calc type reaches BW_DoWork as e.Argument.
                BW = new System.ComponentModel.BackgroundWorker();
                BW.ProgressChanged += BW_ProgressChanged;
                BW.WorkerReportsProgress = true;
                BW.DoWork += BW_DoWork;
                BW.RunWorkerCompleted += BW_RunWorkerCompleted;
                BW.RunWorkerAsync(calcType);
            }

            private void BW_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
            {
                // Started from the WPF UI thread, the BackgroundWorker raises this on that thread,
                // so the progress bar can be updated from here.
                CalculationProgress = e.ProgressPercentage;
                base.OnOutputChanged("CalculationProgress");
            }

            private void BW_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
            {
                // solution is null until a Learn or Fine run has produced a result.
                if (solution == null)
                    return;

                // Runs on the UI thread after BW_DoWork finishes and writes each solved value into
                // the matching simNetList component.
                foreach (var k in solution.Keys)
                    (from a in EDITOR.simNetList.Components where a.Designator == k select a).First().V = solution[k];
                EDITOR.OnInputChanged("Components");
            }

            /// <summary>
            /// Null until the first Run.
            /// </summary>
            BackgroundWorker BW = null;
            /// <summary>
            /// Designator to value, written on the worker thread and read once in
            /// BW_RunWorkerCompleted.
            /// </summary>
            Dictionary<string, string> solution;

            private void BW_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
            {
                // A run that fails leaves no solution, so the last run's is not applied again.
                solution = null;
                if (TARGET != null && DRIVER != null)
                {
                    TransferFunction RES;

                    try
                    {
                        RES = TARGET.GetDriver(DRIVER.Name).Response(Sequences.FreqCalc) * TARGET.GetDriver("Global").Response(Sequences.FreqCalc);
                    }
                    catch (Exception) { return; }

                    // The solver's progress percentages are forwarded through ReportProgress to
                    // BW_ProgressChanged.
                    solution = Solver.Solve(EDITOR.netList, DRIVER.FR_Calc.Response, DRIVER.IMP_Calc.Response, RES.Response, (CircuitSolver.CalcType)e.Argument, LearnDB, a => { BW.ReportProgress(a); return 1; });
                }
            }
        }


        public SimulatorModel DATA
        {
            get { return _DATA; }
            set { _DATA = value; }
        }

        private SimulatorModel _DATA;

        public SimulatorControl()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// The model is wired in order: name, output handler, driver, then target and editor. Each
        /// setter subscribes the input handler, so later input changes reach the model.
        /// </summary>
        public SimulatorControl(string driverName, SimulatorModel model, MainWindow.XCalcProject prj)
        {
            InitializeComponent();
            ap.IsVisibleChanged += Ap_IsVisibleChanged;

            ap.DefaultFreq = Sequences.FreqDisplay;
            var rr = new ReferenceResponse(ap, prj.Reference, prj);
            model.Name = driverName;
            DATA = model;
            DATA.OutputChanged += DATA_OutputChanged;
            DATA.DRIVER = prj.Drivers[driverName];
            // A driver whose tab was never opened has no curves yet: its import runs here, as the
            // integration screen runs it.
            if (DATA.DRIVER.FR_Display == null || DATA.DRIVER.IMP_Display == null)
                new DriverImport(driverName, DATA.DRIVER);
            DATA.TARGET = prj.Reference;
            // A model that already has an editor keeps it, along with its netlist.
            if (DATA.EDITOR == null)
                DATA.EDITOR = new EditorModel();
            // The editor control shares the same EditorModel instance as the simulator model.
            editor.DATA = DATA.EDITOR;
        }

        private void DATA_OutputChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only progress changes reach the progress bar. Other outputs are ignored here.
            if (e.PropertyName == "CalculationProgress")
                progress.Value = DATA.CalculationProgress;
        }

        private void Ap_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void btLearn_Click(object sender, RoutedEventArgs e)
        {
            DATA.Learn();
        }

        private void btFine_Click(object sender, RoutedEventArgs e)
        {
            DATA.Fine();
        }
    }

    
}
