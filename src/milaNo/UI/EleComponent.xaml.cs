/*
 * Draws one circuit part (capacitor, inductor, resistor, signal source, speaker or ground) on a
 * DragCanvas, with editable value text, two clickable pins and a selection highlight. Setting
 * Designator picks the part type from its first letter while ComponentType is still Auto.
 * RefreshComponent then shows that type's drawing, rotates it, places the label panels and calls
 * RefreshLegs. Typing in TXT_R parses the value through FriendlyValue and writes the normalised
 * form into V, which also refreshes the description from ComponentsDB, then raises OnChange.
 * Clicking a pin stops the parent DragCanvas's drag before raising P1_OnClick or P2_OnClick.
 */
using milaNo.Tools;
using milaNo.SPICE;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WPF.JoshSmith.Controls;

namespace milaNo.UI
{
    /// <summary>
    /// Logique d'interaction pour EleComponent.xaml
    /// </summary>
    public partial class EleComponent : UserControl
    {


        /// <summary>
        /// Auto is the value 0, so it is what ComponentType holds until something sets it, because
        /// its property is registered without metadata.
        /// </summary>
        public enum ComponentTypes
        {
            Auto,
            Speaker,
            Resistor,
            Inductor,
            Capacitor,
            Signal,
            Ground
        }


        /// <summary>
        /// Le composant possède des pattes
        /// </summary>
        /// 
        public static readonly DependencyProperty HasLegsProperty =
                DependencyProperty.Register("HasLegs", typeof(bool),
                typeof(EleComponent), new PropertyMetadata(true));
        
        /// <summary>
        /// The setter repaints the leg lines at once through RefreshLegs; the registered default is
        /// true.
        /// </summary>
        public bool HasLegs
        {
            get { return (bool)GetValue(HasLegsProperty); }
            set { SetValue(HasLegsProperty, value); RefreshLegs(); }
        }



        /// <summary>
        /// Resistance
        /// </summary>
        /// 
        public static readonly DependencyProperty RProperty =
                DependencyProperty.Register("R", typeof(string),
                typeof(EleComponent), new PropertyMetadata(""));

        /// <summary>
        /// The value lives only in TXT_R, not in RProperty. Assigning it raises TXT_R_TextChanged,
        /// which may rewrite V and raise OnChange.
        /// </summary>
        public string R
        {
            get { return TXT_R.Text; }
            set { TXT_R.Text = value; }
        }


        /// <summary>
        /// Valeur
        /// </summary>
        /// 
        public static readonly DependencyProperty VProperty =
                DependencyProperty.Register("V", typeof(string),
                typeof(EleComponent), new PropertyMetadata(""));

        /// <summary>
        /// The description is looked up with the current Designator, so the designator should be
        /// set before V for the description to match the part.
        /// </summary>
        public string V
        {
            get { return TXT_V.Text; }
            set
            {
                TXT_V.Text = value;
                TXT_DESC.Text = ComponentsDB.GetExpression(this.Designator, value);
            }
        }



        /// <summary>
        /// Designateur
        /// </summary>
        /// 
        public static readonly DependencyProperty DesignatorProperty =
                DependencyProperty.Register("Designator", typeof(string),
                typeof(EleComponent), new PropertyMetadata(""));

        /// <summary>
        /// Built from the two text blocks, so it shows the letter RefreshComponent may have forced:
        /// a Resistor given "X5" reads back "R5".
        /// </summary>
        public string Designator
        {
            get
            {
                return Designator_Letter.Text + Designator_Number.Text;
            }
            set
            {
                SetValue(DesignatorProperty, value);

                // A value of zero or one character is stored in the property, but it changes
                // neither the text blocks nor the type, and nothing is refreshed.
                if (value.Length > 1)
                {
                    Designator_Letter.Text = value[0].ToString();
                    Designator_Number.Text = value.Substring(1, value.Length - 1);

                    // The type is inferred only while it is still Auto; later designators never
                    // change it. The test trims and upper-cases, so "c3" gives Capacitor. Any
                    // other letter leaves the type at Auto.
                    if (ComponentType == ComponentTypes.Auto)
                    {

                        switch (value.Trim()[0].ToString().ToUpper())
                        {
                            case "C":
                                ComponentType = ComponentTypes.Capacitor;
                                break;
                            case "S":
                                ComponentType = ComponentTypes.Speaker;
                                break;

                            case "V":
                                ComponentType = ComponentTypes.Signal;
                                break;

                            case "R":
                                ComponentType = ComponentTypes.Resistor;
                                break;

                            case "L":
                                ComponentType = ComponentTypes.Inductor;
                                break;

                            case "G":
                                ComponentType = ComponentTypes.Ground;
                                break;


                        }

                    }

                    // Runs even when the type stays the same, so the shown letter and layout
                    // follow the new designator.
                    RefreshComponent();
                }
            }
        }


        /// <summary>
        /// The component is selected
        /// </summary>
        /// 
        public static readonly DependencyProperty isSelectedProperty =
                DependencyProperty.Register("isSelected", typeof(bool),
                typeof(EleComponent), new PropertyMetadata(false));

        /// <summary>
        /// Losing focus reads the selection flag again from the DragCanvas, so a part that is no
        /// longer selected drops its highlight.
        /// </summary>
        protected override void OnPreviewLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            isSelected = DragCanvas.GetIsSelected(this);
            base.OnPreviewLostKeyboardFocus(e);
        }
        protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            // The DragCanvas selects a clicked part before focusing it, so the part it selects
            // lights up here and the one it leaves goes dark above.
            isSelected = DragCanvas.GetIsSelected(this);
            base.OnPreviewGotKeyboardFocus(e);
        }
        /// <summary>
        /// As a side effect, this syncs isSelected with the DragCanvas before returning the default
        /// text.
        /// </summary>
        public override string ToString()
        {
            isSelected = DragCanvas.GetIsSelected(this);
            return base.ToString();
        }

        /// <summary>
        /// Legs are the Line elements at left 5 with thickness 1 inside the direct child canvases
        /// of base_canvas. They are recoloured instead of collapsed, so the layout stays the same.
        /// </summary>
        public void RefreshLegs()
        {
            foreach (var child in base_canvas.Children)
            {
                if (child is Canvas)
                {
                    Canvas canvas = (Canvas)child;

                    foreach(var item in canvas.Children)
                        if (item is Line)
                        {
                            Line line = (Line)item;

                            if (Canvas.GetLeft(line) == 5 && line.StrokeThickness == 1)
                                if (HasLegs)
                                {
                                    line.Stroke = Brushes.Black;
                                }
                                else
                                {
                                    line.Stroke = Brushes.Transparent;
                                }
                                

                        }
                }
            }

        }

        /// <summary>
        /// The component is selected
        /// </summary>
        /// 
        public bool isSelected
        {
            get { return (bool)GetValue(isSelectedProperty); }
            // When selected, canvas_Global gets a faint blue fill (alpha 30 of 255); otherwise it
            // is transparent.
            set
            {
                SetValue(isSelectedProperty, value);

                if (value)
                    canvas_Global.Background = new SolidColorBrush(Color.FromArgb(30,0,0,255));
                else
                    canvas_Global.Background = Brushes.Transparent;
            }
        }

 

        
        /// <summary>
        /// Rotation angle
        /// </summary>
        /// 
        public static readonly DependencyProperty RotationAngleProperty =
                DependencyProperty.Register("RotationAngle", typeof(int),
                typeof(EleComponent), new PropertyMetadata(0));

        /// <summary>
        /// Angle in degrees, applied about the centre of base_canvas. Only 90 and 270 use the
        /// vertical label layout; 180 keeps the horizontal one.
        /// </summary>
        public int RotationAngle
        {
            get { return (int)GetValue(RotationAngleProperty); }
            set { SetValue(RotationAngleProperty, value); RefreshComponent(); }
        }

        
        /// <summary>
        /// Composant juste pour l'affichage
        /// </summary>
        /// 
        public static readonly DependencyProperty ButtonModeProperty =
                DependencyProperty.Register("ButtonMode", typeof(bool),
                typeof(EleComponent), new PropertyMetadata(false));

        /// <summary>
        /// The setter refreshes at once, so the labels and pins are hidden as soon as it is set.
        /// </summary>
        public bool ButtonMode
        {
            get { return (bool)GetValue(ButtonModeProperty); }
            set { SetValue(ButtonModeProperty, value); RefreshComponent(); }
        }

        

        /// <summary>
        /// Its setter refreshes the drawing; with Auto no type case matches in RefreshComponent.
        /// </summary>
        public static readonly DependencyProperty PropertyComponentType =
                DependencyProperty.Register("ComponentType", typeof(ComponentTypes),
                typeof(EleComponent));

        /// <summary>
        /// Raised after the parent DragCanvas has been told to cancel dragging.
        /// </summary>
        public event EventHandler P1_OnClick;
        public event EventHandler P2_OnClick;
        /// <summary>
        /// Raised only when an edit in TXT_R parses without error.
        /// </summary>
        public event EventHandler OnChange;

        public ComponentTypes ComponentType
        {
            get { return (ComponentTypes)GetValue(PropertyComponentType); }
            set { SetValue(PropertyComponentType, value); RefreshComponent(); }
        }

        /// <summary>
        /// Refraichissement
        /// </summary>

        public void RefreshComponent()
        {

            // The params panel is made visible first so only Speaker and Ground need to hide it.
            // Each case only makes its own drawing visible; no case hides another type's drawing,
            // and Ground's hidden designator and Pin2 are not restored by other cases.
            canvas_params.Visibility = Visibility.Visible;

            // Refresh all visible type components
            switch (ComponentType)
            {

                // The letter is overwritten from the type, so the shown prefix always matches the
                // type for the six concrete types.
                case ComponentTypes.Capacitor:
                    Designator_Letter.Text = "C";
                    canvas_cap.Visibility = Visibility.Visible;

                    break;
                case ComponentTypes.Inductor:
                    Designator_Letter.Text = "L";
                    canvas_inductor.Visibility = Visibility.Visible;

                    break;
                case ComponentTypes.Resistor:
                    Designator_Letter.Text = "R";
                    canvas_res.Visibility = Visibility.Visible;
                    break;
                case ComponentTypes.Signal:
                    Designator_Letter.Text = "V";
                    canvas_signal.Visibility = Visibility.Visible;
                    break;
                case ComponentTypes.Speaker:
                    Designator_Letter.Text = "S";
                    canvas_speaker.Visibility = Visibility.Visible;
                    canvas_params.Visibility = Visibility.Hidden;
                    break;
                case ComponentTypes.Ground:
                    Designator_Letter.Text = "G";
                    canvas_ground.Visibility = Visibility.Visible;
                    canvas_params.Visibility = Visibility.Hidden;
                    canvas_Designator.Visibility = Visibility.Hidden;
                    Pin2.Visibility = Visibility.Hidden;
                    break;
            }


            // Because cap, res, ... are drawn horizontaly by defaut
            base_canvas.RenderTransform = new RotateTransform(RotationAngle, base_canvas.Width / 2, base_canvas.Height / 2);



            // If we're rotated 90°, special designator placement
            if (RotationAngle == 90 || RotationAngle == 270)
            {
                // In the vertical layout, the designator and value panels move beside the rotated
                // body instead of above and below it.
                Canvas.SetTop(canvas_Designator, -4);
                Canvas.SetLeft(canvas_Designator, 47);

                Canvas.SetTop(canvas_params, 10);
                Canvas.SetLeft(canvas_params, 62);
            }
            else
            {
                Canvas.SetTop(canvas_Designator, -12);
                Canvas.SetLeft(canvas_Designator, 20);

                Canvas.SetTop(canvas_params, 35);
                Canvas.SetLeft(canvas_params, 20);
            }

            // Display mode : just show the component (used with UI buttons, when adding components)
            if (ButtonMode)
            {
                // Placed after the type switch, so it overrides any labels or pins the switch left
                // visible.
                canvas_Designator.Visibility = Visibility.Hidden;
                canvas_params.Visibility = Visibility.Hidden;

                Pin1.Visibility = Visibility.Hidden;
                Pin2.Visibility = Visibility.Hidden;

            }

            
            // Show legs or not
            RefreshLegs();
            

        }


        /// <summary>
        /// XAML properties may be set in any order while the control loads, so the drawing is
        /// refreshed once they are all in place.
        /// </summary>
        public override void EndInit()
        {
            base.EndInit();
            RefreshComponent();
        }

        public EleComponent()
        {
            InitializeComponent();

            // Only the speaker drawing is hidden here; the other drawings keep whatever visibility
            // they start with.
            canvas_speaker.Visibility = Visibility.Hidden;

        }

        /// <summary>
        /// The control must be a direct child of a DragCanvas, or the cast fails. Setting
        /// CancelDragging keeps a click on a pin from also moving the part.
        /// </summary>
        private void P1_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Important!
            DragCanvas canvas = (DragCanvas)this.Parent;
            canvas.CancelDragging = true;
            if (P1_OnClick != null) P1_OnClick.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Same as P1_Click, for the second pin.
        /// </summary>
        private void P2_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Important!
            DragCanvas canvas = (DragCanvas)this.Parent;
            canvas.CancelDragging = true;
            if (P2_OnClick != null) P2_OnClick.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Focuses the box and selects all its text. Marking the press handled stops later handlers
        /// on this press, including the TextBox's own, from moving the caret and undoing the
        /// selection.
        /// </summary>
        private void TextBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ((TextBox)sender).Focus();
            ((TextBox)sender).SelectAll();
            e.Handled = true;
        }

        private void TXT_R_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text containing ".." is skipped. A parse failure is swallowed, leaving V
            // unchanged and raising no OnChange. V also recomputes the description.
            if (!TXT_R.Text.Contains(".."))
            {
                // FriendlyValue.Parse gives a numeric string that double.Parse reads with the
                // current culture. Unparse then formats the number back for this designator. V
                // writes TXT_V, not TXT_R, so this handler does not trigger itself again.
                try
                {
                    string v = FriendlyValue.Parse(TXT_R.Text);
                    V = FriendlyValue.Unparse(double.Parse(v), this.Designator);
                    if (OnChange != null) OnChange.Invoke(this, new EventArgs());
                }
                catch (Exception) { }

            }
        }
    }
}
