/*
 * Base class for the wizard pages. CanExecuteNext and CanCancel are read by the host to allow
 * moving forward and cancelling, and HasDirtyData marks unsaved changes that the host saves
 * through SaveDirtyData before each move. Each load clears HasDirtyData. ReservedTag lets
 * subclasses fetch or create tags in the NRG folder of Step1.Builder's server.
 */
using System.Windows;
using System.Windows.Controls;
using UFUAModel;

namespace ProEnergyWizardPlugin
{
    public abstract class StepBase : UserControl
    {

        public static readonly DependencyProperty HasDirtyDataProperty = DependencyProperty.Register("HasDirtyData", typeof(bool), typeof(StepBase), new PropertyMetadata(false));

        public bool CanExecutePrevious
        {
            get { return (bool)GetValue(CanExecutePreviousProperty); }
            set { this.SetValue(CanExecutePreviousProperty, value); }
        }

        public bool CanExecuteNext
        {
            get { return (bool)GetValue(CanExecuteNextProperty); }
            set { this.SetValue(CanExecuteNextProperty, value); }
        }

        public bool CanCancel
        {
            get { return (bool)GetValue(CanCancelProperty); }
            set { this.SetValue(CanCancelProperty, value); }
        }

        public bool HasDirtyData
        {
            get { return (bool)GetValue(HasDirtyDataProperty); }
            set
            {
                SetValue(HasDirtyDataProperty, value);
                // Only this CLR setter applies the rule: marking data dirty blocks Next, while
                // clearing it leaves Next as it was. A SetValue or a binding on
                // HasDirtyDataProperty bypasses it.
                if (value) CanExecuteNext = false;
            }
        }

        public static readonly DependencyProperty CanExecutePreviousProperty = DependencyProperty.Register("CanExecutePrevious", typeof(bool), typeof(StepBase), new PropertyMetadata(true));
        /// <summary>
        /// Defaults: previous and cancel are allowed, and next is blocked until a page enables it.
        /// </summary>
        public static readonly DependencyProperty CanExecuteNextProperty = DependencyProperty.Register("CanExecuteNext", typeof(bool), typeof(StepBase), new PropertyMetadata(false));
        public static readonly DependencyProperty CanCancelProperty = DependencyProperty.Register("CanCancel", typeof(bool), typeof(StepBase), new PropertyMetadata(true));


        protected override void OnInitialized(System.EventArgs e)
        {
            // Hooking Loaded here makes every page reset on each load, not only the first.
            this.Loaded += OnLoaded;
            base.OnInitialized(e);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each load starts clean, and the three flags are then written back as local values
            // holding their current values.
            HasDirtyData = false;
            this.SetValue(CanExecutePreviousProperty, CanExecutePrevious);
            this.SetValue(CanExecuteNextProperty, CanExecuteNext);
            this.SetValue(CanCancelProperty, CanCancel);
        }

        /// <summary>
        /// Method to save changed data (when the component is dirty)     
        /// </summary>
        public virtual bool SaveDirtyData() { return true; }

        /// <summary>
        /// The reserved tag of that name in the server's NRG folder; the folder and the tag are
        /// created when missing.
        /// </summary>
        protected static UFUATag ReservedTag(string name, DataType dataType)
        {
            if (Step1.Builder.IODataServer.GetFolder("NRG") == null)
                Step1.Builder.IODataServer.AddFolder("NRG");
            UFUATag tag = Step1.Builder.IODataServer.GetTag(name, Step1.Builder.IODataServer.GetFolder("NRG"));
            if (tag == null)
            {
                // Created with the Folder type, then switched to the requested type and marked
                // NRG_RESERVED, which keeps it out of Step1's tag list. An existing tag is
                // returned unchanged, whatever its type.
                tag = Step1.Builder.IODataServer.AddTag(name, Step1.Builder.IODataServer.GetFolder("NRG"), DataType.Folder, false);
                tag.DataType = dataType;
                tag.ModelType = ModelType.Tag;
                tag.Description = "NRG_RESERVED";
            }
            return tag;
        }
    }
}
