/*
 * Window code-behind that holds a ReferenceResponse in resp; its initialization handler does
 * nothing.
 */
using milaNo.Tools;
using milaNo.UI;
using System;
using System.Windows;
using System.Windows.Controls;

namespace XCalc
{
    public partial class Reference : Window
    {
        public ReferenceResponse resp;

        private void Window_Initialized(object sender, EventArgs e)
        {
            
        }
    }
}
