// Stand-in for AvalonDock's DockingManager and LayoutRoot (Extended WPF Toolkit): a plain content
// host whose content is a LayoutRoot, nothing more. Only the sample window AvalonDockView uses them.
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.AvalonDock
{
    public class DockingManager : ContentControl
    {
    }
}

namespace Xceed.Wpf.AvalonDock.Layout
{
    public class LayoutRoot : FrameworkElement
    {
    }
}
