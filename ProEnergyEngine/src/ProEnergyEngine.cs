/*
 * Copies energy data from a SQL Server database into server tags reached through the script
 * service, under paths such as NRG\NRG_Meter_007\DailyTotal. The constructor reads the connection
 * string, the currency symbol and the meter, group and contract id lists once. Each public method
 * is then called on its own and opens its own connection. GetMeterConfig and GetGroupConfig write
 * the static values, including each InstantTag path and each source MeterTag, that DbExec,
 * InstExec and CommCheck later read back, so the config passes have to run first. Failures inside
 * a method's try block are logged and turned into a false return rather than thrown.
 */
using log4net;
using Opc.Ua;
using ServerScriptManager;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace ProEnergyEngine
{
    public class ProEnergyEngine
    {
        #region Private member data
        /// <summary>
        /// Logger named "ProEnergyEngine". It only receives error text: caught exception messages,
        /// plus the missing-tool message in ManageLicense.
        /// </summary>
        readonly ILog logEngine;
        /// <summary>
        /// Script service through which every tag read and write goes, by backslash-separated path.
        /// </summary>
        ServerScriptManager.ServerScriptManager srv;
        /// <summary>
        /// Built once in the constructor by GetCleanConnString, with pooling switched on, so the
        /// short-lived connection each method opens can be reused from the pool.
        /// </summary>
        string sharedConnString;
        /// <summary>
        /// Ids that drive the loops in DbExec, InstExec and CommCheck. The list is fixed at
        /// construction, so a meter configured later is not polled until a new engine instance is
        /// built.
        /// </summary>
        List<int> meterIdList;
        /// <summary>
        /// Pairs of (GroupId, PhysMeasID). Each pair keys one group tag folder, for example (4, 12)
        /// maps to NRG_Group_004_012.
        /// </summary>
        List<(int, int)> groupIdList;
        /// <summary>
        /// Contract ids polled by OverviewExec, read as 16-bit values.
        /// </summary>
        List<short> contractIdList;
        /// <summary>
        /// Stays empty when tbCurrency has no row with CurrencyID 1. The config passes copy it into
        /// every meter and group Currency tag.
        /// </summary>
        string sCurrencySymbol = "";
        #endregion

        /// <summary>
        ///  This region includes the main functions to read the database configuration
        ///  and the runtime variables for the Pro Energy Engine
        /// </summary>
        #region Pro Energy Engine Member Functions
        //--------------------------------------------------------------------
        // Constructor
        //--------------------------------------------------------------------
        public ProEnergyEngine(ServerScriptManager.ServerScriptManager ScriptService)
        {
            // The constructor has no try block, so a database or tag failure in any of the lookups
            // below propagates to whoever creates the engine.
            logEngine = LogManager.GetLogger("ProEnergyEngine");
            srv = ScriptService;
            // The NRG_CnnString_NRG tag must already hold a connection string, because every later
            // lookup and method connects with the result.
            sharedConnString = Utility.GetCleanConnString(srv);
            sCurrencySymbol = Utility.getCurrencySymbol(srv);
            // Only active meters with MeterID > 0 and a TagDetail are listed, which is the same
            // filter GetMeterConfig uses. Keeping the two filters equal makes DbExec address only the
            // meter tags that the config step filled.
            meterIdList = Utility.getMeterIdList(srv);
            // Read from VwGroupMeasures, the same view that GetGroupConfig iterates, so DbExec and
            // InstExec address the group folders that config filled.
            groupIdList = Utility.getGroupIdList(srv);
            // Every row of TbContracts is listed, with no activity filter.
            contractIdList = Utility.getContractIdList(srv);
        }

        //--------------------------------------------------------------------
        // Calc NRG
        //--------------------------------------------------------------------
        public bool CalcNrg(int CommandTimeout = 0)
        {
            // A timeout of 0 is turned into 300 seconds. In ADO.NET a CommandTimeout of 0 would
            // mean waiting without limit, so callers cannot ask for that here.
            if (CommandTimeout == 0)
            {
                CommandTimeout = 300; // 5 minutes
            }
            int RetVal;
            using (SqlConnection cnn = new SqlConnection(sharedConnString))
            {
                try
                {
                    // This parameter receives the stored procedure's RETURN value. It is the only
                    // result read back from the call.
                    var retParam = new SqlParameter();
                    retParam.SqlDbType = SqlDbType.Int;
                    retParam.ParameterName = "@retParam";
                    retParam.Direction = ParameterDirection.ReturnValue;
                    SqlCommand cmd = new SqlCommand("dbo.USP_UpdateValueTables", cnn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(retParam);
                    cnn.Open();
                    cmd.CommandTimeout = CommandTimeout;
                    cmd.ExecuteNonQuery();
                    cnn.Close();
                    // Return-value parameters are filled once ExecuteNonQuery completes, so
                    // reading it after Close still gives the procedure's result.
                    RetVal = (int)cmd.Parameters["@retParam"].Value;
                    // The return code is written to the license tag, with -1000 mapped to -2. A
                    // return of -1000 stores -2, and any other code, such as 3, is stored
                    // unchanged.
                    srv.GetTag("NRG\\NRG_License").Value = (RetVal == -1000) ? -2 : RetVal;
                }
                catch (Exception e)
                {
                    // On a failure the license tag keeps its previous value.
                    logEngine.Error(e.Message);
                    return false;
                }
            }
            return true;
        }

        //--------------------------------------------------------------------
        // Re-arm license after upgrade
        //--------------------------------------------------------------------
        public bool ManageLicense()
        {
            // This method has no try block, so a connection, query or process-start failure
            // propagates to the caller.
            using (SqlConnection cnn = new SqlConnection(sharedConnString))
            {
                string licenseToolPath = "";
                // The raw tag value is taken here rather than the cleaned shared string, and it is
                // handed on unchanged to the external tool.
                string connectionString = srv.GetTag(@"NRG\NRG_CnnString_NRG").Value.ToString();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                cnn.Open();
                SqlCommand licenseCmd = new SqlCommand("select StringValue from tbInfo where InfoId = 2", cnn);
                licenseCmd.CommandType = CommandType.Text;
                licenseCmd.CommandTimeout = 60;
                // Reads the tool's folder from tbInfo row 2. An empty or whitespace-only value
                // makes the method log and return false before any process is started.
                licenseToolPath = licenseCmd.ExecuteScalar().ToString();
                if (String.IsNullOrWhiteSpace(licenseToolPath))
                {
                    logEngine.Error("NextEnergyLicense.exe not found");
                    return false;
                }
                if (!String.IsNullOrWhiteSpace(licenseToolPath))
                {
                    string licenseAppFile;
                    // Adds a separator only when the folder does not already end in a backslash.
                    // Both "D:\Tools" and "D:\Tools\" therefore give
                    // "D:\Tools\NextEnergyLicense.exe".
                    if (Utility.Right(licenseToolPath, 1) == @"\")
                        licenseAppFile = licenseToolPath + @"NextEnergyLicense.exe";
                    else
                        licenseAppFile = licenseToolPath + @"\" + @"NextEnergyLicense.exe";
                    if (startInfo != null && File.Exists(licenseAppFile))
                    {
                        startInfo.FileName = licenseAppFile;
                        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        // Builds one quoted argument: "/C" followed directly by the connection
                        // string, with pooling disabled and a separate application name appended.
                        startInfo.Arguments = "\"/C" + connectionString + ";Pooling=False;Application Name=Pro Energy Optimistic\"";
                        // Process.Start does not wait for the tool to exit. The method returns
                        // true whether or not the executable file was found.
                        Process.Start(startInfo);
                    }
                }
                cnn.Close();
            }
            return true;
        }

        //--------------------------------------------------------------------
        // Get Runtime Meter Configuration
        //--------------------------------------------------------------------
        public bool GetMeterConfig()
        {
            // Writes per-meter tag values that other methods rely on, such as MeterTag for
            // CommCheck and InstantTag for the instant reads.
            using (SqlConnection cnn = new SqlConnection(sharedConnString))
            {
                try
                {
                    cnn.Open();
                    // tbUM is joined twice: the plain join gives the consumption unit (UmName),
                    // and alias U gives the instant unit (InstUnitOfMeasure).
                    SqlCommand cmd = new SqlCommand(
                        @"SELECT [MeterID],[MeterName],[MeterDescr],[tbMeters].[UmID],[TagName],[ContractID],[IsActive],[TagDetail],[tbMeters].[PhysMeasID],[tbPhysicalMeas].[PhysMeasName],[tbUM].[UmName],[tbMeters].[InstantTagName],U.[UmName] as InstUnitOfMeasure from [tbMeters]" +
                        @"LEFT JOIN [tbUM] ON [tbMeters].[UmID] = [tbUM].[UmID]" +
                        @"LEFT JOIN [tbUM] U ON [tbMeters].[InstantUmID] = U.[UmID]" +
                        @"LEFT JOIN [tbPhysicalMeas] ON [tbMeters].[PhysMeasID] = [tbPhysicalMeas].[PhysMeasID] WHERE [MeterID] > 0 AND [IsActive] = 1", cnn);
                    SqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        if (String.IsNullOrWhiteSpace(rdr.GetString(rdr.GetOrdinal("TagDetail"))))
                            // Select if the meter is configured only
                            continue;
                        // Pads the id to three digits, so 7 becomes "007" while 1234 stays "1234".
                        // DbExec, InstExec and CommCheck build the same key, so the formats must
                        // stay equal.
                        var meterKeyId = rdr.GetInt32(0).ToString("000");
                        srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\MeterId").Value = rdr.GetInt32(0).ToString();
                        srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\Currency").Value = sCurrencySymbol;
                        srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\UnitOfMeasure").Value = rdr.GetString(rdr.GetOrdinal("UmName"));
                        srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\MeterTag").Value = rdr.GetString(rdr.GetOrdinal("TagName"));
                        srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\Measure").Value = rdr.GetString(rdr.GetOrdinal("MeterName"));
                        srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\MeasureDescription").Value = rdr.GetString(rdr.GetOrdinal("MeterDescr"));
                        srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\PhysicalMeasure").Value = rdr.GetString(rdr.GetOrdinal("PhysMeasName"));
                        // A missing instant tag is stored as the literal string "NULL". DbExec and
                        // InstExec compare against that exact text to skip the instant read.
                        if (rdr.IsDBNull(rdr.GetOrdinal("InstantTagName")))
                        {
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\InstantTag").Value = "NULL";
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\InstantUnitOfMeasure").Value = "NULL";
                        }
                        else
                        {
                            var sInstTagName = rdr.GetString(rdr.GetOrdinal("InstantTagName"));
                            // Turns a dotted name into a tag path: "Tags.Area.M1" becomes
                            // "Area\M1". Every "Tags." is removed, not only a leading one.
                            sInstTagName = sInstTagName.Replace("Tags.", "");
                            sInstTagName = sInstTagName.Replace(".", @"\");
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\InstantTag").Value = sInstTagName;
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\InstantUnitOfMeasure").Value = rdr.GetString(rdr.GetOrdinal("InstUnitOfMeasure"));
                        }
                    }
                }
                catch (Exception e)
                {
                    // The first failing row ends the loop, so meters after it keep whatever tag
                    // values they held before.
                    logEngine.Error(e.Message);
                    return false;
                }
            }
            return true;
        }

        //--------------------------------------------------------------------
        // Get Runtime Group Configuration
        //--------------------------------------------------------------------
        public bool GetGroupConfig()
        {
            // Fills the group folders keyed by group id and physical measure, the same pairs
            // DbExec and InstExec later loop over.
            using (SqlConnection cnn = new SqlConnection(sharedConnString))
            {
                try
                {
                    cnn.Open();
                    SqlCommand cmd = new SqlCommand(
                        @"SELECT [VwGroupMeasures].[GroupID],[VwGroupMeasures].[PhysMeasID],[UnitOfMeasure],[InstantUnitOfMeasure],[VwGroupMeasures].[GroupName],[VwGroupMeasures].[GroupDescr],[tbPhysicalMeas].[PhysMeasName] from [VwGroupMeasures]" +
                        @"LEFT JOIN [tbGroups] ON [VwGroupMeasures].[GroupID] = [tbGroups].[GroupID]" +
                        @"LEFT JOIN [tbPhysicalMeas] ON [VwGroupMeasures].[PhysMeasID] = [tbPhysicalMeas].[PhysMeasID]", cnn);
                    SqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        // Columns 0 and 1 are GroupID and PhysMeasID. For example, 4 and 12 give
                        // "004_012", the key format DbExec and InstExec rebuild from groupIdList.
                        var groupKeyId = rdr.GetInt32(0).ToString("000") + "_" + rdr.GetInt32(1).ToString("000");
                        srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\Currency").Value = sCurrencySymbol;
                        srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\UnitOfMeasure").Value = rdr.GetString(rdr.GetOrdinal("UnitOfMeasure"));
                        srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\Measure").Value = rdr.GetString(rdr.GetOrdinal("GroupName"));
                        srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\MeasureDescription").Value = rdr.GetString(rdr.GetOrdinal("GroupDescr"));
                        srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\PhysicalMeasure").Value = rdr.GetString(rdr.GetOrdinal("PhysMeasName"));
                        // Runs one extra query per row on a separate connection. The result is a
                        // semicolon-separated list of tag paths, or "NULL" when there are none or
                        // the lookup fails.
                        srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\InstantTag").Value = Utility.getGroupInstantTag(srv, rdr.GetInt32(rdr.GetOrdinal("GroupID")), rdr.GetInt32(rdr.GetOrdinal("PhysMeasID")));
                        srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\InstantUnitOfMeasure").Value = rdr.GetString(rdr.GetOrdinal("InstantUnitOfMeasure"));
                    }
                }
                catch (Exception e)
                {
                    logEngine.Error(e.Message);
                    return false;
                }
            }
            return true;
        }

        //--------------------------------------------------------------------
        // Get Runtime Database Values
        //--------------------------------------------------------------------
        public bool DbExec()
        {
            using (SqlConnection cnn = new SqlConnection(sharedConnString))
            {
                try
                {
                    //-------------------------------------------------
                    // Instant Measures Enable
                    //-------------------------------------------------
                    var bInstantEnable = (bool)srv.GetTag(@"NRG\NRG_InstMeasuresEnable").Value;

                    // One command object is reused for every query in this pass. Parameters are
                    // cleared before each new set so a name is never added twice.
                    SqlCommand cmd = new SqlCommand("", cnn);
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 60;
                    cnn.Open();
                    //-------------------------------------------------
                    // Meters
                    //-------------------------------------------------
                    foreach (var meterId in meterIdList)
                    {
                        var meterKeyId = meterId.ToString("000");
                        // Takes the newest daily row that has a consumption value.
                        cmd.CommandText = @"SELECT TOP 1 ConsumValue,ConsumCost FROM [tbValues1Day] WHERE [MeterId] = @MeterId and ConsumValue is not null ORDER BY RecordDateTime desc";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@MeterId", meterId);
                        SqlDataReader rdr = cmd.ExecuteReader();
                        if (rdr.Read())
                        {
                            // When no row exists, DailyCost and DailyTotal keep their previous
                            // values and timestamps.
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\DailyCost").Value = rdr.GetDouble(rdr.GetOrdinal("ConsumCost"));
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\DailyCost").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\DailyTotal").Value = rdr.GetDouble(rdr.GetOrdinal("ConsumValue"));
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\DailyTotal").Timestamp = DateTime.UtcNow;
                        }
                        // The reader must be closed before the same command runs again on this
                        // connection.
                        rdr.Close();
                        cmd.CommandText =
                            @"SELECT TOP 1 " +
                            @"[LastQuarterConsum],[LastHourConsum],[Last3HourConsum],[Last8HourConsum],[Last12HourConsum],[PredictedQuarterConsum],[MeterThreshold],[LastTime] " +
                            @"FROM [VwLastHoursMeterConsum] WHERE [MeterId] = @MeterId and LastQuarterConsum is not null ORDER BY [LastTime] DESC";
                        rdr = cmd.ExecuteReader();
                        if (rdr.Read())
                        {
                            // Freshness check: if the newest quarter row is more than 15 minutes
                            // old, every window below is written as 0. For example, LastTime 10:00
                            // and local time 10:20, which is past 10:15, gives 0 for all of them.
                            DateTime dtData = rdr.GetDateTime(rdr.GetOrdinal("LastTime"));
                            DateTime dtNowCompare = dtData.AddMinutes(15);
                            // SampleCost is always written as 0, with a fresh timestamp.
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\SampleCost").Value = 0;
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\SampleCost").Timestamp = DateTime.UtcNow;
                            // The comparison uses local DateTime.Now against the database time,
                            // while the tag timestamps use UTC.
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\SampleValue").Value =
                                (DateTime.Now > dtNowCompare) ? 0 : rdr.GetDouble(rdr.GetOrdinal("LastQuarterConsum"));
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\SampleValue").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\SampleValue1H").Value =
                                (DateTime.Now > dtNowCompare) ? 0 : rdr.GetDouble(rdr.GetOrdinal("LastHourConsum"));
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\SampleValue1H").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\SampleValue3H").Value =
                                (DateTime.Now > dtNowCompare) ? 0 : rdr.GetDouble(rdr.GetOrdinal("Last3HourConsum"));
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\SampleValue3H").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\SampleValue8H").Value =
                                (DateTime.Now > dtNowCompare) ? 0 : rdr.GetDouble(rdr.GetOrdinal("Last8HourConsum"));
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\SampleValue8H").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\SampleValue12H").Value =
                                (DateTime.Now > dtNowCompare) ? 0 : rdr.GetDouble(rdr.GetOrdinal("Last12HourConsum"));
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\SampleValue12H").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\PredictedQuarterConsum").Value =
                                (DateTime.Now > dtNowCompare) ? 0 : rdr.GetDouble(rdr.GetOrdinal("PredictedQuarterConsum"));
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\PredictedQuarterConsum").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\HourThreshold").Value =
                                (DateTime.Now > dtNowCompare) ? 0 : rdr.GetDouble(rdr.GetOrdinal("MeterThreshold"));
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\HourThreshold").Timestamp = DateTime.UtcNow;
                        }
                        rdr.Close();
                        //-------------------------------------------------
                        // Instant Measures
                        //-------------------------------------------------
                        if ((bInstantEnable) && (srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\InstantTag").Value.ToString() != "NULL"))
                        {
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\InstantValue").Value =
                                srv.GetTag(srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\InstantTag").Value.ToString()).Value;
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\InstantValue").Timestamp = DateTime.UtcNow;
                        }
                    }
                    //-------------------------------------------------
                    // Groups
                    //-------------------------------------------------
                    foreach (var item in groupIdList)
                    {
                        // Reads today's totals for one group and physical measure. Only the first
                        // row returned is used.
                        cmd.CommandText = @"SELECT ConsumValue, ConsumCost FROM [VwTodayGroupValues] WHERE [GroupId] = @GroupId and [PhysMeasId] = @PhysMeasId order by [GroupId],[PhysMeasId]";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@GroupId", item.Item1);
                        cmd.Parameters.AddWithValue("@PhysMeasId", item.Item2);
                        string groupKeyId = item.Item1.ToString("000") + "_" + item.Item2.ToString("000");
                        SqlDataReader rdr = cmd.ExecuteReader();
                        if (rdr.Read())
                        {
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\DailyCost").Value = rdr.GetDouble(rdr.GetOrdinal("ConsumCost"));
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\DailyCost").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\DailyTotal").Value = rdr.GetDouble(rdr.GetOrdinal("ConsumValue"));
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\DailyTotal").Timestamp = DateTime.UtcNow;
                        }
                        rdr.Close();
                        cmd.CommandText =
                            @"SELECT TOP 1 " +
                            @"[LastQuarterConsum],[LastHourConsum],[Last3HourConsum],[Last8HourConsum],[Last12HourConsum],[LastTime] " +
                            @"FROM [VwLastHoursGroupConsum] WHERE [GroupID] = @GroupId and [PhysMeasId] = @PhysMeasId and LastQuarterConsum is not null ORDER BY [LastTime] DESC";
                        rdr = cmd.ExecuteReader();
                        if (rdr.Read())
                        {
                            DateTime dtData = rdr.GetDateTime(rdr.GetOrdinal("LastTime"));
                            DateTime dtNowCompare = dtData.AddMinutes(15);
                            // Same 15-minute freshness rule as for meters. The group query has no
                            // predicted-consumption or threshold columns.
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\SampleCost").Value = 0;
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\SampleCost").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\SampleValue").Value =
                                (DateTime.Now > dtNowCompare) ? 0 : rdr.GetDouble(rdr.GetOrdinal("LastQuarterConsum"));
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\SampleValue").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\SampleValue1H").Value =
                                (DateTime.Now > dtNowCompare) ? 0 : rdr.GetDouble(rdr.GetOrdinal("LastHourConsum"));
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\SampleValue1H").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\SampleValue3H").Value =
                                (DateTime.Now > dtNowCompare) ? 0 : rdr.GetDouble(rdr.GetOrdinal("Last3HourConsum"));
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\SampleValue3H").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\SampleValue8H").Value =
                                (DateTime.Now > dtNowCompare) ? 0 : rdr.GetDouble(rdr.GetOrdinal("Last8HourConsum"));
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\SampleValue8H").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\SampleValue12H").Value =
                                (DateTime.Now > dtNowCompare) ? 0 : rdr.GetDouble(rdr.GetOrdinal("Last12HourConsum"));
                            srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\SampleValue12H").Timestamp = DateTime.UtcNow;
                        }
                        //-------------------------------------------------
                        // Instant Measures
                        //-------------------------------------------------
                        srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\InstantValue").Value = 0;
                        // InstantValue is reset to 0, then each listed tag is added to it. For
                        // example, "A\X;B\Y" with values 2.5 and 4 gives 6.5. The values pass
                        // through ToString and double.Parse, so they are parsed using the current
                        // culture.
                        string[] strCalcArray = srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\InstantTag").Value.ToString().Split(';');
                        foreach (var strInstantTag in strCalcArray)
                        {
                            // A group whose InstantTag holds "NULL" has no instant tag: its value stays 0.
                            if ((bInstantEnable) && (strInstantTag != "NULL"))
                            {
                                srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\InstantValue").Value =
                                    (double.Parse(srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\InstantValue").Value.ToString()) +
                                    double.Parse(srv.GetTag(strInstantTag).Value.ToString()));
                                srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\InstantValue").Timestamp = DateTime.UtcNow;
                            }
                        }
                        // The second reader stays open while the instant sum runs, because that
                        // sum only reads tags.
                        rdr.Close();
                    }
                }
                catch (Exception e)
                {
                    // One failing meter or group ends the whole pass, and entries after it are not
                    // refreshed.
                    logEngine.Error(e.Message);
                    return false;
                }
            }
            return true;
        }

        //--------------------------------------------------------------------
        // Get Runtime Database Values
        //--------------------------------------------------------------------
        public bool OverviewExec()
        {
            using (SqlConnection cnn = new SqlConnection(sharedConnString))
            {
                try
                {
                    // A single command is reused for every contract, with its parameter cleared
                    // each time.
                    SqlCommand cmd = new SqlCommand("", cnn);
                    cnn.Open();
                    //-------------------------------------------------
                    // Contracts
                    //-------------------------------------------------
                    foreach (var contractId in contractIdList)
                    {
                        var contractKeyId = contractId.ToString("000");
                        // Keeps one forecast row per contract: the first returned row that has a
                        // predicted value.
                        cmd.CommandText = @"SELECT TOP 1 CurrentHourlyConsum,PredictedHourlyConsum,Threshold,CurrentHourlyCost FROM [VwContractForecast] WHERE [ContractId] = @ContractId and PredictedHourlyConsum is not null ORDER BY ContractId";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@ContractId", contractId);
                        cmd.CommandTimeout = 60;
                        SqlDataReader rdr = cmd.ExecuteReader();
                        // A contract with no such row keeps its previous tag values.
                        if (rdr.Read())
                        {
                            srv.GetTag(@"NRG\NRG_Contract_" + contractKeyId + @"\TotalConsumption").Value = rdr.GetDouble(rdr.GetOrdinal("CurrentHourlyConsum"));
                            srv.GetTag(@"NRG\NRG_Contract_" + contractKeyId + @"\TotalConsumption").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Contract_" + contractKeyId + @"\PredictedConsumption").Value = rdr.GetDouble(rdr.GetOrdinal("PredictedHourlyConsum"));
                            srv.GetTag(@"NRG\NRG_Contract_" + contractKeyId + @"\PredictedConsumption").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Contract_" + contractKeyId + @"\Threshold").Value = rdr.GetDouble(rdr.GetOrdinal("Threshold"));
                            srv.GetTag(@"NRG\NRG_Contract_" + contractKeyId + @"\Threshold").Timestamp = DateTime.UtcNow;
                            srv.GetTag(@"NRG\NRG_Contract_" + contractKeyId + @"\TotalCost").Value = rdr.GetDouble(rdr.GetOrdinal("CurrentHourlyCost"));
                            srv.GetTag(@"NRG\NRG_Contract_" + contractKeyId + @"\TotalCost").Timestamp = DateTime.UtcNow;
                        }
                        rdr.Close();
                    }

                }
                catch (Exception e)
                {
                    logEngine.Error(e.Message);
                    return false;
                }
            }
            return true;
        }

        //--------------------------------------------------------------------
        // Get Instant Values (Equal to the ones in DbExec)
        //--------------------------------------------------------------------
        public bool InstExec()
        {
            // This read is outside the try block, so an exception here reaches the caller instead
            // of giving false. When instant measures are disabled, the method returns true without
            // touching any tag.
            var bInstantEnable = (bool)srv.GetTag(@"NRG\NRG_InstMeasuresEnable").Value;
            if (bInstantEnable)
            {
                try
                {
                    //-------------------------------------------------
                    // Meters
                    //-------------------------------------------------
                    foreach (var meterId in meterIdList)
                    {
                        string meterKeyId = meterId.ToString("000");
                        // Skips meters whose stored path is the "NULL" marker written by
                        // GetMeterConfig.
                        if (srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\InstantTag").Value.ToString() != "NULL")
                        {
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\InstantValue").Value =
                                srv.GetTag(srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\InstantTag").Value.ToString()).Value;
                            srv.GetTag(@"NRG\NRG_Meter_" + meterKeyId + @"\InstantValue").Timestamp = DateTime.UtcNow;
                        }
                    }
                    //-------------------------------------------------
                    // Groups
                    //-------------------------------------------------
                    foreach (var groupId in groupIdList)
                    {
                        // As in DbExec, a group whose InstantTag holds "NULL" keeps the value 0.
                        string groupKeyId = groupId.Item1.ToString("000") + "_" + groupId.Item2.ToString("000");
                        // The reset-then-sum arithmetic matches DbExec. It uses no database
                        // connection, so it can run more often than the full pass.
                        srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\InstantValue").Value = 0;
                        string[] strCalcArray = srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\InstantTag").Value.ToString().Split(';');
                        foreach (var strInstantTag in strCalcArray)
                        {
                            if (strInstantTag != "NULL")
                            {
                                srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\InstantValue").Value =
                                    (double.Parse(srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\InstantValue").Value.ToString()) +
                                    double.Parse(srv.GetTag(strInstantTag).Value.ToString()));
                                srv.GetTag(@"NRG\NRG_Group_" + groupKeyId + @"\InstantValue").Timestamp = DateTime.UtcNow;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logEngine.Error(e.Message);
                    return false;
                }
            }
            return true;
        }

        //--------------------------------------------------------------------
        // Communication Control
        //--------------------------------------------------------------------
        public bool CommCheck()
        {
            try
            {
                //-------------------------------------------------
                // Meters Communication Check
                //-------------------------------------------------
                foreach (var meterId in meterIdList)
                {
                    // This reads the MeterTag that GetMeterConfig wrote, so the check only works
                    // after the config pass. It is indexed by the active meter list, which, like
                    // GetMeterConfig, leaves out meters with an empty TagDetail.
                    string sMeterTag = srv.GetTag(@"NRG\NRG_Meter_" + meterId.ToString("000") + @"\MeterTag").Value.ToString();
                    // Replace all occurencies of "Tags." with "" in the meter tagname
                    sMeterTag = sMeterTag.Replace("Tags.", "");
                    // Replace all occurencies of "." with "\"
                    sMeterTag = sMeterTag.Replace(".", @"\");
                    // Replace all occurencies of "/" with "\"
                    sMeterTag = sMeterTag.Replace("/", @"\");

                    // Reads the OPC UA status of the meter's source tag. Only Good counts as
                    // connected, so Uncertain and Bad statuses both set CommError to 1.
                    StatusCode code = srv.GetTag(sMeterTag).StatusCode;
                    srv.GetTag(@"NRG\NRG_Meter_" + meterId.ToString("000") + @"\CommError").Value =
                            (StatusCode.IsGood(code)) ? 0 : 1;
                }
            }
            catch (Exception e)
            {
                logEngine.Error(e.Message);
                return false;
            }
            return true;
        }
        #endregion
    }
}
