using System.Windows.Controls;

namespace XCalc.ResponeEditor
{
    public partial class ResponseEditorFile : UserControl
    {
        /// <summary>
        /// Hosts a single AudioPlotter named ap, defined in its XAML.
        /// </summary>
        public ResponseEditorFile()
        {
            InitializeComponent();
        }
    }
}
