/*
 * Pairs a meter's name with its ID, raising PropertyChanged on every assignment, even of an
 * unchanged value, and keeping no record of whether anything was edited.
 */
using System.ComponentModel;

namespace ProEnergyWizardPlugin
{
    public class MeterItem : INotifyPropertyChanged
    {
        private string meterName;
        public string MeterName
        {
            get { return meterName; }
            set
            {
                meterName = value;
                NotifyPropertyChanged("MeterName");
            }
        }

        private int meterID;
        public int MeterID
        {
            get { return meterID; }
            set
            {
                meterID = value;
                NotifyPropertyChanged("MeterID");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When no handler is attached this does nothing, so the items can be built before any view
        /// binds to them.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
