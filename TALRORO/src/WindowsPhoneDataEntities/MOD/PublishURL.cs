/*
 * Holds a shared item's ID and its published URL, and raises PropertyChanged through
 * NotifyPropertyChange after each assignment so bound views refresh.
 */
using System.ComponentModel;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class PublishURL:INotifyPropertyChanged
    {
        private string _sharedID;
        public string SharedID
        {
            get
            {
                return _sharedID;
            }
            set
            {
                _sharedID = value;
                NotifyPropertyChange("SharedID");
            }
        }
        private string _publishURL;
        public string PublishUrl
        {
            get
            {
                return _publishURL;
            }
            set
            {
                _publishURL = value;
                NotifyPropertyChange("PublishUrl");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name only when a handler is attached; both setters
        /// call it on every assignment, even when the new value equals the old one.
        /// </summary>
        private void NotifyPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
