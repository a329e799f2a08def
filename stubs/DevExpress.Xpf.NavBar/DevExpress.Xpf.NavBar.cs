// Stand-in for the third-party WPF navigation bar (DevExpress.Xpf.NavBar) as the wizard plug-in uses
// it: a set of groups of which the selected one's content is shown.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/navbar", "DevExpress.Xpf.NavBar")]

namespace DevExpress.Xpf.NavBar
{
    /// <summary>
    /// What a group shows when selected: its item list or its Content.
    /// </summary>
    public enum DisplaySource
    {
        Items,
        Content
    }

    public class NavBarGroup : DependencyObject
    {
        public object Content { get; set; }

        public DisplaySource DisplaySource { get; set; }
    }

    /// <summary>
    /// The navigation pane look, one group shown at a time.
    /// </summary>
    public class NavigationPaneView : DependencyObject
    {
    }

    public class NavBarControl : ContentControl
    {
        private NavBarGroup selectedGroup;

        public NavBarControl()
        {
            Groups.CollectionChanged += Groups_CollectionChanged;
        }

        public ObservableCollection<NavBarGroup> Groups { get; } = new ObservableCollection<NavBarGroup>();

        public NavigationPaneView View { get; set; }

        /// <summary>
        /// The group shown; the first group until another is selected.
        /// </summary>
        public NavBarGroup SelectedGroup
        {
            get { return selectedGroup; }
            set
            {
                selectedGroup = value;
                Content = value?.DisplaySource == DisplaySource.Content ? value.Content : null;
            }
        }

        public NavBarGroup ActiveGroup => SelectedGroup;

        private void Groups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (selectedGroup == null || !Groups.Contains(selectedGroup))
                SelectedGroup = Groups.Count > 0 ? Groups[0] : null;
        }
    }
}
