/*
 * Shows and edits six depth values stored as IntValue in tbInfo rows 3 to 8, and estimates the
 * storage each one implies. On load, if Step1.bld has a connection string, fillDepthSettings reads
 * the six values into the boxes and fields, then refreshes the MB estimates. The boxes accept
 * digits only, mark the step dirty on each change and recompute the estimates on losing focus.
 * Saving writes all six values in one transaction after a yes/no prompt, then clears the dirty
 * flag and allows moving on.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows;
using System.Data.SqlClient;

namespace ProEnergyWizardPlugin
{
    public partial class Step6_5 : StepBase, IWizardElement, IComponentConnector
    {
        public static String databaseName;
        /// <summary>
        /// Used by both loading and saving; each opens it only if closed and closes it when done or
        /// on error.
        /// </summary>
        private SqlConnection sqlConnGlobal;
        /// <summary>
        /// Values as last loaded from tbInfo; the estimate and the save read the text boxes, not
        /// these fields.
        /// </summary>
        private int historianSet;
        private int fifteenMinuteSet;
        private int hourSet;
        private int daySet;
        private int monthSet;
        private int yearSet;
        /// <summary>
        /// Both are refreshed on every estimate.
        /// </summary>
        private int meterCount;
        private float recordSize;

        public Step6_5()
        {
            InitializeComponent();
            sqlConnGlobal = new SqlConnection();
        }

        /// <summary>
        /// The try only returns false, which the code treats as no error, so values reach the
        /// database only through the save button.
        /// </summary>
        public bool Execute()
        {
            try
            {
                return false; //this means no error
            }
            catch (System.Exception Ex)
            {
                String ExMsg = Ex.Message;
                return true; //error so stop
            }
        }

        private void fillDepthSettings()
        {
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed)
                    sqlConnGlobal.Open();
                // One command serves all six reads; only CommandText changes.
                SqlCommand cmd = new SqlCommand("", sqlConnGlobal);
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = "select IntValue from tbInfo where InfoID = 3";
                // The (int) cast throws if the row is missing or its value is NULL; the catch then
                // shows the message, and boxes filled by earlier reads keep their new text.
                this.historianSet = (int)cmd.ExecuteScalar();
                txtHistorianSet.Text = this.historianSet.ToString();
                cmd.CommandText = "select IntValue from tbInfo where InfoID = 4";
                this.fifteenMinuteSet = (int)cmd.ExecuteScalar();
                txt15MinSet.Text = this.fifteenMinuteSet.ToString();
                cmd.CommandText = "select IntValue from tbInfo where InfoID = 5";
                this.hourSet = (int)cmd.ExecuteScalar();
                txt1HourSet.Text = this.hourSet.ToString();
                cmd.CommandText = "select IntValue from tbInfo where InfoID = 6";
                this.daySet = (int)cmd.ExecuteScalar();
                txt1DaySet.Text = this.daySet.ToString();
                cmd.CommandText = "select IntValue from tbInfo where InfoID = 7";
                this.monthSet = (int)cmd.ExecuteScalar();
                txt1MonthSet.Text = this.monthSet.ToString();
                cmd.CommandText = "select IntValue from tbInfo where InfoID = 8";
                this.yearSet = (int)cmd.ExecuteScalar();
                txt1YearSet.Text = this.yearSet.ToString();
                if (sqlConnGlobal.State != System.Data.ConnectionState.Closed)
                    sqlConnGlobal.Close();
                refreshSizeEstimate();
            }
            catch (Exception ex)
            {
                if (sqlConnGlobal.State != System.Data.ConnectionState.Closed)
                    sqlConnGlobal.Close();
                Step1.wizShowErr(ex.Message);
            }
        }

        /// <summary>
        /// Estimates storage per interval as records per day times meters times days kept times
        /// KB per record (the BytePerRecord settings, 0.07 and 0.35 by default), divided by 1000
        /// and shown as MB. A box whose text does not parse keeps its previous label.
        /// </summary>
        private void refreshSizeEstimate()
        {
            // Read anew on each call, so the estimate follows the current meter list.
            this.meterCount = Step4.meterList.Count;
            this.recordSize = ProEnergyWizardPlugin.Properties.Settings.Default.BytePerRecord;
            int setValue = 0;
            if (int.TryParse(this.txtHistorianSet.Text, out setValue))
            {
                // The historian row holds 1440 records per meter per day, which is one per minute,
                // and uses its own record size setting. For example, 10 meters kept 30 days at
                // 0.35 KB gives 1440*10*30*0.35/1000 = 151.2 MB.
                lblHistorianSize.Content = (1440 * this.meterCount * setValue * ProEnergyWizardPlugin.Properties.Settings.Default.HistorianBytePerRecord / 1000f).ToString() + " MB";
            }
            // 96 fifteen-minute records per meter per day; 10 meters kept 30 days at 0.07 KB gives
            // 96*10*30*0.07/1000 = 2.016 MB.
            if (int.TryParse(this.txt15MinSet.Text, out setValue))
            {
                lbl15MinSize.Content = (96 * this.meterCount * setValue * this.recordSize / 1000f).ToString() + " MB";
            }
            // 24 hourly records per day here, and one record per day in the day row below.
            if (int.TryParse(this.txt1HourSet.Text, out setValue))
            {
                lbl1HourSize.Content = (24 * this.meterCount * setValue * this.recordSize / 1000f).ToString() + " MB";
            }
            if (int.TryParse(this.txt1DaySet.Text, out setValue))
            {
                lbl1DaySize.Content = (this.meterCount * setValue * this.recordSize / 1000f).ToString() + " MB";
            }
            // Month and year divide the value by 30 or 365 and round half to even: 45 gives 1.5,
            // rounding to 2, and 75 gives 2.5, also 2. The MB figure is rounded to two places, so
            // 730 for 10 meters at 0.07 KB gives 10*2*0.07/1000 = 0.0014, shown as 0 MB.
            float setValue2 = 0;
            if (float.TryParse(this.txt1MonthSet.Text, out setValue2))
            {
                lbl1MonthSize.Content = (Math.Round((this.meterCount * (Math.Round(setValue2 / 30f, 0)) * recordSize) / 1000, 2)).ToString() + " MB";
            }
            if (float.TryParse(this.txt1YearSet.Text, out setValue2))
            {
                lbl1YearSize.Content = (Math.Round((this.meterCount * (Math.Round(setValue2 / 365f, 0)) * recordSize) / 1000, 2)).ToString() + " MB";
            }
        }

        private void btSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Nothing is written unless the user answers Yes.
            if (Step1.wizShowYesNo(ProEnergyWizardPlugin.Properties.Resources.Are_you_sure_you_want_to_set_this_depth) == UIMsgBoxAlertService.ComponentService.CustomDialogResults.Yes)
            {
                try
                {
                    using (new Utilities.WaitCursor())
                    {
                        if (sqlConnGlobal.State == System.Data.ConnectionState.Closed)
                            sqlConnGlobal.Open();
                        SqlCommand cmd = new SqlCommand("", sqlConnGlobal);
                        cmd.CommandType = System.Data.CommandType.Text;
                        // The six updates run in one transaction; on an error the catch closes the
                        // connection, which rolls back the updates already executed.
                        cmd.Transaction = sqlConnGlobal.BeginTransaction();
                        // One typed parameter is shared by all six updates; only its value and the
                        // CommandText change between them.
                        SqlParameter valueParam = cmd.Parameters.Add("@value", System.Data.SqlDbType.Int);
                        cmd.CommandText = "update tbInfo set IntValue = @value where InfoId = 3";
                        // int.Parse throws on an empty box, and then no update is saved.
                        valueParam.Value = int.Parse(txtHistorianSet.Text);
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "update tbInfo set IntValue = @value where InfoId = 4";
                        // A digit string beyond int range also throws here, and the transaction is
                        // then not committed.
                        valueParam.Value = int.Parse(txt15MinSet.Text);
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "update tbInfo set IntValue = @value where InfoId = 5";
                        valueParam.Value = int.Parse(txt1HourSet.Text);
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "update tbInfo set IntValue = @value where InfoId = 6";
                        valueParam.Value = int.Parse(txt1DaySet.Text);
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "update tbInfo set IntValue = @value where InfoId = 7";
                        valueParam.Value = int.Parse(txt1MonthSet.Text);
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "update tbInfo set IntValue = @value where InfoId = 8";
                        valueParam.Value = int.Parse(txt1YearSet.Text);
                        cmd.ExecuteNonQuery();
                        cmd.Transaction.Commit();
                        if (sqlConnGlobal.State != System.Data.ConnectionState.Closed)
                            sqlConnGlobal.Close();
                        // Reached only after a successful commit; on error the step stays dirty
                        // and CanExecuteNext is unchanged.
                        HasDirtyData = false;
                        CanExecuteNext = true;
                    }
                }
                catch (Exception ex)
                {
                    if (sqlConnGlobal.State != System.Data.ConnectionState.Closed)
                        sqlConnGlobal.Close();
                    Step1.wizShowErr(ex.Message);
                }
            }
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without a connection string nothing loads and the boxes keep their initial text.
            if (!String.IsNullOrEmpty(Step1.bld.ConnectionString))
            {
                try
                {
                    // An invalid connection string throws here, which the catch turns into the
                    // generic initialize message.
                    sqlConnGlobal.ConnectionString = Step1.bld.ConnectionString;
                    this.fillDepthSettings();
                    // Reached even when fillDepthSettings caught and showed an error, since it
                    // does not rethrow.
                    CanExecuteNext = true;
                }
                catch
                {
                    Step1.wizShowErr(ProEnergyWizardPlugin.Properties.Resources.Error_in_step_initialize__May_be_error_in_database_management);
                }
            }
        }

        private void txtNumeric_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Matches any non-digit character, so typed text containing one is rejected with a
            // beep; a minus sign or decimal point can't be typed.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            bool handle = regex.IsMatch(e.Text);
            e.Handled = handle;
            if (handle)
            {
                System.Media.SystemSounds.Beep.Play();
            }
        }

        private void txtNumeric_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Estimates refresh when a box loses focus, not on each keystroke.
            this.refreshSizeEstimate();
        }

        private void txtNumeric_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Any edit marks the step as having unsaved data until a successful save clears it.
            HasDirtyData = true;
        }
    }
}
