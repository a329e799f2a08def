using System;

namespace ProEnergyWizardPlugin
{
    /// <summary>
    /// WizardPreferences: stores the user's choices for the wizard when it is used
    /// for upgrading / patching. The static Current instance keeps them across steps,
    /// and Clear() resets them.
    /// </summary>
    public class WizardPreferences : System.Windows.DependencyObject
    {
        /// <summary>
        /// Clears the file list and resets the upgrade mode to its default.
        /// </summary>
        public void Clear()
        {
            this.FilesToUpgrade.Clear();
            this.UpgradeMode = UpgradeModeValue.UpgradeAll;
        }

        /// <summary>
        /// Dependency property backing UpgradeMode, so it can be used with data binding.
        /// </summary>
        public static readonly System.Windows.DependencyProperty UpgradeModeProperty =
            System.Windows.DependencyProperty.Register("UpgradeMode",
                typeof(UpgradeModeValue),
                typeof(WizardPreferences),
                new System.Windows.PropertyMetadata(UpgradeModeValue.UpgradeAll));

        /// <summary>
        /// Choices available during upgrades.
        /// </summary>
        public enum UpgradeModeValue
        {
            UpgradeAll,
            KeepAll,
            Custom
        }

        /// <summary>
        /// Wraps the dependency property, whose default is UpgradeAll, the same value Clear()
        /// restores.
        /// </summary>
        public UpgradeModeValue UpgradeMode
        {
            get
            {
                return (UpgradeModeValue)GetValue(WizardPreferences.UpgradeModeProperty);
            }
            set
            {
                SetValue(WizardPreferences.UpgradeModeProperty, value);
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<SingleFileUpgradePreference> FilesToUpgrade { get; set; } = new System.Collections.ObjectModel.ObservableCollection<SingleFileUpgradePreference>();

        /// <summary>
        /// The upgrade choice for one file, identified by its relative path, with a display name
        /// and notes.
        /// </summary>
        public class SingleFileUpgradePreference
        {
            public string HumanReadableName { get; set; }
            public string FileRelativePath { get; set; }
            public FileUpgradeActionChoice Action { get; set; }
            public string Notes { get; set; }
        }

        public enum FileUpgradeActionChoice
        {
            Upgrade,
            Keep,
            Delete
        }

        /// <summary>
        /// One shared instance for the whole wizard; the private setter means callers reset it with
        /// Clear() rather than replacing it.
        /// </summary>
        public static WizardPreferences Current { get; private set; } = new WizardPreferences();

        /// <summary>
        /// Connection string fragment "XpoProvider=MSSqlServer;", meant to be prepended to a SQL
        /// Server connection string.
        /// </summary>
        public static string xpoProvider = "XpoProvider=MSSqlServer;"; // single place to define this cause it's used around the wizard
    }
}
