/*
 * Hosts the target-response view. The constructor keeps the target model and the project, and once
 * the XAML has loaded, the element ap gets a magnitude range and is passed with both to a new
 * ReferenceResponse held in resp.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using milaNo.UI;
using System.Windows.Media.Media3D;

namespace XCalc
{
    /// <summary>
    /// Interaction logic for ReferenceControl.xaml
    /// </summary>
    public partial class ReferenceControl : UserControl
    {
        public ReferenceResponse.ReferenceResponseModel TargetResponse;
        public ReferenceResponse resp;
        MainWindow.XCalcProject PRJ;

        public ReferenceControl(ReferenceResponse.ReferenceResponseModel targetResponse, Dictionary<string, SimulatorControl.SimulatorModel> Simulators, MainWindow.XCalcProject prj)
        {
            // These fields are set before InitializeComponent, so they are in place for handlers
            // that run while the XAML loads.
            TargetResponse = targetResponse;
            PRJ = prj;
            InitializeComponent();
        }
        public ReferenceControl()
        {
            InitializeComponent();
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            ap.StartMagnitude = AudioPlotter.MagnitudeStart._6dB;
            ap.EndMagnitude = AudioPlotter.MagnitudeEnd._48dB;
            resp = new ReferenceResponse(ap, TargetResponse, PRJ);
        }
    }
}
