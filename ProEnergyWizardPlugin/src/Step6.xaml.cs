/*
 * Lets the user view and edit, per contract, which time slot applies to each hour of each weekday
 * and of holidays, using SQL Server tables in the database named by Step1.databaseName. When the
 * control loads, it opens sqlConnGlobal with Step2's connection string and lists the contracts.
 * Choosing a contract looks up its ID and slot names, and FillCalendar turns its calendar rows
 * into the eight Calendar rows bound to the grid. Saving maps each cell's slot name back to a
 * TimeSlotID through DecodeTimeSlotName, which runs on a second connection, and writes all 192
 * day-hour cells in one transaction. The one shared reader field is closed before every new query,
 * because a connection without multiple active result sets accepts only one open reader.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Grid;
using Utilities;

namespace ProEnergyWizardPlugin
{
    /// <summary>
    /// Interaction logic for Step6.xaml
    /// </summary>
    public partial class Step6 : StepBase, IWizardElement
    {
        public static string databaseName;
        public System.Xml.XmlDocument xmlMovUFUA;
        /// <summary>
        /// Rows bound to dgCalendar, eight after a load: index 0 to 6 hold Monday to Sunday and
        /// index 7 holds holidays. The save relies on this order and writes row i as
        /// TimeslotWeekday i + 1.
        /// </summary>
        public static List<Calendar> TSList;

        /// <summary>
        /// The single reader used by every query in this class, on either connection. Each method
        /// closes whatever it holds before calling ExecuteReader, since an open reader blocks both
        /// a second reader and ExecuteNonQuery on the same connection.
        /// </summary>
        private SqlDataReader sqlRdr;
        /// <summary>
        /// ID of the contract picked in cbContracts, set in cbContracts_SelectionChanged.
        /// FillCalendar, the save and every slot lookup filter on it.
        /// </summary>
        private int contractIDSelected;
        /// <summary>
        /// Buffer for one day's 24 slot names, indexed by hour. FillCalendar refills it for each
        /// day before building that day's Calendar row.
        /// </summary>
        private string[] ts;
        /// <summary>
        /// Slot names of the selected contract in TimeSlotID order. It is the item list of every
        /// hour column's combo box editor, so the editors offer the contract's own slots.
        /// </summary>
        private List<string> TimeSlotsList;
        /// <summary>
        /// Main connection, used for the contract, slot and calendar reads and for the save
        /// transaction. It gets its connection string in UserControl_Loaded.
        /// </summary>
        private SqlConnection sqlConnGlobal;
        /// <summary>
        /// Separate connection used only by DecodeTimeSlotName, so slot lookups can run while the
        /// save transaction is open on sqlConnGlobal.
        /// </summary>
        private SqlConnection sqlConn6;
       
        #region Init and execute the step

        public Step6()
        {
            InitializeComponent();

            // TSList is static, so this replaces the list for the whole class. The grid is bound
            // to the new list only when FillCalendar runs.
            Step6.TSList = new List<Calendar>();
            this.TimeSlotsList = new List<string>();

            this.ts = new string[24];
            this.txDay.Header = Properties.Resources.Day_Hour;
            // Both connections start without a connection string. UserControl_Loaded and
            // DecodeTimeSlotName assign Step2.connectionString before opening them.
            this.sqlConnGlobal = new SqlConnection();
            this.sqlConn6 = new SqlConnection();
        }

        /// <summary>  
        /// Execute step 
        /// </summary>    
        /// <returns>true: error, false: ok</returns>       
        public bool Execute()
        {
            bool goOut = false;
            try
            {
            }
            catch (Exception ex)
            {
                string err = ex.Message;
                goOut = true;
            }

            return goOut;
        }

 
        #endregion

        #region Contracts

        /// <summary>
        /// Fills cbContracts with every contract name and selects the first one, which loads that
        /// contract's calendar. Errors are shown through Step1.wizShowErr and are not rethrown.
        /// </summary>
        private void  FillContracts()
        {
            try
            {
                if (this.sqlConnGlobal.State == ConnectionState.Closed)
                    this.sqlConnGlobal.Open();

                SqlCommand dataComm = new SqlCommand("select ContractName from "+Step1.databaseName+".dbo.tbContracts", this.sqlConnGlobal);

                // Clearing the items also clears the selection. The later SelectedIndex = 0 is
                // therefore a real change and raises SelectionChanged, even when the first
                // contract was selected before.
                this.cbContracts.Items.Clear();
                if (this.sqlRdr != null)
                    this.sqlRdr.Close();

                // read over file
                this.sqlRdr = dataComm.ExecuteReader();

                while (this.sqlRdr.Read())
                {
                    this.cbContracts.Items.Add(this.sqlRdr.GetString(0));

                }

                // The old calendar rows are dropped before a contract is selected. With no
                // contracts nothing gets selected, so the list stays empty.
                Step6.TSList.Clear();

                
                // SelectionChanged runs synchronously here while this method's reader is still
                // open. The handler closes that reader before running its own query.
                if (this.cbContracts.Items.Count > 0)
                    this.cbContracts.SelectedIndex = 0;

            }
            catch (Exception ex)
            {
                string str = ex.Message;
                Step1.wizShowErr(Properties.Resources.Error_in_managing_a_contract);
            }

            // Runs on both the normal path and the error path, so a reader left open by a failed
            // read does not block the next query on sqlConnGlobal.
            if (this.sqlRdr != null)
                this.sqlRdr.Close();
        }

        /// <summary>
        /// Loads the picked contract: its ID, then its slot names in TimeSlotID order, then its
        /// calendar through FillCalendar. The grid is hidden first and shown again only when all of
        /// this succeeds. On an error or an unknown name it stays hidden rather than showing
        /// another contract's rows.
        /// </summary>
        private void cbContracts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.cbContracts.SelectedIndex >= 0)
            {
                try
                {
                    this.spCalendarGrid.Visibility = System.Windows.Visibility.Hidden;


                    if (this.sqlConnGlobal.State == ConnectionState.Closed)
                        this.sqlConnGlobal.Open();

                    // Only the name is a parameter. If several contracts share a name, only the
                    // first row returned is read.
                    SqlCommand dataComm = new SqlCommand("select ContractID from " + Step1.databaseName + ".dbo.tbContracts where ContractName=@ContractName", this.sqlConnGlobal);
                    dataComm.Parameters.AddWithValue("@ContractName", this.cbContracts.SelectedItem.ToString());

                    if (this.sqlRdr != null)
                        this.sqlRdr.Close();

                    // read over file
                    this.sqlRdr = dataComm.ExecuteReader();

                    if (this.sqlRdr.HasRows)
                    {
                        this.sqlRdr.Read();

                        // GetInt16 does no conversion, so ContractID must be a smallint column.
                        // Any other type throws and ends up in the catch below.
                        this.contractIDSelected = this.sqlRdr.GetInt16(0);

                        // Closed before the next ExecuteReader on the same connection, which would
                        // fail while this reader is open.
                        this.sqlRdr.Close();

                        // read timeslot according to the contract
                        dataComm = new SqlCommand("select TimeSlotName from " + Step1.databaseName + ".dbo.tbTimeSlots where ContractID = " + this.contractIDSelected.ToString() + " order by TimeSlotID", this.sqlConnGlobal);

                        // The list instance is kept and cleared in place, because FillCalendar
                        // hands this same instance to each hour column's editor.
                        this.TimeSlotsList.Clear();

                        // read over file
                        this.sqlRdr = dataComm.ExecuteReader();

                        while (this.sqlRdr.Read())
                        {
                            this.TimeSlotsList.Add(this.sqlRdr.GetString(0));
                        }


                        this.FillCalendar();

                    

                        this.spCalendarGrid.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                catch (Exception ex)
                {
                    string str = ex.Message;
                    Step1.wizShowErr(Properties.Resources.Error_in_managing_a_contract);
                }
            }

            this.sqlRdr.Close();
        }

        /// <summary>
        /// Loads the selected contract's week from tbTimeslotsCalendar into TSList, one row per day
        /// (1..7 Monday..Sunday, 8 holidays) with each hour's slot name; an hour whose slot is not
        /// found is left empty. Each hour's cell offers the contract's slot names.
        /// </summary>
        private void FillCalendar()
        {
            if (this.sqlRdr != null)
                this.sqlRdr.Close();

            // The join matches on both TimeSlotID and ContractID, so a slot ID that exists only
            // under another contract counts as not found. Only the contract ID is passed as a
            // parameter.
            SqlCommand dataComm = new SqlCommand("select c.TimeslotWeekday, c.TimeslotHour, ts.TimeSlotName from " + Step1.databaseName + ".dbo.tbTimeslotsCalendar c " +
                                                 "left join " + Step1.databaseName + ".dbo.tbTimeSlots ts on ts.TimeSlotID = c.TimeSlotID and ts.ContractID = c.ContractID " +
                                                 "where c.ContractID = @ContractID", this.sqlConnGlobal);
            dataComm.Parameters.AddWithValue("@ContractID", this.contractIDSelected);

            // Indexed as [day - 1, hour]; entries never set stay null and become "" below. With
            // rows (3, 14, "Peak") and (8, 0, "Off"), week[2,14] holds "Peak" and week[7,0] holds
            // "Off".
            string[,] week = new string[8, 24];
            this.sqlRdr = dataComm.ExecuteReader();
            while (this.sqlRdr.Read())
            {
                // Convert.ToInt32 accepts any integer column type here, unlike the GetInt16 calls
                // used for the IDs.
                int day = Convert.ToInt32(this.sqlRdr.GetValue(0));
                int hour = Convert.ToInt32(this.sqlRdr.GetValue(1));
                // Rows with a day outside 1..8, an hour outside 0..23 or a null name are skipped,
                // so stray data cannot index past the array. If two rows share a day and hour, the
                // one read later wins.
                if (day >= 1 && day <= 8 && hour >= 0 && hour <= 23 && !this.sqlRdr.IsDBNull(2))
                    week[day - 1, hour] = this.sqlRdr.GetString(2);
            }
            this.sqlRdr.Close();

            Step6.TSList.Clear();
            // Exactly eight rows are built even when the contract has no calendar rows, so the
            // save loop over indexes 0..7 always finds its rows.
            for (int day = 1; day <= 8; day++)
            {
                for (int hour = 0; hour <= 23; hour++)
                    this.ts[hour] = week[day - 1, hour] ?? "";
                Step6.TSList.Add(new Calendar(this.getDayName(day), this.ts));
            }

            // Every column except the day label gets a new combo box editor that lists the current
            // contract's slot names.
            foreach (GridColumn column in this.dgCalendar.Columns)
                if (column != this.txDay)
                    column.EditSettings = new DevExpress.Xpf.Editors.Settings.ComboBoxEditSettings { ItemsSource = this.TimeSlotsList };
            // Setting the source to null first makes the grid rebind. TSList is the same list
            // object each time, so assigning it again alone would not register as a change.
            this.dgCalendar.ItemsSource = null;
            this.dgCalendar.ItemsSource = Step6.TSList;
        }


        /// <summary>
        /// Writes the whole grid back for the selected contract after a yes/no confirmation. Each
        /// of the 8 rows times 24 hours becomes one UPDATE of the matching tbTimeslotsCalendar row.
        /// All of them run inside one transaction, so either every cell is saved or none is.
        /// </summary>
        private void btSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Wizard is waiting for the user action
            if (Step1.wizShowYesNo(Properties.Resources.Are_you_sure_to_update_this_calendar_) != UIMsgBoxAlertService.ComponentService.CustomDialogResults.Yes)
                return;


            using (new WaitCursor())
            {
                if (this.sqlConnGlobal.State == ConnectionState.Closed)
                    this.sqlConnGlobal.Open();
                
                SqlCommand sqlComm;
                // The transaction is begun before the try so the catch can roll it back. Every
                // command on this connection must then carry the transaction, because SqlClient
                // rejects commands that lack it while one is pending.
                SqlTransaction sqlTran = this.sqlConnGlobal.BeginTransaction();

                try
                {
                    // Row i of TSList is stored as TimeslotWeekday i + 1, so i = 7, the holidays
                    // row, writes weekday 8.
                    for (int i = 0; i <= 7; i++)
                    {
                        // The slot ID is looked up for each cell on sqlConn6 and written into the
                        // statement text; a name with no slot for the contract gives -1, which is
                        // written as is. Only existing rows are updated, so a day and hour with no
                        // calendar row is not inserted. Example: for i = 0 and TS0 naming a slot
                        // with ID 2, this sets TimeSlotID=2 for weekday 1, hour 0.
                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS0, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 0", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        // The same statement repeats for hours 1 to 23, each reading the Calendar
                        // property whose number matches TimeslotHour.
                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS1, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 1", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS2, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 2", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS3, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 3", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS4, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 4", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS5, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 5", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS6, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 6", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS7, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 7", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS8, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 8", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS9, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 9", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS10, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 10", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS11, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 11", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS12, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 12", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS13, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 13", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS14, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 14", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS15, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 15", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS16, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 16", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS17, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 17", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS18, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 18", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS19, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 19", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS20, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 20", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS21, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 21", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS22, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 22", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();

                        sqlComm = new SqlCommand("update " + Step1.databaseName + ".dbo.tbTimeslotsCalendar  set TimeSlotID=" + DecodeTimeSlotName(Step6.TSList[i].TS23, this.contractIDSelected) + " where ContractID=" + this.contractIDSelected + " and TimeslotWeekday=" + (i + 1) + " and TimeslotHour = 23", this.sqlConnGlobal);
                        sqlComm.Transaction = sqlTran;
                        sqlComm.ExecuteNonQuery();
                    }

                    // Reached only after all 192 updates have succeeded.
                    sqlTran.Commit();

                    // The next step is enabled only after a successful commit.
                    this.CanExecuteNext = true;
                }
                catch (Exception ex)
                {
                    string str = ex.Message;

                    // Undoes every update already made in this save, so the stored calendar stays
                    // as it was before the click.
                    sqlTran.Rollback();

                    // Set the cursor type back to default
                    this.Cursor = Cursors.Arrow;
                    Step1.wizShowErr(Properties.Resources.Error_in_updating_the_calendar);
                    // Leaves without touching CanExecuteNext, so a failed save does not enable the
                    // next step.
                    return;
                }
            }

        }

        /// <summary>
        /// Return Timeslot Id
        /// </summary>
        private int DecodeTimeSlotName(string Name, int contractID)
        {
            // The lookup uses its own connection, not sqlConnGlobal. While Save has a transaction
            // open on sqlConnGlobal, a command there would need that transaction. This lookup runs
            // outside it and sees only committed slot rows. The connection string is set only when
            // the connection is closed, because it cannot be changed while open; UserControl_Loaded
            // closes it so a changed database configuration is used.
            if (this.sqlConn6.State == ConnectionState.Closed)
            {
                this.sqlConn6.ConnectionString = Step2.connectionString;
                this.sqlConn6.Open();
            }

            int idTS;

            // Example: for Name "Peak" and a contract whose tbTimeSlots row named "Peak" has
            // TimeSlotID 2, the query returns 2. Only the name is a parameter; the contract ID is
            // an int written into the text.
            SqlCommand dataComm = new SqlCommand("select ts.TimeSlotID from " + Step1.databaseName + ".dbo.tbTimeSlots ts where ts.ContractID=" + contractID.ToString() + " and ts.TimeSlotName=@TimeSlotName", this.sqlConn6);
            // A null cell becomes an empty string, because SqlClient treats a parameter whose
            // value is null as not supplied and rejects the command.
            dataComm.Parameters.AddWithValue("@TimeSlotName", Name ?? string.Empty);

            // The reader field is shared with the other methods, so any reader it still holds is
            // closed first.
            if (this.sqlRdr != null)
                this.sqlRdr.Close();

            // read over file
            this.sqlRdr = dataComm.ExecuteReader();

            // With no matching slot the method returns -1. If one contract has duplicate slot
            // names, only the first row returned is read.
            if (this.sqlRdr.HasRows)
            {
                this.sqlRdr.Read();

                // Like ContractID, TimeSlotID is read with GetInt16 and must be a smallint column.
                idTS = this.sqlRdr.GetInt16(0);
            }
            else
                idTS = -1;

            // Closed on both outcomes so the next lookup, one per grid cell during a save, can
            // open its reader on sqlConn6.
            this.sqlRdr.Close();

            return idTS;
        }

        #endregion

        #region Windows

        // Event for initializing the Step when it is enabled
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Check if a database configuration is done
            if (!string.IsNullOrEmpty(Step2.connectionString))
            {
                try
                {
                    // The connection is always reopened with the current connection string. Step2
                    // may have changed it since the last load, and ConnectionString can only be
                    // set while the connection is closed. The slot lookup connection is closed so
                    // it reopens with the current string too.
                    this.sqlConn6.Close();
                    // Both branches leave the connection open on the current string. A closed
                    // connection is simply given the string, and an open one is closed first.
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

                    // Loads the contract list, which in turn selects the first contract and fills
                    // the grid. Its own errors are shown inside it and do not reach the catch
                    // below.
                    this.FillContracts();

                    // Set even when the contract load reported an error, since FillContracts
                    // handles its own exceptions.
                    this.CanExecuteNext = true;
                }
                catch
                {
                    // Only failures in setting up the connections arrive here, and CanExecuteNext
                    // is left unchanged.
                    Step1.wizShowErr(Properties.Resources.Error_in_step_initialize__May_be_error_in_database_management);
                }
            }

        }

        /// <summary>
        /// Maps the calendar day numbers 1..8 to localized row labels, with 8 as the holiday row.
        /// Any other number yields an empty label; FillCalendar calls this only with 1..8.
        /// </summary>
        private string getDayName(int dayNumber)
        {
            switch (dayNumber)
            {
                case 1:
                    return Properties.Resources.Monday;
                case 2:
                    return Properties.Resources.Tuesday;
                case 3:
                    return Properties.Resources.Wednesday;
                case 4:
                    return Properties.Resources.Thursday;
                case 5:
                    return Properties.Resources.Friday;
                case 6:
                    return Properties.Resources.Saturday;
                case 7:
                    return Properties.Resources.Sunday;
                case 8:
                    return Properties.Resources.Holyday;
                default:
                    return "";
            }

        }

        #endregion

        /// <summary>
        /// Raised when an edited grid row is posted. It marks the step as having unsaved changes,
        /// and this is the only place in this class that sets HasDirtyData.
        /// </summary>
        private void TableView_RowUpdated(object sender, RowEventArgs e)
        {
            this.HasDirtyData = true;
        }
    }
}
