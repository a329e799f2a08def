using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using ProEnergyWizardPlugin.ComponentService;
using static ProEnergyWizardPlugin.WizardPreferences;

namespace ProEnergyWizardPlugin
{
    /// <summary>
    /// Last page: chooses what happens to the energy resource files the project already holds, and
    /// on Execute installs the resource files into the project.
    /// </summary>
    public partial class EndPage : StepBase, IWizardElement
    {
        public EndPage()
        {
            InitializeComponent();
            colAction.ItemsSource = new Dictionary<FileUpgradeActionChoice, string> {
                { FileUpgradeActionChoice.Upgrade, Properties.Resources.EndPage_Upgrade },
                { FileUpgradeActionChoice.Keep, Properties.Resources.EndPage_Keep },
                { FileUpgradeActionChoice.Delete, Properties.Resources.EndPage_Delete },
            };
            DataContext = Current;
            CanExecuteNext = true;
        }

        /// <summary>
        /// The resource files beside the IDE, e.g. "...\EnergyResources".
        /// </summary>
        private static string ResourceRoot => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Properties.Settings.Default.ResourceFilesRootFolder);

        /// <summary>
        /// Paths relative to ResourceRoot (and to the project folder), e.g. "Screen\Energy.xaml".
        /// </summary>
        private static IEnumerable<string> ResourceFiles()
        {
            foreach (string pattern in ProEnergyWizardPluginComponent.ResourceFilesSearchStrings)
            {
                string folder = Path.GetDirectoryName(pattern);
                string source = Path.Combine(ResourceRoot, folder);
                if (Directory.Exists(source))
                    foreach (string file in Directory.GetFiles(source, Path.GetFileName(pattern)))
                        yield return Path.Combine(folder, Path.GetFileName(file));
            }
        }

        private void StepBase_Loaded(object sender, RoutedEventArgs e)
        {
            // Step1 clears the list when another project is chosen, so an empty list is filled again.
            if (Current.FilesToUpgrade.Count == 0 && !string.IsNullOrEmpty(Step1.ProjectFilesRootFolder))
            {
                foreach (string file in ResourceFiles().Where(f => File.Exists(Path.Combine(Step1.ProjectFilesRootFolder, f))))
                    Current.FilesToUpgrade.Add(new SingleFileUpgradePreference {
                        HumanReadableName = Path.GetFileNameWithoutExtension(file),
                        FileRelativePath = file,
                        Action = FileUpgradeActionChoice.Upgrade,
                        Notes = Path.GetDirectoryName(file),
                    });
            }
            rbUpgradeAll.IsChecked = Current.UpgradeMode == UpgradeModeValue.UpgradeAll;
            rbKeepAll.IsChecked = Current.UpgradeMode == UpgradeModeValue.KeepAll;
            rbCustom.IsChecked = Current.UpgradeMode == UpgradeModeValue.Custom;
        }

        private void UpgradeMode_Checked(object sender, RoutedEventArgs e)
        {
            Current.UpgradeMode = sender == rbKeepAll ? UpgradeModeValue.KeepAll : sender == rbCustom ? UpgradeModeValue.Custom : UpgradeModeValue.UpgradeAll;
        }

        /// <summary>
        /// Copies new resource files into the project and upgrades, keeps or deletes the ones it
        /// already holds; a replaced or deleted file loses its compiled leftovers too. Returns true
        /// on failure.
        /// </summary>
        public bool Execute()
        {
            try
            {
                foreach (string file in ResourceFiles())
                {
                    string target = Path.Combine(Step1.ProjectFilesRootFolder, file);
                    FileUpgradeActionChoice action = !File.Exists(target) || Current.UpgradeMode == UpgradeModeValue.UpgradeAll ? FileUpgradeActionChoice.Upgrade
                        : Current.UpgradeMode == UpgradeModeValue.KeepAll ? FileUpgradeActionChoice.Keep
                        : Current.FilesToUpgrade.FirstOrDefault(f => f.FileRelativePath == file)?.Action ?? FileUpgradeActionChoice.Keep;
                    if (action == FileUpgradeActionChoice.Keep)
                        continue;
                    if (File.Exists(target))
                        foreach (string extension in Properties.Settings.Default.ExtensionsToDelete.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            File.Delete(target + extension);
                    if (action == FileUpgradeActionChoice.Delete)
                        File.Delete(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(Path.Combine(ResourceRoot, file), target, true);
                    }
                }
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
