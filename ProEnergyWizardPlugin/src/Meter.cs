/*
 * Holds the editable settings of one meter and records whether any of them were changed. Every
 * property setter except MeterID's sets isDirty to true. Only the two unit properties and the two
 * unit lists also raise PropertyChanged, so a bound view refreshes just those while the other
 * values change silently. Nothing in this class ever clears isDirty, so the code that loads or
 * saves a meter has to reset it, and filling in properties while loading marks the meter dirty as
 * well.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ProEnergyWizardPlugin
{
    public class Meter : INotifyPropertyChanged
    {
        /// <summary>
        /// MeterID is a plain auto-property, so assigning it neither raises PropertyChanged nor
        /// marks the meter dirty.
        /// </summary>
        public int MeterID { get; set; }

        private string _meterName;
        public string MeterName
        {
            get
            {
                return _meterName;
            }
            set
            {
                _meterName = value;
                // The flag is set even when the new value equals the old one, so writing back the
                // same name still counts as an edit.
                this.isDirty = true;
            }
        }

        /// <summary>
        /// Assigning the previous name also sets isDirty, like any other edit.
        /// </summary>
        private string _meterNameOld;
        public string MeterNameOld
        {
            get
            {
                return _meterNameOld;
            }
            set
            {
                _meterNameOld = value;
                this.isDirty = true;
            }
        }

        private string _meterTag;
        public string MeterTag
        {
            get
            {
                return _meterTag;
            }
            set
            {
                _meterTag = value;
                this.isDirty = true;
            }
        }

        private string _meterContract;
        public string MeterContract
        {
            get
            {
                return _meterContract;
            }
            set
            {
                _meterContract = value;
                this.isDirty = true;
            }
        }

        private string _metMeasurePhysical;
        public string MetMeasurePhysical
        {
            get
            {
                return _metMeasurePhysical;
            }
            set
            {
                _metMeasurePhysical = value;
                this.isDirty = true;
            }
        }

        private String metMeasureMU;
        public String MetMeasureMU
        {
            get { return metMeasureMU; }
            set
            {
                // The string comparison makes a repeated assignment a no-op: setting "kWh" twice
                // raises one notification and sets isDirty once, unlike the unconditional setters
                // above.
                if (metMeasureMU != value)
                {
                    metMeasureMU = value;
                    this.NotifyPropertyChanged("MetMeasureMU");
                    isDirty = true;
                }
            }
        }

        /// <summary>
        /// Only assigning a new list is observed; adding or removing items in the existing list
        /// raises no notification and leaves isDirty unchanged.
        /// </summary>
        private List<String> _muList;
        public List<String> muList
        {
            get
            {
                return _muList;
            }
            set
            {
                // This setter has no equality check, so assigning the same list again still
                // notifies and marks the meter dirty.
                _muList = value;
                NotifyPropertyChanged("muList");
                this.isDirty = true;
            }

        }

        private string _meterDescription;
        public string MeterDescription
        {
            get
            {
                return _meterDescription;
            }
            set
            {
                _meterDescription = value;
                this.isDirty = true;
            }
        }

        private float _meterRollOver;
        public float MeterRollOver
        {
            get
            {
                return _meterRollOver;
            }
            set
            {
                _meterRollOver = value;
                this.isDirty = true;
            }
        }

        private float _meterThresholdChange;
        public float MeterThresholdChange
        {
            get
            {
                return _meterThresholdChange;
            }
            set 
            {
                _meterThresholdChange = value;
                this.isDirty = true;
            }
        }

        private int _meterIntervalChange;
        public int MeterIntervalChange
        {
            get
            {
                return _meterIntervalChange;
            }
            set
            {
                _meterIntervalChange = value;
                this.isDirty = true;
            }
        }
        
        private Boolean _meterActive;
        public Boolean MeterActive
        {
            get
            {
                return _meterActive;
            }
            set
            {
                _meterActive = value;
                this.isDirty = true;
            }
        }


        private string _meterInstantTag;
        public string MeterInstantTag
        {
            get
            {
                return _meterInstantTag;
            }
            set
            {
                _meterInstantTag = value;
                this.isDirty = true;
            }
        }

        private String instMeasureMU;
        public String InstMeasureMU
        {
            get { return instMeasureMU; }
            set
            {
                // Same rule as MetMeasureMU: an unchanged value neither notifies nor sets isDirty.
                if (instMeasureMU != value)
                {
                    instMeasureMU = value;
                    this.NotifyPropertyChanged("InstMeasureMU");
                    isDirty = true;
                }
            }
        }

        private List<String> _instMuList;
        public List<String> instMuList
        {
            get
            {
                return _instMuList;
            }
            set
            {
                // Like muList, this setter notifies and marks the meter dirty even when the same
                // list is assigned again.
                _instMuList = value;
                NotifyPropertyChanged("instMuList");
                this.isDirty = true;
            }
        }

        /// <summary>
        /// Code in this class only ever sets the flag to true; clearing it is left to callers.
        /// </summary>
        public Boolean isDirty { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with whatever name is passed, without checking that a property by
        /// that name exists; when no handler is attached it does nothing.
        /// </summary>
        public void NotifyPropertyChanged(String propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
