using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

namespace ProEnergyWizardPlugin
{
    /// <summary>
    /// A node of Step4_5's group tree: a group (isGroup, GroupId its tbGroups row) or a meter
    /// (MeterId its tbMeters row, GroupId the group it sits under). Title, IsExpanded and
    /// IsSelected raise PropertyChanged, so the tree follows what the page sets from code.
    /// </summary>
    public class MenuItem : INotifyPropertyChanged
    {
        private string title;
        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                NotifyPropertyChanged("Title");
            }
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public int GroupId { get; set; }

        public int MeterId { get; set; }

        public bool isGroup { get; set; }

        /// <summary>
        /// The node above; null for a root group.
        /// </summary>
        public MenuItem Parent { get; set; }

        public ObservableCollection<MenuItem> Items { get; } = new ObservableCollection<MenuItem>();

        public Brush ItemBackGround { get; set; }

        public Brush ItemForeGround { get; set; }

        private bool isExpanded;
        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                isExpanded = value;
                NotifyPropertyChanged("IsExpanded");
            }
        }

        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                NotifyPropertyChanged("IsSelected");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
