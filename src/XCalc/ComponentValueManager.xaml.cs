/*
 * Binds three value models to the panel's R, L and C columns and keeps ComponentsDB in step with
 * them. On each PropertyChanged from a model, its handler rebuilds that letter's list with
 * ComponentValueController.GetRange, then refreshes the flat value array and its cached length.
 */
using System.Windows.Controls;
using System.ComponentModel;
using static XCalc.ComponentValue;
using milaNo.SPICE;
using System.Collections.Generic;
using System.Linq;

namespace XCalc
{
    /// <summary>
    /// ComponentValueManager.xaml 的交互逻辑
    /// </summary>
    public partial class ComponentValueManager : UserControl
    {
        /// <summary>
        /// Each model drives one column of the panel; its PropertyChanged handler rebuilds the
        /// matching shared list in ComponentsDB from the model it is sent, so a project load runs
        /// the same handlers.
        /// </summary>
        ComponentValueModel R, L, C;
        public ComponentValueManager(ComponentValueModel r,ComponentValueModel l, ComponentValueModel c)
        {
            InitializeComponent();

            R = r; L = l; C = c;
            R_Values.DataContext = R; L_Values.DataContext = L; C_Values.DataContext = C;
            // Handlers are only attached here, not run, so ComponentsDB stays unchanged until a
            // model first raises PropertyChanged.
            R.PropertyChanged += R_PropertyChanged;
            L.PropertyChanged += L_PropertyChanged;
            C.PropertyChanged += C_PropertyChanged;
        }

        /// <summary>
        /// Uses only sender, which must be a ComponentValueModel or the cast throws. Clearing first
        /// keeps old values from stacking up, and DBC and DBC_L are derived last so they match the
        /// new list.
        /// </summary>
        internal static void C_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ComponentsDB.DB["C"].Clear();
            ComponentValueController t = new ComponentValueController();
            ComponentsDB.DB["C"].AddRange(t.GetRange((ComponentValueModel)sender, "C"));
            ComponentsDB.DBC = (from a in ComponentsDB.DB["C"] select a.Value).ToArray();
            ComponentsDB.DBC_L = ComponentsDB.DBC.Length;
        }

        /// <summary>
        /// Same steps as the C handler, for the L list, DBL and DBL_L.
        /// </summary>
        internal static void L_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ComponentsDB.DB["L"].Clear();
            ComponentValueController t = new ComponentValueController();
            ComponentsDB.DB["L"].AddRange(t.GetRange((ComponentValueModel)sender, "L"));
            ComponentsDB.DBL = (from a in ComponentsDB.DB["L"] select a.Value).ToArray();
            ComponentsDB.DBL_L = ComponentsDB.DBL.Length;
        }

        /// <summary>
        /// Same steps again, for the R list, DBR and DBR_L.
        /// </summary>
        internal static void R_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ComponentsDB.DB["R"].Clear();
            ComponentValueController t = new ComponentValueController();
            ComponentsDB.DB["R"].AddRange(t.GetRange((ComponentValueModel)sender, "R"));
            ComponentsDB.DBR =(from a in ComponentsDB.DB["R"] select a.Value).ToArray();
            ComponentsDB.DBR_L = ComponentsDB.DBR.Length;
        }
    }
}
