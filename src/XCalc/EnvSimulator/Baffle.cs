/*
 * Models how a flat rectangular baffle with one driver adds edge contributions to the sound at a
 * microphone at distance b in front of the driver. Distances casts rays from the driver in equal
 * angle steps and measures how far each ray runs to the baffle outline. ModelBaffleImpulse turns
 * those distances into a sampled impulse response, and ModelBaffle turns them into a complex
 * response over given frequencies. Both models read only the first driver and weight every ray by
 * 1/rays. When a WPF canvas is passed in, the outline, rays and hit points are drawn on it as they
 * are computed.
 */
using MathNet.Numerics;
using MathNet.Spatial.Euclidean;
using milaNo.Tools;
using milaNo.Tools.Filters;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;


namespace XCalc.EnvSimulator
{
    public class Baffle
    {

        /// <summary>
        /// Width in X and height in Y, in metres. The edges are built from it once in the
        /// constructor, so changing it later does not move them.
        /// </summary>
        public Point2D Size;

        public List<Driver> Drivers;

        /// <summary>
        /// Four segments forming a closed rectangle: (0,0) to (0,Y) to (X,Y) to (X,0) and back to
        /// (0,0). Each corner is shared by two edges.
        /// </summary>
        List<Edge> Edges;

        /// <summary>
        /// When this is null, every debug drawing call returns at once and the models run without
        /// drawing.
        /// </summary>
        public Canvas DebugCanvas;

        /// <summary>
        /// Canvas units per metre. For example, the 0.22 m wide baffle is drawn 66 units wide.
        /// </summary>
        double DebugCanvasScale = 300;

        private void DebugLine(Line2D debugLine)
        {
            if (DebugCanvas == null)
                return;

            Line l = new Line();
            l.Stroke = new SolidColorBrush(Color.FromArgb(0x64, 0x00, 0x00, 0x00));
            l.X1 = debugLine.StartPoint.X * DebugCanvasScale;
            l.X2 = debugLine.EndPoint.X * DebugCanvasScale;
            l.Y1 = debugLine.StartPoint.Y * DebugCanvasScale;
            l.Y2 = debugLine.EndPoint.Y * DebugCanvasScale;
            l.StrokeThickness = 3.0;
            DebugCanvas.Children.Add(l);
        }

        private void DebugPoint(Point2D debugPoint)
        {
            if (DebugCanvas == null)
                return;
            
            Ellipse l = new Ellipse();
            // A 0.02 m circle, which is 6 units at scale 300. The top and left below are moved
            // back by half of that, so the circle is centred on the point.
            l.Width = 0.02 * DebugCanvasScale;
            l.Height = 0.02 * DebugCanvasScale;
            l.Stroke = new SolidColorBrush(Color.FromArgb(0x64, 0x00, 0x00, 0x00));
            l.StrokeThickness = 3.0;
            Canvas.SetTop(l, debugPoint.Y* DebugCanvasScale - 0.02 * DebugCanvasScale/2);
            Canvas.SetLeft(l, debugPoint.X * DebugCanvasScale - 0.02 * DebugCanvasScale / 2);
            DebugCanvas.Children.Add(l);
        }


        public class Edge
        {
            public Line2D L;
            public Edge(Point2D a, Point2D b)
            {
                L = new Line2D(a, b);
            }
        }

        public class Driver
        {
            public double Diameter = 0.130;
            /// <summary>
            /// Centred across the default 0.22 m width (0.11) and 0.30 m up from the y = 0 edge.
            /// </summary>
            public Point2D Position = new Point2D(0.1100, 0.3000);
        }

        public Baffle(Canvas debugCanvas)
        {
            DebugCanvas = debugCanvas;
            Size = new Point2D(0.22, 0.45);
            Edges = new List<Edge>();
            Edges.Add(new Edge(new Point2D(0, 0), new Point2D(0, Size.Y)));
            Edges.Add(new Edge(new Point2D(0, Size.Y), new Point2D(Size.X, Size.Y)));
            Edges.Add(new Edge(new Point2D(Size.X, Size.Y), new Point2D(Size.X, 0)));
            Edges.Add(new Edge(new Point2D(Size.X, 0), new Point2D(0, 0)));

            foreach (var e in Edges)
                DebugLine(e.L);

            Drivers = new List<Driver>();
            // Exactly one driver. Both models use Drivers[0].
            Drivers.Add(new Driver());
        }

        /// <summary>
        /// Returns one driver-to-edge distance per ray. For example, rays = 4 gives rays at 0°,
        /// 90°, 180° and 270°. With the default driver, the 0° ray meets the x = 0.22 edge at 0.11
        /// m. An entry stays 0 if no edge is found.
        /// </summary>
        private double[] Distances(int rays, Driver driver)
        {

            double[] distances = new double[rays];

            for (int i = 0; i < rays; i++)
            {
                double angle = i * 2 * Math.PI / rays;
                // Each ray is 10 m long, far beyond the baffle size, so every ray leaves the
                // rectangle.
                Line2D line1 = new Line2D(driver.Position,
                    new Point2D(driver.Position.X + 10 * Math.Cos(angle), driver.Position.Y + 10 * Math.Sin(angle)));
                DebugLine(line1);
                foreach (var edge in Edges)
                {
                    // A point is accepted below only if it lies within 1e-8 of both the ray
                    // segment and the edge segment.
                    var x = edge.L.IntersectWith(line1);
                    if (x != null)
                    {
                        if (Math.Abs(line1.ClosestPointTo(x.Value, mustBeOnSegment: true).DistanceTo(x.Value)) < 0.00000001)
                            if (Math.Abs(edge.L.ClosestPointTo(x.Value, mustBeOnSegment: true).DistanceTo(x.Value)) < 0.00000001)
                            {
                                    // A ray that meets a corner matches two edges. The later edge
                                    // overwrites the entry with the same distance.
                                    distances[i] = driver.Position.DistanceTo(x.Value);
                                    DebugPoint(x.Value);
                                    DebugLine(new Line2D(driver.Position, x.Value));
                            }
                    }
                }
            }

            return distances;

        }

        public Impulse ModelBaffleImpulse(int rays, double micDistance)
        {
            double[] distances = Distances(rays, Drivers[0]);

            double b = micDistance;
            double sampleRate = 44100;
            // 10000 samples at 44.1 kHz is about 0.227 s. Any path whose delay falls past that
            // would index outside the array.
            double[] impulse = new double[10000];
            Array.Clear(impulse, 0, impulse.Length);

            // Direct sound as a unit impulse at sample 0. The edge terms are added on top of it.
            impulse[0] = 1;
            for (int f = 0; f < distances.Length; f++)
            {
                // x is the edge-to-mic path plus the driver-to-edge distance. For s = 0.11 and b =
                // 1, x ≈ 1.006 + 0.11 = 1.116, giving a level of about 0.896. Each ray gets an
                // equal share of it, as in ModelBaffle.
                double x = Math.Sqrt(distances[f]* distances[f] + b * b) + distances[f];
                double level2 = b/x;
                // The delay is the extra path x − b over the speed of sound, times 44100 samples
                // per second, rounded half to even.
                int t = (int)Math.Round((x - b)/Constants.SoundSpeed* sampleRate, 0, MidpointRounding.ToEven);
                // The += lets rays with the same delay sum into one sample.
                impulse[t] += level2 / rays;
            }

            // Trim drops values below 1e-8 from the result.
            return new Impulse { origin = 0, impulse = impulse }.Trim(0.00000001);
        }


        public TransferFunction ModelBaffle(double[] F, int rays, double micDistance)
        {
            double[] distances = Distances(rays, Drivers[0]);
            
            Complex[] forComplex = new Complex[F.Length];
            // Each ray gets the same weight, for example 0.25 for rays = 4.
            double level = 1.0 / rays;
            for (int f = 0; f < F.Length; f++)
            {
                // The sum starts from −2 + 0i, not from zero, before the ray terms are added.
                Complex sc = new Complex(-2, 0);
                
                foreach (var s in distances)
                {
                    double b = micDistance;
                    double x = Math.Sqrt(s * s + b * b);
                    // Each ray uses the path from driver to edge to microphone, x + s, against the
                    // direct distance micDistance at frequency F[f].
                    sc += 1*level * Room.ModelDistanceComplex(micDistance, x + s, F[f], true);
                }

                forComplex[f] = sc;
            }

            return new TransferFunction(forComplex);
        }

    }
}
