using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace milaNo.UI
{
    /// <summary>
    /// Response plot drawn in OnRender: named layers (frequency responses in dB, impedances in
    /// ohms, impulses), a logarithmic frequency axis, and the target editor's control points as
    /// handles that can be dragged or turned with the mouse wheel.
    /// </summary>
    public class AudioPlotter : Control
    {
        // Each enum member's value is the number its name gives: Hz, dB or impulse amplitude.
        public enum FreqStart { _20 = 20, _250 = 250 }
        public enum FreqStop { _20k = 20000 }
        public enum MagnitudeStart { P24dB = 24, _6dB = 6 }
        public enum MagnitudeEnd { N24dB = -24, _48dB = -48 }
        public enum ImpulseStart { P1dB = 1 }
        public enum ImpulseEnd { N1dB = -1 }

        /// <summary>
        /// Both puts the frequency pane in the upper half and the impulse pane in the lower half.
        /// </summary>
        public enum ChartRenderMode { Frequency, Both }

        /// <summary>
        /// Frequency is 20·log10|H| in dB; the other two are |Z| in ohms on the right-hand scale.
        /// </summary>
        public enum GraphTypes { Frequency, ImpedancePhase, HP_Response }

        /// <summary>
        /// Raised while a control point is dragged or its Q turned with the mouse wheel.
        /// </summary>
        public delegate void ControlPointChanged(string name, double dB, double F, double Q);

        public event ControlPointChanged OnChange;

        private static DependencyProperty Register(string name, object defaultValue)
        {
            return DependencyProperty.Register(name, defaultValue.GetType(), typeof(AudioPlotter),
                new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));
        }

        public static readonly DependencyProperty StartFrequencyProperty = Register("StartFrequency", FreqStart._20);
        public static readonly DependencyProperty StopFrequencyProperty = Register("StopFrequency", FreqStop._20k);
        public static readonly DependencyProperty StartMagnitudeProperty = Register("StartMagnitude", MagnitudeStart.P24dB);
        public static readonly DependencyProperty EndMagnitudeProperty = Register("EndMagnitude", MagnitudeEnd.N24dB);
        public static readonly DependencyProperty StartMagnitudeImpulseProperty = Register("StartMagnitudeImpulse", ImpulseStart.P1dB);
        public static readonly DependencyProperty EndMagnitudeImpulseProperty = Register("EndMagnitudeImpulse", ImpulseEnd.N1dB);
        public static readonly DependencyProperty ChartModeProperty = Register("ChartMode", ChartRenderMode.Frequency);

        /// <summary>
        /// Left end of the frequency axis.
        /// </summary>
        public FreqStart StartFrequency
        {
            get { return (FreqStart)GetValue(StartFrequencyProperty); }
            set { SetValue(StartFrequencyProperty, value); }
        }

        /// <summary>
        /// Right end of the frequency axis.
        /// </summary>
        public FreqStop StopFrequency
        {
            get { return (FreqStop)GetValue(StopFrequencyProperty); }
            set { SetValue(StopFrequencyProperty, value); }
        }

        /// <summary>
        /// Top of the dB axis.
        /// </summary>
        public MagnitudeStart StartMagnitude
        {
            get { return (MagnitudeStart)GetValue(StartMagnitudeProperty); }
            set { SetValue(StartMagnitudeProperty, value); }
        }

        /// <summary>
        /// Bottom of the dB axis.
        /// </summary>
        public MagnitudeEnd EndMagnitude
        {
            get { return (MagnitudeEnd)GetValue(EndMagnitudeProperty); }
            set { SetValue(EndMagnitudeProperty, value); }
        }

        /// <summary>
        /// Top of the impulse pane.
        /// </summary>
        public ImpulseStart StartMagnitudeImpulse
        {
            get { return (ImpulseStart)GetValue(StartMagnitudeImpulseProperty); }
            set { SetValue(StartMagnitudeImpulseProperty, value); }
        }

        /// <summary>
        /// Bottom of the impulse pane.
        /// </summary>
        public ImpulseEnd EndMagnitudeImpulse
        {
            get { return (ImpulseEnd)GetValue(EndMagnitudeImpulseProperty); }
            set { SetValue(EndMagnitudeImpulseProperty, value); }
        }

        public ChartRenderMode ChartMode
        {
            get { return (ChartRenderMode)GetValue(ChartModeProperty); }
            set { SetValue(ChartModeProperty, value); }
        }

        /// <summary>
        /// Frequencies in Hz of the Complex[] data given to SetLayer, one per value. Null until a
        /// screen sets it to Sequences.FreqDisplay. It is read when drawing, so it only has to be
        /// set before the first render: IntegrationControl sets it after its first layers may
        /// already have been added.
        /// </summary>
        public double[] DefaultFreq { get; set; }

        /// <summary>
        /// Target editor handles by name, each {dB, F, Q}. Drawn by AddControlPoints; dragging
        /// or turning the wheel over one writes the new values back here before OnChange.
        /// </summary>
        public Dictionary<string, double[]> ControlPoints { get; } = new Dictionary<string, double[]>();

        private class Layer
        {
            public Brush Stroke;
            public Brush Fill;
            // Null for Complex[] data, which is drawn on DefaultFreq.
            public double[] Freq;
            // dB, or ohms when Impedance is set.
            public double[] Values;
            public bool Impedance;
            // Set for impulse layers only, which have no Freq.
            public double[] Impulse;
            public int Origin;
            public double Samples;
        }

        // Ordinal order, so the screens' "_1…", "_9…" prefixes decide what is drawn on top.
        private readonly SortedDictionary<string, Layer> layers = new SortedDictionary<string, Layer>(StringComparer.Ordinal);

        private const double MarginLeft = 36, MarginRight = 40, MarginTop = 8, MarginBottom = 20, HandleSize = 4;

        public void SetLayer(string name, Brush stroke, Brush fill, Complex[] data)
        {
            SetLayer(name, stroke, fill, data, GraphTypes.Frequency);
        }

        public void SetLayer(string name, Brush stroke, Brush fill, Complex[] data, GraphTypes type)
        {
            bool impedance = type != GraphTypes.Frequency;
            layers[name] = new Layer
            {
                Stroke = stroke, Fill = fill, Impedance = impedance,
                Values = data.Select(h => impedance ? h.Magnitude : 20 * Math.Log10(h.Magnitude)).ToArray()
            };
        }

        /// <summary>
        /// A magnitude in dB on its own frequency grid; the phase is not drawn.
        /// </summary>
        public void SetLayer(string name, Brush stroke, Brush fill, double[] freq, double[] magnitudeDb, double[] phaseDeg)
        {
            layers[name] = new Layer { Stroke = stroke, Fill = fill, Freq = freq, Values = magnitudeDb };
        }

        /// <summary>
        /// An impulse for the impulse pane (ChartMode Both), shown from sample origin over
        /// samples samples.
        /// </summary>
        public void SetLayer(string name, Brush stroke, double samples, double[] impulse, int origin)
        {
            layers[name] = new Layer { Stroke = stroke, Fill = Brushes.Transparent, Impulse = impulse, Origin = origin, Samples = samples };
        }

        public void ClearLayer(string name)
        {
            layers.Remove(name);
        }

        /// <summary>
        /// Draws the layers as they are now; SetLayer and ClearLayer alone don't redraw.
        /// </summary>
        public void Refresh()
        {
            InvalidateVisual();
        }

        /// <summary>
        /// Redraws the handles after ControlPoints changed.
        /// </summary>
        public void AddControlPoints()
        {
            InvalidateVisual();
        }

        /// <summary>
        /// Straight map between values v0..v1 and pixels p0..p1; ToValue is exactly ToPixel's
        /// inverse. Frequencies go through it as log10(Hz).
        /// </summary>
        private struct Scale
        {
            private readonly double v0, v1, p0, p1;

            public Scale(double v0, double v1, double p0, double p1)
            {
                this.v0 = v0; this.v1 = v1; this.p0 = p0; this.p1 = p1;
            }

            public double ToPixel(double v) { return p0 + (v - v0) * (p1 - p0) / (v1 - v0); }
            public double ToValue(double p) { return v0 + (p - p0) * (v1 - v0) / (p1 - p0); }
        }

        // The only place where frequencies, dB, ohms and impulse amplitudes meet pixels; drawing,
        // hit testing and point2f/point2db all go through these.
        private Scale FrequencyScale(Rect pane) { return new Scale(Math.Log10((int)StartFrequency), Math.Log10((int)StopFrequency), pane.Left, pane.Right); }
        private Scale DbScale(Rect pane) { return new Scale((int)StartMagnitude, (int)EndMagnitude, pane.Top, pane.Bottom); }
        // log10 of 100 ohm at the top down to 1 ohm at the bottom.
        private static Scale OhmScale(Rect pane) { return new Scale(2, 0, pane.Top, pane.Bottom); }
        private Scale ImpulseScale(Rect pane) { return new Scale((int)StartMagnitudeImpulse, (int)EndMagnitudeImpulse, pane.Top, pane.Bottom); }

        private Rect Pane(double top, double bottom)
        {
            return new Rect(MarginLeft, top + MarginTop,
                Math.Max(0, ActualWidth - MarginLeft - MarginRight), Math.Max(0, bottom - top - MarginTop - MarginBottom));
        }

        private Rect FrequencyPane() { return Pane(0, ChartMode == ChartRenderMode.Both ? ActualHeight / 2 : ActualHeight); }
        private Rect ImpulsePane() { return Pane(ActualHeight / 2, ActualHeight); }

        /// <summary>
        /// Frequency in Hz at a horizontal position of the control.
        /// </summary>
        public double point2f(double x)
        {
            return Math.Pow(10, FrequencyScale(FrequencyPane()).ToValue(x));
        }

        /// <summary>
        /// Level in dB at a vertical position of the control.
        /// </summary>
        public double point2db(double y)
        {
            return DbScale(FrequencyPane()).ToValue(y);
        }

        private Point HandlePoint(double[] cp, Scale fx, Scale dby)
        {
            return new Point(fx.ToPixel(Math.Log10(cp[1])), dby.ToPixel(cp[0]));
        }

        private string HandleAt(Point p)
        {
            Rect pane = FrequencyPane();
            Scale fx = FrequencyScale(pane), dby = DbScale(pane);
            return ControlPoints.Where(cp => (HandlePoint(cp.Value, fx, dby) - p).Length <= HandleSize + 2)
                .Select(cp => cp.Key).FirstOrDefault();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A filled background makes the whole control hit-testable for the mouse and the
            // context menu.
            dc.DrawRectangle(Background ?? Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
            Pen major = new Pen(Brushes.Gray, 1), minor = new Pen(Brushes.LightGray, 1);

            Rect pane = FrequencyPane();
            Scale fx = FrequencyScale(pane), dby = DbScale(pane), zy = OhmScale(pane);
            double f0 = (int)StartFrequency, f1 = (int)StopFrequency;
            for (double decade = Math.Pow(10, Math.Floor(Math.Log10(f0))); decade <= f1; decade *= 10)
                for (int m = 1; m < 10; m++)
                {
                    double f = decade * m;
                    if (f < f0 || f > f1) continue;
                    double x = fx.ToPixel(Math.Log10(f));
                    dc.DrawLine(m == 1 ? major : minor, new Point(x, pane.Top), new Point(x, pane.Bottom));
                    if (m == 1) Label(dc, f >= 1000 ? f / 1000 + "k" : f.ToString(), x, pane.Bottom + 2, 0.5, 0);
                }
            for (double db = Math.Ceiling((int)EndMagnitude / 6.0) * 6; db <= (int)StartMagnitude; db += 6)
            {
                double y = dby.ToPixel(db);
                dc.DrawLine(db == 0 ? major : minor, new Point(pane.Left, y), new Point(pane.Right, y));
                Label(dc, db.ToString("+0;-0;0"), pane.Left - 3, y, 1, 0.5);
            }
            if (layers.Values.Any(l => l.Impedance))
                foreach (double ohm in new double[] { 1, 2, 5, 10, 20, 50, 100 })
                    Label(dc, ohm + " Ω", pane.Right + 3, zy.ToPixel(Math.Log10(ohm)), 0, 0.5);
            dc.DrawRectangle(null, major, pane);

            dc.PushClip(new RectangleGeometry(pane));
            foreach (Layer l in layers.Values.Where(l => l.Impulse == null))
            {
                double[] freq = l.Freq ?? DefaultFreq;
                var points = new List<Point>();
                for (int i = 0; i < freq.Length && i < l.Values.Length; i++)
                    points.Add(new Point(fx.ToPixel(Math.Log10(freq[i])),
                        Clamp(l.Impedance ? zy.ToPixel(Math.Log10(l.Values[i])) : dby.ToPixel(l.Values[i]), pane)));
                DrawCurve(dc, l.Stroke, l.Fill, points, pane.Bottom);
            }
            foreach (double[] cp in ControlPoints.Values)
            {
                Point p = HandlePoint(cp, fx, dby);
                dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1), new Rect(p.X - HandleSize, p.Y - HandleSize, 2 * HandleSize, 2 * HandleSize));
            }
            dc.Pop();

            if (ChartMode != ChartRenderMode.Both) return;

            Rect ipane = ImpulsePane();
            Scale iy = ImpulseScale(ipane);
            foreach (double v in new double[] { (int)StartMagnitudeImpulse, 0, (int)EndMagnitudeImpulse })
            {
                double y = iy.ToPixel(v);
                dc.DrawLine(v == 0 ? major : minor, new Point(ipane.Left, y), new Point(ipane.Right, y));
                Label(dc, v.ToString("+0;-0;0"), ipane.Left - 3, y, 1, 0.5);
            }
            dc.DrawRectangle(null, major, ipane);

            dc.PushClip(new RectangleGeometry(ipane));
            foreach (Layer l in layers.Values.Where(l => l.Impulse != null))
            {
                Scale ix = new Scale(l.Origin, l.Origin + l.Samples, ipane.Left, ipane.Right);
                var points = new List<Point>();
                for (int i = Math.Max(0, l.Origin); i < l.Impulse.Length && i <= l.Origin + l.Samples; i++)
                    points.Add(new Point(ix.ToPixel(i), Clamp(iy.ToPixel(l.Impulse[i]), ipane)));
                DrawCurve(dc, l.Stroke, l.Fill, points, ipane.Bottom);
            }
            dc.Pop();
        }

        /// <summary>
        /// Keeps levels such as 20·log10(0) = -∞ just outside the pane, so lines and fills stay
        /// drawable.
        /// </summary>
        private static double Clamp(double y, Rect pane)
        {
            return Math.Max(pane.Top - 1, Math.Min(pane.Bottom + 1, y));
        }

        /// <summary>
        /// A fill other than Transparent is drawn see-through under the curve, down to bottom,
        /// so the layers beneath stay visible.
        /// </summary>
        private static void DrawCurve(DrawingContext dc, Brush stroke, Brush fill, List<Point> points, double bottom)
        {
            if (points.Count < 2) return;
            if (fill != Brushes.Transparent)
            {
                var area = new StreamGeometry();
                using (StreamGeometryContext c = area.Open())
                {
                    c.BeginFigure(new Point(points[0].X, bottom), true, true);
                    c.PolyLineTo(points, false, false);
                    c.LineTo(new Point(points[points.Count - 1].X, bottom), false, false);
                }
                dc.PushOpacity(0.3);
                dc.DrawGeometry(fill, null, area);
                dc.Pop();
            }
            var line = new StreamGeometry();
            using (StreamGeometryContext c = line.Open())
            {
                c.BeginFigure(points[0], false, false);
                c.PolyLineTo(points.Skip(1).ToList(), true, false);
            }
            dc.DrawGeometry(null, new Pen(stroke, 1), line);
        }

        /// <summary>
        /// Writes text at (x, y); alignX and alignY are the share of its width and height that
        /// lies left of x and above y.
        /// </summary>
        private void Label(DrawingContext dc, string text, double x, double y, double alignX, double alignY)
        {
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, Foreground,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(ft, new Point(x - ft.Width * alignX, y - ft.Height * alignY));
        }

        private string dragged;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            dragged = HandleAt(e.GetPosition(this));
            if (dragged == null) return;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragged == null) return;
            Point p = e.GetPosition(this);
            double[] cp = ControlPoints[dragged];
            cp[0] = point2db(p.Y);
            cp[1] = point2f(p.X);
            Changed(dragged, cp);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (dragged != null) ReleaseMouseCapture();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            dragged = null;
        }

        /// <summary>
        /// The wheel over a handle turns its Q up or down by a tenth.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            string name = HandleAt(e.GetPosition(this));
            if (name == null) return;
            double[] cp = ControlPoints[name];
            cp[2] *= e.Delta > 0 ? 1.1 : 1 / 1.1;
            Changed(name, cp);
            e.Handled = true;
        }

        private void Changed(string name, double[] cp)
        {
            InvalidateVisual();
            OnChange?.Invoke(name, cp[0], cp[1], cp[2]);
        }
    }
}
