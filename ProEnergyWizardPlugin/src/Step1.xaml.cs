/*
 * Implements the first wizard page. The user picks a .UFProject file, and the page loads it into a
 * new ProjectBuilder, derives the project's folder paths, finds the database name and SQL
 * connection, and collects the project's tags. Results go into static fields so later code can
 * read them through the class, as StepBase.ReservedTag does with Builder. The database comes from
 * the NRG_CnnString_NRG tag in the server's NRG folder when that tag exists, and otherwise from
 * the server's historian connection string. CanExecuteNext ends true only when the project opens
 * and at least one tag is collected, and failures are reported through wizShowErr.
 */
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using Microsoft.Win32;
using MoviconNextBuilder;
using OPCUAViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows;
using UFUAModel;
using Utilities;

namespace ProEnergyWizardPlugin
{
    /// <summary>
    /// Select Project
    /// </summary>
    public partial class Step1 : StepBase, IWizardElement
    {

        /// <summary>
        /// These are static, so all instances share one project's values and each browse overwrites
        /// them.
        /// </summary>
        public static string sProjectName;
        public static string sProjectFullName;
        public static string sFileServer;
        public static string sTempVariables;
        public static string sReportFolderPath;
        public static string sScriptFolderPath;
        public static string sScreenFolderPath;
        public static string sSymbolsFolderPath;
        public static string sProjectFolderPath;
        /// <summary>
        /// databaseName holds the name in square brackets and unBracketDatabaseName holds the bare
        /// name; both stay empty until a database is found.
        /// </summary>
        public static string databaseName;
        public static string unBracketDatabaseName;
        public static string sqlInstance;
        public static string ProjectFilesRootFolder;
        private BackgroundWorker bkg_Upgrade;
        object addTags = new object();
        public static System.Xml.XmlDocument xmlMovUFUA;
        /// <summary>
        /// Filled by browseTagList and then sorted by tagFullName.
        /// </summary>
        public static List<tagClass> tagList;
        /// <summary>
        /// A new builder replaces this on each browse; StepBase.ReservedTag creates reserved tags
        /// through its IODataServer.
        /// </summary>
        public static ProjectBuilder Builder;
        /// <summary>
        /// One shared builder: the NRG tag branch replaces its whole connection string, while the
        /// historian branch only sets DataSource and then InitialCatalog; it is cleared on each
        /// new project.
        /// </summary>
        public static SqlConnectionStringBuilder bld = new SqlConnectionStringBuilder();
        private IODataServer server;
        private Uri fileprj;
        public Step1()
        {
            InitializeComponent();
            // Every new page instance clears the database name and the SQL instance, and hides the
            // tag browse panel.
            databaseName = "";
            sqlInstance = "";
            unBracketDatabaseName = "";
            spBrowseTag.Visibility = Visibility.Collapsed;
        }


        public bool Execute()
        {
            try
            {
                return false; // do not block the next execute function
            }
            catch (Exception e)
            {
                string s = e.Message;
                return true;
            }
        }

        private bool protoFolder = false;

        private void btBrowse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = ".txt";
            dlg.Filter = "Movicon.Next project (.UFProject)|*.UFProject";
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    string filename = dlg.FileName;
                    tbProjectPath.Text = filename;
                    sProjectFullName = filename;
                    sProjectName = Path.GetFileNameWithoutExtension(tbProjectPath.Text);
                    // Paths are built from the file's folder plus the trimmed project name. For
                    // D:\Proj\Plant.UFProject the server file is
                    // D:\Proj\Plant\UFUAServer\Server.UFUAServer and reports go to
                    // D:\Proj\Plant\Report.
                    sFileServer = Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar + sProjectName.TrimEnd() + Path.DirectorySeparatorChar + "UFUAServer" + Path.DirectorySeparatorChar + "Server.UFUAServer";
                    sReportFolderPath = Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar + sProjectName.TrimEnd() + Path.DirectorySeparatorChar + "Report";
                    sScriptFolderPath = Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar + sProjectName.TrimEnd() + Path.DirectorySeparatorChar + "Script";
                    sScreenFolderPath = Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar + sProjectName.TrimEnd() + Path.DirectorySeparatorChar + "Screen";
                    sProjectFolderPath = Path.GetDirectoryName(filename);
                    // ProjectFilesRootFolder uses the untrimmed name, so it only matches the other
                    // folders when the name has no trailing spaces.
                    ProjectFilesRootFolder = Path.Combine(sProjectFolderPath, Path.GetFileNameWithoutExtension(filename));

                    using (new WaitCursor())
                    {
                        try
                        {
                            // If creating the builder fails, that error is shown and
                            // CanExecuteNext is left as it was.
                            if (LoadMovNextBuilder())
                            {
                                    fileprj = new Uri(sProjectFullName);
                                    // Init is given the project Uri; if Project is still null
                                    // afterwards, the file could not be opened.
                                    Builder.Init(fileprj, null);
                                    if (Builder.Project != null)
                                    {
                                        // A new project resets saved preferences and the database
                                        // name and connection, and tells steps 4, 4_5 and 5 to
                                        // reload their data.
                                        WizardPreferences.Current.Clear();
                                        databaseName = "";
                                        unBracketDatabaseName = "";
                                        bld.Clear();
                                        Step4.projectChanged = true;
                                        Step4_5.projectChanged = true;
                                        Step5.projectChanged = true;
                                        server = Builder.IODataServer;
                                        if (server != null)
                                        {
                                            var sEntity = server.GetServerEntityReference();
                                            var sUfua = server.GetServerConfiguration();
                                            // The NRG_CnnString_NRG tag in the NRG folder takes
                                            // priority over the historian connection.
                                            var connectionUfua = server.GetTag("NRG_CnnString_NRG", server.GetFolder("NRG", null));
                                            try
                                            {
                                                if (connectionUfua != null)
                                                {
                                                        // The value is used only when it begins with the XPO
                                                        // provider prefix (case-insensitive); otherwise
                                                        // databaseName stays empty.
                                                        if (connectionUfua.InitialValue.ToLowerInvariant().StartsWith(WizardPreferences.xpoProvider.ToLowerInvariant()))
                                                        {
                                                            // The prefix is cut off so the rest parses as a SQL
                                                            // connection string, and its catalog fills both
                                                            // database names.
                                                            bld.ConnectionString = connectionUfua.InitialValue.Substring(WizardPreferences.xpoProvider.Length);
                                                            unBracketDatabaseName = bld.InitialCatalog;
                                                            databaseName = "[" + bld.InitialCatalog + "]";
                                                        }
                                                    
                                                }
                                                else
                                                {

                                                    // Historian fallback: the string is split on ';' and
                                                    // each part on '=', so a part's value is only the
                                                    // text between its first and second '='.
                                                    var connectionParts = sUfua.HistorianDefaultConnection.Split(';');
                                                    foreach (var c in connectionParts)
                                                    {
                                                        var lineValue = c.Split('=');
                                                        // Parts are matched by case-insensitive substring; a
                                                        // part with no value throws, and the catch below
                                                        // shows the message.
                                                        if (c.ToLowerInvariant().Contains("data source"))
                                                        {
                                                            if (lineValue.Length >= 2)
                                                            {
                                                                bld.DataSource = lineValue[1];
                                                                CanExecuteNext = true;
                                                            }
                                                            else
                                                            {
                                                                CanExecuteNext = false;
                                                                throw new Exception("Sql instance not found");
                                                            }

                                                        }
                                                        else if (c.ToLowerInvariant().Contains("initial catalog"))
                                                        {
                                                            if (lineValue.Length >= 2)
                                                            {
                                                                // Quotes are stripped and the name is moved to the
                                                                // _NRG form: Plant_IOServer and Plant both become
                                                                // Plant_NRG, stored as [Plant_NRG] in databaseName.
                                                                databaseName = lineValue[1];
                                                                databaseName = databaseName.Replace("\"", "");
                                                                if (databaseName.Contains("_IOServer"))
                                                                    databaseName = databaseName.Replace("_IOServer", "_NRG");
                                                                else
                                                                    databaseName += "_NRG";
                                                                unBracketDatabaseName = databaseName;
                                                                databaseName = "[" + databaseName + "]";                                                                
                                                                // This replaces the builder's whole string with the
                                                                // historian string minus its first
                                                                // xpoProvider.Length characters, then overrides the
                                                                // catalog with the _NRG name.
                                                                bld.ConnectionString = sUfua.HistorianDefaultConnection.Substring(WizardPreferences.xpoProvider.Length);
                                                                bld.InitialCatalog = unBracketDatabaseName;
                                                                CanExecuteNext = true;
                                                            }
                                                            else
                                                            {
                                                                CanExecuteNext = false;
                                                                throw new Exception("Database name not found");
                                                            }
                                                            // Scanning stops at Initial Catalog, so later parts
                                                            // are not read. If neither part appears, both names
                                                            // stay empty and no exception is thrown.
                                                            break;

                                                        }

                                                    }
                                                }

                                                // Tags are collected for either source; an empty
                                                // list stops the wizard here.
                                                tagList = browseTagList();
                                                if (tagList.Count == 0)
                                                {
                                                    wizShowErr(Properties.Resources.The_Movicon_NExT_Project_hasnt_tags_You_cant_proceed_);
                                                    CanExecuteNext = false;
                                                    return;
                                                }
                                                tagList = tagList.OrderBy(x => x.tagFullName).ToList(); //order tag by full name
                                                CanExecuteNext = true;
                                            }
                                            catch (Exception oex) {
                                                // Parsing or browsing errors land here, are shown,
                                                // and disable Next.
                                                wizShowErr(oex.Message);
                                            CanExecuteNext = false;
                                            }
                                        }
                                        else
                                        {
                                            // Reached when the project opened but the builder
                                            // exposes no IODataServer; the message points to
                                            // password protection.
                                            wizShowErr(Properties.Resources.Error_opening_the_Movicon_project + "\n\r" +Properties.Resources.If_the_project_is_password_protected_you_must_unprotect_it);
                                            CanExecuteNext = false;
                                        }
                                    }
                                    else
                                    {
                                        wizShowErr(Properties.Resources.Error_opening_the_Movicon_project);
                                        CanExecuteNext = false;
                                    }
                            }
                            else
                            {
                                wizShowErr(Properties.Resources.Error_opening_the_Movicon_project_Builder + "\n\r" + Properties.Resources.You_must_close_the_wizard);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from Init or the later steps are shown and disable Next.
                            wizShowErr(ex.Message);
                            CanExecuteNext = false;
                        }

                    }
                }
                catch (Exception ex)
                {
                    wizShowErr(ex.Message);
                    CanExecuteNext = false;
                }
            }
        }

        /// <summary>
        /// Opens the server file through XPO only to check for a view named NRG. When that view
        /// exists, AddTags keeps only the tags listed in it; otherwise it keeps all tags.
        /// </summary>
        public List<tagClass> browseTagList()
        {
            List<tagClass> lsTag = new List<tagClass>(0);
            bool isNRGViewPresent = false;
            string connStr;
            IEnumerable<UFUAModel.UFUAView> views;
            try
            {
                connStr = InMemoryDataStore.GetConnectionString(sFileServer);
                // AutoCreateOption.DatabaseAndSchema lets XPO create any missing schema. The layer
                // and the unit of work are disposed before the tags are walked.
                using (var DataLayer = XpoDefault.GetDataLayer(connStr, AutoCreateOption.DatabaseAndSchema))
                {
                    using (var uow = new UnitOfWork(DataLayer))
                    {
                        views = new XPQuery<UFUAView>(uow, true).AsEnumerable<UFUAView>().Where(View => View.Name == "NRG");
                        // Count() runs the query while the unit of work is still open.
                        if (views.Count() > 0)
                            isNRGViewPresent = true;
                    }
                }

                AddTags(ref lsTag, isNRGViewPresent);
            }
            catch (Exception ex)
            {
                // A missing server file or folder gets its own message. Any error disables Next
                // and returns whatever tags were gathered so far, possibly none.
                if ((ex is FileNotFoundException) || (ex is DirectoryNotFoundException))
                    wizShowErr(Properties.Resources.UFUA_File_Not_Found);
                else
                    wizShowErr(ex.Message);
                CanExecuteNext = false;
            }

            return lsTag;

        }

        /// <summary>
        /// Walks the server's folder tree depth-first, starting from folder (the root when null),
        /// and appends to lsTag; each folder's own tags come before its subfolders.
        /// </summary>
        void AddTags(ref List<tagClass> lsTag, bool NRGView, UFUAFolder folder =null)
        {
            List<UFUATag> members = new List<UFUATag>();
            var tags = Builder.IODataServer.GetTagList(folder);
            foreach (UFUATag t in tags)
            {
                // With an NRG view, only tags whose Views contain NRG pass. Tags created by
                // StepBase.ReservedTag are always skipped through their NRG_RESERVED description.
                if ((!NRGView) || (t.Views.Contains("NRG")))
                {
                    if (t.Description != "NRG_RESERVED")
                    {
                        // A prototype instance adds the members of its first sub-prototype that
                        // are neither shared nor prototypes, each carrying the instance's
                        // prototype name; an instance with no sub-prototypes adds nothing. A tag
                        // with a prototype name but null Members is added as a plain tag.
                        if ((!string.IsNullOrEmpty(t.PrototypeName)) && (t.Members != null))
                        {
                            members = new List<UFUATag>();
                            if (t.SubPrototypeMembers.Count > 0)
                            {
                                var subPrototype = t.SubPrototypeMembers.First();
                                members = subPrototype.Members.Where(x => x.UseShared != true).ToList();
                                foreach (var m in members)
                                {
                                    if (string.IsNullOrEmpty(m.PrototypeName))
                                    {
                                        // Full names get a Tags. prefix with slashes turned into
                                        // dots, so Line1/Speed becomes Tags.Line1.Speed.
                                        // Root-level entries get an empty folderName and a null
                                        // folder.
                                        lsTag.Add(new tagClass { tagFullName = $"Tags.{m.GetFullName().Replace("/", ".")}", oID = m.Oid, tagName = m.Name, folderName = folder != null ? m.FolderPath : "", prototypeName = t.PrototypeName, useShared = m.UseShared == true, folder = folder != null ? m.UFUAFolder : null });
                                    }
                                }
                            }
                        }
                        else
                            lsTag.Add(new tagClass { tagFullName = $"Tags.{t.GetFullName().Replace("/", ".")}", oID = t.Oid, tagName = t.Name, folderName = folder != null ? t.FolderPath : "", prototypeName = "", useShared = false, folder = folder != null ? t.UFUAFolder : null });
                    }
                }
            }
            // Each subfolder is visited with the same list and the same NRG filter.
            foreach (UFUAFolder f in Builder.IODataServer.GetFolderList(folder))
            {
                AddTags(ref lsTag, NRGView, f);
            }

        }

        /// <summary>
        /// procWait pairs a wait cursor with a disabled Next, and procArrow pairs an arrow cursor
        /// with an enabled Next.
        /// </summary>
        private void procWait()
        {
            this.Cursor = System.Windows.Input.Cursors.Wait;
            CanExecuteNext = false;
        }

        private void procArrow()
        {
            this.Cursor = System.Windows.Input.Cursors.Arrow;
            CanExecuteNext = true;
        }

        /// <summary>
        /// Static helpers that forward to the component's error, warning and yes/no dialogs.
        /// </summary>
        public static void wizShowErr(string messageToShow)
        {
            ProEnergyWizardPlugin.ComponentService.ProEnergyWizardPluginComponent.ShowError(messageToShow);
        }
        public static void wizShowWarn(string messageToShow)
        {
            ProEnergyWizardPlugin.ComponentService.ProEnergyWizardPluginComponent.ShowWarning(messageToShow);
        }
        public static UIMsgBoxAlertService.ComponentService.CustomDialogResults wizShowYesNo(string messageToShow)
        {
            return ProEnergyWizardPlugin.ComponentService.ProEnergyWizardPluginComponent.ShowYesNo(messageToShow, UIMsgBoxAlertService.ComponentService.CustomDialogIcons.Question);
        }

        private bool LoadMovNextBuilder()
        {
            try
            {
                Builder = new ProjectBuilder();
                return true;
            }
            catch (Exception ex)
            {
                wizShowErr("Error in loading MoviconNextBuilder dll: " + ex.Message);
                return false;
            }
        }


        private void StepBase_Loaded(object sender, RoutedEventArgs e)
        {
            // When the page is shown again with a project already loaded, Next is enabled; before
            // any browse Builder is null, so Next stays off.
            CanExecuteNext = Builder?.Project != null;
        }
    }

}
