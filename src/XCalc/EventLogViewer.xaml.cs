using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace XCalc
{
    /// <summary>
    /// Tools → Event Viewer: the Windows Application event log, newest first.
    /// </summary>
    public partial class EventLogViewer : Window
    {
        /// <summary>
        /// Kept open while the window is, because the grid reads each entry's message only when
        /// its row is shown.
        /// </summary>
        EventLog log = new EventLog("Application");

        public EventLogViewer()
        {
            InitializeComponent();
            Closed += (s, e) => log.Dispose();
            try
            {
                entries.ItemsSource = log.Entries.Cast<EventLogEntry>().OrderByDescending(a => a.TimeGenerated).ToList();
            }
            catch (Exception exc)
            {
                // Where the log can't be read (no rights, no such log), the window says why.
                Title += " - " + exc.Message;
            }
        }
    }
}
