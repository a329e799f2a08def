/*
 * Backs the wizard step where users edit the rows of the tbMeasures table in a DevExpress grid.
 * When the control loads, UserControl_Loaded points one shared SqlConnection at Step2's connection
 * string, builds the tag and physical measure choice lists, then fills an ObservableCollection of
 * Measure objects that the grid binds to. Edits flow back through grid and collection events:
 * choosing a physical measure resets the row's unit and unit list, adding a row assigns the next
 * free id, and removing a row deletes it from the database at once. Save, called from the button
 * or from SaveDirtyData, writes each row as an update or an insert. The lookup helpers share one
 * SqlDataReader field and close any reader still open before running their own query.
 */
namespace ProEnergyWizardPlugin
{
    using System;
    using System.Collections.Generic;
    using System.CodeDom.Compiler;
    using System.Data;
    using System.Data.SqlClient;
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Collections.Specialized;
    using System.Xml;
    using DevExpress.Xpf.Grid;
    using UIMsgBoxAlertService.ComponentService;

    public partial class Step5 : StepBase, IWizardElement
    {
        public static string databaseName;
        public XmlDocument xmlMovUFUA;

        /// <summary>
        /// Shared by every Step5 instance. UserControl_Loaded gives both converters the connection
        /// string before FillGrid and Save use them to turn ids into names and names back into ids.
        /// </summary>
        public static PhysMeasIDConversion PhysMeasConv = new PhysMeasIDConversion();
        public static UnitMeasIDConversion UnitMeasConv = new UnitMeasIDConversion();
        private static List<string> MUList = new List<string>();

        public static Step5 s5 = null;

        /// <summary>
        /// One reader shared by the lookup and fill methods that run on sqlConnGlobal. Each method
        /// closes the previous reader before executing, because a SqlConnection allows only one
        /// open reader unless multiple active result sets are enabled.
        /// </summary>
        SqlDataReader sqlRdr;

        /// <summary>
        /// Sorted full names of the project's non-shared tags. It is filled from Step1.tagList on
        /// the first load or after a project change, and FillGrid binds it to the tag column.
        /// </summary>
        private List<string> tagList;

        /// <summary>
        /// Physical measure names offered by the physical measure column; FillPhysicMeas refills
        /// it.
        /// </summary>
        private List<string> physMeasureList;
        /// <summary>
        /// Static, so Save and GetNewIdForMeasure reach it as Step5.measureList. Each constructor
        /// call replaces it with a new collection and hooks the change handler to that collection.
        /// </summary>
        private static ObservableCollection<Measure> measureList;

        /// <summary>
        /// True while FillGrid repopulates measureList, so the Add events it raises don't give
        /// loaded rows new ids or mark them dirty.
        /// </summary>
        private bool isLoading;

        /// <summary>
        /// Created without a connection string. UserControl_Loaded assigns Step2.connectionString
        /// and opens it, and later methods reopen it whenever they find it closed.
        /// </summary>
        private SqlConnection sqlConnGlobal;

        /// <summary>
        /// When set, the next load rebuilds the tag and physical measure lists instead of reusing
        /// them; UserControl_Loaded clears it after the grid is filled.
        /// </summary>
        public static bool projectChanged;

        public Step5()
        {
            InitializeComponent();

            this.DataContext = this;

            // The save button panel stays hidden until FillGrid has loaded data.
            this.spButtonSave.Visibility = System.Windows.Visibility.Hidden;

            tagList = new List<string>();

            physMeasureList = new List<string>();

            measureList = new ObservableCollection<Measure>();
            // The handler is attached before any data is loaded, so FillGrid relies on isLoading
            // to keep it quiet.
            measureList.CollectionChanged += new NotifyCollectionChangedEventHandler(MeasureList_CollectionChanged);

            sqlConnGlobal = new SqlConnection();

            this.isLoading = false;

            s5 = this;

            projectChanged = false;
        }

        /// <summary>
        /// Called when the user leaves the step. With no pending edits it returns true. Otherwise
        /// it asks the user: Yes runs Save and stores its result in CanExecuteNext, and No returns
        /// false.
        /// </summary>
        public override bool SaveDirtyData()
        {
            if (HasDirtyData)
            {

                if (ComponentService.ProEnergyWizardPluginComponent.ShowYesNo(Properties.Resources.You_have_unsaved_changes_in_measures_management__Do_you_want_save_modifications, CustomDialogIcons.Help) == CustomDialogResults.Yes)
                    return CanExecuteNext = Save();
                else
                    return false;

            }
            return true;
        }

        private void MeasureList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!this.isLoading)
            {
                // A row added in the grid is already in the list at NewStartingIndex, so it gets
                // its id in place. Marking it dirty flags it as not yet written.
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    measureList[e.NewStartingIndex].MeasureID = GetNewIdForMeasure();
                    measureList[e.NewStartingIndex].isDirty = true;
                }
                // A removal is written to the database at once, without waiting for Save. The
                // removed Measure is read as the first element of the array behind OldItems;
                // btDelete_Click removes one item at a time.
                if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    DeleteMeasure(((Measure)((object[])e.OldItems.SyncRoot)[0]).MeasureID);
                }

            }

        }

        private void Clear()
        {
            this.spButtonSave.Visibility = System.Windows.Visibility.Hidden;
        }

        public bool Execute()
        {
            try
            {
                return false;
            }
            catch (Exception ex)
            {
                string str = ex.Message;
                return true;
            }
        }

        /// <summary>
        /// Maps the ten known English physical measure names to their localized resource strings.
        /// Any other name, including null, is returned unchanged.
        /// </summary>
        public static string GetPhysMeasureTranslation(string PhysMeasureName)
        {
            if (PhysMeasureName=="Electric energy")
                return Properties.Resources.Electric_energy; 
            if (PhysMeasureName=="Water")
                return Properties.Resources.Water;
            if (PhysMeasureName=="Air")
                return Properties.Resources.Air;
            if (PhysMeasureName=="Gas")
                return Properties.Resources.Gas;
            if (PhysMeasureName=="Temperature")
                return Properties.Resources.Temperature;
            if (PhysMeasureName=="Speed")
                return Properties.Resources.Speed;
            if (PhysMeasureName=="Luminance")
                return Properties.Resources.Luminance;
            if (PhysMeasureName=="Humidity")
                return Properties.Resources.Humidity;
            if (PhysMeasureName=="Steam")
                return Properties.Resources.Steam;
            if (PhysMeasureName=="Reactive energy")
                return Properties.Resources.Reactive_energy;
            return PhysMeasureName;
        }

        /// <summary>
        /// Takes the highest MeasureID in measureList and adds one. For example, ids 1, 4 and 2
        /// give 5, and an empty list gives 1. Gaps left by deleted rows are not reused.
        /// </summary>
        private int GetNewIdForMeasure()
        {
            int id = 0;
            foreach (Measure m in Step5.measureList)
                if (m.MeasureID > id)
                    id = m.MeasureID;
            return id + 1;
        }

        private int GetMUIdFromPhysMeasId(int PhysMeasId)
        {
            int MUId;
            try
            {
                if (this.sqlConnGlobal.State == ConnectionState.Closed)
                    this.sqlConnGlobal.Open();


                // creates the select command
                SqlCommand cmd = new SqlCommand("select pmum.UmID from " + Step1.databaseName + ".dbo.tbPhysicalMeas pm join " + Step1.databaseName + 
                    ".dbo.tbPhysicalMeasUM pmum on pm.PhysMeasID = pmum.PhysMeasID where pm.PhysMeasID=" + PhysMeasId.ToString() + " and (pm.PhysMeasType=2 or pm.PhysMeasType=3)",
                                                this.sqlConnGlobal);
                if (this.sqlRdr != null) this.sqlRdr.Close();
                
                // Creates the DataReader and selects the data
                this.sqlRdr = cmd.ExecuteReader();

                if (this.sqlRdr.HasRows)
                {
                    //read the record
                    this.sqlRdr.Read();
                    MUId = this.sqlRdr.GetInt32(0);
                }
                else
                    MUId = 0;

            }

            catch
            {
                MUId = 0;
            }
            this.sqlRdr.Close();
            return MUId;
        }

        /// <summary>
        /// Returns the UmID of the first row that joins tbPhysicalMeas to tbPhysicalMeasUM for this
        /// name, limited to types 2 and 3. No match, or any exception, gives 0. The query has no
        /// ORDER BY, so when a measure has several units the row order on the server decides which
        /// one is returned.
        /// </summary>
        private int GetMUIdFromPhysMeasName(string PhysMeasName)
        {
            int MUId;
            try
            {
                if (this.sqlConnGlobal.State == ConnectionState.Closed)
                    this.sqlConnGlobal.Open();


                // creates the select command
                SqlCommand cmd = new SqlCommand("select pmum.UmID from " + Step1.databaseName + ".dbo.tbPhysicalMeas pm join " + Step1.databaseName +
                    ".dbo.tbPhysicalMeasUM pmum on pm.PhysMeasID = pmum.PhysMeasID where PhysMeasName=@PhysMeasName and (PhysMeasType=2 or PhysMeasType=3)",
                                                this.sqlConnGlobal);
                cmd.Parameters.AddWithValue("@PhysMeasName", PhysMeasName);
                if (this.sqlRdr != null) this.sqlRdr.Close();

                // Creates the DataReader and selects the data
                this.sqlRdr = cmd.ExecuteReader();

                if (this.sqlRdr.HasRows)
                {
                    //read the record
                    this.sqlRdr.Read();
                    MUId = this.sqlRdr.GetInt32(0);
                }
                else
                    MUId = 0;

            }

            catch
            {
                MUId = 0;
            }
            this.sqlRdr.Close();
            return MUId;
        }

        /// <summary>
        /// Like the name-to-unit lookup, but it returns the PhysMeasID. It does not open
        /// sqlConnGlobal itself, so it needs the connection left open by UserControl_Loaded;
        /// otherwise the catch yields 0.
        /// </summary>
        private int GetPhysMeasIdFromPhysMeasName(string PhysMeasName)
        {
            int PhysMeasId;
            try
            {
                SqlCommand cmd = new SqlCommand("select PhysMeasID from " + Step1.databaseName + ".dbo.tbPhysicalMeas pm where PhysMeasName=@PhysMeasName and (PhysMeasType=2 or PhysMeasType=3)",
                                                this.sqlConnGlobal);
                cmd.Parameters.AddWithValue("@PhysMeasName", PhysMeasName);

                if (this.sqlRdr != null) this.sqlRdr.Close();

                // Creates the DataReader and selects the data
                this.sqlRdr = cmd.ExecuteReader();

                if (this.sqlRdr.HasRows)
                {
                    //read the record
                    this.sqlRdr.Read();
                    PhysMeasId = this.sqlRdr.GetInt32(0);
                }
                else
                    PhysMeasId = 0;

            }

            catch
            {
                PhysMeasId = 0;
            }
            this.sqlRdr.Close();
            return PhysMeasId;
        }

        /// <summary>
        /// Returns the names of every unit linked to a physical measure id through tbPhysicalMeasUM
        /// and tbUM, in server order. It uses its own connection so that FillGrid can call it while
        /// sqlRdr still holds sqlConnGlobal. On a failure it returns whatever names were read
        /// before the error, possibly none.
        /// </summary>
        public List<string> FillUMis(int physMeasID)
        {
            List<string> localList = new List<string>();
            localList.Clear();
            try
            {
                using SqlConnection conn = new SqlConnection();
                conn.ConnectionString = Step2.connectionString;
                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                // creates the select command
                SqlCommand cmd = new SqlCommand("select pm.PhysMeasID, pmum.UmID, um.UmName from "+Step1.databaseName+".dbo.tbPhysicalMeas pm join "+Step1.databaseName+".dbo.tbPhysicalMeasUM pmum on pm.PhysMeasID = pmum.PhysMeasID join "+Step1.databaseName+".dbo.tbUM um on pmum.UmID = um.UmID where pm.PhysMeasID="+physMeasID.ToString(), conn);
                using SqlDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    localList.Add(reader.GetString(2));
                }
                reader.Close();
                conn.Close();
            }
            catch (Exception e)
            {
                string str = e.Message;
            }
            return localList;
        }

        /// <summary>
        /// Lists the physical measures environmental measures may use, types 2 and 3.
        /// </summary>
        private void FillPhysicMeas()
        {
            // There is no catch here. A failure propagates to UserControl_Loaded, which shows the
            // step initialization error.
            if (this.sqlConnGlobal.State == ConnectionState.Closed)
                this.sqlConnGlobal.Open();

            SqlCommand cmd = new SqlCommand("select PhysMeasName from " + Step1.databaseName + ".dbo.tbPhysicalMeas where PhysMeasType=2 or PhysMeasType=3", this.sqlConnGlobal);
            if (this.sqlRdr != null) this.sqlRdr.Close();
            this.sqlRdr = cmd.ExecuteReader();
            // The list is cleared only after ExecuteReader succeeds, so a failing query leaves the
            // previous names in place.
            this.physMeasureList.Clear();
            while (this.sqlRdr.Read())
                this.physMeasureList.Add(this.sqlRdr.GetString(0));
            this.sqlRdr.Close();
        }

        /// <summary>
        /// Loads tbMeasures into the grid, turning the ids Save writes back into the names the grid
        /// shows (units of type 0, as TableView_CellValueChanged sets them), and shows the save
        /// buttons. The tag and physical measure columns offer the project's tags and physical
        /// measures.
        /// </summary>
        private void FillGrid()
        {
            // isLoading is set before the list is cleared and refilled, and reset in finally, so
            // the collection handler works again even after a failed load.
            this.isLoading = true;
            try
            {
                if (this.sqlConnGlobal.State == ConnectionState.Closed)
                    this.sqlConnGlobal.Open();

                SqlCommand cmd = new SqlCommand("select MeasureID, MeasureName, MeasureDescr, UmID, TagName, PhysMeasID from " + Step1.databaseName + ".dbo.tbMeasures order by MeasureID", this.sqlConnGlobal);
                if (this.sqlRdr != null) this.sqlRdr.Close();
                this.sqlRdr = cmd.ExecuteReader();
                measureList.Clear();
                while (this.sqlRdr.Read())
                {
                    // Read once into a local because it feeds both the physical measure name and
                    // the row's unit list.
                    int physMeasID = this.sqlRdr.GetInt32(5);
                    measureList.Add(new Measure
                    {
                        MeasureID = this.sqlRdr.GetInt32(0),
                        MeasureName = this.sqlRdr.GetString(1),
                        MeasureDescription = this.sqlRdr.GetString(2),
                        MeasureMU = UnitMeasConv.GetUnitMeasName(this.sqlRdr.GetInt32(3), 0),
                        MeasureTag = this.sqlRdr.GetString(4),
                        MeasurePhysical = PhysMeasConv.GetPhysMeasName(physMeasID),
                        muList = FillUMis(physMeasID)
                    });
                }
                this.sqlRdr.Close();
                this.cbTag.EditSettings = new DevExpress.Xpf.Editors.Settings.ComboBoxEditSettings { ItemsSource = this.tagList };
                this.cbPhysMeas.EditSettings = new DevExpress.Xpf.Editors.Settings.ComboBoxEditSettings { ItemsSource = this.physMeasureList };
                // Setting ItemsSource to null first makes the grid rebind even when measureList is
                // the instance already bound.
                this.dgMeasures.ItemsSource = null;
                this.dgMeasures.ItemsSource = measureList;
                this.spButtonSave.Visibility = System.Windows.Visibility.Visible;
            }
            finally
            {
                this.isLoading = false;
            }
        }
        private void btSaveChanges_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        /// <summary>
        /// Validates and writes rows one at a time on the shared connection. An id already present
        /// in tbMeasures is updated; any other id is inserted with its client-assigned value. Name,
        /// description and tag are passed as parameters, while UmID and PhysMeasID come from the
        /// converters by name. A row with no tag, no name or an empty physical measure string
        /// throws. The catch then shows an error and returns false, and rows written before that
        /// row stay written.
        /// </summary>
        public bool Save()
        {
            try
            {

                if (this.sqlConnGlobal.State == ConnectionState.Closed)
                    this.sqlConnGlobal.Open();

                SqlCommand cmd;

                foreach (Measure m in Step5.measureList)
                {
                    if (m.MeasurePhysical == "" || m.MeasureTag == null || m.MeasureTag.Length == 0 || m.MeasureName == null || m.MeasureName.Length == 0)
                        throw new Exception();
                    // IsMeasIDExisting returns false on any error, so a failed check leads to an
                    // insert attempt.
                    if (IsMeasIDExisting(m.MeasureID))
                    {
                        cmd = new SqlCommand("update " + Step1.databaseName + ".dbo.tbMeasures set MeasureDescr=@MeasureDescr" +
                                                                                                ", MeasureName=@MeasureName" +
                                                                                                ", UmID=" + UnitMeasConv.GetUnitMeasID(m.MeasureMU).ToString() +
                                                                                                ", TagName=@TagName" +
                                                                                                ", PhysMeasID=" + PhysMeasConv.GetPhysMeasID(m.MeasurePhysical).ToString() +
                                                                                                " where MeasureID = " +m.MeasureID.ToString(),
                                                        this.sqlConnGlobal);
                        // A missing description is stored as an empty string, because FillGrid
                        // reads this column with GetString, which throws on DBNull.
                        cmd.Parameters.AddWithValue("@MeasureDescr", m.MeasureDescription ?? string.Empty);
                        cmd.Parameters.AddWithValue("@MeasureName", m.MeasureName);
                        cmd.Parameters.AddWithValue("@TagName", m.MeasureTag);
                        cmd.ExecuteNonQuery();
                        m.isDirty = false;
                    }
                    else
                    {
                        cmd = new SqlCommand("insert into " + Step1.databaseName + ".dbo.tbMeasures (MeasureID,MeasureName,MeasureDescr,UmID,TagName, PhysMeasID) "+
                                                            "values(" + m.MeasureID.ToString() + "," +
                                                                "@MeasureName," +
                                                                "@MeasureDescr," +
                                                                UnitMeasConv.GetUnitMeasID(m.MeasureMU).ToString() + " ," +
                                                                "@TagName," +
                                                                PhysMeasConv.GetPhysMeasID(m.MeasurePhysical).ToString() +
                                                            ")", this.sqlConnGlobal);
                        cmd.Parameters.AddWithValue("@MeasureName", m.MeasureName);
                        cmd.Parameters.AddWithValue("@MeasureDescr", m.MeasureDescription ?? string.Empty);
                        cmd.Parameters.AddWithValue("@TagName", m.MeasureTag);
                        cmd.ExecuteNonQuery();
                        m.isDirty = false;
                    }
                }
                // The dirty flag is cleared only once every row is written, so a failure on a
                // later row keeps the unsaved-changes prompt.
                this.HasDirtyData = false;
                // A successful save lets the wizard move past this step.
                this.CanExecuteNext = true;
                ((TableView)this.dgMeasures.View).NewItemRowPosition = NewItemRowPosition.Bottom;
                return true;
            }
            catch (Exception ex)
            {
                string str = ex.Message;
                Step1.wizShowErr(Properties.Resources.Error_in_update_a_measure);
                return false;
            }
        }

        /// <summary>
        /// Deletes the tbMeasures row with this id immediately; an id with no row deletes nothing.
        /// Errors are reported with the same message Save uses. It is reached from the collection's
        /// Remove handler, so deleting a row in the grid takes effect even if the user never saves.
        /// </summary>
        private void DeleteMeasure(int MeasID)
        {
            try
            {
                if (this.sqlConnGlobal.State == ConnectionState.Closed)
                    this.sqlConnGlobal.Open();

                SqlCommand cmd;
                cmd = new SqlCommand("delete from " + Step1.databaseName + ".dbo.tbMeasures where MeasureID = " + MeasID.ToString(),this.sqlConnGlobal);
                        cmd.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                string str = ex.Message;
                Step1.wizShowErr(Properties.Resources.Error_in_update_a_measure);
            }
        }

        /// <summary>
        /// Checks only whether tbMeasures holds the id, so HasRows is enough and no row is read.
        /// Any exception gives false.
        /// </summary>
        private bool IsMeasIDExisting(int MeasID)
        {
            try
            {

                if (this.sqlConnGlobal.State == ConnectionState.Closed)
                    this.sqlConnGlobal.Open();


                // creates the select command
                SqlCommand cmd = new SqlCommand("select MeasureID from " + Step1.databaseName +".dbo.tbMeasures where MeasureID=" + MeasID.ToString(),this.sqlConnGlobal);
                if (this.sqlRdr != null) this.sqlRdr.Close();
                // Creates the DataReader and selects the data
                this.sqlRdr = cmd.ExecuteReader();

                if (this.sqlRdr.HasRows)
                {
                    this.sqlRdr.Close();
                    return true;
                }
                else
                {
                    this.sqlRdr.Close();
                    return false;
                }
            }

            catch
            {
                return false;
            }

        }
        /// <summary>
        /// Runs each time the control loads and does nothing while Step2 has no connection string.
        /// Otherwise it reopens sqlConnGlobal with that string, closing it first if it is already
        /// open, so a changed connection takes effect. It then passes the same string to both
        /// converters.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(Step2.connectionString))
                {

                    if (this.sqlConnGlobal.State == ConnectionState.Closed)
                    {
                        this.sqlConnGlobal.ConnectionString = Step2.connectionString;
                        this.sqlConnGlobal.Open();
                    }
                    else
                    {
                        this.sqlConnGlobal.Close();
                        this.sqlConnGlobal.ConnectionString = Step2.connectionString;
                        this.sqlConnGlobal.Open();
                    }

                    PhysMeasConv.ConnectionString = Step2.connectionString;
                    UnitMeasConv.ConnectionString = Step2.connectionString;
                    try
                    {
                        // The choice lists are rebuilt only when empty or after a project change.
                        // The grid is reloaded from the database on every load, so in-memory edits
                        // that were never saved are replaced.
                        if (this.tagList.Count == 0 || projectChanged)
                        {
                            this.tagList.Clear();

                            foreach (tagClass t in Step1.tagList)
                            {
                                // Fill the tag list
                                if (!t.useShared)  // skip the shared tags
                                    this.tagList.Add(t.tagFullName); // add the tag
                            }
                            this.tagList.Sort();
                        }
                        if (this.physMeasureList.Count == 0 || projectChanged) this.FillPhysicMeas();

                        FillGrid();
                        ((TableView)this.dgMeasures.View).NewItemRowPosition = NewItemRowPosition.Bottom;
                        projectChanged = false;
                    }
                    catch
                    {
                        // A failure while filling the lists or the grid shows the initialization
                        // error, and CanExecuteNext is still set afterwards.
                        Step1.wizShowErr(Properties.Resources.Error_in_step_initialize__May_be_error_in_database_management);

                    }
                    this.CanExecuteNext = true;
                }
            }
            catch (Exception ex)
            {
                // Failures outside the inner block, such as opening the connection, show the raw
                // exception message.
                Step1.wizShowErr(ex.Message);

            }
        }

        private void btDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The row handle is turned into the list index, as they differ once the grid is
                // sorted or filtered. RemoveAt raises CollectionChanged, which deletes the measure
                // from the database.
                if (Step1.wizShowYesNo(Properties.Resources.You_are_deleting_a_measure__Do_you_confirm_) == CustomDialogResults.Yes)
                    measureList.RemoveAt(dgMeasures.GetListIndexByRowHandle(dgMeasures.View.FocusedRowData.RowHandle.Value));
            }
            catch (Exception ex)
            {
                string str = ex.Message;
            }
        }

        private void TableView_RowUpdated(object sender, DevExpress.Xpf.Grid.RowEventArgs e)
        {
        }

        /// <summary>
        /// Only the physical measure column is handled, and it is recognized by its localized
        /// header text. Choosing a physical measure sets the row's unit to the name of that
        /// measure's first linked unit and replaces the unit choices. Both lookups go by the chosen
        /// name.
        /// </summary>
        private void TableView_CellValueChanged(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            try
            {

                if (e.Column.Header.ToString() == Properties.Resources.Physical_Measure)
                {

                    ((Measure)e.Row).MeasureMU = UnitMeasConv.GetUnitMeasName(GetMUIdFromPhysMeasName(e.Value.ToString()), 0);
                    ((Measure)e.Row).muList = FillUMis(GetPhysMeasIdFromPhysMeasName(e.Value.ToString()));
                }
            }
            catch (Exception ex)
            {
                string str = ex.Message;
            }

        }

        /// <summary>
        /// Marks the step dirty as soon as a cell value starts changing, so SaveDirtyData will
        /// prompt. Row deletions are written at once and do not set this flag.
        /// </summary>
        private void TableView_CellValueChanging(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            this.HasDirtyData = true;
        }

    }

}
