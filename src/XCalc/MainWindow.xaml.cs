/*
 * Reads and writes a project of models for three drivers, two driver pairs and three component
 * sets. XCalcProject stores one XML file per model in a "<name>.files" folder next to the project
 * file, and the window opens editor controls over those models as tabs. A double-click in the
 * solution tree gives a window name and an optional sub-name. OpenWindow turns that pair into a
 * tab header and builds the matching control over the shared models in PRJ, unless a tab with that
 * header is already open. Tabs live in vmd.Tabs, which is the TabControl's ItemsSource, so
 * dragging one tab onto another swaps them and a header image closes one. New and Open replace PRJ
 * and clear every tab, while Save and Save As write the whole project back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Windows.Interop;
using System.Windows.Media.Animation;


namespace XCalc
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One open tab. Header is both the visible title and the key that OpenWindow, TryAdd, the
        /// drag swap and the close image use to find the tab, so two tabs must not share it.
        /// </summary>
        public class ActionTabItem
        {
            public bool IsSelected;
            public String Header { get; set; }
            public UserControl Content { get; set; }
        }
        public class ActionTabViewModal
        {
            public ObservableCollection<ActionTabItem> Tabs { get; set; }
            public ActionTabViewModal()
            {
                Tabs = new ObservableCollection<ActionTabItem>();
            }
            /// <summary>
            /// Adds item only when no tab already has its Header; on a duplicate it returns false
            /// and leaves Tabs unchanged.
            /// </summary>
            public Boolean TryAdd(ActionTabItem item)
            {
                if (Tabs.Where(a => a.Header == item.Header).Count() > 0)
                {
                    return false;
                }
                Tabs.Add(item);
                return true;
            }

        }
        /// <summary>
        /// vmd owns the tab list bound to tabControl. PRJ is the project every opened control is
        /// built from, and New and Open replace it. EVLOG holds the most recently opened event log
        /// window.
        /// </summary>
        ActionTabViewModal vmd;
        XCalcProject PRJ;
        EventLogViewer EVLOG;
        public class ProjectInfo
        {
            public string Created = DateTime.Now.ToString();
        }

        /// <summary>
        /// Holds every model of one project in memory, keyed by the names used in its file names
        /// and tab sub-names: Tweeter, Midrange, Woofer, Tweeter+Midrange, Midrange+Woofer, R, L
        /// and C.
        /// </summary>
        public class XCalcProject
        {
            public string ProjectName = "";
            public string ProjectFile = "";
            public string ProjectPath = "";
            public string ProjectFilesPath = "";

            public ProjectInfo Info = new ProjectInfo();

            public Dictionary<string, DriverImport.DriverImportModel> Drivers = new Dictionary<string, DriverImport.DriverImportModel>();
            public Dictionary<string, SimulatorControl.SimulatorModel> Simulators = new Dictionary<string, SimulatorControl.SimulatorModel>();
            public Dictionary<string, IntegrationControl.IntegrationControlModel> Integrations = new Dictionary<string, IntegrationControl.IntegrationControlModel>();
            public ReferenceResponse.ReferenceResponseModel Reference;

            public Dictionary<string, ComponentValue.ComponentValueModel> ComponentValues = new Dictionary<string, ComponentValue.ComponentValueModel>();

            public double[] FreqCalc;
            public double[] FreqDisplay;

            /// <summary>
            /// Reads the whole project from disk. Load turns a missing or unreadable file into a
            /// default model, so a path with no files behind it still gives a complete project;
            /// MenuItem_New relies on this before saving.
            /// </summary>
            public XCalcProject(string solutionFile)
            {
                setPath(solutionFile);
                // load drivers
                string[] drivers = {"Tweeter","Midrange","Woofer"};
                foreach(string d in drivers)
                {
                    // For example, with D:\p\demo.xcprj the Woofer driver is read from
                    // D:\p\demo.files\Import.Woofer.xml, and its schematic from
                    // Schematics.Woofer.xml in the same folder.
                    Drivers.Add(d, Load<DriverImport.DriverImportModel>(ProjectFilesPath + "Import." + d + ".xml"));
                    Simulators.Add(d, Load<SimulatorControl.SimulatorModel>(ProjectFilesPath + "Schematics." + d + ".xml"));
                }
                string[] integrations = {"Tweeter+Midrange","Midrange+Woofer"};
                foreach(string d in integrations)
                {
                    Integrations.Add(d, Load<IntegrationControl.IntegrationControlModel>(ProjectFilesPath + "Integration." + d + ".xml"));
                }

                string[] components = { "R", "L", "C" };
                foreach (string d in components)
                {
                    ComponentValues.Add(d, Load<ComponentValue.ComponentValueModel>(ProjectFilesPath + "ComponentValues." + d + ".xml"));
                }
                // ToList forces the lazy Select to run, so SetDefaults is called on each of the
                // three sets with its own key.
                ComponentValues.Select(a => { a.Value.SetDefaults(a.Key); return 0; }).ToList();
                // ComponentsDB gets the loaded sets as an edit on the Component Values tab gives them.
                ComponentValueManager.R_PropertyChanged(ComponentValues["R"], null);
                ComponentValueManager.L_PropertyChanged(ComponentValues["L"], null);
                ComponentValueManager.C_PropertyChanged(ComponentValues["C"], null);

                // load singles
                Info = Load<ProjectInfo>(ProjectPath + "\\" + ProjectFile);
                // The project file itself holds only the ProjectInfo read just above; Reference
                // has its own file in the files folder.
                Reference = Load<ReferenceResponse.ReferenceResponseModel>(ProjectFilesPath + "Reference.xml");
            }

            /// <summary>
            /// Deserializes a T from fName. Any exception while opening or reading is caught and a
            /// new T is returned instead, so callers cannot tell a failed load from a fresh object.
            /// </summary>
            public T Load<T>(string fName) where T : new()
            {
                try
                {
                    // Opened for reading only, and closed on an exception too.
                    using (Stream FileStream = File.Open(fName, FileMode.Open, FileAccess.Read))
                    {
                        XmlSerializer Deserializer = new XmlSerializer(typeof(T));
                        var O = (T)Deserializer.Deserialize(FileStream);
                        FileStream.Close();
                        return O;
                    }
                }
                catch (Exception exc)
                {
                    return new T();
                }
            }
            /// <summary>
            /// Writes O as XML of type T, creating or truncating fName; unlike Load, any failure
            /// reaches the caller.
            /// </summary>
            public void Save<T>(string fName, object O)
            {
                Stream FileStream = File.Open(fName, FileMode.Create);
                XmlSerializer Serializer = new XmlSerializer(typeof(T));
                Serializer.Serialize(FileStream, O);
                FileStream.Close();
            }

            /// <summary>
            /// Splits the project file path into name, file and folder, and derives the files
            /// folder beside it. For example, D:\p\demo.xcprj gives ProjectName demo, ProjectFile
            /// demo.xcprj, ProjectPath D:\p and ProjectFilesPath D:\p\demo.files\.
            /// </summary>
            private void setPath(string solutionFile)
            {
                ProjectName = System.IO.Path.GetFileNameWithoutExtension(solutionFile);
                ProjectFile = System.IO.Path.GetFileName(solutionFile);
                ProjectPath = System.IO.Path.GetDirectoryName(solutionFile);
                ProjectFilesPath = ProjectPath + "\\" + ProjectName + ".files\\";
            }
            public void SaveAll()
            {
                SaveAll(null);
            }
            /// <summary>
            /// A null or empty SaveAs keeps the current paths. Any other value first repoints the
            /// project to that file, so every file goes to the new location and later saves follow
            /// it.
            /// </summary>
            public void SaveAll(string SaveAs)
            {
                if (SaveAs != "" && SaveAs != null) setPath(SaveAs);
                string[] Drvs = { "Tweeter", "Midrange", "Woofer" };
                // The files folder may not exist yet for a new or saved-as project, and
                // FileMode.Create does not create folders.
                if(!Directory.Exists(ProjectFilesPath))
                {
                    Directory.CreateDirectory(ProjectFilesPath);
                }
                foreach (string s in Drvs)
                {
                    // Writes the same file set the constructor reads, so a saved project reloads
                    // into the same keys.
                    Save<DriverImport.DriverImportModel>(ProjectFilesPath + "Import." + s + ".xml", Drivers[s]);
                    Save<SimulatorControl.SimulatorModel>(ProjectFilesPath + "Schematics." + s + ".xml", Simulators[s]);
                }
                Save<ReferenceResponse.ReferenceResponseModel>(ProjectFilesPath + "Reference.xml", Reference);
                string[] Intgs = { "Tweeter+Midrange", "Midrange+Woofer" };
                foreach (string s in Intgs)
                {
                    Save<IntegrationControl.IntegrationControlModel>(ProjectFilesPath + "Integration." + s + ".xml", Integrations[s]);
                }
                string[] Comps = { "R", "L", "C" };
                foreach (string s in Comps)
                {
                    Save<ComponentValue.ComponentValueModel>(ProjectFilesPath + "ComponentValues." + s + ".xml", ComponentValues[s]);
                }
                Save<ProjectInfo>(ProjectPath + "\\" + ProjectFile, Info);
                MessageBox.Show("Saved");        
            }
        }

        /// <summary>
        /// Binds the tab list before any tab is opened and loads the start-up project from a fixed
        /// path. It then puts the project name and the product version of the executing assembly in
        /// the title, which New and Open later split at " - XCalc v".
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            vmd = new ActionTabViewModal();
            tabControl.ItemsSource = vmd.Tabs;
            PRJ = new XCalcProject(@"C:\xcalc\calc.cprj");
            String ver = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;
            Title = PRJ.ProjectName + " - XCalc v" + ver;

            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        /// <summary>
        /// Returns one entry per exception in the InnerException chain, outermost first; each entry
        /// holds the message, source and stack trace.
        /// </summary>
        private List<String> DigException(Exception exc)
        {
            List<String> X = new List<String>();
            X.Add(exc.Message + "\r\n" + exc.Source + "\r\n" + exc.StackTrace);
            if (exc.InnerException != null)
            {
                X.AddRange(DigException(exc.InnerException));
            }
            return X;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exc = (Exception)e.ExceptionObject;
            var exceptions = DigException(exc);
            // Aggregate joins the entries with line breaks. DigException always adds the outer
            // exception, so Aggregate never gets an empty list.
            var s = exceptions.Aggregate((a, b) => a + "\r\n" + b);
            // The clipboard needs the UI thread; the handler may run on a worker thread.
            Dispatcher.Invoke(() => Clipboard.SetText(s));
            MessageBox.Show(s);
        }
       
        /// <summary>
        /// Expands each top-level node of the solution tree so its sub-items show from the start.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            foreach(TreeViewItem itm in treeSolution.Items)
            {
                itm.IsExpanded = true;
            }
        }
        /// <summary>
        /// Starts a drag while the left button is held over a tab. The TabItem itself is the drag
        /// data, so TabItem_Drop can read it back by type.
        /// </summary>
        private void TabItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            TabItem tabItem = e.Source as TabItem;

            if (tabItem == null)
                return;

            if (Mouse.PrimaryDevice.LeftButton == MouseButtonState.Pressed)
            {
                DragDrop.DoDragDrop(tabItem, tabItem, DragDropEffects.All);
            }
        }

        private void TabItem_Drop(object sender, DragEventArgs e)
        {
            TabItem tabItemTarget = e.Source as TabItem;

            TabItem tabItemSource = e.Data.GetData(typeof(TabItem)) as TabItem;
            // Each generated TabItem's Header holds its ActionTabItem, which the casts below rely
            // on; the two entries are then looked up by header text.
            if (!tabItemTarget.Equals(tabItemSource))
            {
                var Tg = vmd.Tabs.Where(a => a.Header == ((ActionTabItem)tabItemTarget.Header).Header).First();
                var Sr = vmd.Tabs.Where(a => a.Header == ((ActionTabItem)tabItemSource.Header).Header).First();
                Int32 SrN = vmd.Tabs.IndexOf(Sr);
                Int32 TgN = vmd.Tabs.IndexOf(Tg);
                // This order of removes and inserts swaps the two positions. For example, with
                // [A,B,C,D] and B dropped on D: removing B gives [A,C,D], inserting at 3 gives
                // [A,C,D,B], removing D gives [A,C,B], and inserting at 1 gives [A,D,C,B].
                vmd.Tabs.Remove(Sr);
                vmd.Tabs.Insert(TgN, Sr);
                vmd.Tabs.Remove(Tg);
                vmd.Tabs.Insert(SrN, Tg);
            }
        }

        /// <summary>
        /// Closes a tab from the image in its header. The image's parent StackPanel must have the
        /// header TextBlock as its first child, and that text picks the entry to remove.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            StackPanel obj = ((Image)e.Source).Parent as StackPanel;
            var header = obj.Children[0] as TextBlock;

            vmd.Tabs.Remove(vmd.Tabs.Where(a => a.Header == header.Text).First());
        }


        private UserControl LoadDriverWindow(String windowName, String windowSub)
        {
            return new DriverImport(windowSub, PRJ.Drivers[windowSub]);
        }
        private UserControl LoadIntegration(String windowName, String windowSub)
        {
            // windowSub names a pair such as Tweeter+Midrange. Each side is a key in PRJ.Drivers,
            // and the integration control receives both driver models.
            var sub = windowSub.Split('+');
            return new IntegrationControl(windowSub, PRJ.Integrations[windowSub], PRJ.Drivers[sub[0]], PRJ.Drivers[sub[1]]);
        }
        private UserControl LoadSchematicsWindow(String windowName, String windowSub)
        {
            return new SimulatorControl(windowSub, PRJ.Simulators[windowSub], PRJ);
        }
        /// <summary>
        /// Opens or focuses the tab for a tree entry. For example, (Drivers, Woofer) gives the
        /// header Drivers.Woofer, while (Target Response, empty) gives Target Response.
        /// </summary>
        public void OpenWindow(String windowName, String windowSub)
        {
            String header = windowName + (windowSub != "" ? "." + windowSub : "");
            if (vmd.Tabs.Where(a => a.Header == header).Count() > 0)
            {
                // A tab with this header is already open, so it is selected instead of building a
                // second control over the same model.
                for (int i = 0; i < tabControl.Items.Count; i++)
                {
                    if ((tabControl.Items[i] as ActionTabItem).Header == header)
                    {
                        tabControl.SelectedIndex = i;
                    }
                }
                return;
            }

            UserControl ctrl = null;
            // An entry with a sub-name picks its control by the parent name; a name with no case
            // leaves ctrl null.
            if (windowSub != "")
            {
                switch (windowName)
                {
                    case "Drivers":
                        ctrl = LoadDriverWindow(windowName, windowSub);
                        break;
                    case "Schematics":
                        ctrl = LoadSchematicsWindow(windowName, windowSub);
                        break;
                    case "Integration":
                        ctrl = LoadIntegration(windowName, windowSub);
                        break;
                }
            }
            if (windowSub == "")
            {
                switch(windowName)
                {
                    case "Target Response":
                        ctrl = new ReferenceControl(PRJ.Reference, PRJ.Simulators, PRJ);
                        break;
                    case "Component Values":
                        ctrl = new ComponentValueManager(PRJ.ComponentValues["R"], PRJ.ComponentValues["L"], PRJ.ComponentValues["C"]);
                        break;
                }
            }
            // An unknown name produced no control, so no tab is added.
            if (ctrl != null)
            {
                vmd.Tabs.Add(new ActionTabItem
                {
                    Header = header,
                    Content = ctrl
                    
                });
                // The new tab is last in Tabs, so selecting the last index brings it to the front.
                tabControl.SelectedIndex = tabControl.Items.Count - 1;
            }
        }
        private void treeSolution_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            String windowName = "";
            String windowSub = "";
            TreeViewItem obj = e.Source as TreeViewItem;
            // A double-click beside the items opens nothing.
            if (obj == null) return;
            // A child node names a sub-window under its parent's header; a top-level node names a
            // window with no sub-name.
            if (obj.Parent is TreeViewItem)
            {
                windowName = (String)(obj.Parent as TreeViewItem).Header;
                windowSub = (String)(obj.Header);
            }
            else
            {
                windowName = (String)obj.Header;
                windowSub = "";
            }
            OpenWindow(windowName, windowSub);
        }

        /// <summary>
        /// Creates a project at the chosen path. The constructor finds no files there and fills
        /// every model with defaults, and SaveAll then writes them out and creates the files
        /// folder.
        /// </summary>
        private void MenuItem_New(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.RestoreDirectory = true;
            dlg.Filter = "Project files|*.xcprj";
            if(dlg.ShowDialog() == true)
            {
                PRJ = new XCalcProject(dlg.FileName);
                // Open tabs still show the previous project's models, so they are closed.
                vmd.Tabs.Clear();
                // Keeps the version suffix built in the MainWindow constructor and replaces only
                // the project name in front of it.
                Title = PRJ.ProjectName + Title.Substring(Title.LastIndexOf(" - XCalc v"));
                PRJ.SaveAll();
            }
        }

        private void MenuItem_Open(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.RestoreDirectory = true;
            dlg.Filter = "Project files|*.xcprj";
            if (dlg.ShowDialog() == true)
            {
                PRJ = new XCalcProject(dlg.FileName);
                vmd.Tabs.Clear();
                Title = PRJ.ProjectName + Title.Substring(Title.LastIndexOf(" - XCalc v"));
            }
        }

        private void MenuItem_Save(object sender, RoutedEventArgs e)
        {
            PRJ.SaveAll();
        }

        private void MenuItem_SaveAs(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.RestoreDirectory = true;
            dlg.Filter = "Project files|*.xcprj";
            if (dlg.ShowDialog() == true)
            {
                // PRJ keeps the new path, so later Save calls write there too.
                PRJ.SaveAll(dlg.FileName);
            }
        }

        private void MenuItem_Exit(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void MenuItem_EventViewer(object sender, RoutedEventArgs e)
        {
            // Each use opens a new viewer window, and EVLOG refers only to the latest one.
            EVLOG = new EventLogViewer();
            EVLOG.Show();
        }

        private void MenuItem_TestMKL(object sender, RoutedEventArgs e)
        {
            // Shows whatever text TestMKL returns.
            String s = milaNo.SPICE.Calculator.Solver.TestMKL();
            MessageBox.Show(s);
        }
    }
}
