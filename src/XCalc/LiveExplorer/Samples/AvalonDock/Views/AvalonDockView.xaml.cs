/*
 * Declares a partial Window subclass whose constructor runs no code of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace LiveExplorer.Samples.AvalonDock.Views
{
    public partial class AvalonDockView : Window
    {
        public AvalonDockView()
        {
        }
    }
}
