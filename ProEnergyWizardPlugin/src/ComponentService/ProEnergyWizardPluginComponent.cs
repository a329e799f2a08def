/*
 * Runs a project-creation wizard in a host dialog and returns the URI of the chosen project, or
 * null if it is cancelled or fails. CreateNewProject first loads the saved starting folder, then
 * stores the project view and wizard in static fields. When the user confirms, each page's
 * completion step runs in order, and the starting folder is saved back. The message helpers route
 * through the host's UI when a project view is set and fall back to a plain MessageBox otherwise.
 * LoadSettings and SaveSettings guard one isolated-storage file with a named mutex shared across
 * host instances.
 */
namespace ProEnergyWizardPlugin.ComponentService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Xml;
    using UFInterfaces.CoreHostComponents;
    using UFProjectWizard.ComponentService;
    using UIMsgBoxAlertService.ComponentService;
    using Utilities;
    using Utilities.WPF;
    using WizardPluginHelpers;
    using WizardSettings;

    public class ProEnergyWizardPluginComponent : ComponentBase<IUFProjectWizardPlugin>, IUFProjectWizardPlugin, UFInterfaces.IUFInterfaceBase
    {
        private readonly string StoreFileName = string.Format("{0}.dat", Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location));

        /// <summary>
        /// Both LoadSettings and SaveSettings use this file; for an executing assembly named
        /// ProEnergyWizardPlugin.dll the name becomes ProEnergyWizardPluginLayout.dat.
        /// </summary>
        private readonly string StoreLayoutFileName = string.Format("{0}Layout.dat", Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location));

        /// <summary>
        /// Replaced on every CreateNewProject call and disposed when that call ends, but the
        /// reference is not cleared afterwards.
        /// </summary>
        public static ProjectWizardUI wizard;

        /// <summary>
        /// Set from the host's object in CreateNewProject and still set after the wizard closes, so
        /// later messages keep going through the host UI.
        /// </summary>
        public static ProjectViewModel ProjectView;

        /// <summary>
        /// The only value persisted; it is read before the wizard opens and written after a
        /// confirmed run, and stays null if nothing could be read.
        /// </summary>
        public static string StartingFolder;

        public static List<Tuple<int, int>> NoUpgradeDatabaseVersions = new List<Tuple<int, int>>() {
            new Tuple<int, int> (50, 51)
        };

        /// <summary>
        /// Relative wildcard patterns that use backslash separators and match files in three
        /// subfolders.
        /// </summary>
        public static string[] ResourceFilesSearchStrings = new string[] {
            "Screen\\*.xaml",
            "Report\\*.report",
            "Scripts\\*.Script",
        };

        /// <summary>
        /// Shows an error message.
        /// </summary>
        /// <param name="TextMessage">The text message.</param>
        public static void ShowError(string TextMessage)
        {
            if (ProjectView != null)
            {
                ProjectView.UIInterface.ShowError(TextMessage);
            }
            else
            {
                MessageBox.Show(TextMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Shows a warning message.
        /// </summary>
        /// <param name="TextMessage">The text message.</param>
        public static void ShowWarning(string TextMessage)
        {
            if (ProjectView != null)
            {
                ProjectView.UIInterface.ShowWarning(TextMessage);
            }
            else
            {
                MessageBox.Show(TextMessage, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Shows an information message.
        /// </summary>
        /// <param name="TextMessage">The text message.</param>
        public static void ShowInformation(string TextMessage)
        {
            if (ProjectView != null)
            {
                ProjectView.UIInterface.ShowInformation(TextMessage);
            }
            else
            {
                MessageBox.Show(TextMessage, "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Shows a dialog with question and yes or no answers.
        /// </summary>
        /// <param name="TextMessage">The text message.</param>
        /// <param name="Icons">The icons.</param>
        /// <returns></returns>
        public static CustomDialogResults ShowYesNo(string TextMessage, CustomDialogIcons Icons)
        {
            if (ProjectView != null)
            {
                return ProjectView.UIInterface.ShowYesNo(TextMessage, Icons, null);
            }
            else
            {
                // The fallback for when no project view is known yet, for example if the host
                // passed null.
                var result = MessageBox.Show(TextMessage, "Question", MessageBoxButton.YesNo, MessageBoxImage.Question);

                switch (result)
                {
                    case MessageBoxResult.Yes:
                        return CustomDialogResults.Yes;
                    case MessageBoxResult.No:
                        return CustomDialogResults.No;
                    // Any result other than Yes or No is treated as No, so callers only ever see
                    // these two answers.
                    default:
                        return CustomDialogResults.No;
                }
            }
        }

        void UFInterfaces.IUFInterfaceBase.Initialize()
        {
        }

        public Uri CreateNewProject(Uri current, Window parent, object projectview)
        {
            // Loading first means StartingFolder holds the saved value before the wizard UI is
            // built.
            LoadSettings();
            WizardPreferences.Current.Clear();
            // A null argument is accepted and leaves the message helpers on MessageBox; an object
            // of another type throws here, before the try block, so the exception reaches the
            // caller.
            ProjectView = (ProjectViewModel)projectview;
            wizard = new ProjectWizardUI() { ProjectView = ProjectView };
            if (wizard != null)
            {
                if (FontStyleHelper.hasCustomFontSize) wizard.FontSize = FontStyleHelper.customFontSize;
                if (FontStyleHelper.hasCustomFontFamily) wizard.FontFamily = FontStyleHelper.customFontFamily;
                wizard.DataContext = new ProjectWizardModel();

                // No standard buttons and an empty label map are passed, so the dialog shows only
                // the wizard's own content.
                GeneralDialogContent winDlg = new GeneralDialogContent(wizard, 
                    WPFUtilities.Properties.Settings.Default.DialogFontSize, 
                    WPFUtilities.Properties.Settings.Default.ButtonsWidth,
                    WPFUtilities.Properties.Settings.Default.ButtonsHeight, 
                    GeneralDialogButtons.None, 
                    new Dictionary<GeneralDialogButtons, string>(),
                    true,
                    true) {
                    Owner = parent,
                    DialogKeepContent = true,
                    HelpLink = "ProEnergyWizard",
                };

                // The dialog refuses to close while the wizard reports that it cannot be
                // cancelled.
                winDlg.Closing += (object s, System.ComponentModel.CancelEventArgs e) => e.Cancel = !wizard.CanCancel;

                try
                {
                    // ShowDialog returns a nullable bool; false or null skips straight to the
                    // finally block and the final return null.
                    if (winDlg.ShowDialog() == true)
                    {
                        bool res = false;
                        using (new WaitCursor())
                        {
                            // Here res is true when an element fails. Groups whose content is not
                            // an IWizardElement leave res as it was. For groups A (false), B (not
                            // an element), C (true), D, the loop stops at C, D never runs, and the
                            // error path returns null.
                            foreach (var group in wizard.wizardControl.Groups)
                            {
                                if (group.Content is IWizardElement)
                                    res = (group.Content as IWizardElement).Execute();

                                if (res)
                                    break;
                            }
                            
                            // Settings are saved whether or not a page failed.
                            SaveSettings();
                            if (!res)
                                ShowInformation(Properties.Resources.Wizard_completed);
                            else
                            {
                                ShowError(Properties.Resources.Error_in_wizard_finishing);
                                return null;
                            }

                            // EndPage.Execute has set ProjectUri to the project chosen in Step1.
                            return ProjectUri;
                        }
                    }
                }

                catch (Exception ex)
                {
                    // Exceptions from the dialog or from any Execute call are shown to the user
                    // and end in return null; the finally block disposes the wizard on every path,
                    // including the returns inside the try.
                    ShowError(ex.Message);
                }
                finally { wizard.Dispose(); }
            }

            return null;
        }

        public bool IsStartable
        {
            get { return true; }
        }

        private static IsolatedStorageFile GetStorage()
        {
            // Scoped to both user and assembly, so each user gets a separate settings file.
            return IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null);
        }

        private static string GetStoreFileName(string title)
        {
            return string.Format("{0}.{1}.dat", title, Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location));
        }

        public void SaveSettings()
        {
            try
            {
                string uniqueName = System.Reflection.Assembly.GetEntryAssembly().FullName;

                // The named mutex comes from the entry assembly's full name, so all instances of
                // the host share it. Each call waits for it and releases it before the handle is
                // disposed at the end of the using block.
                using (Mutex mutex = new Mutex(false, uniqueName))
                try
                {
                    mutex.WaitOne();
                    IsolatedStorageFile isoStore = GetStorage();

                    // Returning here still runs the finally block that releases the mutex.
                    if (isoStore == null) return;

                    // FileMode.Create truncates the file, so it only ever holds the latest value.
                    using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(StoreLayoutFileName, FileMode.Create, isoStore))
                    {
                        XmlWriterSettings settings = new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = false, Encoding = System.Text.Encoding.UTF8 };

                        using (XmlWriter writer = XmlWriter.Create(stream, settings))
                        {
                            try
                            {
                                DataContractSerializer serializer = new DataContractSerializer(typeof(string));
                                serializer.WriteObject(writer, StartingFolder);
                            }
                            catch (Exception e)
                            {
                                var msg = e.Message;
                                // A serialization failure closes the writer and is dropped; the
                                // outer catch also drops mutex and storage errors, so a failed
                                // save never reaches the caller.
                                writer.Close();
                            }
                        }
                    }
                }
                finally { mutex.ReleaseMutex(); }
            }
            catch (Exception e)
            {
                var msg = e.Message;
            }
        }

        private void LoadSettings()
        {
            try
            {
                string uniqueName = System.Reflection.Assembly.GetEntryAssembly().FullName;

                // The same mutex name as in SaveSettings keeps a load from reading while another
                // instance is writing.
                using (Mutex mutex = new Mutex(false, uniqueName))
                try
                {
                    mutex.WaitOne();
                    IsolatedStorageFile isoStore = GetStorage();

                    if (isoStore == null) return;

                    // OpenOrCreate makes an empty file on first use. ReadObject then throws on the
                    // empty stream, that is caught below, and StartingFolder keeps its previous
                    // value.
                    using (Stream stream = new IsolatedStorageFileStream(StoreLayoutFileName, FileMode.OpenOrCreate, isoStore))
                    {
                        XmlReaderSettings settings = new XmlReaderSettings()
                        {
                            ConformanceLevel = ConformanceLevel.Document,
                            CloseInput = true
                        };

                        using (XmlReader reader = XmlReader.Create(stream, settings))
                        {
                            try
                            {
                                DataContractSerializer serializer = new DataContractSerializer(typeof(string));
                                // The as cast gives null if the stored object is not a string.
                                StartingFolder = serializer.ReadObject(reader) as string;
                            }
                            catch (Exception e)
                            {
                                var msg = e.Message;
                                reader.Close();
                            }
                        }
                    }
                }
                finally { mutex.ReleaseMutex(); }
            }
            catch (Exception e)
            {
                var msg = e.Message;
            }
        }

        /// <summary>
        /// Returned by CreateNewProject only after every executed page has reported success.
        /// </summary>
        public static Uri ProjectUri { get; set; }

        private void NextPageCommandHandler(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}
