/*
 * Edits the meters kept in the tbMeters table of the Step1.databaseName database, shown in the
 * dgMeters grid through the static meterList collection. UserControl_Loaded points the shared
 * connection sqlConnGlobal at Step2.connectionString, fills the combo source lists for tags,
 * physical measures and contracts, and then loads the grid with FillGrid. Outside of loading, a
 * row added in the grid gets default values from MeterList_CollectionChanged, and a removed row is
 * deleted at once from the database, the NRG tag folder and the parameter files. Save updates or
 * inserts every meter, renames the NRG tag and parameter file of renamed meters, and writes the
 * NRG_InstMeasuresEnable flag tag. The queries run on sqlConnGlobal share the single sqlRdr field,
 * so each of them closes any reader still open before it executes its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Grid;
using ProEnergyWizardPlugin.ComponentService;
using ProEnergyWizardPlugin.Properties;
using ScreenParametersSettings.Documents;
using UFUAModel;
using UIMsgBoxAlertService.ComponentService;
using Utilities;

namespace ProEnergyWizardPlugin
{
    /// <summary>
    /// Interaction logic for Step4.xaml
    /// </summary>
    public partial class Step4 : StepBase, IWizardElement
    {
        public static string databaseName;       //Database name

        /// <summary>
        /// Shared by every query that runs on sqlConnGlobal. A SqlConnection without multiple
        /// active result sets allows one open reader at a time, so each method closes the previous
        /// reader before it opens its own and closes it again when it is done.
        /// </summary>
        private SqlDataReader sqlRdr;           //Active DB reader

        /// <summary>
        /// Full names of the project tags whose useShared is false, sorted, used as the source of
        /// the Tag column combo. The list is rebuilt only when it is empty or projectChanged is
        /// set.
        /// </summary>
        private List<string> tagList;           //Measure tags
        /// <summary>
        /// Full names of all project tags, shared ones included, sorted, used as the source of the
        /// instant tag column combo.
        /// </summary>
        private List<string> instTagList;       //Instant measure tags
        /// <summary>
        /// Names from tbPhysicalMeas with PhysMeasType 1 or 3, used as the source of the physical
        /// measure column combo.
        /// </summary>
        private List<string> physMeasureList;   //Physic measures
        /// <summary>
        /// Every ContractName in tbContracts. It is refilled on each load and used as the source of
        /// the contract column combo.
        /// </summary>
        private List<string> contractList;      //Contracts

        /// <summary>
        /// Items source of dgMeters. Each new Step4 replaces it with a fresh collection and
        /// attaches its CollectionChanged handler to it.
        /// </summary>
        public static ObservableCollection<Meter> meterList;  //Meter list

        /// <summary>
        /// Converts between contract names shown in the grid and the ContractID values stored in
        /// tbMeters. Its connection string is set on each load.
        /// </summary>
        public static ContractIDConversion ContractConv = new ContractIDConversion();

        public static Step4 s4 = null;

        /// <summary>
        /// True while FillGrid repopulates meterList, so that rows read from the database are not
        /// given new-meter defaults by the CollectionChanged handler.
        /// </summary>
        private bool isLoading;         //Step is loading

        /// <summary>
        /// Kept open across the step's queries. Its connection string is set only in
        /// UserControl_Loaded.
        /// </summary>
        private SqlConnection sqlConnGlobal;    //Connessione SQL TPC

        /// <summary>
        /// When true, the next load rebuilds the tag and physical measure lists. It is cleared
        /// again at the end of a load that succeeds.
        /// </summary>
        public static bool projectChanged;      //Project is changed !!

        //Costruttore
        public Step4()
        {
            InitializeComponent();
            tagList = new List<string>();
            instTagList = new List<string>();
            physMeasureList = new List<string>();
            contractList = new List<string>();
            meterList = new ObservableCollection<Meter>();
            // Attaching the handler here lets rows created by the grid's new-item row get
            // defaults, and lets rows removed by btDelete_Click be deleted from the database.
            meterList.CollectionChanged += MeterList_CollectionChanged;
            sqlConnGlobal = new SqlConnection();
            isLoading = false;
            s4 = this;
            projectChanged = false;
        }

        /// <summary>
        /// Per poter salvare i settings che stanno nello step 4
        /// </summary>
        /// <returns></returns>
        public override bool SaveDirtyData()
        {
            // Returns true when nothing is pending. With pending changes, Yes saves and returns
            // the Save result, which is also stored in CanExecuteNext. No returns false, so the
            // wizard does not move on.
            if (HasDirtyData)
            {
                if (ProEnergyWizardPluginComponent.ShowYesNo(Properties.Resources.You_have_unsaved_changes_in_meters_management__Do_you_want_save_modifications_, CustomDialogIcons.Question) == CustomDialogResults.Yes)
                    return CanExecuteNext = Save();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Meter list collection changed
        /// </summary>
        private void MeterList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Handles only Add and Remove. The Reset raised by meterList.Clear falls through
            // without effect. On Remove, only the first removed item (read from OldItems) is
            // passed to DeleteMeter.
            if (!isLoading)
            {
                // A new row gets the next free MeterID, the first contract, an interval of 60, an
                // active state, and the "NULL" instant tag marker. For example, with ids 1, 2 and
                // 5 already in the list, the new row gets 6.
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                {
                    //new Meter
                    meterList[e.NewStartingIndex].MeterID = GetNewIdForMeter();
                    // GetDefaultContract returns the lowest ContractID, or 0 when the table is
                    // empty or the query fails. ContractConv then turns that id into the name the
                    // grid shows.
                    meterList[e.NewStartingIndex].MeterContract = ContractConv.GetContractName(GetDefaultContract());
                    meterList[e.NewStartingIndex].MeterIntervalChange = 60;
                    meterList[e.NewStartingIndex].MeterActive = true;
                    // Marking the row dirty after the other setters keeps it flagged as changed,
                    // because those setters also touch isDirty.
                    meterList[e.NewStartingIndex].isDirty = true;
                    // Save writes an SQL NULL for this marker instead of a tag name.
                    meterList[e.NewStartingIndex].MeterInstantTag = @"NULL";
                }
                else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                {
                    //delete meter
                    DeleteMeter((((object[])e.OldItems.SyncRoot)[0] as Meter).MeterID, (((object[])e.OldItems.SyncRoot)[0] as Meter).MeterName);
                }
            }
        }

        /// <summary>
        /// Delete a meter
        /// </summary>
        /// <param name="MeterID"></param>
        private void DeleteMeter(int MeterID, string MeterName)
        {
            // Removes the meter everywhere at once, without waiting for Save. An exception at any
            // step skips the remaining steps; for example, if the SQL delete fails, the tag and
            // the parameter file are kept.
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed) sqlConnGlobal.Open();
                var cmd = new SqlCommand("delete from " + Step1.databaseName + ".dbo.tbMeters where MeterID = " + MeterID, sqlConnGlobal);
                cmd.ExecuteNonQuery();

                UFUAFolder f;
                if ((f = Step1.Builder.IODataServer.GetFolder("NRG")) != null)
                {
                    UFUATag t;
                    // The tag name joins the meter name and the id padded to three digits. For
                    // example, meter "Boiler" with id 7 maps to NRG_Boiler007 inside the NRG
                    // folder.
                    if ((t = Step1.Builder.IODataServer.GetTag("NRG_" + MeterName + MeterID.ToString("D3"), f)) != null)
                        Step1.Builder.IODataServer.DeleteTag(t.Name, f);
                }
                ScreenParametersDocument d;
                // The meter's parameter file is keyed by name only, as NRG\Meter_<name>.
                if ((d = Step1.Builder.ParametersContainer.GetParameterFile("NRG\\Meter_" + MeterName)) != null)
                    Step1.Builder.ParametersContainer.DeleteParameterFile("NRG\\Meter_" + MeterName);
            }
            catch (Exception ex)
            {
                // The exception text is not shown; the user sees only the generic update error.
                string Err = ex.Message;
                Step1.wizShowErr(Properties.Resources.Error_in_update_a_meter);
            }
        }

        /// <summary>
        /// Clear the lists
        /// </summary>
        private void Clear()
        {
        }

        /// <summary>
        /// Execute the "configure step". This method is called form wizard.
        /// Return true if there is a problem
        /// </summary>
        public bool Execute()
        {
            // Nothing is configured here, so the wizard always receives false, meaning no problem.
            try
            {
                return false;
            }
            catch (Exception ex)
            {
                string aa = ex.Message;
                return true;
            }
        }

        /// <summary>
        /// Get a new MeterID
        /// </summary>
        private int GetNewIdForMeter()
        {
            // Only the in-memory list is scanned, so an empty list gives 1. Ids freed by deleting
            // the highest meter can be handed out again; for example, deleting id 6 from 1, 2, 6
            // makes the next id 3.
            int maxValue = 0;
            foreach (var item in meterList)
            {
                if (item.MeterID > maxValue) maxValue = item.MeterID;
            }
            return maxValue + 1;
        }

        /// <summary>
        /// Get the default contract
        /// </summary>
        private int GetDefaultContract()
        {
            int Num;
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed) sqlConnGlobal.Open();
                // Ordering ascending and reading only the first row gives the smallest ContractID.
                // The column is read with GetInt16, so it must come back as a 16-bit value.
                var cmd = new SqlCommand("select ContractID from " + Step1.databaseName + ".dbo.tbContracts order by ContractID asc", sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    sqlRdr.Read();
                    // Any exception, including a type mismatch on this read, ends in the catch and
                    // yields 0.
                    Num = sqlRdr.GetInt16(0);
                }
                else Num = 0;
            }
            catch
            {
                Num = 0;
            }
            // Closes the reader on both the success and the failure paths, so the next query on
            // sqlConnGlobal can open its own.
            if (sqlRdr != null) sqlRdr.Close();
            return Num;
        }

        /// <summary>
        /// Get PhysMeasID from PhysMeasName
        /// </summary>
        private int GetPhysMeasIdFromPhysMeasName(string PhysMeasName)
        {
            int Num;
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed) sqlConnGlobal.Open();
                // Searches only PhysMeasType 1 or 3, the same set that FillPhysicMeas offers in
                // the combo. A null name is sent as an empty string. The first matching row wins,
                // and 0 means no match or an error.
                var cmd = new SqlCommand("select PhysMeasID from " + Step1.databaseName + ".dbo.tbPhysicalMeas pm where PhysMeasName=@PhysMeasName and (PhysMeasType=1 or PhysMeasType=3)", sqlConnGlobal);
                cmd.Parameters.AddWithValue("@PhysMeasName", PhysMeasName ?? "");
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    sqlRdr.Read();
                    Num = sqlRdr.GetInt32(0);
                }
                else Num = 0;
            }
            catch
            {
                Num = 0;
            }
            if (sqlRdr != null) sqlRdr.Close();
            return Num;
        }

        /// <summary>
        /// Get UmID from PhysMeasName
        /// </summary>
        private int GetMUIdFromPhysMeasName(string PhysMeasName, int type)
        {           
            int Num;
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed) sqlConnGlobal.Open();
                // Finds a unit linked to the physical measure through tbPhysicalMeasUM whose
                // UmType equals type. The code uses type 1 for the meter's own unit and type 2 for
                // the instant unit. The first row returned is taken, and 0 means none was found.
                var cmd = new SqlCommand("select pmum.UmID " 
                                        +"from " + Step1.databaseName + ".dbo.tbPhysicalMeas pm "
                                        +"join " + Step1.databaseName + ".dbo.tbPhysicalMeasUM pmum on pm.PhysMeasID = pmum.PhysMeasID "
                                        +"join " + Step1.databaseName + ".dbo.tbUM um on um.UmID = pmum.UmID "
                                        +"where PhysMeasName=@PhysMeasName and (PhysMeasType=1 or PhysMeasType=3) and um.UmType=" +type.ToString(), sqlConnGlobal);
                cmd.Parameters.AddWithValue("@PhysMeasName", PhysMeasName ?? "");
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    sqlRdr.Read();
                    Num = sqlRdr.GetInt32(0);
                }
                else Num = 0;
            }
            catch (Exception)
            {
                Num = 0;
            }
            if (sqlRdr != null) sqlRdr.Close();
            return Num;
        }

        /// <summary>
        /// Fill all contracts in Contract list
        /// </summary>
        private void FillContracts()
        {
            // contractList is cleared only after the reader opens, so a failure before that point
            // leaves the previous contents in place.
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed) sqlConnGlobal.Open();
                var cmd = new SqlCommand("select ContractName from " + Step1.databaseName + ".dbo.tbContracts", sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                contractList.Clear();
                while (sqlRdr.Read())
                {
                    contractList.Add(sqlRdr.GetString(0));
                }
                sqlRdr.Close();
            }
            catch (Exception ex)
            {
                var aa = ex.Message;
                sqlRdr.Close();
            }
        }

        /// <summary>
        /// Fill all Physic Measures in PhysicMeasureList
        /// </summary>
        private void FillPhysicMeas()
        {
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed) sqlConnGlobal.Open();
                // Reads the same PhysMeasType 1 or 3 subset that GetPhysMeasIdFromPhysMeasName
                // searches.
                var cmd = new SqlCommand("select PhysMeasName from " + Step1.databaseName + ".dbo.tbPhysicalMeas where PhysMeasType=1 or PhysMeasType=3", sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                physMeasureList.Clear();
                while (sqlRdr.Read())
                {
                    physMeasureList.Add(sqlRdr.GetString(0));
                }
                sqlRdr.Close();
            }
            catch (Exception ex)
            {
                var aa = ex.Message;
                sqlRdr.Close();
            }
        }

        /// <summary>
        /// fILL MU from Physic Measure
        /// </summary>
        public List<string> FillUMis(int physMeasID)
        {
            // Uses its own connection and a local reader rather than sqlConnGlobal and sqlRdr.
            // This lets FillGrid call it for each row while the shared reader is still open on the
            // meters query.
            List<string> UMList = new List<string>();
            UMList.Clear();
            try
            {
                using SqlConnection conn = new SqlConnection();
                conn.ConnectionString = Step2.connectionString;
                if (conn.State == System.Data.ConnectionState.Closed) conn.Open();
                // Only UmType 1 units are returned, which feed the row's muList. The unit name is
                // column 2 of the query. No match or any error returns an empty list.
                var cmd = new SqlCommand("select pm.PhysMeasID, pmum.UmID, um.UmName " 
                                            +"from "+Step1.databaseName+".dbo.tbPhysicalMeas pm " 
                                                +"join "+Step1.databaseName+".dbo.tbPhysicalMeasUM pmum on pm.PhysMeasID = pmum.PhysMeasID " 
                                                +"join "+Step1.databaseName+".dbo.tbUM um on pmum.UmID = um.UmID " 
                                            +"where pm.PhysMeasID="+physMeasID.ToString()+" AND um.UmType=1", conn);
                using SqlDataReader sqlRdr = cmd.ExecuteReader();
                while (sqlRdr.Read())
                {                 
                    UMList.Add(sqlRdr.GetString(2));
                }
                sqlRdr.Close();
                conn.Close();
            }
            catch (Exception ex)
            {
                var aa = ex.Message;
            }
            return UMList;
        }
        /// <summary>
        /// fill UM from PhysMeas
        /// </summary>
        public List<string> FillInstUMis(int physMeasID)
        {
            // Same query as FillUMis but with UmType 2; the result feeds the row's instMuList. It
            // also uses a private connection so it can run inside FillGrid's read loop.
            List<string> UMList = new List<string>();
            UMList.Clear();
            try
            {
                using SqlConnection conn = new SqlConnection();
                conn.ConnectionString = Step2.connectionString;
                if (conn.State == System.Data.ConnectionState.Closed) conn.Open();
                var cmd = new SqlCommand("select pm.PhysMeasID, pmum.UmID, um.UmName "
                                            + "from " + Step1.databaseName + ".dbo.tbPhysicalMeas pm "
                                                + "join " + Step1.databaseName + ".dbo.tbPhysicalMeasUM pmum on pm.PhysMeasID = pmum.PhysMeasID "
                                                + "join " + Step1.databaseName + ".dbo.tbUM um on pmum.UmID = um.UmID "
                                            + "where pm.PhysMeasID=" + physMeasID.ToString() + " AND um.UmType=2", conn);
                using SqlDataReader sqlRdr = cmd.ExecuteReader();
                while (sqlRdr.Read())
                {
                    UMList.Add(sqlRdr.GetString(2));
                }
                sqlRdr.Close();
                conn.Close();
            }
            catch (Exception ex)
            {
                var aa = ex.Message;
            }
            return UMList;
        }

        /// <summary>
        /// Loads the meters (MeterID above 0) from tbMeters into the grid, turning the ids Save
        /// writes back into the names the grid shows; a NULL instant tag or unit becomes the "NULL"
        /// marker. The list columns offer the contracts, tags and physical measures.
        /// </summary>
        private void FillGrid()
        {
            // Set before clearing and refilling, so the Add events raised here skip the new-meter
            // defaults. The finally block resets the flag even when a query throws, and the
            // exception still reaches the caller.
            isLoading = true;
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed) sqlConnGlobal.Open();
                var cmd = new SqlCommand("select MeterID, MeterName, MeterDescr, UmID, TagName, ContractID, ValueLimit, ThresholdChange, IntervalChange, IsActive, PhysMeasID, InstantTagName, InstantUmID " +
                                         "from " + Step1.databaseName + ".dbo.tbMeters where MeterID > 0 order by MeterID", sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                // Clear raises a Reset action, which the CollectionChanged handler ignores, so no
                // meter is deleted here.
                meterList.Clear();
                while (sqlRdr.Read())
                {
                    // Read once because the same id gives the physical measure name and both unit
                    // lists of the row.
                    int physMeasID = sqlRdr.GetInt32(10);
                    // isDirty comes last, as every other setter sets it.
                    meterList.Add(new Meter
                    {
                        MeterID = sqlRdr.GetInt32(0),
                        MeterName = sqlRdr.GetString(1),
                        MeterNameOld = sqlRdr.GetString(1),
                        MeterDescription = sqlRdr.GetString(2),
                        MetMeasureMU = Step5.UnitMeasConv.GetUnitMeasName(sqlRdr.GetInt32(3), 1),
                        MeterTag = sqlRdr.GetString(4),
                        MeterContract = ContractConv.GetContractName(sqlRdr.GetInt16(5)),
                        MeterRollOver = Convert.ToSingle(sqlRdr.GetValue(6)),
                        MeterThresholdChange = Convert.ToSingle(sqlRdr.GetValue(7)),
                        MeterIntervalChange = sqlRdr.GetInt32(8),
                        MeterActive = sqlRdr.GetBoolean(9),
                        MetMeasurePhysical = Step5.PhysMeasConv.GetPhysMeasName(physMeasID),
                        MeterInstantTag = sqlRdr.IsDBNull(11) ? "NULL" : sqlRdr.GetString(11),
                        InstMeasureMU = sqlRdr.IsDBNull(12) ? "NULL" : Step5.UnitMeasConv.GetUnitMeasName(sqlRdr.GetInt32(12), 2),
                        muList = FillUMis(physMeasID),
                        instMuList = FillInstUMis(physMeasID),
                        isDirty = false
                    });
                }
                // Closed before the combo settings are rebuilt, so sqlConnGlobal is free for the
                // next query.
                sqlRdr.Close();
                // New editor settings are created on each load, so the combos show the lists as
                // they are at this moment.
                cbContract.EditSettings = new DevExpress.Xpf.Editors.Settings.ComboBoxEditSettings { ItemsSource = contractList };
                cbTag.EditSettings = new DevExpress.Xpf.Editors.Settings.ComboBoxEditSettings { ItemsSource = tagList };
                cbPhysMeas.EditSettings = new DevExpress.Xpf.Editors.Settings.ComboBoxEditSettings { ItemsSource = physMeasureList };
                cbInstantTag.EditSettings = new DevExpress.Xpf.Editors.Settings.ComboBoxEditSettings { ItemsSource = instTagList };
                // Clearing ItemsSource before setting it again makes the grid bind anew, even
                // though it receives the same collection instance.
                dgMeters.ItemsSource = null;
                dgMeters.ItemsSource = meterList;
                // Next stays disabled until at least one meter exists.
                CanExecuteNext = (meterList.Count > 0);
            }
            finally
            {
                isLoading = false;
            }
        }


        /// <summary>
        /// Input filter for Rollover textbox
        /// </summary>
        private void tbxRollOver_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // Accepts a digit or the current culture's decimal separator, and only the first
                // typed character is checked. In a culture whose separator is ",", "3" and ","
                // pass but "." is blocked. Empty input, or a separator longer than one character,
                // throws and is rejected by the catch.
                if (!Char.IsDigit(e.Text[0]) && e.Text[0] != Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)) e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Input filter for Interval Change textbox
        /// </summary>
        private void tbxIntervalChange_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // Only digits pass, so the interval cannot receive a sign or a decimal separator.
                // Input that cannot be inspected is rejected in the catch.
                if (!Char.IsDigit(e.Text[0])) e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Dati cambiati
        /// </summary>
        private void cbIM_Click(object sender, RoutedEventArgs e)
        {
            // Toggling the checkbox marks the step dirty, so the next Save rewrites the
            // NRG_InstMeasuresEnable flag and reloads the grid.
            HasDirtyData = true;
        }

        /// <summary>
        /// Salva tutti i meters
        /// </summary>
        private void btSaveChanges_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }


        /// <summary>
        /// Writes every meter in the list, whether or not it changed, each with its own SQL
        /// statement. It returns true on success. On failure it shows an error and returns false,
        /// and the rows already written stay written.
        /// </summary>
        public bool Save()
        {
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed) sqlConnGlobal.Open();
                foreach (var item in meterList)
                {
                    // An empty physical measure, tag or name, or a non-positive interval, rollover
                    // or threshold, aborts the whole save. The thrown message text is what the
                    // catch block matches to add the "not all values are correct" line.
                    if (item.MetMeasurePhysical == "" || item.MeterTag == null || item.MeterTag.Length == 0 || item.MeterName == null || item.MeterName.Length == 0 ||
                                item.MeterIntervalChange <= 0 || item.MeterRollOver <= 0 || item.MeterThresholdChange <= 0)
                        throw new Exception("Error in meter values");
                    // Normalizes an empty instant tag to the marker, so the SQL below writes NULL
                    // for it.
                    if (item.MeterInstantTag == "") item.MeterInstantTag = "NULL";
                    // Update or insert is chosen by querying the database for the id, not from
                    // isDirty. Because IsMeterIDExisting returns false on a query error, a failed
                    // lookup leads to an insert.
                    if (IsMeterIDExisting(item.MeterID))
                    {
                        //esiste - Update
                        var cmd = new SqlCommand("update " + Step1.databaseName + ".dbo.tbMeters set MeterDescr=@MeterDescr" +
                                            ", MeterName=@MeterName, UmID=" + Step5.UnitMeasConv.GetUnitMeasID(item.MetMeasureMU) +
                                            ", TagName=@TagName, ContractID=" + ContractConv.GetContractID(item.MeterContract) +
                                            ", ValueLimit=" + item.MeterRollOver.ToString("G", CultureInfo.InvariantCulture) +
                                            ", ThresholdChange=" + item.MeterThresholdChange.ToString("G", CultureInfo.InvariantCulture) +
                                            ", IntervalChange=" + item.MeterIntervalChange +
                                            ", IsActive=" + (item.MeterActive ? 1 : 0) +
                                            ", PhysMeasID=" + Step5.PhysMeasConv.GetPhysMeasID(item.MetMeasurePhysical) +
                                            ", InstantTagName=" + ((item.MeterInstantTag == "NULL" || item.MeterInstantTag == "") ? "NULL" : "@InstantTagName") +
                                            ", InstantUmID=" + (item.InstMeasureMU == "NULL" ? GetMUIdFromPhysMeasName(item.MetMeasurePhysical, 2) : Step5.UnitMeasConv.GetUnitMeasID(item.InstMeasureMU)) +
                                            " where MeterID = " + item.MeterID, sqlConnGlobal);
                        // Text fields go in as parameters, while ids and numbers are written into
                        // the SQL text. Numbers use InvariantCulture so a rollover of 2.5 is
                        // written as "2.5" in any culture. When InstMeasureMU holds the "NULL"
                        // marker, this update stores the first UmType 2 unit of the physical
                        // measure, while the insert below stores NULL.
                        cmd.Parameters.AddWithValue("@MeterDescr", item.MeterDescription ?? "");
                        cmd.Parameters.AddWithValue("@MeterName", item.MeterName);
                        cmd.Parameters.AddWithValue("@TagName", item.MeterTag);
                        cmd.Parameters.AddWithValue("@InstantTagName", item.MeterInstantTag ?? "");
                        cmd.ExecuteNonQuery();
                        // The row now matches the database. The rename handling below still
                        // compares against MeterNameOld.
                        item.isDirty = false;
                        //se modificato il nome del meter, modifico la folder tag e il parameter
                        if (item.MeterName != item.MeterNameOld)
                        {
                            // Runs only when the meter was renamed. The old tag is replaced by a
                            // new folder tag built on the Energy_Meter prototype with the
                            // NRG_RESERVED description. For example, id 4 renamed from Pump to Fan
                            // turns NRG_Pump004 into NRG_Fan004. A new tag is added only when the
                            // old one existed.
                            using (new WaitCursor())
                            {
                                var Id = item.MeterID.ToString("D3");
                                UFUAFolder f;
                                if ((f = Step1.Builder.IODataServer.GetFolder("NRG")) != null)
                                {
                                    UFUATag t;
                                    if ((t = Step1.Builder.IODataServer.GetTag("NRG_" + item.MeterNameOld + Id, f)) != null)
                                    {
                                        Step1.Builder.IODataServer.DeleteTag("NRG_" + item.MeterNameOld + Id, f);
                                        var headPrototype = Step1.Builder.IODataServer.GetPrototype("Energy_Meter");
                                        t = Step1.Builder.IODataServer.AddTag("NRG_" + item.MeterName + Id, f, DataType.Folder, false);
                                        t.ModelType = ModelType.FolderTag;
                                        t.PrototypeModel = headPrototype.NodeId.ToString();
                                        t.Description = "NRG_RESERVED";
                                    }
                                }
                                ScreenParametersDocument d;
                                // The parameter file is moved only when one exists under the old
                                // name. Any file already present under the new name is deleted
                                // before the new one is created.
                                if ((d = Step1.Builder.ParametersContainer.GetParameterFile("NRG\\Meter_" + item.MeterNameOld)) != null)
                                {
                                    Step1.Builder.ParametersContainer.DeleteParameterFile("NRG\\Meter_" + item.MeterNameOld);
                                    d.SaveCurrentDocument();

                                    ScreenParametersDocument dd;
                                    if ((dd = Step1.Builder.ParametersContainer.GetParameterFile("NRG\\Meter_" + item.MeterName)) != null)
                                    {
                                        Step1.Builder.ParametersContainer.DeleteParameterFile("NRG\\Meter_" + item.MeterName);
                                        dd.SaveCurrentDocument();
                                    }
                                    //s'è cambiato il nome, cambio anche il file della maschera.
                                    var doc = Step1.Builder.ParametersContainer.AddParameterFile("NRG\\Meter_" +item.MeterName);
                                    // The new file maps the meter's tag subtree to the
                                    // current-meter screen parameters; for id 4 the source is
                                    // NRG\NRG_Meter_004\*.
                                    doc.AddParameter("NRG\\NRG_Meter_" + Id + @"\*", "NRG\\ScreenParameters\\CurrentMeter\\*");
                                    doc.SaveCurrentDocument();

                                    // MeterNameOld advances only here, so when no old parameter
                                    // file exists, the rename stays pending until FillGrid reloads
                                    // the name from the database.
                                    item.MeterNameOld = item.MeterName;
                                }
                            }
                        }
                    }
                    else
                    {
                        //Non esiste - Insert
                        var cmd = new SqlCommand("insert into " + Step1.databaseName + ".dbo.tbMeters (MeterID,MeterName,MeterDescr,UmID,TagName,ContractID,ValueLimit,ThresholdChange,IntervalChange,IsActive,TagDetail,PhysMeasID, InstantTagName, InstantUmID) " +
                                "values(" +
                                item.MeterID + "," +
                                "@MeterName," +
                                "@MeterDescr," +
                                Step5.UnitMeasConv.GetUnitMeasID(item.MetMeasureMU) + " " +
                                ",@TagName," +
                                ContractConv.GetContractID(item.MeterContract) + "," +
                                item.MeterRollOver.ToString("G", CultureInfo.InvariantCulture) + "," +
                                item.MeterThresholdChange.ToString("G", CultureInfo.InvariantCulture) + "," +
                                item.MeterIntervalChange.ToString("G", CultureInfo.InvariantCulture) + "," +
                                (item.MeterActive ? 1 : 0) + ",'',"+
                                Step5.PhysMeasConv.GetPhysMeasID(item.MetMeasurePhysical) + "," +
                                ((item.MeterInstantTag == "NULL" || item.MeterInstantTag == "") ? "NULL" : "@InstantTagName") + "," +
                                ((item.InstMeasureMU == "NULL") ? "NULL)" : Step5.UnitMeasConv.GetUnitMeasID(item.InstMeasureMU) +")"),
                                sqlConnGlobal);
                        // The id written is the one assigned in the list, and TagDetail gets an
                        // empty string. The closing parenthesis of the values list is added in
                        // both branches of the InstantUmID choice.
                        cmd.Parameters.AddWithValue("@MeterName", item.MeterName);
                        cmd.Parameters.AddWithValue("@MeterDescr", item.MeterDescription ?? "");
                        cmd.Parameters.AddWithValue("@TagName", item.MeterTag);
                        cmd.Parameters.AddWithValue("@InstantTagName", item.MeterInstantTag ?? "");
                        cmd.ExecuteNonQuery();
                        item.isDirty = false;
                    } 
                    // Set for each row; the value is the same every time because the list does not
                    // change during the loop.
                    CanExecuteNext = (meterList.Count > 0);
                }


                /*************************CREATE FLAG EnableCalcIM************************/
                // The instant-measure flag tag is created on first save inside the NRG folder.
                UFUATag tag = ReservedTag("NRG_InstMeasuresEnable", DataType.Bool);
                // Nullable bool text gives "True", "False", or "" when unchecked state is null.
                // cbIM_Manage later treats anything other than "True" as disabled.
                tag.InitialValue = cbIM.IsChecked.ToString();

                // Called once after all meters are written, so it also covers the tags replaced
                // for renamed meters.
                Step1.Builder.IODataServer.Save();
                /**************************************************************************/
                if (HasDirtyData)
                {
                    // A reload happens only when the grid or checkbox marked changes. It reapplies
                    // the instant columns and refreshes ids, names and MeterNameOld from the
                    // database.
                    cbIM_Manage();
                    FillGrid();
                }
                HasDirtyData = false;
                ((TableView)dgMeters.View).NewItemRowPosition = NewItemRowPosition.Bottom;
                return true;
            }
            catch (Exception ex)
            {
                // The validation error is recognized by its message text. Any other failure, from
                // SQL or from the tag server, shows only the generic update error. Returning false
                // keeps CanExecuteNext false when the save comes from SaveDirtyData.
                string aa = ex.Message;
                if (ex.Message.Contains("Error in meter values"))
                {
                    Step1.wizShowErr(Properties.Resources.Error_in_update_a_meter +"\r\n"+ Properties.Resources.Not_all_values_are_correct );
                }
                else Step1.wizShowErr(Properties.Resources.Error_in_update_a_meter);
                return false;
            }
        }

        /// <summary>
        /// Check se esiste il MeterID
        /// </summary>
        private bool IsMeterIDExisting(int MeterID)
        {
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed) sqlConnGlobal.Open();
                // True as soon as any row has the id. A failing query also gives false.
                var cmd = new SqlCommand("select MeterID from " + Step1.databaseName + ".dbo.tbMeters where MeterID=" + MeterID, sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    sqlRdr.Close();
                    return true;
                }
                sqlRdr.Close();
                return false;
            }
            catch (Exception)
            {
                return false;
            }          
        }

        /// <summary>
        /// Step4 load
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is loaded until Step2 has provided a connection string.
                if (!string.IsNullOrEmpty(Step2.connectionString))
                {
                    // ConnectionString can be changed only on a closed connection, so an open
                    // connection is closed first and reopened on the possibly new database.
                    if (sqlConnGlobal.State == System.Data.ConnectionState.Closed)
                    {
                        sqlConnGlobal.ConnectionString = Step2.connectionString;
                        sqlConnGlobal.Open();
                    }
                    else
                    {
                        sqlConnGlobal.Close();
                        sqlConnGlobal.ConnectionString = Step2.connectionString;
                        sqlConnGlobal.Open();
                    }
                    // The converters query on their own, so they receive the same connection
                    // string as the grid.
                    ContractConv.ConnectionString = Step2.connectionString;
                    Step5.PhysMeasConv.ConnectionString = Step2.connectionString;
                    Step5.UnitMeasConv.ConnectionString = Step2.connectionString;
                    try
                    {
                        // Tag lists are rebuilt only on first load or after a project change. The
                        // meter tag list leaves out shared tags, while the instant list keeps all
                        // of them.
                        if (tagList.Count == 0 || projectChanged)
                        {
                            tagList.Clear();
                            foreach (var item in Step1.tagList)
                            {
                                if (!item.useShared) tagList.Add(item.tagFullName);
                            }
                            tagList.Sort();
                        }
                        if (instTagList.Count == 0 || projectChanged)
                        {
                            instTagList.Clear();
                            foreach (var item in Step1.tagList)
                            {
                                instTagList.Add(item.tagFullName);
                            }
                            instTagList.Sort();
                        }
                        // Physical measures follow the same rule as the tags, while contracts are
                        // re-read on every load.
                        if (physMeasureList.Count == 0 || projectChanged) FillPhysicMeas();
                        FillContracts();
                        // The combo source lists must be filled before FillGrid, because FillGrid
                        // binds the column editors to them. cbIM_Manage then runs after the grid
                        // so the column visibility applies to the new view.
                        FillGrid();
                        cbIM_Manage();
                        // Cleared only after everything above succeeded, so a failed load rebuilds
                        // the lists again next time.
                        projectChanged = false;
                    }
                    catch (Exception)
                    {
                        // Errors from the queries or the grid load show a database error. Errors
                        // from opening the connection reach the outer catch, which shows the
                        // exception text.
                        Step1.wizShowErr(Properties.Resources.Error_in_step_initialize__May_be_error_in_database_management);
                    }
                }
            }
            catch (Exception ex)
            {
                Step1.wizShowErr(ex.Message);
            }
        }

        /// <summary>
        /// Configure instant measure controls
        /// </summary>
        private void cbIM_Manage()
        {
            //Leggo la tag dell'abilitazione delle misure istantanee
            var t = Step1.Builder.IODataServer.GetTag("NRG_InstMeasuresEnable", Step1.Builder.IODataServer.GetFolder("NRG"));
            // When the flag tag does not exist yet, the checkbox keeps its current state.
            if (t != null)
            {
                // Compares against "True", the text Save writes from the checkbox state.
                cbIM.IsChecked = (t.InitialValue.ToString() == "True");
            }
            ((TableView)dgMeters.View).BestFitColumns();
            ((TableView)dgMeters.View).NewItemRowPosition = NewItemRowPosition.Bottom;
            // The instant tag and unit columns are shown only when the checkbox is checked; an
            // indeterminate state hides them.
            if (cbIM.IsChecked == true)
            {
                cbInstantTag.Visible = true;
                cbInstMU.Visible = true;
            }
            else
            {
                cbInstantTag.Visible = false;
                cbInstMU.Visible = false;
            }
        }


        /// <summary>
        /// Delete a meter from meterlist
        /// </summary>
        private void btDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Removing the item raises the Remove branch of MeterList_CollectionChanged, which
                // deletes the database row, tag and parameter file right away. The focused row
                // handle is converted to a list index so the right meter is removed even when the
                // grid is sorted.
                if (Step1.wizShowYesNo(Properties.Resources.You_are_deleting_a_meter__Do_you_confirm_) == CustomDialogResults.Yes)
                    meterList.RemoveAt(dgMeters.GetListIndexByRowHandle(dgMeters.View.FocusedRowData.RowHandle.Value));
                // Next is disabled again when the last meter is gone. A missing focused row or a
                // failed delete ends in the catch.
                CanExecuteNext = (meterList.Count > 0);
            }
            catch (Exception)
            {
                Step1.wizShowErr(Properties.Resources.Error_in_deleting_a_meter);
            }
        }

        /// <summary>
        /// Dati cambiati
        /// </summary>
        private void TableView_RowUpdated(object sender, DevExpress.Xpf.Grid.RowEventArgs e)
        {
            // Any committed row edit marks the step dirty, so SaveDirtyData asks before leaving
            // and Save reloads the grid.
            HasDirtyData = true;
        }

        /// <summary>
        /// Update fille when Physic measure changed
        /// </summary>
        private void TableView_CellValueChanged(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            try
            {
                // Reacts only to the column whose header matches the Physical_Measure resource
                // text. The new measure sets the default meter and instant units (the first UmType
                // 1 and 2 matches) and reloads both unit choice lists. A measure with no linked
                // unit gives id 0 to the name lookup.
                if (e.Column.Header.ToString() == Properties.Resources.Physical_Measure)
                {
                    (e.Row as Meter).MetMeasureMU = Step5.UnitMeasConv.GetUnitMeasName(GetMUIdFromPhysMeasName(e.Value.ToString(), 1), 1);
                    (e.Row as Meter).InstMeasureMU = Step5.UnitMeasConv.GetUnitMeasName(GetMUIdFromPhysMeasName(e.Value.ToString(), 2), 2);
                    (e.Row as Meter).muList = FillUMis(GetPhysMeasIdFromPhysMeasName(e.Value.ToString()));
                    (e.Row as Meter).instMuList = FillInstUMis(GetPhysMeasIdFromPhysMeasName(e.Value.ToString()));
                }
            }
            catch (Exception ex)
            {
                // On error the row keeps its previous units and lists.
                string a = ex.Message;
            }
        }

        /// <summary>
        /// Dati cambiati
        /// </summary>
        private void TableView_CellValueChanging(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            // The step is marked dirty as soon as a cell starts changing, before the row is
            // committed.
            HasDirtyData = true;
        }
    }
}
