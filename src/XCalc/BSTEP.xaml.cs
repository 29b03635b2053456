/*
 * Fits a simulated room model to a measured room response and lets the user tune and plot impulse
 * blends. Picking a measurement in the list runs LoadRoom, which assigns CurrentRoom, builds the
 * impulses through SetImpulse, loads responses and plots a least-error fit from fitCurve. The
 * slider handlers then recombine those stored impulses through tuneImpulse, and FitRoom runs a
 * wider random search over room geometry with findRoom. The fields are shared state, set by
 * LoadRoom and button_Click and read by the other methods.
 */
#region

using Microsoft.Win32;
using milaNo.SPICE;
using milaNo.Tools;
using milaNo.Tools.Filters;
using milaNo.UI;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using XCalc.EnvSimulator;
using static XCalc.EnvSimulator.Room;

#endregion

namespace XCalc
{
    /// <summary>
    ///     Interaction logic for BSTEP.xaml
    /// </summary>
    public partial class BSTEP : Window
    {
        /// <summary>
        /// Random search: 20 parallel workers each try 100 random rooms around the given one, keep
        /// their lowest-cost candidate, and the overall lowest Rank wins. Candidate rooms, wall
        /// coefficients and gains come from Room.Rand3D and Room.RandRange keyed by the worker
        /// index t.
        /// </summary>
        public RoomSolution findRoom(TransferFunction target, TransferFunction input, Room room)
        {
            Stopwatch sw = new Stopwatch();
            sw.Reset();
            sw.Start();

            // F keeps only bins strictly between 50 and 1000. Target and Input are filtered by the
            // same predicate, zipped against FreqDisplay, so all three arrays have equal length
            // and matching bins.
            var F = Sequences.FreqDisplay.Where(a => a > 50 && a < 1000).ToArray();
            TransferFunction Target = new TransferFunction(target.Response.Zip(Sequences.FreqDisplay, (a, b) => new
            {
                a = a,
                b = b
            }).Where(a => a.b > 50 && a.b < 1000).Select(a => a.a).ToArray());

            TransferFunction Input = new TransferFunction(input.Response.Zip(Sequences.FreqDisplay, (a, b) => new
            {
                a = a,
                b = b
            }).Where(a => a.b > 50 && a.b < 1000).Select(a => a.a).ToArray());

            ConcurrentBag<RoomSolution> solutions = new ConcurrentBag<RoomSolution>();

            Parallel.For(0, 20, t =>
            {
                RoomSolution winner = null;
                // Any real cost beats this starting value, so the first trial normally becomes the
                // worker's winner.
                double cost = 1000000;
                for (int z = 0; z < 100; z++)
                {
                    Room testRoom = new Room();
                    testRoom.Speaker = Room.Rand3D(t, room.Speaker);
                    testRoom.Microphone = Room.Rand3D(t, room.Microphone);
                    testRoom.Size = Room.Rand3D(t, room.Size);
                    testRoom.buildWalls();

                    for (int q = 0; q < testRoom.Walls.Count; q++)
                    {
                        testRoom.Walls[q].Reflection = Room.RandRange(t, 0.01, 0.9);
                        testRoom.Walls[q].Diffuse = Room.RandRange(t, 0.01, 0.9);
                    }

                    // The ray count is derived from the image count with integer division, e.g.
                    // 257 image reflections give 25 rays.
                    var refs = testRoom.Reflections(10, CalcType.RecursiveValidate);
                    var ray = testRoom.RayTrace_Distance(RND_MT[t], refs.Count() / 10, 10).ToArray();

                    TransferFunction t1 = testRoom.ModelReflection(F, ray, DistanceEvaluator.Complex, ReflectionType.RayTrace);
                    TransferFunction t2 = testRoom.ModelReflection(F, refs, DistanceEvaluator.Complex, ReflectionType.Image);

                    double gain1 = Room.RandRange(t, -2, 2);
                    double gain2 = Room.RandRange(t, -2, 2);
                    double gain3 = Room.RandRange(t, -1, 1);

                    // The direct path is the constant 1, plus the image model weighted by gain1
                    // and the ray-traced model weighted by gain2, all scaled by gain3.
                    TransferFunction h = (1 + gain1 * t2 + gain2 * t1) * Input * gain3;

                    // Sum of absolute magnitude differences, so phase plays no part in the
                    // ranking.
                    double rank = MathNet.Numerics.Distance.SAD(Target.Response.Select(a => a.Magnitude).ToArray(), h.Response.Select(a => a.Magnitude).ToArray());

                    if (rank < cost)
                    {
                        cost = rank;
                        winner = new RoomSolution
                        {
                            room = testRoom,
                            Diffuse = gain2,
                            Reflection = gain1,
                            Level = gain3,
                            Rank = rank
                        };
                    }
                }

                solutions.Add(winner);
            });

            sw.Stop();
            // Reports the search time in milliseconds and blocks until dismissed.
            MessageBox.Show(sw.ElapsedMilliseconds.ToString());

            return solutions.OrderBy(a => a.Rank).First();
        }

        /// <summary>
        /// Diffuse weights the ray-traced model, Reflection the image model and Level the whole
        /// sum; Rank is the SAD cost that chose it.
        /// </summary>
        public class RoomSolution
        {
            public double Diffuse;
            public double Level;

            public double Rank;
            public double Reflection;
            public Room room;
        }

        public BSTEP()
        {
            InitializeComponent();
        }

        private TransferFunction roomResponse;

        private TransferFunction refReflection;
        private TransferFunction refDiffuse;

        private TransferFunction baffleStep;
        private TransferFunction nearfield;

        private Impulse impRef;
        private Impulse impDrv;
        private Impulse impDrv_Gated;

        /// <summary>
        /// Sample span passed to the impulse plot layers.
        /// </summary>
        private double impulseSamples = 400;
        /// <summary>
        /// Cutoff applied to the reference impulse before it is split into components in
        /// SetImpulse.
        /// </summary>
        private double referenceLowPass = 5000;

        private Impulse impR;
        private Impulse impD;
        private Impulse impBaffle;

        private TransferFunction driver_nf;

        private Room CurrentRoom;

        private void v3d(Room r)
        {
        }

        public void SetUI(Room room)
        {
            MicBox.DataContext = Room.ToMediaPoint3D(room.Microphone);
            RoomBox.DataContext = Room.ToMediaPoint3D(room.Size);
        }

        /// <summary>
        /// Loads a measured response, resamples it onto FreqDisplay and adds a flat offset to every
        /// magnitude value. CalcResponse runs after the edit so the returned Response carries the
        /// offset.
        /// </summary>
        public TransferFunction GetResponse(string f, double attenuation)
        {
            FrequencyResponse fr = ResponseIO.Simplify(ResponseIO.Import(f), Sequences.FreqDisplay);
            fr.Magnitude = fr.Magnitude.Select(a => a + attenuation).ToArray();
            fr.CalcResponse();
            return new TransferFunction(fr.Response);
        }

        private Random RND = new Random();

        public void FitRoom()
        {
            var F = Sequences.FreqDisplay;

            // The search window gets the measured room response as target and the near-field
            // driver times baffle step as input, so roomResponse, nearfield, baffleStep and
            // CurrentRoom must already be set by LoadRoom.
            var sol = findRoom(roomResponse,nearfield*baffleStep, CurrentRoom);
            var refmodel_npc = sol.room.ModelReflection(F, DistanceEvaluator.Complex);
            var refmodel_npr = sol.room.ModelRayTrace(F, 100, 0);
            // Rebuilds the winning model over the full FreqDisplay, keeping the same gain mapping
            // as findRoom: Diffuse on the ray-traced model, Reflection on the image model.
            var model =sol.Level* (1 + sol.Diffuse * refmodel_npr + sol.Reflection * refmodel_npc) * nearfield *baffleStep;

            ap.SetLayer("roomModel2", Brushes.Red, Brushes.Transparent, model.Response);
            ap.Refresh();
        }

        public void tuneImpulse(double a, double b, double c, double d, double e)
        {
            // Until a room is selected there are no impulses to weight.
            if (impR == null) return;

            // a, b and c weight the reflection, diffuse and baffle impulses; the first sample is
            // then forced to 1 so the sum always opens with a unit spike before the 500 high-pass.
            Impulse ir = (impR * a + impD * b + impBaffle * c);
            ir.impulse[0] = 1;
            ir = ir.HighPass(500);

            api.SetLayer("diffuse", Brushes.Green, impulseSamples, ir.impulse, ir.origin);

            (impBaffle * c).impulse[0] = 1;

            Impulse imp = ir.Convolve(impDrv).Trim(0.001);
            imp = imp.Multiply(0.3);

            // d scales the result and e shifts its origin by 200*e samples, truncated; e = 0.5
            // gives 100.
            Impulse total = imp.Multiply(d).ShiftOrigin((int)(200*e));
            
            api.SetLayer("tott", Brushes.Blue, impulseSamples, total.impulse, total.origin);

            api.Refresh();
        }

        /// <summary>
        /// This reads CurrentRoom, so it must run after CurrentRoom is assigned. If the reference
        /// file is absent, impRef keeps its previous value; with none yet, the reference steps are
        /// skipped.
        /// </summary>
        public void SetImpulse(string path, string f)
        {
            // Distance between speaker and microphone, used for the baffle impulse.
            double dist = (CurrentRoom.Speaker - CurrentRoom.Microphone).Length;

            if (File.Exists(path + "i" + f + ".txt")) impRef = Impulse.Load(path + "i" + f + ".txt", 1E-08).Normalize().Trim(0.01);

            impDrv = Impulse.Load(@"C:\xcalc\room\W-NF-FIX-IMP.txt", 1E-08).Normalize().Trim(0.001);

            impR = CurrentRoom.ModelReflectionImpulse().Normalize().Trim(0.001);
            impD = CurrentRoom.ModelDiffuseImpulse().Normalize().Trim(0.001);

            Baffle b = new Baffle(null);
            impBaffle = b.ModelBaffleImpulse(30, dist).Normalize().Trim(0.0001);

            if (impRef == null) return;
            impRef = impRef.LowPass(referenceLowPass);

            // The reference is split: a gated, normalised head becomes the driver estimate, the
            // reference deconvolved by it gives the remainder, and deconvolving the reference by
            // that remainder gives the part that is plotted.
            Impulse decd = impRef.HighPass(500).Gate(1, 0.5).Normalize();
            Impulse non = impRef.HighPass(500).Convolve(decd.Inverse());
            Impulse dif = impRef.HighPass(500).Convolve(non.Inverse());

            // When a reference exists this replaces the driver impulse loaded from file above.
            impDrv = decd.Trim(0.01);

            // Shown inverted and scaled by -10 so it stands apart on the impulse plot.
            api.SetLayer("deco2", Brushes.Red, impulseSamples, dif.Normalize().Multiply(-10).impulse, dif.origin);
            impDrv_Gated = impRef.Gate(1, 0.1);
            api.Refresh();
        }

        public void LoadRoom(string f)
        {
            var path = @"C:\xcalc\room\";

            double[] freq = Sequences.FreqDisplay;

            Room R1 = new Room();
            R1.SetMicrophones(f);
            v3d(R1);

            // Set before SetImpulse, which reads CurrentRoom.
            CurrentRoom = R1;

            double dist = (R1.Speaker - R1.Microphone).Length;
            double FirstWall = 0.05;
            // Level offset in dB for the distance compared with 0.05; for dist = 1 it is
            // 20*log10(20), about 26 dB, and 6 more is added below.
            double attenuation = Math.Log10(dist / FirstWall) * 20;

            SetImpulse(path, f);

            roomResponse = GetResponse(@"C:\xcalc\room\" + f + ".txt", attenuation + 6);

            Baffle b = new Baffle(null);
            baffleStep = b.ModelBaffle(freq, 30, dist);

            nearfield = GetResponse(@"c:\xcalc\Measurements\W-NF-FIX.txt", 29.5); 
         

            ap.SetLayer("Reference", Brushes.Black, Brushes.Transparent, roomResponse.Response);

            refReflection = R1.ModelReflection(freq, DistanceEvaluator.Complex);
            refDiffuse = R1.ModelRayTrace(freq, 300, 10);

            // fitCurve needs roomResponse, refReflection, refDiffuse, nearfield and baffleStep,
            // all assigned above.
            var fit = fitCurve();

            // The fitted offset is in dB and is turned into a linear gain, e.g. 6 gives about 2.
            double fit_level = Math.Pow(10, fit.Item3 / 20);

            ap.SetLayer("refSpecular", Brushes.Red, Brushes.Transparent, ((1 + fit.Item1 * refReflection) * nearfield*baffleStep* fit_level).Response);
            ap.SetLayer("refSpectacular", Brushes.Green, Brushes.Transparent, ((1 + fit.Item2 * refDiffuse) * nearfield*baffleStep* fit_level).Response);
            ap.SetLayer("refAll", Brushes.Blue, Brushes.Transparent, ((1 + fit.Item2 * refDiffuse + fit.Item1 * refReflection) * nearfield*baffleStep* fit_level).Response);

             ap.Refresh();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            Room R1 = new Room();
            R1.SetMicrophones("01");

            // ToList forces the Select to run, so each microphone whose description ends in "PC"
            // is added to the list.
            R1.Microphones.Where(a => a.Description.EndsWith("PC")).Select(a => listBox.Items.Add(a.Description)).ToList();

            v3d(R1);
            SetUI(R1);

            ap.DefaultFreq = Sequences.FreqDisplay;
            ap.StartMagnitude = AudioPlotter.MagnitudeStart.P24dB;
            ap.EndMagnitude = AudioPlotter.MagnitudeEnd.N24dB;
            ap.StopFrequency = AudioPlotter.FreqStop._20k;

            driver_nf = GetResponse(@"c:\xcalc\Measurements\W-NF-FIX.txt", 0);
         
            api.StartMagnitudeImpulse = AudioPlotter.ImpulseStart.P1dB;
            api.EndMagnitudeImpulse = AudioPlotter.ImpulseEnd.N1dB;
            api.StartFrequency = AudioPlotter.FreqStart._250;
            api.StopFrequency = AudioPlotter.FreqStop._20k;
            api.ChartMode = AudioPlotter.ChartRenderMode.Both;
            api.Refresh();
        }

        /// <summary>
        /// Fits the reflection weight, diffuse weight and dB offset by random search: 10 parallel
        /// workers each try 100 samples, and the lowest SAD over the window is kept.
        /// </summary>
        private Tuple<double, double, double> fitCurve()
        {
            // start is the first bin above 50 and stop the first above 1000, so the window covers
            // bins start to stop - 1.
            var start = Sequences.FreqDisplay.Select((a, i) => new { a = a, i = i }).Where(a => a.a > 50).First().i;
            var stop = Sequences.FreqDisplay.Select((a, i) => new { a = a, i = i }).Where(a => a.a > 1000).First().i;

            double[] roomMagnitude = this.roomResponse.Magnitude.Skip(start).Take(stop - start).ToArray();
            ConcurrentBag<Tuple<double, double, double, double>> results = new ConcurrentBag<Tuple<double, double, double, double>>();

            Parallel.For(0, 10, t =>
            {
                Tuple<double, double, double, double> current = new Tuple<double, double, double, double>(1000000, 1, 1, 1);
                for (int z = 0; z < (100); z++)
                {
                    var refl = Room.RandRange(t, -2, 2);
                    var diff = Room.RandRange(t, -0.5, 0.5);
                    var pre = Room.RandRange(t, -3, +3);

                    // pre is added to every magnitude value, acting as a flat dB shift of the
                    // model.
                    double rank = MathNet.Numerics.Distance.SAD((((1 + refl * refReflection + diff * refDiffuse) * nearfield*baffleStep).Magnitude.Skip(start).Take(stop - start).ToArray()).Select(h => h + pre).ToArray(), roomMagnitude);
                    if (rank < current.Item1) current = new Tuple<double, double, double, double>(rank, refl, diff, pre);
                }

                results.Add(current);
            });

            var best = results.OrderBy(a => a.Item1).First();

            // Drops the cost and returns reflection weight, diffuse weight and offset, in that
            // order.
            return new Tuple<double, double, double>(best.Item2, best.Item3, best.Item4);
        }

        private void debug(double a, double b, double c, double d, double e)
        {
            // Shows the first two slider values in the window title.
            this.Title = a.ToString() + ", " + b.ToString();

            tuneImpulse(a, b, c, d, e);
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Each slider handler passes its own new value and reads the other four from their
            // controls.
            debug(e.NewValue, slider2.Value, slider3.Value, slider4.Value, slider5.Value);
        }

        private void slider2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            debug(slider.Value, e.NewValue, slider3.Value, slider4.Value, slider5.Value);
        }

        private void slider3_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            debug(slider.Value, slider2.Value, e.NewValue, slider4.Value, slider5.Value);
        }

        private void slider4_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            debug(slider.Value, slider2.Value, slider3.Value, e.NewValue, slider5.Value);
        }

        private void slider5_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            debug(slider.Value, slider2.Value, slider3.Value, slider4.Value, e.NewValue);
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            MainWindow w = new MainWindow();
            w.Show();
        }

        private void listBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The selected description is used as the file stem by LoadRoom.
            LoadRoom((string)this.listBox.SelectedItem);
        }
    }
}
