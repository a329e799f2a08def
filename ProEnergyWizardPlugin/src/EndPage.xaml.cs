using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using ProEnergyWizardPlugin.ComponentService;
using UFUAModel;

namespace ProEnergyWizardPlugin
{
    /// <summary>
    /// Last page: chooses what happens to the energy resource files the project already holds, and
    /// on Execute installs the resource files into the project and stores the database chosen in
    /// Step2 in the project's server.
    /// </summary>
    public partial class EndPage : StepBase, IWizardElement
    {
        public EndPage()
        {
            InitializeComponent();
            Dictionary<WizardPreferences.FileUpgradeActionChoice, string> actionList = new Dictionary<WizardPreferences.FileUpgradeActionChoice, string>();
            actionList.Add(WizardPreferences.FileUpgradeActionChoice.Upgrade, Properties.Resources.EndPage_Upgrade);
            actionList.Add(WizardPreferences.FileUpgradeActionChoice.Keep, Properties.Resources.EndPage_Keep);
            actionList.Add(WizardPreferences.FileUpgradeActionChoice.Delete, Properties.Resources.EndPage_Delete);
            cbAction.EditSettings = new DevExpress.Xpf.Editors.Settings.ComboBoxEditSettings { ItemsSource = actionList, ValueMember = "Key", DisplayMember = "Value" };
            dgFiles.ItemsSource = WizardPreferences.Current.FilesToUpgrade;
            CanExecuteNext = true;
        }

        /// <summary>
        /// The resource files beside the IDE, e.g. "...\EnergyResources".
        /// </summary>
        private static string GetResourceRoot()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Properties.Settings.Default.ResourceFilesRootFolder);
        }

        /// <summary>
        /// Paths relative to the resource root (and to the project folder), e.g.
        /// "Screen\Energy.xaml".
        /// </summary>
        private static List<string> GetResourceFiles()
        {
            List<string> files = new List<string>();
            foreach (string pattern in ProEnergyWizardPluginComponent.ResourceFilesSearchStrings)
            {
                string folder = Path.GetDirectoryName(pattern);
                string source = Path.Combine(GetResourceRoot(), folder);
                if (Directory.Exists(source))
                {
                    foreach (string file in Directory.GetFiles(source, Path.GetFileName(pattern)))
                        files.Add(Path.Combine(folder, Path.GetFileName(file)));
                }
            }
            return files;
        }

        /// <summary>
        /// The action chosen for a file the project already holds: the upgrade mode's, or in
        /// Custom mode the one picked in the grid (Keep for a file not listed).
        /// </summary>
        private static WizardPreferences.FileUpgradeActionChoice GetAction(string file)
        {
            if (WizardPreferences.Current.UpgradeMode == WizardPreferences.UpgradeModeValue.UpgradeAll)
                return WizardPreferences.FileUpgradeActionChoice.Upgrade;
            if (WizardPreferences.Current.UpgradeMode == WizardPreferences.UpgradeModeValue.KeepAll)
                return WizardPreferences.FileUpgradeActionChoice.Keep;
            foreach (WizardPreferences.SingleFileUpgradePreference preference in WizardPreferences.Current.FilesToUpgrade)
            {
                if (preference.FileRelativePath == file)
                    return preference.Action;
            }
            return WizardPreferences.FileUpgradeActionChoice.Keep;
        }

        private void StepBase_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Step1 clears the list when another project is chosen, so an empty list is filled
                // again with the resource files the project already holds.
                if (WizardPreferences.Current.FilesToUpgrade.Count == 0 && !string.IsNullOrEmpty(Step1.ProjectFilesRootFolder))
                {
                    foreach (string file in GetResourceFiles())
                    {
                        if (File.Exists(Path.Combine(Step1.ProjectFilesRootFolder, file)))
                        {
                            WizardPreferences.SingleFileUpgradePreference preference = new WizardPreferences.SingleFileUpgradePreference();
                            preference.HumanReadableName = Path.GetFileNameWithoutExtension(file);
                            preference.FileRelativePath = file;
                            preference.Action = WizardPreferences.FileUpgradeActionChoice.Upgrade;
                            preference.Notes = Path.GetDirectoryName(file);
                            WizardPreferences.Current.FilesToUpgrade.Add(preference);
                        }
                    }
                }
                rbUpgradeAll.IsChecked = WizardPreferences.Current.UpgradeMode == WizardPreferences.UpgradeModeValue.UpgradeAll;
                rbKeepAll.IsChecked = WizardPreferences.Current.UpgradeMode == WizardPreferences.UpgradeModeValue.KeepAll;
                rbCustom.IsChecked = WizardPreferences.Current.UpgradeMode == WizardPreferences.UpgradeModeValue.Custom;
            }
            catch (Exception ex)
            {
                Step1.wizShowErr(ex.Message);
            }
        }

        private void UpgradeMode_Checked(object sender, RoutedEventArgs e)
        {
            if (sender == rbKeepAll)
                WizardPreferences.Current.UpgradeMode = WizardPreferences.UpgradeModeValue.KeepAll;
            else if (sender == rbCustom)
                WizardPreferences.Current.UpgradeMode = WizardPreferences.UpgradeModeValue.Custom;
            else
                WizardPreferences.Current.UpgradeMode = WizardPreferences.UpgradeModeValue.UpgradeAll;
        }

        /// <summary>
        /// Copies new resource files into the project and upgrades, keeps or deletes the ones it
        /// already holds; a replaced or deleted file loses its compiled leftovers too. Then writes
        /// Step2's connection string into the NRG_CnnString_NRG tag of the NRG folder, which Step1
        /// and the engine read, and saves the server. Returns true on failure.
        /// </summary>
        public bool Execute()
        {
            try
            {
                foreach (string file in GetResourceFiles())
                {
                    string target = Path.Combine(Step1.ProjectFilesRootFolder, file);
                    bool exists = File.Exists(target);
                    WizardPreferences.FileUpgradeActionChoice action = WizardPreferences.FileUpgradeActionChoice.Upgrade;
                    if (exists)
                        action = GetAction(file);
                    if (action == WizardPreferences.FileUpgradeActionChoice.Keep)
                        continue;
                    if (exists)
                    {
                        foreach (string extension in Properties.Settings.Default.ExtensionsToDelete.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            File.Delete(target + extension);
                    }
                    if (action == WizardPreferences.FileUpgradeActionChoice.Delete)
                        File.Delete(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(Path.Combine(GetResourceRoot(), file), target, true);
                    }
                }

                // Step1 and the engine read the database from the NRG_CnnString_NRG tag of the NRG
                // folder. The value keeps its "XpoProvider=MSSqlServer;" prefix: Step1 reads the tag
                // only when it starts with it, and the engine strips it.
                ReservedTag("NRG_CnnString_NRG", DataType.String).InitialValue = Step2.energyConnString;
                Step1.Builder.IODataServer.Save();

                ProEnergyWizardPluginComponent.ProjectUri = new Uri(Step1.sProjectFullName);
                return false;
            }
            catch (Exception ex)
            {
                Step1.wizShowErr(ex.Message);
                return true;
            }
        }
    }
}
