using System.ComponentModel;

namespace milaNo.Tools
{
    /// <summary>
    /// Base of the models: InputChanged tells that a setting changed, OutputChanged that a result
    /// was rebuilt. Events are not written by XmlSerializer, so the models stay serializable.
    /// </summary>
    public class ChangesNotifier
    {
        public string Name { get; set; }

        /// <summary>
        /// Lets a view redraw even while it is hidden.
        /// </summary>
        public bool AllowForce { get; set; }

        public event PropertyChangedEventHandler InputChanged;
        public event PropertyChangedEventHandler OutputChanged;

        public void OnInputChanged(string propertyName)
        {
            if (InputChanged != null)
                InputChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void OnOutputChanged(string propertyName)
        {
            if (OutputChanged != null)
                OutputChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
