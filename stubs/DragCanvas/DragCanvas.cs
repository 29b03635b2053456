// Stand-in for WPF.JoshSmith.Controls.DragCanvas, which no package registry serves. Written from
// its callers in milaNo.UI (Editor, EleComponent) and holding only what they use: a Canvas whose
// direct children are dragged with the left mouse button, an attached IsSelected and CancelDragging.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WPF.JoshSmith.Controls
{
    public class DragCanvas : Canvas
    {
        public static readonly DependencyProperty IsSelectedProperty =
                DependencyProperty.RegisterAttached("IsSelected", typeof(bool),
                typeof(DragCanvas), new PropertyMetadata(false));

        public static bool GetIsSelected(UIElement element)
        {
            return (bool)element.GetValue(IsSelectedProperty);
        }

        public static void SetIsSelected(UIElement element, bool value)
        {
            element.SetValue(IsSelectedProperty, value);
        }

        /// <summary>
        /// Set by a child's PreviewMouseLeftButtonDown (a pin) so that this press does not drag;
        /// cleared by the press it cancelled.
        /// </summary>
        public bool CancelDragging { get; set; }

        UIElement dragged;
        Point dragStart;
        double startLeft, startTop;

        public DragCanvas()
        {
            Focusable = true;
        }

        // Bubbling, so a press a child's preview handler marked handled (a text box) never gets here.
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // The direct child under the mouse, or null on the empty canvas.
            UIElement child = Children.OfType<UIElement>().FirstOrDefault(c => c.IsMouseOver);
            foreach (UIElement c in Children)
                SetIsSelected(c, c == child);

            if (child == null)
            {
                Focus();
                return;
            }

            child.Focusable = true;
            child.Focus();

            if (CancelDragging)
            {
                CancelDragging = false;
                return;
            }

            dragged = child;
            dragStart = e.GetPosition(this);
            startLeft = double.IsNaN(GetLeft(child)) ? 0 : GetLeft(child);
            startTop = double.IsNaN(GetTop(child)) ? 0 : GetTop(child);
            CaptureMouse();
            e.Handled = true;
        }

        // The tunnelling pass, whose class handler runs before the canvas's own PreviewMouseMove
        // handlers, so the editor redraws the wires with the part where it now is.
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (dragged == null)
                return;

            Point p = e.GetPosition(this);
            SetLeft(dragged, startLeft + p.X - dragStart.X);
            SetTop(dragged, startTop + p.Y - dragStart.Y);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (dragged != null)
                ReleaseMouseCapture();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            dragged = null;
        }
    }
}
