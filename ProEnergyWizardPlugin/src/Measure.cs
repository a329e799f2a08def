using System.Collections.Generic;
using System.ComponentModel;

namespace ProEnergyWizardPlugin
{
    /// <summary>
    /// One environmental measure of Step5, a row of tbMeasures. Only the unit and its list raise
    /// PropertyChanged, because Step5 sets them from code when the physical measure changes.
    /// </summary>
    public class Measure : INotifyPropertyChanged
    {
        public int MeasureID { get; set; }

        public string MeasureName { get; set; }

        public string MeasureTag { get; set; }

        public string MeasurePhysical { get; set; }

        private string measureMU;
        public string MeasureMU
        {
            get { return measureMU; }
            set
            {
                measureMU = value;
                NotifyPropertyChanged("MeasureMU");
            }
        }

        private List<string> _muList;
        public List<string> muList
        {
            get { return _muList; }
            set
            {
                _muList = value;
                NotifyPropertyChanged("muList");
            }
        }

        public string MeasureDescription { get; set; }

        /// <summary>
        /// Set on a row added in the grid, cleared once Save has written the row.
        /// </summary>
        public bool isDirty { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
