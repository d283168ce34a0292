/*
 * Holds the application's settings with their defaults. Every setter stores the value and then
 * raises PropertyChanged with the property's name so bound views refresh, even when the new value
 * equals the old one. The class is marked serializable so a whole instance can be saved and
 * restored.
 */
using System;
using System.ComponentModel;

namespace USatellitePPT
{
    [Serializable()]
    public class USPPTConfig : INotifyPropertyChanged
    {
        private string name = "PPT"; 
        public string Name { get { return name; } set { name = value; OnPropertyChanged("Name"); } }

        private bool startFullScreen = true;
        public bool StartFullScreen { get { return startFullScreen; } set { startFullScreen = value; OnPropertyChanged("StartFullScreen"); } }

        private string pptFile = "";
        public string PPTFile { get { return pptFile; } set { pptFile = value; OnPropertyChanged("PPTFile"); } }

        private string watchfolderPath = "";
        /// <summary>
        /// Backslashes become forward slashes, so C:\in\out is stored as C:/in/out; a null value
        /// throws here before anything is stored or raised.
        /// </summary>
        public string WatchfolderPath { get { return watchfolderPath; } set { watchfolderPath = value.Replace("\\", "/"); OnPropertyChanged("WatchfolderPath"); } }

        private bool autodetectUNIVERSE = true;
        public bool AutodetectUNIVERSE { get { return autodetectUNIVERSE; } set { autodetectUNIVERSE = value; OnPropertyChanged("AutodetectUNIVERSE"); } }

        private string universeIP = "127.0.0.1";
        public string UniverseIP { get { return universeIP; } set { universeIP = value; OnPropertyChanged("UniverseIP"); } }

        private bool startInTray = false;
        public bool StartInTray { get { return startInTray; } set { startInTray = value; OnPropertyChanged("StartInTray"); } }

        private bool loadPPTOnStartUp = false;
        public bool LoadPPTOnStartUp { get { return loadPPTOnStartUp; } set { loadPPTOnStartUp = value; OnPropertyChanged("LoadPPTOnStartUp"); } }

        private bool startNDIForPresentations = false;
        public bool StartNDIForPresentations { get { return startNDIForPresentations; } set { startNDIForPresentations = value; OnPropertyChanged("StartNDIForPresentations"); } }

        /// <summary>
        /// Any string is accepted; nothing here checks it against known rules.
        /// </summary>
        private string sortRule = "Name";
        public string SortRule { get { return sortRule; } set { sortRule = value; OnPropertyChanged("SortRule"); } }


        // NOTIFY /////////////////////////////////////////////////////////////////////////////////////////////////

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The delegate is copied to a local first, so a subscriber removed by another thread
        /// between the null check and the call cannot cause a null invocation.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
