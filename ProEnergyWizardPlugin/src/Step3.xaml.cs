/*
 * Lets the user pick or create a contract, edit its time slots in a grid, and choose the currency
 * shown beside slot costs. Everything is stored in SQL Server tables named from
 * Step1.databaseName, reached over the connection string set by Step2. One connection and one
 * shared data reader serve every query, so each query closes the previous reader first. Selecting
 * a contract looks up its ID and reloads the grid. Rows added in the grid get IDs at once and
 * removed rows are deleted from the database at once, while other edits are written only by the
 * save-changes button.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using WizardSettings.WizardService;
using System.Windows;
using WizardPluginHelpers;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using Utilities;
using System.Collections.Specialized;
using System.Globalization;
using System.Data;
using ProEnergyWizardPlugin.ComponentService;

namespace ProEnergyWizardPlugin
{
    public partial class Step3 : StepBase, IWizardElement
    {
        #region CLASS FIELDS

        /// <summary>
        /// Shared by every query method. Each one closes the previous reader before opening a new
        /// one, because a SqlConnection allows only one open data reader at a time unless multiple
        /// active result sets are enabled. Several methods return with it still open, and the next
        /// query closes it.
        /// </summary>
        SqlDataReader sqlRdr;
        /// <summary>
        /// ID of the contract whose slots are in the grid. It is set from the combo selection or to
        /// the ID of a newly inserted contract, and saves, deletes and calendar checks use it. It
        /// keeps its last value while the combo has no selection.
        /// </summary>
        int contractIDSelected;
        /// <summary>
        /// Rows shown in the grid. Its CollectionChanged handler gives rows the user adds an ID
        /// straight away and deletes removed rows from the database, except while isLoading is set.
        /// </summary>
        ObservableCollection<TimeSlot> timeSlotList;
        /// <summary>
        /// Unit name of the selected contract, read through its meters by FillTimeSlots and
        /// appended after the currency symbol in each row's unit label. It is empty when the
        /// contract has no meters or no slots.
        /// </summary>
        string tsUmis;
        /// <summary>
        /// Single connection for the whole step. Its connection string is assigned in
        /// UserControl_Loaded, and other methods reopen it when they find it closed.
        /// </summary>
        SqlConnection sqlConnGlobal;
        /// <summary>
        /// True while FillGrid rebuilds timeSlotList, so rows read from the database are not given
        /// new IDs by the CollectionChanged handler.
        /// </summary>
        bool isLoading;
        /// <summary>
        /// Maps ISO currency codes to the first RegionInfo found for each code, kept sorted by
        /// code. It is built once in UserControl_Loaded and used to turn a selected code into a
        /// symbol.
        /// </summary>
        SortedDictionary<string, RegionInfo> currenciesDictionary;

        #endregion CLASS FIELDS

        #region CLASS CONSTRUCTOR
        /// <summary>
        /// Time slots control
        /// </summary>
        public Step3()
        {
            //initialize wizard step
            this.InitializeComponent();

            //Initializes values
            currenciesDictionary = new SortedDictionary<string, RegionInfo>();
            // The new-contract panel stays hidden until the add button shows it.
            spAddContract.Visibility = Visibility.Hidden;
            timeSlotList = new ObservableCollection<TimeSlot>();
            // Subscribed before any load, so every later Add or Remove on the list passes through
            // the handler.
            timeSlotList.CollectionChanged += new NotifyCollectionChangedEventHandler(TimeSlotList_CollectionChanged);
            sqlConnGlobal = new SqlConnection();
            isLoading = false;
        }
        /// <summary>
        /// Handles only Add and Remove. Clear raises Reset, which matches neither branch, so
        /// clearing the list never touches the database. Add reads the row at e.NewStartingIndex
        /// because the new row is already in the list when the event fires.
        /// </summary>
        private void TimeSlotList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // During FillGrid the list is refilled from the database, and those rows must keep
            // their stored IDs and their editable new cost.
            if (!isLoading)
            {
                // A row the user adds gets an ID above every ID in the table and in the grid, or 0
                // if that lookup fails. Its unit label joins the selected currency symbol and
                // tsUmis: a code whose symbol is '€' and a unit 'kWh' give '€ / kWh'. The current
                // culture's symbol is used when the combo's value is not a string. Its new cost is
                // not editable, unlike rows loaded by FillGrid. On Remove, the row's stored record
                // is deleted at once.
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    //Get new time slot ID
                    timeSlotList[e.NewStartingIndex].TimeSlotID = GetNewIdForTimeSlot();

                    //Load time slot umis with Metric from contract context           
                    timeSlotList[e.NewStartingIndex].TimeSlotUMis = (cbCurrency.SelectedValue is string code ? currenciesDictionary[code].CurrencySymbol : CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol) + " / " + tsUmis;

                    //set time slot new cost not editable
                    timeSlotList[e.NewStartingIndex].NewCostEditable = false;
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    //Delete selected time slot
                    DeleteTimeSlot(((TimeSlot)e.OldItems[0]).TimeSlotID);
                }
            }
        }
        #endregion CLASS CONSTRUCTOR
        #region CLASS METHODS
        /// <summary>
        /// Execute: executes the code
        /// </summary>
        /// <returns>returns bool value</returns>
        public bool Execute()
        {
            // The try block only returns false, so every call returns false.
            try
            {
                return false;
            }
            catch (Exception exc)
            {
                string msg = exc.Message;
                return true;
            }
        }

        /// <summary>
        /// Turns the chosen contract name into its ContractID and reloads the grid for it. A
        /// negative index, raised when the items are cleared, is ignored. If the name matches no
        /// row, contractIDSelected and the grid keep their previous contents.
        /// </summary>
        private void cbContracts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbContracts.SelectedIndex >= 0)
            {
                try
                {
                    //Open connection if this is closed
                    if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();

                    //Get ContractID selected
                    SqlCommand cmd = new SqlCommand("select ContractID from " + Step1.databaseName + ".dbo.tbContracts where ContractName=@contractName", sqlConnGlobal);
                    // The name is passed as a parameter. If several contracts share the name, only
                    // the first returned row is read.
                    cmd.Parameters.AddWithValue("@contractName", cbContracts.SelectedItem.ToString());
                    if (sqlRdr != null) sqlRdr.Close();
                    sqlRdr = cmd.ExecuteReader();
                    if (sqlRdr.HasRows)
                    {
                        sqlRdr.Read();
                        // GetInt16 requires ContractID to be a smallint column. Any other type
                        // throws and lands in the catch.
                        contractIDSelected = sqlRdr.GetInt16(0);

                        //Load time slots from database
                        FillGrid(contractIDSelected);
                    }
                }
                catch (Exception exc)
                {
                    string msg = exc.Message;
                    Step1.wizShowErr(Properties.Resources.Error_in_editing_a_contract);
                }
            }
        }

        /// <summary>
        /// Only reveals the new-contract panel; btSave_Click does the insert.
        /// </summary>
        private void btAdd_Click(object sender, RoutedEventArgs e)
        {
            spAddContract.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Refuses to delete a contract that any meter still references, then asks for
        /// confirmation. The check and the deletes use contractIDSelected, the ID from the last
        /// selection or insert.
        /// </summary>
        private void btDelete_Click(object sender, RoutedEventArgs e)
        {
            if (IsContractUsed(contractIDSelected))
            {
                Step1.wizShowErr(Properties.Resources.The_Contract_Can_not_be_deleted_because_is_used_by_some_meters);
            }
            else
            {
                // Confirmation comes before the selection check, so a missing selection is
                // reported only after the user answers Yes.
                if (Step1.wizShowYesNo(Properties.Resources.Deleting_a_contract_will_delete_all_linked_time_slots__Do_you_confirm) == UIMsgBoxAlertService.ComponentService.CustomDialogResults.Yes)
                {
                    if (cbContracts.SelectedIndex >= 0)
                    {
                        try
                        {
                            //Open connection if this is closed
                            if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();

                            //Delete Contract from tbContracts table
                            SqlCommand cmd;
                            // The contract, its slots and its calendar rows are deleted in one
                            // transaction. A failure in any of the three deletes rolls back all of
                            // them.
                            SqlTransaction transaffect = sqlConnGlobal.BeginTransaction();
                            try
                            {
                                cmd = new SqlCommand("delete from " + Step1.databaseName + ".dbo.tbContracts where ContractID=" + contractIDSelected.ToString(), sqlConnGlobal);
                                // SqlCommand refuses to run on a connection with a pending local
                                // transaction unless the command is enlisted in it, so each
                                // command is given the transaction.
                                cmd.Transaction = transaffect;
                                cmd.ExecuteNonQuery();
                                cmd = new SqlCommand("delete from " + Step1.databaseName + ".dbo.tbTimeSlots where ContractID=" + contractIDSelected.ToString(), sqlConnGlobal);
                                cmd.Transaction = transaffect;
                                cmd.ExecuteNonQuery();
                                cmd = new SqlCommand("delete from " + Step1.databaseName + ".dbo.tbTimeSlotsCalendar where ContractID=" + contractIDSelected.ToString(), sqlConnGlobal);
                                cmd.Transaction = transaffect;
                                cmd.ExecuteNonQuery();

                                transaffect.Commit();

                            }
                            catch (Exception exc)
                            {
                                string msg = exc.Message;
                                Step1.wizShowErr(Properties.Resources.Error_in_deleting_a_contract);
                                // The rollback runs after the error message. FillContracts below
                                // runs whether the commit or the rollback happened.
                                transaffect.Rollback();
                            }
                            // Reloads the combo and selects its first contract, which loads that
                            // contract's slots. With no contracts left, the grid stays empty.
                            FillContracts();

                        }
                        catch
                        {
                            // Reached when opening the connection or starting the transaction
                            // throws. Failures inside the deletes are handled by the inner catch.
                            Step1.wizShowErr(Properties.Resources.Error_in_deleting_a_contract);
                        }
                    }
                    else
                        //Show error message
                        ProEnergyWizardPluginComponent.ShowInformation(Properties.Resources.You_must_select_a_contract_to_delete);
                }
            }
        }

        /// <summary>
        /// Inserts a contract named from the text box. The ID is computed before validation. An
        /// empty table gives 1, otherwise the largest ContractID plus one, so IDs 1, 2 and 5 give
        /// 6. A result of 0 means the lookup failed, and the insert is refused.
        /// </summary>
        private void btSave_Click(object sender, RoutedEventArgs e)
        {
            //Get a new ID for the new contract
            int newId = GetNewIdForContract();

            // The name must be non-empty and must not already be an item in the combo. Only the
            // names loaded into the combo are compared, not the table itself.
            if (tbxNewContract.Text.Length > 0 && cbContracts.Items.IndexOf(tbxNewContract.Text) == -1)
            {
                if (newId > 0)
                {
                    try
                    {
                        //Open connection if this is closed
                        if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();        //Open connection

                        //Insert contract
                        SqlCommand cmd = new SqlCommand("insert into " + Step1.databaseName + ".dbo.tbContracts (ContractID,ContractName) values(" + newId.ToString() + ",@contractName)", sqlConnGlobal);
                        cmd.Parameters.AddWithValue("@contractName", tbxNewContract.Text);
                        cmd.ExecuteNonQuery();
                        contractIDSelected = newId;

                        //Update contracts combo
                        cmd = new SqlCommand("select ContractName from " + Step1.databaseName + ".dbo.tbContracts", sqlConnGlobal);
                        if (sqlRdr != null) sqlRdr.Close();
                        sqlRdr = cmd.ExecuteReader();
                        // The combo is rebuilt without selecting anything; contractIDSelected
                        // already holds the new contract, so slots added now are saved under it.
                        cbContracts.Items.Clear();
                        while (sqlRdr.Read())
                        {
                            cbContracts.Items.Add(sqlRdr.GetString(0));
                        }

                        //Hide add contract controles
                        spAddContract.Visibility = Visibility.Hidden;
                        // The new contract has no slots, so the grid is emptied. Clear raises
                        // Reset, which the CollectionChanged handler ignores. Nulling ItemsSource
                        // first makes assigning the same list count as a new source for the grid.
                        timeSlotList.Clear();
                        dgTimeSlots.ItemsSource = null;
                        dgTimeSlots.ItemsSource = timeSlotList;
                    }
                    catch (Exception exc)
                    {
                        string msg = exc.Message;
                        Step1.wizShowErr(Properties.Resources.Error_in_insert_a_new_contract);
                    }
                }
                else
                    Step1.wizShowErr(Properties.Resources.Error_in_insert_a_new_contract);
            }
            else
                Step1.wizShowErr(Properties.Resources.New_contract_is_empty_or_exists);

        }

        private void btCancel_Click(object sender, RoutedEventArgs e)
        {
            //Hide add contract controls
            spAddContract.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Fill grid with time slots from database
        /// </summary>
        /// 
        private void FillGrid(int contractID)
        {
            //Set this variable to true to prevent events execution while is loading.
            isLoading = true;

            //Fill time slots collection again
            FillTimeSlots(contractID);


            // FillTimeSlots above runs only to set tsUmis; its row count is discarded. The catch
            // does not rethrow, so the last lines still reset isLoading after an error.
            try
            {
                //Open connection if this is closed
                if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();

                // Comparing a datetime with 0 converts 0 to 1900-01-01. So a start date of
                // 1900-01-01 comes back as 'N/A', and any other date comes back as SQL Server's
                // default text form. btSaveChanges_Click turns 'N/A' back into 1900-01-01 before
                // writing.
                SqlCommand cmd = new SqlCommand(string.Format("select TimeSlotID, TimeslotName, TimeSlotCost, TimeSlotThreshold,TimeSlotNewCost," +
                                                              "case when TimeSlotNewCostStartDate <> 0 then cast(TimeSlotNewCostStartDate as nvarchar(max)) else 'N/A' end as TimeSlotNewCostStartDate " +
                                                              "from {0}.dbo.tbTimeSlots where ContractID = {1}", Step1.databaseName, contractID), sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                // The Adds below keep their stored IDs and labels because isLoading is set.
                timeSlotList.Clear();

                if (sqlRdr.HasRows)
                {
                    while (sqlRdr.Read())
                    {
                        // GetInt16 and GetDouble require TimeSlotID to be smallint and the cost
                        // columns to be float, or the loop throws.
                        timeSlotList.Add(new TimeSlot
                        {
                            TimeSlotID = sqlRdr.GetInt16(0),
                            TimeSlotName = sqlRdr.GetString(1),
                            TimeSlotCost = sqlRdr.GetDouble(2),
                            TimeSlotThreshold = sqlRdr.GetDouble(3),
                            TimeSlotNewCost = sqlRdr.GetDouble(4),
                            TimeSlotNewCostStartDate = sqlRdr.GetString(5),
                            NewCostEditable = true,
                            TimeSlotUMis = (cbCurrency.SelectedValue is string code ? currenciesDictionary[code].CurrencySymbol : CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol) + " / " + tsUmis
                        });
                    }
                    // Nulling ItemsSource before reassigning the same list makes the grid rebind.
                    // The new-item row at the bottom lets the user type new slots, and each one
                    // raises Add on the list.
                    dgTimeSlots.ItemsSource = null;
                    dgTimeSlots.ItemsSource = timeSlotList;
                    ((DevExpress.Xpf.Grid.TableView)dgTimeSlots.View).NewItemRowPosition = DevExpress.Xpf.Grid.NewItemRowPosition.Bottom;
                }
                else
                {
                    // No slots, so the unit set by FillTimeSlots is cleared. Rows added now get a
                    // label with only the currency symbol and ' / '.
                    tsUmis = "";
                    dgTimeSlots.ItemsSource = timeSlotList;
                    ((DevExpress.Xpf.Grid.TableView)dgTimeSlots.View).NewItemRowPosition = DevExpress.Xpf.Grid.NewItemRowPosition.Bottom;
                }
            }
            catch (Exception exc)
            {
                string msg = exc.Message;
                Step1.wizShowErr(Properties.Resources.Error_in_managing_a_contract);
            }
            // The save-changes panel is shown after every load, including one that failed.
            spButtonSave.Visibility = Visibility.Visible;
            isLoading = false;
        }

        /// <summary>
        /// Returns how many tbTimeSlots rows the contract has, counted by reading each row, and
        /// sets tsUmis from the contract's meters. btSaveChanges_Click relies on a count of 1 to
        /// spot a contract's first slot; FillGrid uses only tsUmis.
        /// </summary>
        private int FillTimeSlots(int contractID)
        {
            int rowsCount = 0;
            try
            {
                //Open connection if this is closed
                if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();

                //Get selected time slot information      
                SqlCommand cmd = new SqlCommand("select * from " + Step1.databaseName + ".dbo.tbTimeSlots where ContractID=" + contractID.ToString(), sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                rowsCount = 0;
                while (sqlRdr.Read())
                {
                    rowsCount = rowsCount + 1;
                }
                sqlRdr.Close();

                //Get um from contract.
                cmd = new SqlCommand("select um.UmName from " + Step1.databaseName + ".dbo.tbContracts ct join " + Step1.databaseName + ".dbo.tbMeters mt on ct.ContractID = mt.ContractID join " + Step1.databaseName + ".dbo.tbUM um on mt.UmID = um.UmID where ct.ContractID =" + contractID.ToString(), sqlConnGlobal);
                // The join yields one unit per meter on the contract. Only the first returned row
                // is read, and with no ORDER BY that is whichever row the server returns first. A
                // contract with no meters gets an empty unit.
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    sqlRdr.Read();
                    tsUmis = sqlRdr.GetString(0);
                }
                else
                    tsUmis = "";
            }
            catch (Exception exc)
            {
                // Errors are swallowed. The count holds the rows read before the failure, or 0 if
                // the first query failed, and tsUmis keeps its previous value.
                string msg = exc.Message;
            }
            sqlRdr.Close();
            return rowsCount;
        }

        /// <summary>
        /// Deletes one slot from tbTimeSlots unless a tbTimeSlotsCalendar row of the current
        /// contract uses it. When it is in use, the message is shown and the stored row is kept. It
        /// is reached from the Remove branch of the CollectionChanged handler, after the row has
        /// left timeSlotList.
        /// </summary>
        private void DeleteTimeSlot(int timeSlotID)
        {
            //Open connection if this is closed
            if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();
            try
            {
                SqlCommand cmd;
                //Verify if time slot is being used in tbTimeSlotsCalendar
                cmd = new SqlCommand("select TimeSlotID from " + Step1.databaseName + ".dbo.tbTimeSlotsCalendar where ContractID=" + contractIDSelected.ToString() + " and TimeSlotID=" + timeSlotID.ToString(), sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    Step1.wizShowErr(Properties.Resources.The_selected_Time_Slot_can_not_be_deleted_because_is_used_in_Time_Slot_Calendar);
                }
                else
                {
                    sqlRdr.Close();
                    // Deletes by TimeSlotID alone. New IDs are drawn from the maximum over the
                    // whole table, so the ID by itself picks the slot. A slot that was never saved
                    // matches no row, and nothing is deleted.
                    cmd = new SqlCommand("delete from " + Step1.databaseName + ".dbo.tbTimeSlots where TimeSlotID=" + timeSlotID.ToString(), sqlConnGlobal);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception exc)
            {
                string msg = exc.Message;
                Step1.wizShowErr(Properties.Resources.Error_in_deleting_a_time_slot);
            }
            sqlRdr.Close();
        }

        /// <summary>
        /// True when any meter references the contract. On a query error the message is shown and
        /// false is returned.
        /// </summary>
        private bool IsContractUsed(int contractID)
        {
            //Open connection if this is closed
            if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();
            SqlCommand cmd;
            bool result = false;

            try
            {
                //Verify  if time slot is being used in tbMeters table
                cmd = new SqlCommand("select MeterID from " + Step1.databaseName + ".dbo.tbMeters where ContractID=" + contractID.ToString(), sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                    result = true;
                else
                    result = false;
            }
            catch (Exception exc)
            {
                string msg = exc.Message;
                Step1.wizShowErr(Properties.Resources.Error_in_deleting_a_contract);
            }
            sqlRdr.Close();
            return result;
        }

        /// <summary>
        /// True when the current contract's calendar assigns any hour to the slot; btDeleteTS_Click
        /// asks this before removing the row. On error it shows a message and returns false.
        /// </summary>
        private bool IsTimeSlotUsed(int timeSlotID)
        {
            //Open connection if this is closed
            if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();
            SqlCommand cmd;
            bool result = false;

            try
            {
                //Verify if time slot is being used in tbTimeSlotsCalendar
                cmd = new SqlCommand("select TimeSlotID from " + Step1.databaseName + ".dbo.tbTimeSlotsCalendar where ContractID=" + contractIDSelected.ToString() + " and TimeSlotID=" + timeSlotID.ToString(), sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                    result = true;
                else
                    result = false;
            }
            catch (Exception exc)
            {
                string msg = exc.Message;
                Step1.wizShowErr(Properties.Resources.Error_in_deleting_a_time_slot);
            }
            sqlRdr.Close();

            return result;
        }

        /// <summary>
        /// Looks for the ID in the whole table, not just the current contract. btSaveChanges_Click
        /// updates the row when the ID is found and inserts it when not. An error also gives false,
        /// which sends the row to the insert path.
        /// </summary>
        private bool IsTimeSlotIDExisting(int TimeSlotID)
        {
            bool result;
            try
            {
                //Open connection if this is closed
                if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();

                SqlCommand cmd = new SqlCommand("select TimeSlotID from " + Step1.databaseName + ".dbo.tbTimeSlots where TimeSlotID=" + TimeSlotID.ToString(), sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    result = true;
                }
                else
                    result = false;
            }
            catch
            {
                result = false;
            }
            sqlRdr.Close();
            return result;
        }



        /// <summary>
        /// Fill combo contract with contracts from database and set the first combo item selected 
        /// </summary>
        private void FillContracts()
        {
            //Delete time slots collection
            timeSlotList.Clear();
            // The grid and unit are emptied before the reload. The Clear above raises Reset, which
            // the CollectionChanged handler ignores, so no stored slot is deleted.
            tsUmis = "";
            dgTimeSlots.ItemsSource = null;
            dgTimeSlots.ItemsSource = timeSlotList;
            try
            {
                //open connection is connection in closed.
                if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();

                //Fill Contracts combo
                SqlCommand cmd = new SqlCommand("select ContractName from " + Step1.databaseName + ".dbo.tbContracts", sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                // Clearing the combo also drops its selection, which raises SelectionChanged with
                // index -1; cbContracts_SelectionChanged ignores that.
                cbContracts.Items.Clear();

                while (sqlRdr.Read())
                {
                    cbContracts.Items.Add(sqlRdr.GetString(0));
                }

                //Select first combo item
                if (cbContracts.Items.Count > 0)
                {
                    // Because the selection was just cleared, selecting index 0 raises
                    // SelectionChanged. That looks up the first contract's ID and loads its slots.
                    cbContracts.SelectedIndex = 0;
                }
            }

            catch (Exception exc)
            {
                // Errors are swallowed, and the combo keeps whatever names were read before the
                // failure.
                string msg = exc.Message;
            }
        }

        /// <summary>
        /// Returns 1 for an empty table, the largest ContractID plus one otherwise, and 0 on any
        /// error, which btSave_Click treats as a failure.
        /// </summary>
        private int GetNewIdForContract()
        {
            int result;
            try
            {
                //Open connection if this is closed
                if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();

                //Get contracts count to see if this is the first contract
                SqlCommand cmd = new SqlCommand("select * from " + Step1.databaseName + ".dbo.tbContracts", sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    // Get max ID from database
                    sqlRdr.Close();
                    cmd = new SqlCommand("select max(ContractID) as NexID from " + Step1.databaseName + ".dbo.tbContracts", sqlConnGlobal);
                    sqlRdr = cmd.ExecuteReader();
                    if (sqlRdr.HasRows)
                    {
                        sqlRdr.Read();
                        // GetInt16 needs ContractID to be smallint. With stored IDs 3 and 8 this
                        // yields 9.
                        result = sqlRdr.GetInt16(0) + 1;   //the new Contract ID is in the first record
                    }
                    else
                        result = 0;
                }
                else
                    result = 1;     //This is the first contract so, assigns ID as 1.
                sqlRdr.Close();
            }
            catch (Exception exc)
            {
                string msg = exc.Message;
                result = 0;
                if (sqlRdr != null) sqlRdr.Close();
            }
            return result;
        }

        /// <summary>
        /// Returns one more than the largest TimeSlotID in the whole table and in timeSlotList, so
        /// unsaved grid rows count too. A table maximum of 7 with unsaved rows 8 and 9 in the grid
        /// gives 10. An empty table and empty list give 1. Returns 0 on error.
        /// </summary>
        private int GetNewIdForTimeSlot()
        {
            int result;
            try
            {
                //Open connection if this is closed
                if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();

                //Get time slots count to see if this is the first time slot
                SqlCommand cmd = new SqlCommand("select * from " + Step1.databaseName + ".dbo.tbTimeSlots", sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    // Get max ID from database
                    cmd = new SqlCommand("select max(TimeSlotID) as NexID from " + Step1.databaseName + ".dbo.tbTimeSlots", sqlConnGlobal);
                    sqlRdr.Close();
                    sqlRdr = cmd.ExecuteReader();
                    if (sqlRdr.HasRows)
                    {
                        sqlRdr.Read();
                        result = sqlRdr.GetInt16(0);   //the max time slot ID is in the first record
                    }
                    else
                        result = 0;
                }
                else
                    result = 0;     //This is the first time slot so, assigns ID as 0.
                // The Add event calls this after the row is already in the list, so the row's own
                // current ID is part of the scan.
                foreach (TimeSlot ts in timeSlotList)
                {
                    if (ts.TimeSlotID > result)
                        result = ts.TimeSlotID;
                }
                ++result;
            }
            catch (Exception exc)
            {
                string msg = exc.Message;
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Builds the currency list only while the combo is empty, so it is built once. Then, when
        /// Step2 has a connection string, it points the connection at it, loads the contracts and
        /// selects the stored currency. Any exception shows its message.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {

                if (cbCurrency.Items.Count == 0)
                {
                    currenciesDictionary = new SortedDictionary<string, RegionInfo>();

                    // Each specific culture gives a region. Where regions share a currency code,
                    // only the first one met is kept, so that region's symbol is the one shown.
                    foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
                    {
                        var region = new RegionInfo(culture.Name);

                        if (!currenciesDictionary.ContainsKey(region.ISOCurrencySymbol))
                        {
                            currenciesDictionary.Add(region.ISOCurrencySymbol, region);
                        }
                    }

                    foreach (RegionInfo currency in currenciesDictionary.Values)
                    {
                        // Items pair the ISO code with a label, so a region with code USD and
                        // symbol '$' gives ('USD', 'USD ($)'). They appear in code order because
                        // the dictionary is sorted.
                        cbCurrency.Items.Add(new KeyValuePair<string, string>(currency.ISOCurrencySymbol, currency.ISOCurrencySymbol + " (" + currency.CurrencySymbol + ")"));
                    }
                }

                // if Proenegy DB is defined it proceed to upload the combobox
                if (!string.IsNullOrEmpty(Step2.connectionString))
                {
                    // SqlConnection rejects a new connection string while it is open, so an open
                    // connection is closed first. Both branches end with the connection open on
                    // Step2's string.
                    if (sqlConnGlobal.State == ConnectionState.Closed)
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


                    //get time slots
                    FillContracts();
                    // Runs after FillContracts, so contractIDSelected already holds the first
                    // contract. When setting the value raises cbCurrency_SelectionChanged, that
                    // stores this currency as current and reloads the contract's grid.
                    cbCurrency.SelectedValue = GetCurrentCurrencyName();
                    // Set only when no exception has reached this method by this point.
                    CanExecuteNext = true;
                }

            }
            catch (Exception error)
            {
                Step1.wizShowErr(error.Message);
            }
        }

        /// <summary>
        /// Writes every grid row: IDs already in tbTimeSlots are updated, and the others are
        /// inserted under contractIDSelected. Then the grid is reloaded. Rows are written one at a
        /// time, so an error partway leaves earlier rows saved and shows the insert error.
        /// </summary>
        private void btSaveChanges_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //Open connection if this is closed
                if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();

                foreach (TimeSlot timeSlot in timeSlotList)
                {

                    // 'N/A' is what FillGrid shows for the 1900-01-01 sentinel. The row's own
                    // property is overwritten with the sentinel text before the write.
                    timeSlot.TimeSlotNewCostStartDate = (timeSlot.TimeSlotNewCostStartDate != "N/A") ? timeSlot.TimeSlotNewCostStartDate : "1900-01-01 00:00:00.000";


                    //is new ID?.
                    if (IsTimeSlotIDExisting(timeSlot.TimeSlotID))
                    {
                        // The past-date prompt applies only to updates and skips both forms of the
                        // sentinel. DateTime.Parse uses the current culture, and text it can't
                        // parse throws, which ends the save in the catch.
                        if (timeSlot.TimeSlotNewCostStartDate != "1900-01-01 00:00:00.000" && timeSlot.TimeSlotNewCostStartDate != "1/1/1900" && DateTime.Parse(timeSlot.TimeSlotNewCostStartDate) < DateTime.Now)
                        {
                            if (Step1.wizShowYesNo(string.Format(Properties.Resources.New_Cost_Start_Date_Past, timeSlot.TimeSlotName)) == UIMsgBoxAlertService.ComponentService.CustomDialogResults.No)
                            {
                                // A No stops the whole save at this row: this row and all later
                                // ones are not written, and earlier rows stay saved. The grid is
                                // not reloaded, so the unsaved rows and edits stay to be corrected.
                                return;
                            }
                        }

                        // Cost, threshold and new cost are formatted with the invariant culture so
                        // the decimal point is '.'. For example 0.125 stays '0.125' instead of
                        // '0,125', which would break the statement. The name and start date go in
                        // as parameters, and format argument {1} is not used in this text. The
                        // update also assigns the slot to contractIDSelected.
                        SqlCommand cmd = new SqlCommand(string.Format(
                                                @"update {0}.dbo.tbTimeSlots 
                           set TimeSlotName = @timeSlotName,
                           ContractID = {2},
                           TimeSlotCost = {3},
                           TimeSlotThreshold = {4},
                           TimeSlotNewCost = {5},
                           TimeSlotNewCostStartDate = @newCostStartDate
                           where TimeSlotID = {6}", Step1.databaseName, timeSlot.TimeSlotName, contractIDSelected, timeSlot.TimeSlotCost.ToString("G", CultureInfo.InvariantCulture), timeSlot.TimeSlotThreshold.ToString("G", CultureInfo.InvariantCulture), timeSlot.TimeSlotNewCost.ToString("G", CultureInfo.InvariantCulture), timeSlot.TimeSlotID)
                                                , sqlConnGlobal);
                        cmd.Parameters.AddWithValue("@timeSlotName", timeSlot.TimeSlotName ?? string.Empty);
                        // The date text is parsed here, so a row whose text can't be parsed stops
                        // the save at that row.
                        cmd.Parameters.AddWithValue("@newCostStartDate", DateTime.Parse(timeSlot.TimeSlotNewCostStartDate));
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        //Insert new time slot into database.
                        SqlCommand cmd;
                        DateTime DateParsed;
                        // For inserts, an unparsable date falls back to 1900-01-01 instead of
                        // failing.
                        bool result = DateTime.TryParse(timeSlot.TimeSlotNewCostStartDate, out DateParsed);
                        // Argument {2}, the name, is not placed in the text; it goes in as
                        // @timeSlotName. The ID given by the CollectionChanged handler is written
                        // as it stands.
                        cmd = new SqlCommand(string.Format(
                                                @"insert into {0}.dbo.tbTimeSlots (TimeSlotID,TimeSlotName,ContractID,TimeSlotCost,TimeSlotThreshold,TimeSlotNewCost,TimeSlotNewCostStartDate) 
                                                values({1}, @timeSlotName ,{3}, {4}, {5}, {6}, @newCostStartDate)", Step1.databaseName, timeSlot.TimeSlotID, timeSlot.TimeSlotName, contractIDSelected, timeSlot.TimeSlotCost.ToString("G", CultureInfo.InvariantCulture),
                                                                       timeSlot.TimeSlotThreshold.ToString("G", CultureInfo.InvariantCulture), timeSlot.TimeSlotNewCost.ToString("G", CultureInfo.InvariantCulture)), sqlConnGlobal);
                        cmd.Parameters.AddWithValue("@timeSlotName", timeSlot.TimeSlotName ?? string.Empty);
                        cmd.Parameters.AddWithValue("@newCostStartDate", result ? DateParsed : DateTime.Parse("1900-01-01 00:00:00.000"));
                        cmd.ExecuteNonQuery();

                        //if this is the first time slot, insert all week hours associated with.
                        if (FillTimeSlots(contractIDSelected) == 1)
                        {
                            using (new WaitCursor())
                            {
                                for (int weekDay = 1; weekDay <= 8; weekDay++)
                                {
                                    for (int weekHour = 0; weekHour <= 23; weekHour++)
                                    {
                                        cmd = new SqlCommand("insert into " + Step1.databaseName + ".dbo.tbTimeSlotsCalendar (ContractID,TimeslotWeekday,TimeslotHour,TimeSlotID) values(" + contractIDSelected.ToString() + "," + weekDay.ToString() + "," + weekHour.ToString() + "," + timeSlot.TimeSlotID.ToString() + ")", sqlConnGlobal);
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                            }
                        }

                    }
                }
                // The reload replaces the edited rows with what is now stored. Sentinel dates show
                // as 'N/A' again, and newly inserted rows become editable.
                FillGrid(contractIDSelected);
                CanExecuteNext = true;
                ((DevExpress.Xpf.Grid.TableView)dgTimeSlots.View).NewItemRowPosition = DevExpress.Xpf.Grid.NewItemRowPosition.Bottom;
            }
            catch (Exception exc)
            {
                string msg = exc.Message;
                Step1.wizShowErr(Properties.Resources.Error_in_insert_a_new_time_slot);
            }
        }

        /// <summary>
        /// A row is removed only when no calendar cell of the current contract uses it and the user
        /// confirms. RemoveAt raises Remove, and the CollectionChanged handler deletes the stored
        /// record at once rather than at the next save. With no focused row the lookup throws, and
        /// the delete error is shown.
        /// </summary>
        private void btDeleteTS_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The row handle follows the grid's sort and filter, so it is turned into the
                // index in timeSlotList.
                int listIndex = dgTimeSlots.GetListIndexByRowHandle(dgTimeSlots.View.FocusedRowData.RowHandle.Value);
                //Verify if this time slot could be deleted
                if (IsTimeSlotUsed(timeSlotList[listIndex].TimeSlotID))
                    Step1.wizShowErr(Properties.Resources.The_selected_Time_Slot_can_not_be_deleted_because_is_used_in_Time_Slot_Calendar);
                else if (Step1.wizShowYesNo(Properties.Resources.You_are_deleting_a_Time_Slot__Do_you_comfirm_) == UIMsgBoxAlertService.ComponentService.CustomDialogResults.Yes)
                    timeSlotList.RemoveAt(listIndex);
            }
            catch (Exception exc)
            {
                string msg = exc.Message;
                Step1.wizShowErr(Properties.Resources.Error_in_deleting_a_time_slot);
            }
        }

        /// <summary>
        /// Marks the step as having unsaved changes; nothing here writes to the database.
        /// </summary>
        private void TableView_RowUpdated(object sender, DevExpress.Xpf.Grid.RowEventArgs e)
        {
            HasDirtyData = true;
        }

        /// <summary>
        /// Makes the named currency the tbCurrency row with CurrencyID 1, which
        /// GetCurrentCurrencyName reads as the current one. If it already holds ID 1, nothing is
        /// done. A stored row with a higher ID trades IDs with row 1. A name not yet stored is
        /// inserted as 1, and the old row 1 takes the next number. With an empty table the name is
        /// simply inserted as 1.
        /// </summary>
        private void updateCurrencySymbol(string Name, string Symbol)
        {
            try
            {
                //Open connection if this is closed
                if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();

                int actualCurrencyID = GetActualCurrencyID(Name);
                // The swap goes through 0 as a spare ID. With the chosen currency at ID 3, row 1
                // becomes 0, row 3 becomes 1, and row 0 becomes 3.
                if (actualCurrencyID > 1)
                {
                    // swap CurrencyID = 1 to 0
                    SqlCommand cmd = new SqlCommand("update " + Step1.databaseName + ".dbo.tbCurrency set CurrencyID=0 where CurrencyID = 1", sqlConnGlobal);
                    cmd.ExecuteNonQuery();

                    // swap actual to 1
                    cmd = new SqlCommand("update " + Step1.databaseName + ".dbo.tbCurrency set CurrencyID=1 where CurrencyID = " + actualCurrencyID.ToString(), sqlConnGlobal);
                    cmd.ExecuteNonQuery();

                    // swap 0 to actual
                    cmd = new SqlCommand("update " + Step1.databaseName + ".dbo.tbCurrency set CurrencyID=" + actualCurrencyID.ToString() + " where CurrencyID = 0", sqlConnGlobal);
                    cmd.ExecuteNonQuery();
                }
                else if (actualCurrencyID == 0 && GetCurrencyCount() > 0)
                {
                    // swap CurrencyID = 1 to 0
                    SqlCommand cmd = new SqlCommand("update " + Step1.databaseName + ".dbo.tbCurrency set CurrencyID=0 where CurrencyID = 1", sqlConnGlobal);
                    cmd.ExecuteNonQuery();

                    // swap actual 0 to 1
                    cmd = new SqlCommand("insert into " + Step1.databaseName + ".dbo.tbCurrency (CurrencyID,CurrencyName,CurrencySymbol) values(1,@currencyName,@currencySymbol)", sqlConnGlobal);
                    cmd.Parameters.AddWithValue("@currencyName", Name ?? string.Empty);
                    cmd.Parameters.AddWithValue("@currencySymbol", Symbol ?? string.Empty);
                    cmd.ExecuteNonQuery();

                    // swap 0 to actual count
                    cmd = new SqlCommand("update " + Step1.databaseName + ".dbo.tbCurrency set CurrencyID=" + GetCurrencyCount().ToString() + " where CurrencyID = 0", sqlConnGlobal);
                    // The count is read after the insert, so the old current row gets the highest
                    // number. With IDs 1 and 2 stored, the count becomes 3, and the old row 1 ends
                    // up as 3.
                    cmd.ExecuteNonQuery();
                }
                else if (actualCurrencyID == 0)
                {
                    // An empty table, or a failed count, gets the currency inserted directly as ID
                    // 1.
                    SqlCommand cmd = new SqlCommand("insert into " + Step1.databaseName + ".dbo.tbCurrency (CurrencyID,CurrencyName,CurrencySymbol) values(1,@currencyName,@currencySymbol)", sqlConnGlobal);
                    cmd.Parameters.AddWithValue("@currencyName", Name ?? string.Empty);
                    cmd.Parameters.AddWithValue("@currencySymbol", Symbol ?? string.Empty);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception exc)
            {
                string msg = exc.Message;
                Step1.wizShowErr(Properties.Resources.Error_in_insert_a_new_time_slot);
            }
        }

        /// <summary>
        /// Returns the CurrencyID stored for the name, or 0 when it is absent or the query fails;
        /// updateCurrencySymbol treats 0 as not stored. GetInt32 needs the column to be int.
        /// </summary>
        private int GetActualCurrencyID(string CurrencyName)
        {
            int result;

            try
            {
                //Open connection if this is closed
                if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();

                SqlCommand cmd = new SqlCommand("select CurrencyID from " + Step1.databaseName + ".dbo.tbCurrency where CurrencyName=@currencyName", sqlConnGlobal);
                cmd.Parameters.AddWithValue("@currencyName", CurrencyName ?? string.Empty);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();

                if (sqlRdr.HasRows)
                {
                    sqlRdr.Read();
                    result = sqlRdr.GetInt32(0);
                }
                else
                    result = 0;
            }
            catch (Exception)
            {
                result = 0;
            }

            if (sqlRdr != null) sqlRdr.Close();

            return result;
        }

        /// <summary>
        /// Returns the ISO code to select in the currency combo, read from the tbCurrency row with
        /// ID 1. If the stored name is not a key in currenciesDictionary, the current region's code
        /// is used when it is a key. Otherwise the highest code whose symbol equals the stored
        /// symbol is used. No row, no matching symbol or any error gives null.
        /// </summary>
        private string GetCurrentCurrencyName()
        {
            string result;

            try
            {
                //Open connection if this is closed
                if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();

                SqlCommand cmd = new SqlCommand("select CurrencyName, CurrencySymbol from " + Step1.databaseName + ".dbo.tbCurrency where CurrencyID = 1", sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();

                if (sqlRdr.HasRows)
                {
                    sqlRdr.Read();
                    result = sqlRdr.GetString(0);

                    if (!currenciesDictionary.ContainsKey(result))
                    {
                        if (currenciesDictionary.ContainsKey(RegionInfo.CurrentRegion.ISOCurrencySymbol))
                        {
                            result = RegionInfo.CurrentRegion.ISOCurrencySymbol;
                        }
                        else
                        {
                            // The dictionary enumerates in code order, so Last picks the highest
                            // matching code. It throws when no symbol matches, and the catch then
                            // returns null.
                            result = currenciesDictionary.Last(x => x.Value.CurrencySymbol == sqlRdr.GetString(1)).Key;
                        }
                    }

                }
                else
                    result = null;
            }
            catch (Exception)
            {
                result = null;
            }

            if (sqlRdr != null) sqlRdr.Close();

            return result;
        }

        /// <summary>
        /// Counts rows with a non-null CurrencyName. A count without GROUP BY always returns one
        /// row, so -1 comes only from the catch.
        /// </summary>
        private int GetCurrencyCount()
        {
            int result;
            try
            {
                //Open connection if this is closed
                if (sqlConnGlobal.State == ConnectionState.Closed) sqlConnGlobal.Open();

                SqlCommand cmd = new SqlCommand("select count(CurrencyName) as count from " + Step1.databaseName + ".dbo.tbCurrency", sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();

                if (sqlRdr.HasRows)
                {
                    sqlRdr.Read();
                    result = sqlRdr.GetInt32(0);
                }
                else
                    result = -1;
            }
            catch (Exception)
            {
                result = -1;
            }

            if (sqlRdr != null) sqlRdr.Close();

            return result;
        }
        #endregion CLASS METHODS

        /// <summary>
        /// Flags unsaved changes as soon as a cell value starts to change, before the row is
        /// committed.
        /// </summary>
        private void TableView_CellValueChanging(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            HasDirtyData = true;
        }

        /// <summary>
        /// Runs for the user's choices and for the value set in UserControl_Loaded. It stores the
        /// chosen code and its symbol as the current currency, then reloads the current contract's
        /// grid so every label shows the new symbol.
        /// </summary>
        private void cbCurrency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbCurrency.SelectedItem != null)
            {
                KeyValuePair<string, string> item = (KeyValuePair<string, string>)cbCurrency.SelectedItem;

                // The combo items are built from currenciesDictionary, so every item's key is
                // present in it.
                updateCurrencySymbol(item.Key, currenciesDictionary[item.Key].CurrencySymbol);
                FillGrid(contractIDSelected);
            }
        }

    }
}
