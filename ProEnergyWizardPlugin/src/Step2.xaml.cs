/*
 * Drives a wizard page that connects to a SQL Server instance and checks that the chosen database
 * exists and holds product data. It also offers to create that database from a bundled backup,
 * clear its historical tables, or upgrade its structure. Connection details live in static fields
 * shared with the rest of the wizard, and the page reads and writes Step1's static database name
 * and connection builder. Most UI handlers call databaseExists and then upgradeRequested, and
 * their results set CanExecuteNext and whether the Create, Clear and Upgrade buttons are enabled.
 * An upgrade either runs an external tool from the Tools folder or runs a BackgroundWorker that
 * backs up the database, restores a _Copy, restores the bundled backup and copies data back table
 * by table.
 */
using ProEnergyWizardPlugin.ComponentService;
using ProEnergyWizardPlugin.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using UIMsgBoxAlertService;
using Utilities;
using WizardPluginHelpers;

namespace ProEnergyWizardPlugin {
    /// <summary>
    /// Logica di interazione per Step2.xaml
    /// </summary>
    public partial class Step2 : StepBase, IWizardElement {
        /// <summary>
        /// Relative to the application base directory. Combined with BackupName it locates the
        /// bundled backup that Create restores, and on its own it is passed to the external upgrade
        /// tool as the last argument.
        /// </summary>
        public const string BackupFolder = @"EnergyResources\Backup";
        /// <summary>
        /// Folder under the application base directory where btUpgradeDB_Click looks for
        /// ProNextDbUpgrade.exe. When that file exists, the external tool is used instead of the
        /// in-process upgrade worker.
        /// </summary>
        public const string ToolsFolder = "Tools";
        public const string BackupName = "NEXT_NRG.bak";

        /// <summary>
        /// Compared numerically with the first dot-separated part of ServerVersion in
        /// btCreate_Click. A server with a lower major number is refused before any restore is
        /// tried.
        /// </summary>
        public const string SQLServerVersionMaj = "11"; // Shown as 10.50.xxxx.x or 11.0.xxxx
        /// <summary>
        /// Checked only when the server's major number equals SQLServerVersionMaj. Int32.Parse
        /// turns "00" into 0, so with major 11 every minor number passes.
        /// </summary>
        public const string SQLServerVersionMin = "00";

        /// <summary>
        /// Shared by btCreate_Click, databaseExists and isDatabaseProEnergy. databaseExists swaps
        /// its ConnectionString for SafeConnectionString during a probe and puts the saved string
        /// back before returning.
        /// </summary>
        public static SqlConnection sqlConn;
        /// <summary>
        /// Last string built by btCreate_Click or SetConnectionString, or copied from Step1.bld on
        /// load. SafeConnectionString, ReloadDatabases, btClearData_Click and the upgrade worker
        /// all read it, so updating it changes the credentials every later probe uses.
        /// </summary>
        public static string connectionString;
        /// <summary>
        /// WizardPreferences.xpoProvider followed by a string that names the initial catalog.
        /// SetConnectionString strips the prefix off again and stores the remainder in
        /// Step1.bld.ConnectionString.
        /// </summary>
        public static string energyConnString;
        public static string sqlServerInstanceName;
        /// <summary>
        /// Set only by SetConnectionString: empty for Windows authentication, otherwise the typed
        /// user name (and, in PWD, the typed password).
        /// </summary>
        public static string UID;
        public static string PWD;

        /// <summary>
        /// Captured in UserControl_Loaded, before the user can edit cbDatabase and save a different
        /// name through btSaveChanges_Click.
        /// </summary>
        public static string OriginalDatabaseName;

        /// <summary>
        /// A dependency property, so bindings are notified each time ReloadDatabases assigns a new
        /// list. Adding items to the existing List&lt;string&gt; in place would raise no
        /// notification.
        /// </summary>
        public static readonly DependencyProperty SQLServerDatabasesProperty = DependencyProperty.Register("SQLServerDatabases", typeof(List<string>), typeof(Step2), new PropertyMetadata(null));

        public List<string> SQLServerDatabases {
            get { return (List<string>)GetValue(SQLServerDatabasesProperty); }
            set { SetValue(SQLServerDatabasesProperty, value); }
        }

        /// <summary>
        /// Starts with Clear disabled, the upgrade button hidden and empty credentials. The static
        /// sqlConn is replaced by a fresh connection each time a Step2 is constructed.
        /// </summary>
        public Step2() {
            this.InitializeComponent();
            btClearData.IsEnabled = false;

            sUserName = "";
            sPassword = "";

            btUpgradeDB.Visibility = Visibility.Hidden;

            sqlConn = new SqlConnection();
        }

        #region IWizardElement Members

        public bool Execute() {
            try {
                return false;
            }
            catch (Exception ex) {
                string s = ex.Message;
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Builds a server-level version of connectionString: it drops the catalog, sets the
        /// connect timeout to 3 seconds and turns pooling off. For example,
        /// "Server=S;Trusted_Connection=true;Initial Catalog=DB" comes back roughly as "Data
        /// Source=S;Integrated Security=True;Connect Timeout=3;Pooling=False", since the builder
        /// normalises the keywords.
        /// </summary>
        public static string SafeConnectionString {
            get {
                SqlConnectionStringBuilder scsb = new SqlConnectionStringBuilder(connectionString);
                scsb.Remove("Initial Catalog");
                scsb.ConnectTimeout = 3;
                scsb.Pooling = false;
                return scsb.ConnectionString;
            }
        }
        /// <summary>
        /// Declared as float so that currentStep / totalSteps is not integer division. After 3 of 8
        /// steps the reported progress is (int)(0.375 * 100) = 37.
        /// </summary>
        private float currentStep = 0.0f;
        /// <summary>
        /// Number of counted stages in Bkg_Upgrade_DoWork. Bkg_Upgrade_RunWorkerCompleted reports
        /// success only when currentStep has reached this value.
        /// </summary>
        private float totalSteps = 8.0f;
        /// <summary>
        /// Mirror of tbxUser.Text. The upgrade worker reads it when it reports a failed login, so
        /// it never touches the text box from its own thread.
        /// </summary>
        private string sUserName;
        private string sPassword;

        /// <summary>
        /// Windows authentication: probes the database again and hides the user and password
        /// fields. Create stays visible because no credentials are needed.
        /// </summary>
        private void rbWindowsAuth_Checked(object sender, RoutedEventArgs e) {
            using (new WaitCursor()) {
                this.HasDirtyData = true;
                // databaseExists probes with SafeConnectionString, which is built from the last
                // stored connectionString. Switching this radio button therefore does not change
                // the credentials used; they change only when Create or Save changes rebuilds
                // connectionString.
                if (databaseExists(Step1.unBracketDatabaseName)) {
                    CanExecuteNext = true;
                    btClearData.IsEnabled = true;
                    // Runs after the Next and Clear settings above and may override them: when an
                    // upgrade is pending it disables Clear, blocks Next and shows the upgrade
                    // button.
                    upgradeRequested(Step1.unBracketDatabaseName);
                }
                else {
                    CanExecuteNext = false;
                    btClearData.IsEnabled = false;
                }
                btCreate.Visibility = Visibility.Visible;

                tbkUser.Visibility = Visibility.Hidden;
                tbxUser.Visibility = Visibility.Hidden;
                tbkPassword.Visibility = Visibility.Hidden;
                tbxPassword.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// SQL authentication: runs the same probe as the Windows handler, but shows the credential
        /// fields and hides the upgrade button when the database is not found.
        /// </summary>
        private void rbSQLAuth_Checked(object sender, RoutedEventArgs e) {
            using (new WaitCursor()) {
                this.HasDirtyData = true;
                if (databaseExists(Step1.unBracketDatabaseName)) {
                    CanExecuteNext = true;
                    btClearData.IsEnabled = true;
                    upgradeRequested(Step1.unBracketDatabaseName);
                }
                else {
                    CanExecuteNext = false;
                    btClearData.IsEnabled = false;
                    btUpgradeDB.Visibility = Visibility.Hidden;
                }

                tbkUser.Visibility = Visibility.Visible;
                tbxUser.Visibility = Visibility.Visible;
                tbkPassword.Visibility = Visibility.Visible;
                tbxPassword.Visibility = Visibility.Visible;

                // Under SQL authentication Create is shown only while tbxUser holds some text.
                if (tbxUser.Text.Length > 0)
                    btCreate.Visibility = Visibility.Visible;
                else
                    btCreate.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Any change to the user name invalidates the last probe, so Next and Clear stay disabled
        /// until a password change or another handler probes again.
        /// </summary>
        private void tbxUser_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            CanExecuteNext = false;
            btClearData.IsEnabled = false;
            sUserName = tbxUser.Text;

            if (tbxUser.Text.Length > 0)
                btCreate.Visibility = Visibility.Visible;
            else
                btCreate.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Probes again on every change to the password box. As elsewhere, the probe uses the
        /// stored connectionString and not the password being typed.
        /// </summary>
        private void tbxPassword_PasswordChanged(object sender, RoutedEventArgs e) {
            sPassword = tbxPassword.Password;
            if (databaseExists(Step1.unBracketDatabaseName)) {
                CanExecuteNext = true;
                btClearData.IsEnabled = true;
                upgradeRequested(Step1.unBracketDatabaseName);
            }
            else {
                CanExecuteNext = false;
                btClearData.IsEnabled = false;
                btUpgradeDB.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Rebuilds the database list each time the drop-down opens, so databases created in the
        /// meantime appear without reloading the page.
        /// </summary>
        private void cbDatabase_DropDownOpened(object sender, EventArgs e) {
            this.ReloadDatabases();
            this.HasDirtyData = true;
        }

        /// <summary>
        /// Editing the database name disables Create until btSaveChanges_Click runs databaseExists
        /// again. That call enables Create only when the server answers and the database is
        /// missing.
        /// </summary>
        private void cbDatabase_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            this.HasDirtyData = true;
            btCreate.IsEnabled = false;
        }

        /// <summary>
        /// Same rule as for the database name: a changed server name disables Create until the next
        /// probe, which Save changes triggers.
        /// </summary>
        private void cbDBServer_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            this.HasDirtyData = true;
            btCreate.IsEnabled = false;
        }

        /// <summary>
        /// Connects with the typed server and credentials and refuses servers below the minimum
        /// version. It then restores the bundled backup under Step1's database name, asking first
        /// if that name is already taken.
        /// </summary>
        private void btCreate_Click(object sender, RoutedEventArgs e) {

            if (cbDBServer.Text.Length == 0) {
                Step1.wizShowErr(Properties.Resources.The_SQL_SERVER_Name_Can_not_be_empty);
            }
            else {
                SqlCommand sc = new SqlCommand();

                try {
                    // connectionString is stored before the connection opens, so later probes and
                    // SafeConnectionString use these credentials even if the Open below fails.
                    if (rbWindowsAuth.IsChecked == true)
                        sqlConn.ConnectionString = "Server=" + cbDBServer.Text + ";Trusted_Connection=true";
                    else
                        sqlConn.ConnectionString = "Server=" + cbDBServer.Text + @";Trusted_Connection=false; UID=" + tbxUser.Text + "; PWD=" + tbxPassword.Password;
                    connectionString = sqlConn.ConnectionString;
                    sqlServerInstanceName = cbDBServer.Text;

                    //Check SQL version
                    sqlConn.Open();

                    // ServerVersion is read while the connection is open. For example,
                    // "10.50.1600" splits into ["10","50","1600"], and 10 < 11 takes the first
                    // error branch.
                    string[] serverVer = sqlConn.ServerVersion.Split('.');
                    sqlConn.Close();

                    if (Int32.Parse(serverVer[0]) < Int32.Parse(SQLServerVersionMaj)) {
                        Step1.wizShowErr(Properties.Resources.SQL_Server_version_below_minimum_required_specifications);
                    }
                    else if ((Int32.Parse(serverVer[0]) == Int32.Parse(SQLServerVersionMaj)) && (Int32.Parse(serverVer[1]) < Int32.Parse(SQLServerVersionMin))) {
                        Step1.wizShowErr(Properties.Resources.SQL_Server_version_below_minimum_required_specifications);
                    }
                    else if ((databaseExists(Step1.unBracketDatabaseName, false) && Step1.wizShowYesNo(Properties.Resources.The_Database + Step1.databaseName + Properties.Resources.exists_Do_you_want_to_overwrite_it) == UIMsgBoxAlertService.ComponentService.CustomDialogResults.Yes) || !databaseExists(Step1.unBracketDatabaseName, false)) {
                        using (new WaitCursor()) {
                            sqlConn.Open();
                            // The restore resource is formatted with the plain database name and
                            // the full path of the bundled backup under the application directory.
                            String sSQL = string.Format(Properties.Resources.movicon_SQL_RestoreDB, Step1.unBracketDatabaseName, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BackupFolder, BackupName));
                            sc.CommandText = sSQL;
                            sc.Connection = sqlConn;
                            sc.CommandType = CommandType.Text;
                            // Uses the configured timeout instead of the command default. A
                            // timeout arrives as a SqlException and is mapped to its own message
                            // in the catch below.
                            sc.CommandTimeout = Settings.Default.DBTimeOut;
                            sc.ExecuteNonQuery();
                            sqlConn.Close();
                        }
                        ProEnergyWizardPluginComponent.ShowInformation(Properties.Resources.Database_restore_done);
                        // Next and Clear are enabled right after the restore, without running
                        // databaseExists or upgradeRequested again.
                        CanExecuteNext = true;
                        btClearData.IsEnabled = true;
                    }
                    else {
                        // Overwrite declined: the database is probed again with the product check,
                        // and that result decides whether Next and Clear become available.
                        this.Cursor = Cursors.Arrow;
                        if (databaseExists(Step1.unBracketDatabaseName)) {
                            CanExecuteNext = true;
                            btClearData.IsEnabled = true;
                        }
                        else {
                            CanExecuteNext = false;
                            btClearData.IsEnabled = false;
                        }
                    }
                }
                catch (Exception ex) {
                    this.Cursor = Cursors.Arrow;
                    // SqlException messages are mapped to known causes; other exceptions show their
                    // own message.
                    if (ex is SqlException) {
                        // The exception text is matched against English substrings. A message that
                        // matches none of them falls through to the generic error, which has the
                        // raw text appended.
                        if (ex.Message.Contains("Timeout expired")) Step1.wizShowErr(Properties.Resources.Restore_Timeout_expired__The_database_is_not_restored);
                        else if (ex.Message.Contains("permission denied")) Step1.wizShowErr(Properties.Resources.SQL_Server_connection_user_does_not_have_sufficient_permission_to_continue);
                        else if (ex.Message.Contains("database is in use")) Step1.wizShowErr(Properties.Resources.Database_is_used_by_another_session__The_wizard_can_not_create_it);
                        else if (ex.Message.Contains("Cannot open backup device")) Step1.wizShowErr(Properties.Resources.Backup_file_not_found + BackupName);
                        else if (ex.Message.Contains("Login failed for user")) Step1.wizShowErr(Properties.Resources.Login_failed_for_user + tbxUser.Text);
                        else Step1.wizShowErr(Properties.Resources.Unable_to_restore_Database__Exception_ + ex.Message);
                    }
                    else Step1.wizShowErr(Properties.Resources.Unable_to_restore_Database__Exception_ + ex.Message);
                    // Close runs on every failure, whether or not the connection had been opened.
                    // Next and Clear always end up disabled here.
                    sqlConn.Close();
                    CanExecuteNext = false;
                    btClearData.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// True only if the database exists and, unless checkProduct is false, its tbContracts holds
        /// at least one row; also sets Create and Clear enablement as a side effect.
        /// </summary>
        private bool databaseExists(string databaseName, bool checkProduct = true) {
            bool bRet = false;
            bool connWasOpened = false;
            // The caller's connection string is saved here and restored near the end, because the
            // probe itself runs on the catalog-free SafeConnectionString.
            string saveConnectionString = sqlConn.ConnectionString;

            sqlConn.ConnectionString = SafeConnectionString;
            using (sqlConn) {
                try {
                    // Opens only a closed connection. If the connection is already open,
                    // connWasOpened stays false and no lookup runs, so the result is false and
                    // both buttons end up disabled.
                    if (sqlConn.State == ConnectionState.Closed) {
                        sqlConn.Open();
                        connWasOpened = true;
                    }
                }
                catch {
                    // A failed open leaves connWasOpened false, so both Create and Clear end up
                    // disabled.
                    bRet = false;
                }
                if (connWasOpened) {
                    // Parameterised lookup by plain name; a null name is sent as an empty string.
                    // An unknown name returns no row, ExecuteScalar yields null and the result is
                    // false.
                    String Query = "SELECT database_id FROM sys.databases WHERE name = @databaseName";

                    SqlCommand cmd = new SqlCommand(Query, sqlConn);
                    cmd.Parameters.AddWithValue("@databaseName", databaseName ?? "");
                    try {
                        object returnValue = cmd.ExecuteScalar();
                        if (returnValue != null) {
                            // Every row of sys.databases has a positive database_id, so any
                            // returned row means the database exists.
                            bRet = int.Parse(returnValue.ToString()) > 0;
                        }
                        else {
                            bRet = false;
                        }
                    }
                    catch {
                        bRet = false;
                    }
                    sqlConn.Close();
                }

                // With checkProduct, an existing database that is not the product's raises an
                // error dialog and is treated as absent.
                if (bRet && checkProduct) {
                    // Runs while sqlConn still holds SafeConnectionString, which names no catalog.
                    // This is why isDatabaseProEnergy reaches tbContracts through a three-part
                    // name.
                    bRet = isDatabaseProEnergy(databaseName);
                    if (!bRet) {
                        Step1.wizShowErr(Properties.Resources.Wrong_database);
                    }
                }
            }
            sqlConn.ConnectionString = saveConnectionString;

            // Create is offered only when the server answered and no product database was found
            // under the name. Clear is offered only when the product database was found.
            btCreate.IsEnabled = connWasOpened && !bRet;
            btClearData.IsEnabled = connWasOpened && bRet;

            return bRet;
        }

        /// <summary>
        /// Wraps a name in brackets and doubles every closing bracket. For example, "My]Db" becomes
        /// "[My]]Db]", and null becomes "[]".
        /// </summary>
        private static string QuoteIdentifier(string name) {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Counts a database as the product's only if dbo.tbContracts exists and holds at least one
        /// row; a missing table or any query error gives false. The Open sits outside the try, so a
        /// failure to connect reaches the caller as an exception.
        /// </summary>
        private bool isDatabaseProEnergy(string databaseName) {
            bool bRet = false;
            using (sqlConn) {
                sqlConn.Open();
                string Query = "select count(*) from " + QuoteIdentifier(databaseName) + ".dbo.tbContracts";

                SqlCommand cmd = new SqlCommand(Query, sqlConn);
                try {
                    object returnValue = cmd.ExecuteScalar();
                    if (returnValue != null && (returnValue != DBNull.Value)) {
                        bRet = int.Parse(returnValue.ToString()) > 0;
                    }
                    else {
                        bRet = false;
                    }
                }
                catch {
                    bRet = false;
                }
                sqlConn.Close();
                sqlConn.Dispose();
            }

            return bRet;
        }

        /// <summary>
        /// Compares the version stored in the database with the plugin assembly's version, then
        /// shows or hides the upgrade button and sets Next and Clear to match.
        /// </summary>
        private void upgradeRequested(string databaseName) {
            bool bRet = false;
            // A local connection on SafeConnectionString that shadows the static sqlConn of the
            // same name. The shared connection is not touched here.
            SqlConnection sqlConn = new SqlConnection(Step2.SafeConnectionString);
            SqlCommand sqlComm = new SqlCommand();
            string[] sVerFile = Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.');
            try {
                // IntValue of the tbInfo row with InfoID 1 is read here, and 100 is subtracted
                // from it before the comparison.
                string sSql = "select [IntValue] from " + QuoteIdentifier(Step1.unBracketDatabaseName) + ".dbo.tbInfo where InfoID = 1";
                sqlComm.CommandText = sSql;    // Build the command

                sqlComm.Connection = sqlConn;       // Connect the Command to the Connection
                sqlComm.CommandType = CommandType.Text;
                sqlConn.Open();                 // Open the Connection, was closed

                SqlDataReader reader = sqlComm.ExecuteReader();
                while (reader.Read()) {
                    int thisNumber = reader.GetInt32(0);
                    // Worked example: IntValue 133 with assembly build 35 gives 33 < 35, so an
                    // upgrade is requested unless the pair (33, 35) is listed in
                    // NoUpgradeDatabaseVersions. IntValue 135 gives 35, which is not less, so bRet
                    // stays false.
                    if (reader.GetInt32(0) - 100 < Convert.ToInt32(sVerFile[2])) {
                        bRet = !ProEnergyWizardPluginComponent.NoUpgradeDatabaseVersions.Contains(new Tuple<int, int>(reader.GetInt32(0) - 100, Convert.ToInt32(sVerFile[2])));
                    }
                }
                reader.Close();
                sqlConn.Close();
            }
            catch (Exception) {
                // A missing tbInfo, a column that is not an int, or a failed connection all count
                // as no upgrade needed.
                bRet = false;
                sqlConn.Close();
            }

            // No upgrade: Clear and Next are enabled even if the caller had left them off. With an
            // upgrade pending, Next stays blocked until a successful upgrade turns it back on.
            // spUpgrade is hidden in both cases.
            if (!bRet) {
                btUpgradeDB.Visibility = Visibility.Hidden;
                btClearData.IsEnabled = true;
                CanExecuteNext = true;
                spUpgrade.Visibility = Visibility.Hidden;
            }
            else {
                btUpgradeDB.Visibility = Visibility.Visible;
                btClearData.IsEnabled = false;
                btUpgradeDB.IsEnabled = true;
                CanExecuteNext = false;
                spUpgrade.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Seeds the page from Step1's shared builder. The server list holds only its DataSource,
        /// the database name comes from Step1, and the authentication mode and credentials follow
        /// IntegratedSecurity.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e) {

            CanExecuteNext = false;
            btCreate.IsEnabled = true;
            btClearData.IsEnabled = false;
            btUpgradeDB.IsEnabled = false;
            cbDBServer.Items.Clear();
            cbDBServer.Items.Add(Step1.bld.DataSource);
            cbDBServer.SelectedIndex = 0;
            cbDatabase.Text = Step1.unBracketDatabaseName;
            OriginalDatabaseName = Step1.unBracketDatabaseName;

            spUpgrade.Visibility = Visibility.Visible;
            TitlePanel.Visibility = Visibility.Visible;
            ControlsArea.Visibility = Visibility.Visible;
            UpgradeMessages.Visibility = Visibility.Hidden;
            rbWindowsAuth.Visibility = Visibility.Visible;
            rbSQLAuth.Visibility = Visibility.Visible;

            btCreate.Visibility = Visibility.Visible;

            // With no saved connection string, one is built from the server shown, using whichever
            // radio button is checked at this point (the lines below set the buttons afterwards).
            // Otherwise both strings are taken from the builder.
            if (string.IsNullOrEmpty(Step1.bld.ConnectionString)) {
                SetConnectionString(cbDBServer.Text);
            }
            else {
                connectionString = Step1.bld.ConnectionString;
                energyConnString = WizardPreferences.xpoProvider + Step1.bld.ConnectionString;
            }

            rbWindowsAuth.IsChecked = Step1.bld.IntegratedSecurity;
            rbSQLAuth.IsChecked = !Step1.bld.IntegratedSecurity;

            if (rbSQLAuth.IsChecked.Value) {
                tbxUser.Text = Step1.bld.UserID;
                tbxPassword.Password = Step1.bld.Password;
            }

            rbWindowsAuth.Visibility = Visibility.Visible;
            rbSQLAuth.Visibility = Visibility.Visible;

            // Probes only when some connection string is available, and warns when
            // upgradeRequested leaves Next blocked.
            if (connectionString != null && connectionString.Length > 0) {
                using (new WaitCursor()) {
                    if (databaseExists(Step1.unBracketDatabaseName)) {
                        CanExecuteNext = true;
                        btClearData.IsEnabled = true;
                        upgradeRequested(Step1.unBracketDatabaseName);
                        // upgradeRequested sets CanExecuteNext to false exactly when an upgrade is
                        // pending, so this check reads that result back.
                        if (!CanExecuteNext) {
                            ProEnergyWizardPluginComponent.ShowInformation(Properties.Resources.You_must_upgrade_the_database_before_proceed);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the edited server and database names back to Step1 in plain and bracketed form,
        /// rebuilds all connection strings from the current credentials, then probes again.
        /// </summary>
        private void btSaveChanges_Click(object sender, RoutedEventArgs e) {
            Step1.unBracketDatabaseName = cbDatabase.Text;
            Step1.databaseName = QuoteIdentifier(cbDatabase.Text);
            Step1.bld.DataSource = cbDBServer.Text;
            SetConnectionString(cbDBServer.Text);

            if (databaseExists(Step1.unBracketDatabaseName)) {
                CanExecuteNext = true;
                btClearData.IsEnabled = true;
                upgradeRequested(Step1.unBracketDatabaseName);
                if (!CanExecuteNext) {
                    ProEnergyWizardPluginComponent.ShowInformation(Properties.Resources.You_must_upgrade_the_database_before_proceed);
                }
            }
            else {
                // databaseExists returns false for an unreachable server, for a missing database
                // and for one without contracts, so this single error covers all three cases.
                btCreate.IsEnabled = true;
                btUpgradeDB.IsEnabled = false;
                CanExecuteNext = false;
                Step1.wizShowErr(Properties.Resources.Cannot_connect_to_db);
            }
        }

        /// <summary>
        /// Builds connectionString (server level, no catalog) and energyConnString (the xpoProvider
        /// prefix plus a string with an initial catalog) from the radio buttons and credential
        /// fields. It then copies energyConnString, without its prefix, into Step1.bld.
        /// </summary>
        private void SetConnectionString(string server) {
            try {
                // An empty server clears every string. energyConnString is then empty, so the
                // Substring below throws unless xpoProvider is empty too, and the catch disables
                // the upgrade button.
                if (server.Length == 0) {
                    sqlConn.ConnectionString = "";
                    connectionString = sqlConn.ConnectionString;
                    energyConnString = "";
                }
                else {
                    if (rbWindowsAuth.IsChecked == true) {
                        sqlConn.ConnectionString = "Server=" + server + ";Trusted_Connection=true";
                        UID = "";
                        PWD = "";
                        energyConnString = WizardPreferences.xpoProvider + "data source=" + server + ";integrated security=SSPI;initial catalog=" + Step1.unBracketDatabaseName;
                    }
                    else {
                        sqlConn.ConnectionString = "Server=" + server + @";Trusted_Connection=false; UID=" + tbxUser.Text + "; PWD=" + tbxPassword.Password;
                        UID = tbxUser.Text;
                        PWD = tbxPassword.Password;
                        // Persist Security Info=true keeps the password readable from this
                        // connection string after the connection has been opened.
                        energyConnString = WizardPreferences.xpoProvider + "data source=" + server + ";user id=" + UID + ";password=" + PWD + ";initial catalog=" + Step1.unBracketDatabaseName + ";Persist Security Info=true";
                    }
                    connectionString = sqlConn.ConnectionString;
                }
                // Stores the string that carries the catalog without the xpoProvider prefix, so
                // Step1.bld.ConnectionString and energyConnString differ only by that prefix.
                Step1.bld.ConnectionString = energyConnString.Substring(WizardPreferences.xpoProvider.Length);
                sqlServerInstanceName = server;
                btUpgradeDB.IsEnabled = true;
                // HasDirtyData is cleared only after every string was rebuilt. An exception skips
                // this line and leaves the flag as it was.
                this.HasDirtyData = false;
            }
            catch (Exception ex) {
                string s = ex.Message;
                btUpgradeDB.IsEnabled = false;
            }
        }

        /// <summary>
        /// Fills SQLServerDatabases with user databases only; database_id values 1 to 4 are SQL
        /// Server's system databases (master, tempdb, model, msdb).
        /// </summary>
        private void ReloadDatabases() {
            // Runs only when Step1.Builder is set and a server is selected; otherwise the list
            // stays as it was.
            if (Step1.Builder != null && cbDBServer.SelectedValue != null) {
                // Appends a 3-second connect timeout to the stored connectionString, so an
                // unreachable server fails quickly. The error is shown and the previous list is
                // kept.
                using (SqlConnection c = new SqlConnection(connectionString + ";Connect Timeout=3")) {
                    try {
                        c.Open();
                        SqlCommand myCmd = new SqlCommand("select name from sys.databases where database_id > 4 order by name", c);
                        myCmd.CommandType = System.Data.CommandType.Text;
                        SqlDataReader myReader = myCmd.ExecuteReader();
                        List<string> list = new List<string>();

                        while (myReader.Read()) {
                            list.Add(myReader["name"] as string);
                        }
                        myReader.Close();
                        c.Close();
                        this.SQLServerDatabases = list;
                    }
                    catch (Exception ex) {
                        ProEnergyWizardPluginComponent.ShowError(ex.Message);
                    }
                    finally {
                        if (c.State == System.Data.ConnectionState.Open) c.Close();
                    }
                }
            }
        }

        /// <summary>
        /// After a confirmation, empties twelve history and audit tables of Step1's database inside
        /// one transaction. On any failure the transaction is rolled back, so truncations already
        /// done are undone.
        /// </summary>
        private void btClearData_Click(object sender, RoutedEventArgs e) {
            SqlConnection sqlConnD = new SqlConnection();
            sqlConnD.ConnectionString = connectionString;
            // The connection opens before the question is asked and is closed at the end whatever
            // the answer. If this Open fails, the exception leaves the handler before the dialog
            // appears.
            sqlConnD.Open();

            if (Step1.wizShowYesNo(Properties.Resources.You_are_clearing_all_historical_data__Do_you_confirm_) == UIMsgBoxAlertService.ComponentService.CustomDialogResults.Yes) {
                if (sqlConnD.State == ConnectionState.Closed) sqlConnD.Open();
                // Each TRUNCATE below is bound to this transaction. SqlClient refuses to run a
                // command on a connection that has a pending local transaction unless the
                // command's Transaction property is set.
                SqlTransaction tran = sqlConnD.BeginTransaction();

                try {
                    string sDatabase = QuoteIdentifier(Step1.unBracketDatabaseName);
                    string sSql = "truncate table " + sDatabase + ".dbo.tbMeasures15Min";
                    SqlCommand sqlCommand = new SqlCommand(sSql, sqlConnD);
                    sqlCommand.CommandTimeout = Settings.Default.DBTimeOut;
                    sqlCommand.Transaction = tran;
                    sqlCommand.ExecuteNonQuery();

                    sSql = "truncate table " + sDatabase + ".dbo.tbMeasures1Day";
                    sqlCommand = new SqlCommand(sSql, sqlConnD);
                    sqlCommand.CommandTimeout = Settings.Default.DBTimeOut;
                    sqlCommand.Transaction = tran;
                    sqlCommand.ExecuteNonQuery();

                    sSql = "truncate table " + sDatabase + ".dbo.tbMeasures1Hour";
                    sqlCommand = new SqlCommand(sSql, sqlConnD);
                    sqlCommand.CommandTimeout = Settings.Default.DBTimeOut;
                    sqlCommand.Transaction = tran;
                    sqlCommand.ExecuteNonQuery();

                    sSql = "truncate table " + sDatabase + ".dbo.tbValues15Min";
                    sqlCommand = new SqlCommand(sSql, sqlConnD);
                    sqlCommand.CommandTimeout = Settings.Default.DBTimeOut;
                    sqlCommand.Transaction = tran;
                    sqlCommand.ExecuteNonQuery();

                    sSql = "truncate table " + sDatabase + ".dbo.tbValues1Day";
                    sqlCommand = new SqlCommand(sSql, sqlConnD);
                    sqlCommand.CommandTimeout = Settings.Default.DBTimeOut;
                    sqlCommand.Transaction = tran;
                    sqlCommand.ExecuteNonQuery();

                    sSql = "truncate table " + sDatabase + ".dbo.tbValues1Hour";
                    sqlCommand = new SqlCommand(sSql, sqlConnD);
                    sqlCommand.CommandTimeout = Settings.Default.DBTimeOut;
                    sqlCommand.Transaction = tran;
                    sqlCommand.ExecuteNonQuery();

                    sSql = "truncate table " + sDatabase + ".dbo.tbValues1Month";
                    sqlCommand = new SqlCommand(sSql, sqlConnD);
                    sqlCommand.CommandTimeout = Settings.Default.DBTimeOut;
                    sqlCommand.Transaction = tran;
                    sqlCommand.ExecuteNonQuery();

                    sSql = "truncate table " + sDatabase + ".dbo.tbValues1Year";
                    sqlCommand = new SqlCommand(sSql, sqlConnD);
                    sqlCommand.CommandTimeout = Settings.Default.DBTimeOut;
                    sqlCommand.Transaction = tran;
                    sqlCommand.ExecuteNonQuery();

                    sSql = "truncate table " + sDatabase + ".dbo.tbWork15Min";
                    sqlCommand = new SqlCommand(sSql, sqlConnD);
                    sqlCommand.CommandTimeout = Settings.Default.DBTimeOut;
                    sqlCommand.Transaction = tran;
                    sqlCommand.ExecuteNonQuery();

                    sSql = "truncate table " + sDatabase + ".dbo.tbWork1Day";
                    sqlCommand = new SqlCommand(sSql, sqlConnD);
                    sqlCommand.CommandTimeout = Settings.Default.DBTimeOut;
                    sqlCommand.Transaction = tran;
                    sqlCommand.ExecuteNonQuery();

                    sSql = "truncate table  " + sDatabase + ".dbo.tbWork1Hour";
                    sqlCommand = new SqlCommand(sSql, sqlConnD);
                    sqlCommand.CommandTimeout = Settings.Default.DBTimeOut;
                    sqlCommand.Transaction = tran;
                    sqlCommand.ExecuteNonQuery();

                    sSql = "truncate table " + sDatabase + ".dbo.UFUAAuditDataItem";
                    sqlCommand = new SqlCommand(sSql, sqlConnD);
                    // This audit table gets three times the configured timeout, unlike the tables
                    // before it.
                    sqlCommand.CommandTimeout = Settings.Default.DBTimeOut * 3;
                    sqlCommand.Transaction = tran;
                    sqlCommand.ExecuteNonQuery();

                    tran.Commit();
                    ProEnergyWizardPluginComponent.ShowInformation(Properties.Resources.Historical_data_celared);
                }
                catch (Exception ex) {
                    string s = ex.Message;
                    Step1.wizShowErr(Properties.Resources.Error_in_clearing_historical_data + "\n\r" + ex.Message);
                    tran.Rollback();
                }
            }

            sqlConnD.Close();
        }

        /// <summary>
        /// Lists the sessions connected to Step1's database or to its _Copy, as name, host_name and
        /// program_name. Exceptions are not caught here; when the query throws, callers keep a null
        /// table.
        /// </summary>
        private DataTable GetActiveSessions() {
            DataTable dt = null;
            using (SqlConnection c = new SqlConnection(Step2.SafeConnectionString)) {
                try {
                    c.Open();

                    SqlDataAdapter adapt = new SqlDataAdapter("select name, host_name, program_name from  sys.dm_exec_sessions inner join sys.databases on (sys.dm_exec_sessions.database_id = sys.databases.database_id) where sys.databases.name in (@database, @databaseCopy)", c);
                    adapt.SelectCommand.Parameters.AddWithValue("@database", Step1.unBracketDatabaseName ?? "");
                    adapt.SelectCommand.Parameters.AddWithValue("@databaseCopy", Step1.unBracketDatabaseName + "_Copy");

                    //need to clear the datatable first
                    dt = new DataTable();

                    adapt.Fill(dt);
                    c.Close();
                }
                finally {
                    if (c.State == System.Data.ConnectionState.Open) c.Close();
                }

            }
            return dt;
        }

        // Upgrade
        #region Upgrade section
        private BackgroundWorker bkg_Upgrade;
        private Process upgradeExternalProcess;
        /// <summary>
        /// After a confirmation, upgrades in one of two ways. If ProNextDbUpgrade.exe exists under
        /// Tools, it runs that tool and streams its output; otherwise it runs Bkg_Upgrade_DoWork on
        /// a BackgroundWorker. Both paths first require that no session uses the database or its
        /// _Copy.
        /// </summary>
        private void btUpgradeDB_Click(object sender, RoutedEventArgs e) {
            // A new worker with its handlers is created on every click, before the confirmation
            // and whichever path is taken later.
            bkg_Upgrade = new BackgroundWorker();
            bkg_Upgrade.RunWorkerCompleted += Bkg_Upgrade_RunWorkerCompleted;
            bkg_Upgrade.ProgressChanged += Bkg_Upgrade_ProgressChanged;
            bkg_Upgrade.DoWork += Bkg_Upgrade_DoWork;
            bkg_Upgrade.WorkerReportsProgress = true;
            bkg_Upgrade.WorkerSupportsCancellation = false;
            if (Step1.wizShowYesNo(Properties.Resources.You_are_upgrading_the_database_structure__Do_you_confirm_) == UIMsgBoxAlertService.ComponentService.CustomDialogResults.Yes) {

                if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ToolsFolder, "ProNextDbUpgrade.exe"))) {
                    DataTable dtActSess = null;
                    try {
                        dtActSess = GetActiveSessions();
                    }
                    catch (Exception ex) {
                        ProEnergyWizardPluginComponent.ShowError(ex.Message);
                    }
                    // If the session query failed, dtActSess is null; null == 0 is false and the
                    // else-if below also fails, so nothing more happens after the error dialog. An
                    // empty table starts the tool, and a non-empty one lists the sessions the user
                    // must close.
                    if (dtActSess?.Rows.Count == 0) {
                        // A process object left from an earlier run is disposed before a new one
                        // is built.
                        if (upgradeExternalProcess != null) {
                            upgradeExternalProcess.Dispose();
                            upgradeExternalProcess = null;
                        }
                        upgradeExternalProcess = new Process();
                        upgradeExternalProcess.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ToolsFolder, "ProNextDbUpgrade.exe");
                        // Arguments are the server and the quoted database name. For Windows
                        // authentication they are followed by the quoted backup folder; otherwise
                        // by the quoted user, password and backup folder.
                        upgradeExternalProcess.StartInfo.Arguments = $"{Step1.bld.DataSource} \"{Step1.unBracketDatabaseName}\"";
                        upgradeExternalProcess.StartInfo.UseShellExecute = false;
                        upgradeExternalProcess.StartInfo.CreateNoWindow = true;
                        // Redirecting both streams requires UseShellExecute to be false. The
                        // streams are read asynchronously through the handlers below once
                        // BeginErrorReadLine and BeginOutputReadLine run.
                        upgradeExternalProcess.StartInfo.RedirectStandardError = true;
                        upgradeExternalProcess.StartInfo.RedirectStandardOutput = true;
                        // Without this, the Exited handler below would never be raised.
                        upgradeExternalProcess.EnableRaisingEvents = true;
                        if (rbWindowsAuth.IsChecked == true) {
                            upgradeExternalProcess.StartInfo.Arguments += " " + $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BackupFolder)}\"";  // path
                        }
                        else {
                            upgradeExternalProcess.StartInfo.Arguments += $" \"{tbxUser.Text}\" \"{tbxPassword.Password}\" \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BackupFolder)}\"";        // UID , PWD, path
                        }
                        // Output arrives on a thread-pool thread, so each line is appended to
                        // UpgradeMessages through the Dispatcher. A null Data marks the end of the
                        // stream and is ignored.
                        upgradeExternalProcess.OutputDataReceived += (s, ed) => {
                            if (ed.Data != null) {
                                this.Dispatcher.Invoke(DispatcherPriority.Render, (Action)(() => { UpgradeMessages.AppendText(ed.Data + "\r"); }));
                            }
                        };
                        upgradeExternalProcess.ErrorDataReceived += (s, ed) => {
                            this.Dispatcher.Invoke(DispatcherPriority.Render, (Action)(() => {
                                if (ed.Data != null)
                                    UpgradeMessages.AppendText(ed.Data + "\r");
                            }));
                        };
                        // On exit, Previous and Cancel are unlocked again. Exit code 0 enables
                        // Next; any other code re-enables the upgrade button so the user can try
                        // again.
                        upgradeExternalProcess.Exited += (s, ex) => {
                            this.Dispatcher.Invoke(DispatcherPriority.Render, (Action)(() => {
                                this.Cursor = Cursors.Arrow;
                                CanExecutePrevious = true;
                                CanCancel = true;
                                if (upgradeExternalProcess.ExitCode == 0) {
                                    CanExecuteNext = true;
                                    ProEnergyWizardPluginComponent.ShowInformation(Properties.Resources.Procedure_Terminated);
                                }
                                else {
                                    ProEnergyWizardPluginComponent.ShowWarning(Properties.Resources.Procedure_NOT_Terminated);
                                    btUpgradeDB.IsEnabled = true;
                                }
                            }));
                        };
                        UpgradeMessages.Text = string.Empty;
                        // Once the process starts, the setup controls are hidden and the message
                        // box is shown. Reading begins only after Start, because
                        // BeginOutputReadLine needs a started process with redirected output.
                        if (upgradeExternalProcess.Start()) {
                            CanExecutePrevious = false;
                            CanCancel = false;
                            spUpgrade.Visibility = Visibility.Hidden;
                            TitlePanel.Visibility = Visibility.Hidden;
                            ControlsArea.Visibility = Visibility.Hidden;
                            UpgradeMessages.Visibility = Visibility.Visible;
                            procWait();
                            upgradeExternalProcess.BeginErrorReadLine();
                            upgradeExternalProcess.BeginOutputReadLine();
                        }
                    }
                    else if (dtActSess != null) {
                        string sMsg = Properties.Resources.You_must_close_the_following_sessions_before_continuing_with_the_database_upgrade + ":\r\n\r\n";
                        foreach (DataRow r in dtActSess.Rows)
                            sMsg += $"{r["program_name"]} ({r["host_name"]})\r\n";
                        ProEnergyWizardPluginComponent.ShowWarning(sMsg);
                    }
                }
                else {
                    // The copy is probed by its plain name, as sys.databases stores it, and without
                    // the product check, so any existing copy asks before it is overwritten.
                    if ((databaseExists(Step1.unBracketDatabaseName + "_Copy", false) && Step1.wizShowYesNo(Properties.Resources.The_Database + Step1.databaseName + "_Copy " + Properties.Resources.exists_Do_you_want_to_overwrite_it) == UIMsgBoxAlertService.ComponentService.CustomDialogResults.Yes) || !databaseExists(Step1.unBracketDatabaseName + "_Copy", false)) {

                        DataTable dtActSess = null;
                        try {
                            dtActSess = GetActiveSessions();
                        }
                        catch (Exception ex) {
                            ProEnergyWizardPluginComponent.ShowError(ex.Message);
                        }
                        // Same session gate as the tool path: an empty table starts the worker and
                        // locks the page with procWait, and a failed query does nothing further.
                        if (dtActSess?.Rows.Count == 0) {
                            bkg_Upgrade.RunWorkerAsync();
                            spUpgrade.Visibility = Visibility.Visible;
                            procWait();
                        }
                        else if (dtActSess != null) {
                            string sMsg = Properties.Resources.You_must_close_the_following_sessions_before_continuing_with_the_database_upgrade + ":\r\n\r\n";
                            foreach (DataRow r in dtActSess.Rows)
                                sMsg += $"{r["program_name"]} ({r["host_name"]})\r\n";
                            ProEnergyWizardPluginComponent.ShowWarning(sMsg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread and reports each stage through ReportProgress. Its eight counted
        /// stages use the backup resource with &lt;name&gt;.BAK, restore that file as
        /// &lt;name&gt;_Copy, restore the bundled backup over &lt;name&gt; and run the historian
        /// resource. They then disable constraints, copy identity tables from the copy, copy the
        /// other tables and re-enable constraints. A failure on a single table is reported but does
        /// not stop the run.
        /// </summary>
        private void Bkg_Upgrade_DoWork(object sender, DoWorkEventArgs e) {
            List<string> tablesNamesWithID = new List<string>();        // Tables with IDENTITY field
            List<string> tablesNames = new List<string>();              // Tables w/o IDENTITY field
            List<string> computedColumnNames = new List<string>();      // computed columns of the new table
            List<string> columnNames = new List<string>();              // Columns only in source Copy for migration/creation

            string sSql;
            SqlConnection sqlUpgConn = new SqlConnection(connectionString);
            SqlCommand sqlComm = new SqlCommand();
            currentStep = 0;

            try {
                sqlUpgConn.Open();
                // Waits until the UI dispatcher has worked through pending work above Background
                // priority before the long SQL stages start.
                DoEvents();

                #region Database creation and backup
                sSql = string.Format(Properties.Resources.movicon_SQL_BackupDB, Step1.unBracketDatabaseName, Step1.unBracketDatabaseName + ".BAK");
                sqlComm.CommandText = sSql;
                sqlComm.Connection = sqlUpgConn;
                sqlComm.CommandType = CommandType.Text;
                sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                sqlComm.ExecuteNonQuery();
                currentStep++;

                bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100));
                #endregion

                // The restore resource gets a third argument here, "_NRG". The copy is restored
                // from the .BAK written by the previous stage.
                sSql = string.Format(Properties.Resources.movicon_SQL_RestoreDB, Step1.unBracketDatabaseName + "_Copy", Step1.unBracketDatabaseName + ".BAK", "_NRG");
                sqlComm.CommandText = sSql;
                sqlComm.Connection = sqlUpgConn;
                sqlComm.CommandType = CommandType.Text;
                sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                sqlComm.ExecuteNonQuery();
                currentStep++;

                bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100));
                // The bundled backup is restored over the original name only after the copy
                // exists. From here on, the old data lives only in _Copy and in <name>.BAK.
                sSql = string.Format(Properties.Resources.movicon_SQL_RestoreDB, Step1.unBracketDatabaseName, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BackupFolder, BackupName));
                sqlComm.CommandText = sSql;
                sqlComm.Connection = sqlUpgConn;
                sqlComm.CommandType = CommandType.Text;
                sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                sqlComm.ExecuteNonQuery();
                currentStep++;

                bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100));
                sSql = string.Format(Properties.Resources.movicon_SQL_EnergyCreateHistorian, Step1.unBracketDatabaseName);
                sqlComm.CommandText = sSql;
                sqlComm.Connection = sqlUpgConn;
                sqlComm.CommandType = CommandType.Text;
                sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                sqlComm.ExecuteNonQuery();
                currentStep++;

                bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100));
                // Both table lists come from the copy, so a table that exists only in the new
                // structure is never migrated. The identity flag splits the tables between the two
                // copy loops below.
                sSql = "USE " + QuoteIdentifier(Step1.unBracketDatabaseName + "_Copy") + " SELECT DISTINCT TABLE_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE(TABLE_SCHEMA = 'dbo') AND (OBJECTPROPERTY(OBJECT_ID(TABLE_NAME), 'TableHasIdentity') = 1) ORDER BY TABLE_NAME";
                sqlComm.CommandText = sSql;
                sqlComm.Connection = sqlUpgConn;
                sqlComm.CommandType = CommandType.Text;
                sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                SqlDataReader dr0 = sqlComm.ExecuteReader();
                tablesNamesWithID.Clear();
                while (dr0.Read()) {
                    tablesNamesWithID.Add(dr0.GetString(0));        // Get tables with identity column
                }
                dr0.Close();
                sSql = "USE " + QuoteIdentifier(Step1.unBracketDatabaseName + "_Copy") + " SELECT DISTINCT TABLE_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE(TABLE_SCHEMA = 'dbo') AND (OBJECTPROPERTY(OBJECT_ID(TABLE_NAME), 'TableHasIdentity') = 0) ORDER BY TABLE_NAME";
                sqlComm.CommandText = sSql;
                sqlComm.Connection = sqlUpgConn;
                sqlComm.CommandType = CommandType.Text;
                sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                dr0 = sqlComm.ExecuteReader();
                tablesNames.Clear();
                while (dr0.Read()) {
                    tablesNames.Add(dr0.GetString(0));              // Get tables without identity column
                }
                dr0.Close();

                // Disables constraints in the restored database so tables can be filled in
                // alphabetical order regardless of foreign keys. The matching CHECK runs after
                // both loops.
                sSql = "EXEC " + QuoteIdentifier(Step1.unBracketDatabaseName) + ".sys.sp_msforeachtable 'ALTER TABLE ? NOCHECK CONSTRAINT all'";
                sqlComm.CommandText = sSql;
                sqlComm.Connection = sqlUpgConn;
                sqlComm.CommandType = CommandType.Text;
                sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                sqlComm.ExecuteNonQuery();
                currentStep++;

                bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100));
                foreach (string sTabWithID in tablesNamesWithID) {
                    // tbOptimistic and tbPeriod keep the content of the bundled backup. The name
                    // comparison ignores case.
                    if ((sTabWithID.ToUpper() == "tbOptimistic".ToUpper()) || (sTabWithID.ToUpper() == "tbPeriod".ToUpper())) {
                        // Nothing to do
                    }
                    else {
                        try {
                            // First get computed columns
                            sSql = "USE " + QuoteIdentifier(Step1.unBracketDatabaseName) + " SELECT name FROM sys.columns WHERE is_computed = 1 AND object_id = OBJECT_ID('dbo." + sTabWithID.Replace("'", "''") + "')";
                            sqlComm.CommandText = sSql;
                            sqlComm.Connection = sqlUpgConn;
                            sqlComm.CommandType = CommandType.Text;
                            sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                            dr0 = sqlComm.ExecuteReader();
                            computedColumnNames.Clear();
                            while (dr0.Read()) {
                                computedColumnNames.Add(dr0.GetString(0));        // Get columns
                            }
                            dr0.Close();

                            string sColumns = "";
                            // Get columns
                            sSql = "SELECT COLUMN_NAME FROM " + QuoteIdentifier(Step1.unBracketDatabaseName + "_Copy") + ".INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = '" + sTabWithID.Replace("'", "''") + "' ORDER BY ORDINAL_POSITION ASC";
                            sqlComm.CommandText = sSql;
                            sqlComm.Connection = sqlUpgConn;
                            sqlComm.CommandType = CommandType.Text;
                            sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                            dr0 = sqlComm.ExecuteReader();
                            columnNames.Clear();
                            while (dr0.Read()) {
                                // CryptedData and IsProtected of UFUAAuditDataLog, and CryptedData
                                // of UFUAAuditDataItem, are never copied.
                                if (((sTabWithID.ToUpper() == "UFUAAuditDataLog".ToUpper()) && ((dr0.GetString(0) == "CryptedData") || (dr0.GetString(0) == "IsProtected"))) || ((sTabWithID.ToUpper() == "UFUAAuditDataItem".ToUpper()) && (dr0.GetString(0) == "CryptedData"))) {
                                    // Do nothing to drop the column
                                }
                                else {
                                    columnNames.Add(dr0.GetString(0));              // Get column ordered as in the table
                                    if (computedColumnNames.IndexOf(dr0.GetString(0)) < 0) {
                                        // Joined with commas and no brackets, for example
                                        // "ID,Name,Value". A column that is computed in the new
                                        // table is left out here, although columnNames still
                                        // receives it.
                                        if (sColumns != "") sColumns += ",";
                                        sColumns += dr0.GetString(0);
                                    }
                                }
                            }
                            dr0.Close();
                            // The migrate resource is formatted with target, source and column
                            // list. Target and source are unbracketed three-part names, for
                            // example "Energy.dbo.tbContracts" and "Energy_Copy.dbo.tbContracts".
                            sSql = string.Format(Properties.Resources.movicon_SQL_Migrate_Table, Step1.unBracketDatabaseName + ".dbo." + sTabWithID, Step1.unBracketDatabaseName + "_Copy.dbo." + sTabWithID, sColumns);
                            sqlComm.CommandText = sSql;
                            sqlComm.Connection = sqlUpgConn;
                            sqlComm.CommandType = CommandType.Text;
                            sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                            // Sends the table name with wk_tabName before the insert runs, so the
                            // label shows the table while it is being copied.
                            bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Step1.unBracketDatabaseName + ".dbo." + sTabWithID, WKSts.wk_tabName));
                            sqlComm.ExecuteNonQuery();

                        }
                        catch (Exception ex) {
                            // A failed table is reported as wk_Err and the loop moves on to the
                            // next table; currentStep still advances after the loop.
                            bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Unable_to_upgrade_Database__Exception_ + ex.Message, WKSts.wk_Err));
                        }
                    }
                }
                currentStep++;

                bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100));
                foreach (string sTabNoID in tablesNames) {
                    // These twelve tables keep the content of the bundled backup, and every other
                    // table without identity is copied with the No_Identity resource. Skipping
                    // tbInfo keeps the value upgradeRequested reads from the new backup.
                    if ((sTabNoID.ToUpper() == "tbInfo".ToUpper()) || (sTabNoID.ToUpper() == "tbHolidays".ToUpper()) ||
                        (sTabNoID.ToUpper() == "tbUM".ToUpper()) || (sTabNoID.ToUpper() == "tbCurrency".ToUpper()) ||
                        (sTabNoID.ToUpper() == "tbPhysicalMeasTypes".ToUpper()) || (sTabNoID.ToUpper() == "tbPhysicalMeas".ToUpper()) ||
                        (sTabNoID.ToUpper() == "tbPhysicalMeasUM".ToUpper()) || (sTabNoID.ToUpper() == "tbHours".ToUpper()) ||
                        (sTabNoID.ToUpper() == "tbQuarters".ToUpper()) || (sTabNoID.ToUpper() == "tbUmTypes".ToUpper()) ||
                        (sTabNoID.ToUpper() == "tbCounterTypes".ToUpper()) || (sTabNoID.ToUpper() == "tbRawValuesCfg".ToUpper())) {
                        // Nothing to do
                    }
                    else {
                        try {
                            // First get computed columns
                            sSql = "USE " + QuoteIdentifier(Step1.unBracketDatabaseName) + " SELECT name FROM sys.columns WHERE is_computed = 1 AND object_id = OBJECT_ID('dbo." + sTabNoID.Replace("'", "''") + "')";
                            sqlComm.CommandText = sSql;
                            sqlComm.Connection = sqlUpgConn;
                            sqlComm.CommandType = CommandType.Text;
                            sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                            dr0 = sqlComm.ExecuteReader();
                            computedColumnNames.Clear();
                            while (dr0.Read()) {
                                computedColumnNames.Add(dr0.GetString(0));        // Get columns
                            }
                            dr0.Close();

                            string sColumns = "";
                            // Get columns
                            sSql = "SELECT COLUMN_NAME FROM " + QuoteIdentifier(Step1.unBracketDatabaseName + "_Copy") + ".INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = '" + sTabNoID.Replace("'", "''") + "' ORDER BY ORDINAL_POSITION ASC";
                            sqlComm.CommandText = sSql;
                            sqlComm.Connection = sqlUpgConn;
                            sqlComm.CommandType = CommandType.Text;
                            sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                            dr0 = sqlComm.ExecuteReader();
                            columnNames.Clear();
                            // Same column rule as in the identity loop, but without the
                            // audit-column exclusions.
                            while (dr0.Read()) {
                                columnNames.Add(dr0.GetString(0));              // Get column ordered as in the table
                                if (computedColumnNames.IndexOf(dr0.GetString(0)) < 0) {
                                    if (sColumns != "") sColumns += ",";
                                    sColumns += dr0.GetString(0);
                                }
                            }
                            dr0.Close();
                            sSql = string.Format(Properties.Resources.movicon_SQL_Migrate_Table_No_Identity, Step1.unBracketDatabaseName + ".dbo." + sTabNoID, Step1.unBracketDatabaseName + "_Copy.dbo." + sTabNoID, sColumns);
                            sqlComm.CommandText = sSql;
                            sqlComm.Connection = sqlUpgConn;
                            sqlComm.CommandType = CommandType.Text;
                            sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                            bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Step1.unBracketDatabaseName + ".dbo." + sTabNoID, WKSts.wk_tabName));
                            sqlComm.ExecuteNonQuery();

                        }
                        catch (Exception ex) {
                            bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Unable_to_upgrade_Database__Exception_ + ex.Message, WKSts.wk_Err));
                        }
                    }
                }
                currentStep++;

                // The empty wk_tabName message clears the table label.
                bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus("", WKSts.wk_tabName));
                sSql = "EXEC " + QuoteIdentifier(Step1.unBracketDatabaseName) + ".sys.sp_msforeachtable 'ALTER TABLE ? CHECK CONSTRAINT all'";
                sqlComm.CommandText = sSql;
                sqlComm.Connection = sqlUpgConn;
                sqlComm.CommandType = CommandType.Text;
                sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                sqlComm.ExecuteNonQuery();
                currentStep++;

                // Stage 8 is reached. The wk_OK status re-enables the page through procArrow in
                // the ProgressChanged handler.
                bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Database_upgrade_done, WKSts.wk_OK));
                sqlUpgConn.Close();
            }
            catch (Exception ex) {
                // Any failure outside the per-table tries lands here. The message is reported
                // first; then, if at least the first backup stage finished, the recovery resource
                // runs with the name and <name>.BAK.
                if (ex is SqlException) {
                    if (ex.Message.Contains("Timeout expired")) bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Restore_Timeout_expired__The_database_is_not_restored, WKSts.wk_Err));
                    else if (ex.Message.Contains("permission denied")) bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.SQL_Server_connection_user_does_not_have_sufficient_permission_to_continue, WKSts.wk_Err));
                    else if (ex.Message.Contains("database is in use")) bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Database_is_used_by_another_session__The_wizard_can_not_create_it, WKSts.wk_Err));
                    else if (ex.Message.Contains("Cannot open backup device")) bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Cannot_open_backup_file + BackupName, WKSts.wk_Err));
                    else if (ex.Message.Contains("Login failed for user")) bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Login_failed_for_user + sUserName, WKSts.wk_Err));
                    else bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Unable_to_upgrade_Database__Exception_ + ex.Message, WKSts.wk_Err));
                }
                else {
                    bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Unable_to_upgrade_Database__Exception_ + ex.Message, WKSts.wk_Err));
                }
                // Closed here and opened again before the recovery command, so recovery starts on
                // a freshly opened connection.
                sqlUpgConn.Close();
                try {
                    // currentStep 0 means the first backup never completed, so no .BAK exists to
                    // recover from.
                    if (currentStep >= 1) {
                        sSql = string.Format(Properties.Resources.movicon_SQL_RcoveryOldDB, Step1.unBracketDatabaseName, Step1.unBracketDatabaseName + ".BAK");
                        sqlComm.CommandText = sSql;
                        sqlComm.Connection = sqlUpgConn;
                        sqlComm.CommandType = CommandType.Text;
                        sqlComm.CommandTimeout = Settings.Default.DBTimeOut;
                        sqlUpgConn.Open();
                        sqlComm.ExecuteNonQuery();
                        bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.The_initial_database_was_recovered, WKSts.wk_OK));
                    }
                }
                catch (Exception ex1) {
                    if (ex1 is SqlException) {
                        if (ex1.Message.Contains("Timeout expired")) bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Restore_Timeout_expired__The_database_is_not_restored, WKSts.wk_Err));
                        else if (ex1.Message.Contains("permission denied")) bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.SQL_Server_connection_user_does_not_have_sufficient_permission_to_continue, WKSts.wk_Err));
                        else if (ex1.Message.Contains("database is in use")) bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Database_is_used_by_another_session__The_wizard_can_not_create_it, WKSts.wk_Err));
                        else if (ex1.Message.Contains("Cannot open backup device")) bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Cannot_open_backup_file + BackupName, WKSts.wk_Err));
                        else if (ex1.Message.Contains("Login failed for user")) bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Login_failed_for_user + sUserName, WKSts.wk_Err));
                        else bkg_Upgrade.ReportProgress((int)((currentStep / totalSteps) * 100), new WorkerStatus(Properties.Resources.Unable_to_restore_Database__Exception_ + ex1.Message, WKSts.wk_Err));
                    }
                    sqlUpgConn.Close();
                }
            }
        }
        /// <summary>
        /// Runs on the UI thread, because the worker was started there. Reports without a state
        /// only move the bar.
        /// </summary>
        private void Bkg_Upgrade_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            UpgradeProgressBar.Value = e.ProgressPercentage;
            if (e.UserState != null) {
                // wk_OK re-enables the controls, wk_Err disables the actions, and a table name
                // keeps the wait state of the running upgrade and updates the label.
                if (((WorkerStatus)e.UserState).Status == WKSts.wk_OK) {
                    procArrow();
                    ProEnergyWizardPluginComponent.ShowInformation(((WorkerStatus)e.UserState).StatusMessage);
                }
                else if (((WorkerStatus)e.UserState).Status == WKSts.wk_Err) {
                    procError();
                    Step1.wizShowErr(((WorkerStatus)e.UserState).StatusMessage);
                }
                else {
                    procWait();
                    lbltabName.Content = ((WorkerStatus)e.UserState).StatusMessage;
                }
            }
        }
        /// <summary>
        /// currentStep below 8 means a stage outside the per-table loops failed; runs with only
        /// per-table failures still end with the terminated message. The upgrade button is hidden
        /// either way.
        /// </summary>
        private void Bkg_Upgrade_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            this.Cursor = Cursors.Arrow;
            if (currentStep < totalSteps) ProEnergyWizardPluginComponent.ShowInformation(Properties.Resources.Procedure_NOT_Terminated);
            else {
                ProEnergyWizardPluginComponent.ShowInformation(Properties.Resources.Procedure_Terminated);
            }
            spUpgrade.Visibility = Visibility.Hidden;
            btUpgradeDB.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Locks the credential controls and all three action buttons, and blocks Next, while work
        /// runs.
        /// </summary>
        private void procWait() {
            this.Cursor = Cursors.Wait;
            tbxPassword.IsEnabled = false;
            tbxUser.IsEnabled = false;
            rbSQLAuth.IsEnabled = false;
            rbWindowsAuth.IsEnabled = false;
            btCreate.IsEnabled = false;
            btClearData.IsEnabled = false;
            btUpgradeDB.IsEnabled = false;
            CanExecuteNext = false;
        }
        /// <summary>
        /// Unlocks everything and allows Next. Called on a wk_OK status, which includes the report
        /// after a successful recovery.
        /// </summary>
        private void procArrow() {
            this.Cursor = Cursors.Arrow;
            tbxPassword.IsEnabled = true;
            tbxUser.IsEnabled = true;
            rbSQLAuth.IsEnabled = true;
            rbWindowsAuth.IsEnabled = true;
            btCreate.IsEnabled = true;
            btClearData.IsEnabled = true;
            btUpgradeDB.IsEnabled = true;
            CanExecuteNext = true;
        }
        /// <summary>
        /// Unlocks the credential controls but keeps the action buttons and Next disabled. A later
        /// wk_OK, such as the recovery report, calls procArrow and enables them again.
        /// </summary>
        private void procError() {
            this.Cursor = Cursors.Arrow;
            tbxPassword.IsEnabled = true;
            tbxUser.IsEnabled = true;
            rbSQLAuth.IsEnabled = true;
            rbWindowsAuth.IsEnabled = true;
            btCreate.IsEnabled = false;
            btClearData.IsEnabled = false;
            btUpgradeDB.IsEnabled = false;
            CanExecuteNext = false;
        }
        /// <summary>
        /// Blocks the caller until the UI dispatcher has worked down to Background priority, that
        /// is, past queued input and rendering work. When called from the worker thread it only
        /// waits.
        /// </summary>
        public static void DoEvents() {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() => { }));
        }

        #endregion // Upgrade section

    }
}
