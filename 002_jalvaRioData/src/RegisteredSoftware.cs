/*
 * Holds one registered software entry and raises PropertyChanged only when Selected is set, on
 * every set, so bound views follow selection while the other properties change silently.
 */
using System;
using System.ComponentModel;

namespace jalvaRio.Data
{
    public class RegisteredSoftware : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public String Id { get; set; }
        public string Name { get; set; }
        public string InstallPath { get; set; }
        public string Version { get; set; }
        public int Serial { get; set; }
        public SoftwareArch Arch { get; set; }

        bool _Selected;
        public bool Selected
        {
            get { return _Selected; }
            set
            {
                _Selected = value;
                OnPropertyChanged("Selected");
            }
        }

        public string FormatedName
        {
            // Any Arch except Arch_x64 shows as 32-bit; Name "Tool", Arch_x64, Version "2.1" gives
            // "Tool (64-bit) - version 2.1".
            get { return $"{Name} ({(Arch == SoftwareArch.Arch_x64 ? "64" : "32")}-bit) - version {Version}"; }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first stops a handler removed after the null check from causing
            // a null call.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
