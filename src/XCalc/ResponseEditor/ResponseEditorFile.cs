/*
 * Code-behind of a WPF user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace XCalc.ResponseEditor
{
    public partial class ResponseEditorFile : UserControl
    {
        public ResponseEditorFile()
        {
            InitializeComponent();
        }
    }
}
