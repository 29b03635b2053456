/*
 * Provides a WPF schematic editor: components sit on a canvas, and wires join numbered pins as
 * Bezier curves. The live state is the canvas children plus NetList. It is mirrored into
 * DATA.simNetList by SaveState, which also regenerates the text netlist from GetNetList and raises
 * OnOutputChanged. Inbound changes go the other way: DATA's InputChanged runs Load, which either
 * rebuilds the whole canvas from simNetList or only copies component values back. Mouse and
 * keyboard handlers edit the live state and then call DrawNets and SaveState. Rearrange
 * brute-forces component positions and quarter-turns against a wire-length score.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Text;
using System.Xml.Serialization;
using WPF.JoshSmith.Controls;
using milaNo.Tools;

namespace milaNo.UI
{
    /// <summary>
    /// Interaction logic for Editor.xaml
    /// </summary>
    public partial class Editor : System.Windows.Controls.UserControl
    {
        Random rng = new Random();
        /// <summary>
        /// Component value parsed when a right-button drag starts; every drag step scales from this
        /// base, not from the previous step.
        /// </summary>
        double ValueDragComponent_InitValue;

        /// <summary>
        /// Maps designator to the on-canvas element. Load refills it and uses it to turn the
        /// designator strings of saved nets back into element references.
        /// </summary>
        public Dictionary<string, EleComponent> ElementHolder = new Dictionary<string, EleComponent>();


        /// <summary>
        /// Shared data object: simNetList is the structured snapshot, netList is the generated text
        /// netlist.
        /// </summary>
        [Serializable]
        public class EditorModel : ChangesNotifier
        {
            public SimNetList simNetList = new SimNetList();
            public string netList = "";
        }

        /// <summary>
        /// Serialized form of one component; CanvasPosition holds its Canvas.Left/Top, and
        /// RotationAngle is in degrees.
        /// </summary>
        [Serializable]
        public class ComponentItem
        {
            public int Index { get; set; }
            public string Designator { get; set; }
            public string R { get; set; }
            public string V { get; set; }
            public EleComponent.ComponentTypes ComponentType { get; set; }
            public int RotationAngle { get; set; }
            public Point CanvasPosition { get; set; }
        }
        /// <summary>
        /// Serialized wire, naming both ends by designator string and pin number.
        /// </summary>
        [Serializable]
        public class NetListItem
        {
            public string From { get; set; }
            public int FromPin { get; set; }
            public string To { get; set; }
            public int ToPin { get; set; }
        }
        /// <summary>
        /// Root object written and read by XmlSerializer in SaveAs and LoadFrom.
        /// </summary>
        [Serializable]
        public class SimNetList : ChangesNotifier
        {
            public List<ComponentItem> Components = new List<ComponentItem>();
            public List<NetListItem> NetList = new List<NetListItem>();
        }


        EditorModel _DATA;

        /// <summary>
        /// Scores one candidate layout; lower is better. position and angle are indexed through
        /// indexOf. A slot number becomes an x coordinate of slot times stx, and angle is counted
        /// in quarter turns. With place true it also moves and rotates the real components before
        /// scoring.
        /// </summary>
        private double arrange(Dictionary<string, int> indexOf, int[] position, int[] angle, int components, bool place)
        {
            // Width of one slot: a 600-pixel canvas with 4 components gives stx 150, so slots 0..3
            // map to x 0, 150, 300 and 450.
            double stx = canvas.ActualWidth / this.Components.Count;

            if (place)
                for (int i = 0; i < this.Components.Count; i++)
                {
                    string comp_name = Components[i].Designator;
                    int ind = indexOf[comp_name];
                    double x = stx * position[ind];

                    this.Components[i].RotationAngle = angle[ind] * 90;

                    Canvas.SetLeft(this.Components[i], x);
                    // Vertical components (quarter turn 1 or 3) are placed lower, at 70 instead of
                    // 20, to leave room for pins that stick out above.
                    Canvas.SetTop(this.Components[i], (angle[ind] == 1 || angle[ind] == 3) ? 70 : 20);
                }

            double sum = 0;
            int count = 0;
            foreach (NetListNet net in NetList)
            {
                int indfrom = indexOf[net.From.Component.Designator];
                int indto = indexOf[net.To.Component.Designator];
                // Pin positions are computed from the candidate slot and angle rather than from
                // the components' current canvas location, so no component has to move while
                // scoring.
                PointFlow p_from = CandidatePinPos(new Point(stx * position[indfrom], (angle[indfrom] == 1 || angle[indfrom] == 3) ? 70 : 20), angle[indfrom] * 90, net.From.Pin);
                PointFlow p_to = CandidatePinPos(new Point(stx * position[indto], (angle[indto] == 1 || angle[indto] == 3) ? 70 : 20), angle[indto] * 90, net.To.Pin);

                // Penalty case, both components vertical. Pin 1 at 90 degrees and pin 2 at 270
                // degrees are both on top, so same angle with same pin, or different angle with
                // different pin, puts both ends on the same side. That adds 100 to the running
                // sum.
                if (angle[indfrom] == 1 || angle[indfrom] == 3)
                {
                    if (angle[indto] == 1 || angle[indto] == 3)
                    {
                        if ((angle[indto] == angle[indfrom] && net.To.Pin == net.From.Pin) || (angle[indto] != angle[indfrom] && net.To.Pin != net.From.Pin))
                        {
                            sum += 100;
                        }
                    }
                }
                // Measured between the stub ends (Direction), not the pins. Two pins 150 apart
                // with stubs pointing at each other score 90, while stubs pointing away score 210.
                double dst = Math.Sqrt(Math.Pow((p_from.Direction.X - p_to.Direction.X), 2) + Math.Pow((p_from.Direction.Y - p_to.Direction.Y), 2));
                // Accumulates as a root of squares: nets of 30 and 40 give sqrt(900 + 1600) = 50.
                // Any earlier penalty is folded in the same way.
                sum = Math.Sqrt(Math.Pow(sum, 2) + Math.Pow(dst, 2));
                count++;
            }

            // Average of the root-sum over the nets; an empty NetList scores 0, so the first
            // candidate becomes best.
            return count == 0 ? 0 : sum / count;
        }

        /// <summary>
        /// Tries every combination of a position permutation and a rotation array from Permutator.
        /// It keeps the lowest arrange score, then applies that layout and redraws the wires. The
        /// cost is the product of the two counts.
        /// </summary>
        public void Rearrange()
        {
            // Highest slot number. With n components, slots run 0..n-1, so count is also the S
            // component's slot.
            int count = this.Components.Count - 1;
            // The movable components are every designator not starting with S or V. They take
            // indices 0..count-2 when exactly one S and one V exist.
            string[] comp_names = this.Components.Select(a => a.Designator).Where(a => !a.StartsWith("S") && !a.StartsWith("V")).ToArray();

            Dictionary<string, int> indexOf = new Dictionary<string, int>();

            for (int i = 0; i < comp_names.Length; i++)
            {
                indexOf.Add(comp_names[i], i);
            }

            // First() throws when there is no V (or below, no S) component. A second V or S is
            // left out of indexOf, and arrange then fails its lookup for it.
            indexOf.Add(this.Components.Select(a => a.Designator).Where(a => a.StartsWith("V")).First(), count - 1);
            indexOf.Add(this.Components.Select(a => a.Designator).Where(a => a.StartsWith("S")).First(), count);


            // The fixed V and S components are both given quarter-turn 1 and positions count - 1
            // and count; these are appended after the permuted entries so their indices match
            // indexOf.
            int[] res_rot = new int[] { 1, 1 };
            // V (index count-1) is pinned to slot 0, the left edge, and S (index count) to slot
            // count, the right edge.
            int[] res_pos = new int[] { 0, count };

            var per = Permutator.Permute(count - 1);
            var per_rot = Permutator.PermuteAll(count - 1, 3);

            int[] bestpos = new int[] { };
            int[] bestrot = new int[] { };
            double bestdist = 999999;

            // A single pass; the outer loop runs once.
            for (int p = 0; p < 1; p++)
                foreach (int[] rp in per)
                {
                    foreach (int[] rr in per_rot)
                    {
                        // The +1 shift moves every permuted slot up by one, keeping slot 0 for V.
                        // The fixed pair is appended after it.
                        int[] curpos = rp.Select(a => a + 1).Concat(res_pos).ToArray();
                        int[] currot = rr.Concat(res_rot).ToArray();
                        double dist = arrange(indexOf, curpos, currot, count, false);

                        // A strict comparison keeps the first layout found among equal scores.
                        if (bestdist > dist)
                        {
                            bestdist = dist;
                            bestrot = currot.ToArray();
                            bestpos = curpos.ToArray();
                        }
                    }
                }

            // Applies the winning layout for real and then redraws, because arrange only positions
            // the elements.
            arrange(indexOf, bestpos, bestrot, count, true);

            DrawNets();
        }

        /// <summary>
        /// Pin offsets for a hypothetical placement at pos and rot degrees. Pin 1 faces left at 0
        /// degrees and pin 2 faces right, and each quarter turn rotates this. Any other pin or
        /// angle keeps the default offsets. The stub vector is ±30 along the facing axis.
        /// </summary>
        private PointFlow CandidatePinPos(Point pos, int rot, int Pin)
        {
            double y = 15;
            double x = 55;

            double dch = 55;
            double dcv = 15;

            if (Pin == 1)
            {
                switch (rot)
                {
                    case 0:
                        {
                            x = 5;
                            y = 15;
                            dch = -30;
                            dcv = 0;

                            break;
                        }
                    case 90:
                        {
                            x = 30;
                            y = -10;
                            dch = 0;
                            dcv = -30;

                            break;
                        }
                    case 180:
                        {
                            x = 55;
                            y = 15;
                            dch = 30;
                            dcv = 0;

                            break;
                        }
                    case 270:
                        {
                            x = 30;
                            y = 40;
                            dch = 0;
                            dcv = 30;
                            break;
                        }
                }
            }

            if (Pin == 2)
            {
                switch (rot)
                {
                    case 0:
                        {
                            x = 55;
                            y = 15;
                            dch = 30;
                            dcv = 0;

                            break;
                        }
                    case 90:
                        {
                            x = 30;
                            y = 40;
                            dch = 0;
                            dcv = 30;

                            break;
                        }
                    case 180:
                        {
                            x = 5;
                            y = 15;
                            dch = -30;
                            dcv = 0;

                            break;
                        }
                    case 270:
                        {
                            x = 30;
                            y = -10;
                            dch = 0;
                            dcv = -30;
                            break;
                        }
                }
            }

            // Example: pin 1 at rot 0 from (100,20) gives Position (105,35).
            y = pos.Y + y;
            x = pos.X + x;

            return new PointFlow()
            {
                Position = new Point(x, y),
                Direction = new Point(dch, dcv)
            };
        }

        public event EventHandler NetListChanged;

        /// <summary>
        /// Overwrites V for components whose designator is a key; other components keep their value
        /// and unknown keys are ignored. It then signals a "Components" input change.
        /// </summary>
        public void SetComponents(Dictionary<string, string> components)
        {
            foreach (EleComponent el_itm in this.Components)
            {
                if (components.ContainsKey(el_itm.Designator))
                    el_itm.V = components[el_itm.Designator];
            }

            this.DATA.OnInputChanged("Components");
        }

        /// <summary>
        /// Only the name "Components" selects the light path that copies values. Any other property
        /// name triggers a full NetList rebuild.
        /// </summary>
        private void DATA_InputChanged(object sender, PropertyChangedEventArgs e)
        {
            Load(e.PropertyName == "Components" ? ChangeType.Component : ChangeType.NetList);
        }

        /// <summary>
        /// Assigning DATA runs its setter, which subscribes DATA_InputChanged and signals an
        /// initial NetList input.
        /// </summary>
        public Editor()
        {
            InitializeComponent();
            this.DATA = new EditorModel();
        }

        /// <summary>
        /// Builds a fresh list on each call by filtering canvas children, so wires and other shapes
        /// are excluded. Order follows the canvas child order.
        /// </summary>
        public List<EleComponent> Components
        {
            get
            {
                List<EleComponent> res = new List<EleComponent>();
                foreach (Object itm in this.canvas.Children)
                {
                    if (itm is EleComponent)
                        res.Add((EleComponent)itm);
                }

                return res;
            }
        }

        private void P1_OnClick(object sender, EventArgs e)
        {
            PX_OnClick(sender, e, 1);
        }

        private void P2_OnClick(object sender, EventArgs e)
        {
            PX_OnClick(sender, e, 2);
        }

        /// <summary>
        /// While the left button is held, the wires are redrawn on each move so they follow
        /// components being dragged.
        /// </summary>
        private void canvas_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DrawNets();
            }

            if (!this.isNetDrawing)
                return;

            if (this.currentPathFigure == null)
                return;

            ((LineSegment)this.myPathGeometry.Figures[0].Segments[1]).Point = e.GetPosition(this.canvas);
            // Segments[1] is the movable end of the preview built by StartNet; moving it stretches
            // the rubber-band line to the cursor.
            this.CurrentMousePos = e.GetPosition(this.canvas);
        }

        /// <summary>
        /// Space rotates by a quarter turn. Anything above 260 wraps to 0, so the cycle is 0, 90,
        /// 180, 270, 0. Marking it handled stops further processing of the key.
        /// </summary>
        private void EleComponent_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Space && !e.Handled)
            {
                EleComponent el = (EleComponent)sender;
                if (el.RotationAngle > 260)
                    el.RotationAngle = 0;
                else
                    el.RotationAngle = el.RotationAngle + 90;

                this.DrawNets();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Next free number for a letter: scans existing components with that first letter for the
        /// highest number. The counter starts at 1, so with no match the result is number 2, and
        /// R01 and R03 give R04. D2 pads to at least two digits. int.Parse throws on non-numeric
        /// number text.
        /// </summary>
        private string NextDesignator(string designator)
        {
            List<EleComponent> comps = this.Components;
            int max = 1;
            foreach (EleComponent comp in comps)
            {
                char f = comp.Designator_Letter.Text[0];
                int n = int.Parse(comp.Designator_Number.Text);
                if (designator[0] == f && n > max)
                    max = n;
            }

            max += 1;

            return designator[0] + max.ToString("D2");
        }

        /// <summary>
        /// Connects every interaction handler. It is used both for components created here and for
        /// those rebuilt by Load.
        /// </summary>
        private void BindEventsToNewComponent(EleComponent el)
        {
            el.KeyDown += EleComponent_KeyDown;
            el.P1_OnClick += P1_OnClick;
            el.P2_OnClick += P2_OnClick;
            el.MouseRightButtonDown += EleComponent_MouseRightButtonDown;
            el.OnChange += ElementChanged;
            el.MouseDoubleClick += El_MouseDoubleClick;
        }

        /// <summary>
        /// Double-click does the same quarter-turn rotation as the Space key.
        /// </summary>
        private void El_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EleComponent el = (EleComponent)sender;
            if (el.RotationAngle > 260)
                el.RotationAngle = 0;
            else
                el.RotationAngle = el.RotationAngle + 90;

            this.DrawNets();
        }

        /// <summary>
        /// Creates a new component with the clicked element's rotation and type, placed at top 20
        /// directly under it. It gets default R and V from the table and a fresh designator.
        /// </summary>
        private void EleComponent_New(object sender, MouseButtonEventArgs e)
        {
            EleComponent el = new EleComponent() { RotationAngle = ((EleComponent)sender).RotationAngle, ComponentType = ((EleComponent)sender).ComponentType };

            // Default table per designator letter: letter;V;R (the value, then the range typed in
            // TXT_R). Lines of 3 or fewer characters (the blank ones) are dropped.
            var defs = ("\r\n                    C;10uF;0..200uF\r\n                    R;10;0..50\r\n                    L;2mH;0.1..25mH\r\n                    S;8;8\r\n                    V;1;1\r\n                    G;1;1\r\n                    ".Split("\r\n".ToCharArray())).Select(a => a.Trim(" \r\n\t".ToCharArray())).Where(a => a.Length > 3).Select(a => new { C = a.Split(';')[0], R = a.Split(';')[2], V = a.Split(';')[1] }).ToArray();

            // Matched by designator prefix against the table. First() throws when no row's letter
            // begins the designator.
            el.R = defs.Where(a => el.Designator.StartsWith(a.C)).First().R;
            el.V = defs.Where(a => el.Designator.StartsWith(a.C)).First().V;

            // Renumbered only after the defaults are chosen, because the lookup above relies on
            // the designator's leading letter.
            el.Designator = this.NextDesignator(el.Designator);
            BindEventsToNewComponent(el);

            Canvas.SetTop(el, 20);
            Canvas.SetLeft(el, Canvas.GetLeft((EleComponent)sender));

            this.canvas.Children.Add(el);
        }

        /// <summary>
        /// Any change raised by a component snapshots the state as a Component change.
        /// </summary>
        private void ElementChanged(object sender, EventArgs e)
        {
            SaveState(ChangeType.Component);
        }

        /// <summary>
        /// Component whose value is being dragged with the right button.
        /// </summary>
        EleComponent ValueDragComponent;

        /// <summary>
        /// Starts a value drag: records the component and its parsed starting value, then starts a
        /// MouseTracker that reports motion to T_MouseMove.
        /// </summary>
        private void EleComponent_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.ValueDragComponent = (EleComponent)sender;
            try
            {
                // A value that cannot be parsed starts no drag, so it is not overwritten.
                ValueDragComponent_InitValue = double.Parse(FriendlyValue.Parse(this.ValueDragComponent.V));
            }
            catch (Exception)
            {
                ValueDragComponent_InitValue = 0;
                return;
            }
            MouseTracker tr = new MouseTracker();
            tr.MouseMove += T_MouseMove;
            tr.Start();
        }

        /// <summary>
        /// Sets V to init × (1 + 2Y): a start of 10 gives 20 at Y = 0.5 and 0 at Y = -0.5.
        /// Dispatcher.Invoke runs the update on the component's UI thread. Every step saves state,
        /// and Y = -1 stops the tracker.
        /// </summary>
        private void T_MouseMove(object sender, Point e)
        {
            this.ValueDragComponent.Dispatcher.Invoke(
           new Action(() =>
           {
               this.ValueDragComponent.V = FriendlyValue.Unparse((ValueDragComponent_InitValue + 2 * ValueDragComponent_InitValue * e.Y), ValueDragComponent.Designator);
               SaveState(ChangeType.Component);
               if (e.Y == -1)
                   ((MouseTracker)sender).Stop();
           }
   ));
        }

        private void EleComponent_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Delete removes every selected component together with each wire touching it.
        /// </summary>
        private void Grid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Delete)
            {
                var selected = new List<EleComponent>();
                foreach (Object itm in this.canvas.Children)
                {
                    if (itm is EleComponent)
                    {
                        EleComponent el = (EleComponent)itm;
                        if (el.isSelected)
                            selected.Add(el);
                    }
                }

                // A wire between two selected components is collected twice. The second Remove
                // then finds nothing and returns false without effect.
                var selected_nets = new List<NetListNet>();
                foreach (NetListNet netListItm in NetList)
                {
                    foreach (EleComponent selItm in selected)
                    {
                        if (netListItm.From.Component.Designator == selItm.Designator || netListItm.To.Component.Designator == selItm.Designator)
                        {
                            selected_nets.Add(netListItm);
                        }
                    }
                }

                foreach (NetListNet net_itm in selected_nets)
                {
                    NetList.Remove(net_itm);
                }

                // Components are removed only after the collection pass, because canvas.Children
                // cannot change while it is being enumerated.
                foreach (EleComponent selItm in selected)
                {
                    canvas.Children.Remove(selItm);
                }

                this.DrawNets();
                this.SaveState(ChangeType.NetList);
            }
        }

        private void canvas_PreviewMouseMove_1(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        /// <summary>
        /// Live wire between two pins, holding direct references to the on-canvas components.
        /// </summary>
        public class NetListNet
        {
            public ElementPin From { get; set; }

            public ElementPin To { get; set; }
        }

        public List<NetListNet> NetList = new List<NetListNet>();

        /// <summary>
        /// The setter subscribes to the new model's InputChanged and signals a NetList input, so
        /// assigning a model leads to a full rebuild from it.
        /// </summary>
        public EditorModel DATA
        {
            get
            {
                return _DATA;
            }
            set
            {
                _DATA = value;
                _DATA.InputChanged += DATA_InputChanged;
                _DATA.OnInputChanged("NetList");
            }
        }

        /// <summary>
        /// Reads a SimNetList from an XML file opened read-only. It replaces DATA.simNetList and
        /// signals a NetList input.
        /// </summary>
        public void LoadFrom(string f)
        {
            SimNetList netlistobj;
            using (Stream stream = System.IO.File.Open(f, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SimNetList));
                netlistobj = (SimNetList)serializer.Deserialize(stream);
                stream.Close();
            }
            this.DATA.simNetList = netlistobj;
            this.DATA.OnInputChanged("NetList");
        }

        public enum ChangeType { Component, NetList }
        /// <summary>
        /// With no components in the snapshot, the schematic is replaced by empty.sch from the
        /// entry assembly's folder. Otherwise the canvas is refreshed from DATA.simNetList, and the
        /// result is snapshotted back through SaveState.
        /// </summary>
        public void Load(ChangeType changeType)
        {
            if (this.DATA.simNetList.Components.Count == 0)
            {
                LoadFrom(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\empty.sch");
                return;
            }

            if (changeType == ChangeType.Component)
            {
                foreach (EleComponent el in this.Components)
                {
                    // Matched by designator; components with no saved entry keep their current V.
                    ComponentItem ci = this.DATA.simNetList.Components.Where(a => a.Designator == el.Designator).FirstOrDefault();
                    if (ci != null)
                        el.V = ci.V;
                }
            }

            if (changeType == ChangeType.NetList)
            {
                // Components are collected first and removed afterwards, because the child
                // collection cannot change while it is being enumerated.
                List<UIElement> remove = new List<UIElement>();
                foreach (UIElement el in this.canvas.Children)
                {
                    if (el is EleComponent)
                        remove.Add(el);
                }

                foreach (UIElement el in remove)
                {
                    this.canvas.Children.Remove(el);
                }

                this.ElementHolder.Clear();

                this.NetList.Clear();
                foreach (ComponentItem itm in this.DATA.simNetList.Components)
                {
                    EleComponent el = new EleComponent()
                    {
                        Designator = itm.Designator,
                        R = itm.R,
                        V = itm.V,
                        RotationAngle = itm.RotationAngle,
                        ComponentType = itm.ComponentType,
                    };
                    BindEventsToNewComponent(el);
                    Canvas.SetTop(el, itm.CanvasPosition.Y);
                    Canvas.SetLeft(el, itm.CanvasPosition.X);
                    this.canvas.Children.Add(el);

                    // Add throws on a repeated designator, so saved components need unique
                    // designators.
                    this.ElementHolder.Add(el.Designator, el);
                }
                foreach (NetListItem itm in this.DATA.simNetList.NetList)
                {
                    // Saved wires are resolved through ElementHolder; a designator with no
                    // component throws KeyNotFoundException.
                    this.NetList.Add(new NetListNet() { From = new ElementPin() { Component = ElementHolder[itm.From], Pin = itm.FromPin }, To = new ElementPin() { Component = ElementHolder[itm.To], Pin = itm.ToPin } });
                }

                this.DrawNets();
            }

            // Both branches end with a fresh snapshot, so simNetList is replaced by one rebuilt
            // from the canvas.
            this.SaveState(changeType);
        }


        /// <summary>
        /// Snapshots the canvas, in child order, and NetList into a new SimNetList. It regenerates
        /// the text netlist, then raises an output change named "Component" or "NetList".
        /// </summary>
        public void SaveState(ChangeType changeType)
        {
            SimNetList res = new SimNetList();
            foreach (UIElement el in this.canvas.Children)
            {
                if (el is EleComponent)
                {
                    EleComponent comp = (EleComponent)el;
                    // CanvasPosition reads Canvas.Left/Top, which every component placed by this
                    // class has set. Index is left at its default.
                    res.Components.Add(new ComponentItem() { Designator = comp.Designator, R = comp.R, V = comp.V, RotationAngle = comp.RotationAngle, ComponentType = comp.ComponentType, CanvasPosition = new Point((double)comp.GetValue(Canvas.LeftProperty), (double)comp.GetValue(Canvas.TopProperty)) });
                }
            }

            res.NetList.AddRange(
                    this.NetList.Select(n => new NetListItem() { From = n.From.Component.Designator, FromPin = n.From.Pin, To = n.To.Component.Designator, ToPin = n.To.Pin })
                );

            this.DATA.simNetList = res;
            this.DATA.netList = this.GetNetList();
            this.DATA.OnOutputChanged(changeType == ChangeType.Component ? "Component" : "NetList");
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file. The last snapshot, DATA.simNetList, is
        /// written rather than the live canvas.
        /// </summary>
        public void SaveAs(string f)
        {
            using (Stream stream = System.IO.File.Open(f, System.IO.FileMode.Create))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SimNetList));
                serializer.Serialize(stream, this.DATA.simNetList);
                stream.Close();
            }
        }

        /// <summary>
        /// Groups connected pins into nodes, then writes a *PART* section and a *NET* section.
        /// Example: R01.1–V01.2, R01.2–G02.1 and C01.1–R01.2 give "*SIGNAL* N01" with "R01.1
        /// V01.2", then "*SIGNAL* 0" with "R01.2 C01.1".
        /// </summary>
        public string GetNetList()
        {
            List<List<string>> HowToMerge = new List<List<string>>();

            foreach (NetListNet net in this.NetList)
            {
                string from = net.From.Component.Designator + "." + net.From.Pin;
                string to = net.To.Component.Designator + "." + net.To.Pin;

                // Every G pin collapses to one name, so all grounds merge into a single node.
                if (from.StartsWith("G"))
                    from = "G01.1";

                if (to.StartsWith("G"))
                    to = "G01.1";

                bool exists = false;
                foreach (List<string> mer in HowToMerge)
                {
                    if (mer.Contains(from) && !mer.Contains(to))
                        mer.Add(to);
                    else if (!mer.Contains(from) && mer.Contains(to))
                        mer.Add(from);

                    // exists ends up holding the test for the last group only. Overlapping groups
                    // this leaves behind are folded together by the merge pass below.
                    exists = mer.Contains(from) || mer.Contains(to);
                }

                if (!exists)
                {
                    List<string> ne = new List<string>();
                    ne.Add(from);
                    ne.Add(to);
                    HowToMerge.Add(ne);
                }
            }

            List<int> removed = new List<int>();

            // Walks groups from last to first. A group sharing any pin with an earlier group is
            // appended to the first such group and marked removed; the removed check stops it
            // being appended twice.
            for (int i = HowToMerge.Count - 1; i >= 0; i--)
            {
                foreach (var v in HowToMerge[i])
                {
                    for (int j = 0; j < i; j++)
                    {
                        if (HowToMerge[j].Contains(v) && !removed.Contains(i))
                        {
                            HowToMerge[j].AddRange(HowToMerge[i]);
                            removed.Add(i);
                            break;
                        }
                    }
                }
            }
            // Removal runs in descending index order so earlier removals don't shift indices still
            // to be removed.
            foreach (int r in removed.OrderByDescending(a => a))
            {
                HowToMerge.RemoveAt(r);
            }

            for (int i = 0; i < HowToMerge.Count; i++)
            {
                // Appending whole groups repeats pins; Distinct leaves each pin once per node.
                HowToMerge[i] = HowToMerge[i].Distinct().ToList();
            }

            StringBuilder Res = new StringBuilder();
            Res.AppendLine("*PART*");
            foreach (EleComponent part in this.Components)
            {
                // S components are forced to value 8 on the live element itself before output.
                if (part.Designator.StartsWith("S"))
                    part.V = "8";

                if (!part.Designator.StartsWith("G"))
                    Res.AppendLine(part.Designator + "\t" + FriendlyValue.Parse(part.V) + "\t" + FriendlyValue.Parse(part.R));
            }
            Res.AppendLine("");

            int signalNumber = 1;

            Res.AppendLine("*NET*");
            foreach (List<string> merge in HowToMerge)
            {
                // A node containing a ground pin becomes signal 0. Others are numbered N01, N02
                // and so on; from the tenth node the plain "N0" prefix gives N010.
                if (merge.Find(a => a[0] == 'G') != null)
                {
                    Res.AppendLine("*SIGNAL* 0");
                }
                else
                {
                    Res.AppendLine("*SIGNAL* N0" + signalNumber.ToString());
                    signalNumber += 1;
                }
                // Ground pins are left out of the pin list. Aggregate throws on an empty sequence,
                // which a node made only of G pins would give.
                Res.AppendLine(merge.Where(a => !a.StartsWith("G")).Aggregate((a, b) => a + " " + b).Trim());
            }

            return Res.ToString();
        }

        /// <summary>
        /// A pin location plus a stub vector. Direction returns the absolute stub end, Position +
        /// stub × DirMul, which serves as a Bezier control point.
        /// </summary>
        private class PointFlow
        {
            public Point Position { get; set; }
            private Point _direction;
            public Point Direction
            {
                get
                {
                    return new Point((_direction.X * DirMul) + Position.X, (_direction.Y * DirMul) + Position.Y);
                }
                set
                {
                    _direction = value;
                }
            }

            /// <summary>
            /// Stub length multiplier; DrawNets sets it per wire.
            /// </summary>
            public double DirMul = 1;
        }

        /// <summary>
        /// Replaces the wire layer's geometry with one cubic Bezier per net. The result is the
        /// root-sum of pin distances divided by the net count, which is NaN when there are no nets;
        /// callers here discard it.
        /// </summary>
        private double DrawNets()
        {
            PathFigureCollection pathFigures = new PathFigureCollection();

            double sum = 0;
            int num = 0;

            foreach (NetListNet net in this.NetList)
            {
                PathSegmentCollection segment = new PathSegmentCollection();
                PointFlow sp = ElementPinPos(net.From.Component, net.From.Pin);
                PointFlow dp = ElementPinPos(net.To.Component, net.To.Pin);

                // Stub multiplier from the pin distance, clamped to 1..3, so control points sit 30
                // to 90 pixels out. For example, pins 250 apart give 2.5 and 75 pixels.
                double dd = Math.Sqrt(Math.Pow(sp.Position.X - dp.Position.X, 2) + Math.Pow(sp.Position.Y - dp.Position.Y, 2)) / 100;
                dd = Math.Max(1, dd);
                dd = Math.Min(3, dd);

                sp.DirMul = dd;
                dp.DirMul = dd;

                // The curve leaves each pin along its stub direction: both control points are the
                // stub ends and it ends on the destination pin.
                BezierSegment bezier = new BezierSegment();
                bezier.Point1 = sp.Direction;
                bezier.Point2 = dp.Direction;
                bezier.Point3 = dp.Position;
                segment.Add(bezier);

                PathFigure pathFigure = new PathFigure();
                pathFigure.StartPoint = sp.Position;
                pathFigure.Segments = segment;
                pathFigures.Add(pathFigure);

                double dist = Math.Sqrt(Math.Pow(sp.Position.X - dp.Position.X, 2) + Math.Pow(sp.Position.Y - dp.Position.Y, 2));
                sum = Math.Sqrt(Math.Pow(sum, 2) + Math.Pow(dist, 2));
                num += 1;
            }

            PathGeometry myPathGeometry = new PathGeometry();
            myPathGeometry.Figures = pathFigures;
            this.netLayer_Nets.Data = myPathGeometry;

            return sum / num;
        }

        /// <summary>
        /// Preview geometry for the wire being drawn, shown on netLayer separately from the
        /// finished wires on netLayer_Nets.
        /// </summary>
        PathGeometry myPathGeometry = new PathGeometry();
        /// <summary>
        /// True between the first and second pin click of a new wire.
        /// </summary>
        bool isNetDrawing = false;
        PathFigure currentPathFigure;
        /// <summary>
        /// Start pin recorded on the first click, used as From when the wire is completed.
        /// </summary>
        private ElementPin fromPin;
        Point CurrentMousePos;

        /// <summary>
        /// Builds the rubber-band preview from two line segments that both start on the pin. The
        /// second is the one the mouse-move handler drags.
        /// </summary>
        private void StartNet(object sender, int pin)
        {
            currentPathFigure = new PathFigure();
            var sp = ElementPinPos(sender, pin);
            currentPathFigure.StartPoint = sp.Position;

            PathSegmentCollection pathSegmentCollection = new PathSegmentCollection();

            LineSegment lineSegment = new LineSegment();
            lineSegment.Point = sp.Position;
            lineSegment.IsSmoothJoin = true;
            pathSegmentCollection.Add(lineSegment);

            LineSegment nextPoint = new LineSegment();
            nextPoint.Point = sp.Position;
            nextPoint.IsSmoothJoin = true;
            pathSegmentCollection.Add(nextPoint);

            currentPathFigure.Segments = pathSegmentCollection;
            PathFigureCollection pathFigureCollection = new PathFigureCollection();
            pathFigureCollection.Add(currentPathFigure);
            myPathGeometry.Figures = pathFigureCollection;
            netLayer.Data = myPathGeometry;
            isNetDrawing = true;
        }

        /// <summary>
        /// Same offset table as CandidatePinPos, but it reads the component's actual
        /// Canvas.Left/Top and RotationAngle. Example: Left 100, Top 20, 90 degrees, pin 1 gives
        /// Position (130, 15) and stub end (130, -15).
        /// </summary>
        private PointFlow ElementPinPos(object element, int Pin)
        {
            EleComponent t = (EleComponent)element;
            double WIDTH = 30;

            double x = 55;
            double y = 15;

            double dch = 55;
            double dcv = 15;

            if (Pin == 1)
            {
                switch (t.RotationAngle)
                {
                    case 0:
                        {
                            x = 5;
                            y = 15;
                            dch = -WIDTH;
                            dcv = 0;

                            break;
                        }
                    case 90:
                        {
                            x = 30;
                            y = -10;
                            dch = 0;
                            dcv = -WIDTH;

                            break;
                        }
                    case 180:
                        {
                            x = 55;
                            y = 15;
                            dch = WIDTH;
                            dcv = 0;

                            break;
                        }
                    case 270:
                        {
                            x = 30;
                            y = 40;
                            dch = 0;
                            dcv = WIDTH;
                            break;
                        }
                }
            }

            if (Pin == 2)
            {
                switch (t.RotationAngle)
                {
                    case 0:
                        {
                            x = 55;
                            y = 15;
                            dch = WIDTH;
                            dcv = 0;

                            break;
                        }
                    case 90:
                        {
                            x = 30;
                            y = 40;
                            dch = 0;
                            dcv = WIDTH;

                            break;
                        }
                    case 180:
                        {
                            y = 15;
                            x = 5;
                            dch = -WIDTH;
                            dcv = 0;

                            break;
                        }
                    case 270:
                        {
                            x = 30;
                            y = -10;
                            dch = 0;
                            dcv = -WIDTH;
                            break;
                        }
                }
            }

            // The extra 5 pixels shift pins down relative to the offsets used by CandidatePinPos,
            // so drawn wires and scored wires differ slightly.
            y = (double)t.GetValue(Canvas.TopProperty) + y + 5;
            x = (double)t.GetValue(Canvas.LeftProperty) + x;

            return new PointFlow()
            {
                Position = new Point(x, y),
                Direction = new Point(dch, dcv),
            };
        }

        /// <summary>
        /// Two-click wire creation. The first pin click records the start and shows the preview.
        /// The next pin click, on any component or even the same pin, adds the wire, clears the
        /// preview, redraws and saves a NetList change.
        /// </summary>
        private void PX_OnClick(object sender, EventArgs e, int Pin)
        {
            if (this.isNetDrawing)
            {
                isNetDrawing = false;
                this.NetList.Add(
                    new NetListNet()
                    {
                        From = fromPin,
                        To = new ElementPin() { Component = (EleComponent)sender, Pin = Pin }
                    });
                fromPin = null;
                this.myPathGeometry.Figures.Clear();
                DrawNets();
                SaveState(ChangeType.NetList);
            }
            else
            {
                StartNet(sender, Pin);
                fromPin = new ElementPin() { Component = (EleComponent)sender, Pin = Pin };
            }
        }

        /// <summary>
        /// One end of a wire: a component reference and its pin number. The position tables handle
        /// pins 1 and 2.
        /// </summary>
        public class ElementPin
        {
            public EleComponent Component { get; set; }

            public int Pin { get; set; }
        }
    }
}
