/*
 * Static helpers for the engine: a right-hand substring, connection-string cleanup, and lookups
 * for id lists, the currency symbol, active resources and a group's instant tag paths. Each lookup
 * opens its own connection from the cleaned string. The engine constructor calls the list and
 * currency lookups once, and GetGroupConfig calls getGroupInstantTag once per group row.
 */
using ServerScriptManager;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace ProEnergyEngine
{
    public class Utility
    {
        // helper function
        public static String Right(string value, int length)
        {
            // A null or empty input gives an empty string.
            if (String.IsNullOrEmpty(value)) return string.Empty;
            // Returns the last length characters, or the whole string when it is shorter. For
            // example, Right("abc", 1) gives "c" and Right("ab", 5) gives "ab".
            return value.Length <= length ? value : value.Substring(value.Length - length);
        }

        // fix for XPO in runtime engine 430
        public static string GetCleanConnString(ServerScriptManager.ServerScriptManager srv)
        {
            string connString = srv.GetTag(@"NRG\NRG_CnnString_NRG").Value.ToString();
            // Removes the exact substring "XpoProvider=MSSqlServer;" and appends pooling and an
            // application name. For example, "XpoProvider=MSSqlServer;Data Source=s" becomes "Data
            // Source=s;Pooling=True;Application Name=...".
            return connString.Replace("XpoProvider=MSSqlServer;", "") + ";Pooling=True;Application Name=Pro Energy Engine";
        }

        // Get Resources information from Database
        public static DataTable GetDtResources(string connString)
        {
            // Fills a table with the id, name and description of each active resource. The adapter
            // uses the connection that is already open.
            DataTable dtRes = new DataTable();
            using (SqlConnection cnnRes = new SqlConnection(connString))
            {
                SqlCommand cmdRes = new SqlCommand();
                cmdRes.Connection = cnnRes;
                cnnRes.Open();
                cmdRes.CommandText = "select ResourceId, ResourceName, ResourceDescr from tbResources where ResourceActive = 1";
                cmdRes.CommandType = CommandType.Text;
                SqlDataAdapter da = new SqlDataAdapter(cmdRes);
                da.Fill(dtRes);
                cnnRes.Close();
            }
            return dtRes;
        }

        /// <summary>
        /// Active meters with a positive id and a TagDetail only, in the order the server returns them, since there
        /// is no ORDER BY. A duplicate id is kept.
        /// </summary>
        public static List<int> getMeterIdList(ServerScriptManager.ServerScriptManager srv)
        {
            List<int> returnList = new List<int>();
            using (SqlConnection cnn = new SqlConnection(Utility.GetCleanConnString(srv)))
            {
                cnn.Open();
                SqlCommand mCmd = new SqlCommand(@"SELECT [MeterID] FROM [tbMeters] where [MeterID] > 0 AND [IsActive] = 1 AND [TagDetail] <> ''", cnn);
                SqlDataReader mRdr = mCmd.ExecuteReader();
                while (mRdr.Read())
                {
                    returnList.Add(mRdr.GetInt32(0));
                }
            }
            return returnList;
        }

        /// <summary>
        /// Pairs are read as (GroupId, PhysMeasID) 32-bit integers in server order. The query has
        /// no ORDER BY and no de-duplication.
        /// </summary>
        public static List<(int, int)> getGroupIdList(ServerScriptManager.ServerScriptManager srv)
        {
            List<(int, int)> returnList = new List<(int, int)>();
            using (SqlConnection cnn = new SqlConnection(Utility.GetCleanConnString(srv)))
            {
                cnn.Open();
                SqlCommand gCmd = new SqlCommand(@"SELECT [GroupId],[PhysMeasID] FROM [VwGroupMeasures]", cnn);
                SqlDataReader gRdr = gCmd.ExecuteReader();
                while (gRdr.Read())
                {
                    returnList.Add((gRdr.GetInt32(0), gRdr.GetInt32(1)));
                }
            }
            return returnList;
        }

        /// <summary>
        /// GetInt16 needs a smallint ContractId column; any other column type raises an
        /// InvalidCastException.
        /// </summary>
        public static List<Int16> getContractIdList(ServerScriptManager.ServerScriptManager srv)
        {
            List<Int16> returnList = new List<Int16>();
            using (SqlConnection cnn = new SqlConnection(Utility.GetCleanConnString(srv)))
            {
                cnn.Open();
                SqlCommand cCmd = new SqlCommand(@"SELECT [ContractId] FROM [TbContracts]", cnn);
                SqlDataReader cRdr = cCmd.ExecuteReader();
                while (cRdr.Read())
                {
                    returnList.Add(cRdr.GetInt16(0));
                }
            }
            return returnList;
        }

        public static string getCurrencySymbol(ServerScriptManager.ServerScriptManager srv)
        {
            string returnString = "";
            using (SqlConnection cnn = new SqlConnection(Utility.GetCleanConnString(srv)))
            {
                cnn.Open();
                // Only currency row 1 is read. With no such row the result is an empty string.
                SqlCommand cmd = new SqlCommand(@"SELECT [CurrencySymbol] FROM [tbCurrency] WHERE [CurrencyID] = 1", cnn);
                cmd.CommandType = CommandType.Text;
                SqlDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    returnString = rdr.GetString(0);
                }
                rdr.Close();
            }
            return returnString;
        }
        public static string getGroupInstantTag(ServerScriptManager.ServerScriptManager srv, int groupId, int physMeasId)
        {
            string returnString = "";
            try
            {
                using (SqlConnection cnn = new SqlConnection(Utility.GetCleanConnString(srv)))
                {
                    cnn.Open();
                    // Recursive CTE: the anchor links each meter to its direct groups at level 0.
                    // Each recursion re-emits the meter under the parent group, so a meter counts
                    // toward every ancestor group. The final SELECT joins the non-null instant
                    // names for the requested group and measure with ';'. For example, "Tags.A.M1"
                    // and "Tags.A.M2" give "Tags.A.M1;Tags.A.M2".
                    SqlCommand cmd = new SqlCommand(
                        @"DECLARE @names VARCHAR(8000);" +
                        @"With MeterCTE(" +
                            @"GroupID, " +
                            @"GroupName, " +
                            @"ParentGroupID, " +
                            @"PhysMeasID, " +
                            @"PhysMeasName, " +
                            @"GrLevel, " +
                            @"InstTagName) As " +
                        @"(Select  " +
                        @" tg.GroupID, " +
                        @" G.GroupName+'_'+P.VarName, " +
                        @" G.ParentGroupID, " +
                        @" P.PhysMeasID, " +
                        @" P.PhysMeasName, " +
                        @" GrLevel=0, " +
                        @" M.InstantTagName" +
                        @" FROM " +
                        @" [dbo].[tbMeters] As M" +
                        @" INNER Join   [dbo].[tbMeterGroups] As tg on M.MeterId = tg.MeterId " +
                        @" INNER Join   [dbo].[tbGroups] As G On tg.GroupID = G.GroupID " +
                        @" INNER Join   [dbo].[tbPhysicalMeas] As P On P.PhysMeasID=M.PhysMeasID" +
                        @" UNION All" +
                        @" Select " +
                        @" R.ParentGroupID, " +
                        @" G.GroupName+'_'+P.VarName," +
                        @" G.ParentGroupID, " +
                        @" P.PhysMeasID, " +
                        @" P.PhysMeasName, " +
                        @" GrLevel + 1," +
                        @" R.InstTagName" +
                        @" FROM" +
                        @" MeterCTE As R" +
                        @" INNER Join   [dbo].[tbGroups] As G On R.ParentGroupID=G.GroupID" +
                        @" INNER Join   [dbo].[tbPhysicalMeas] As P On P.PhysMeasID = R.PhysMeasID" +
                        @" )" +

                        @" Select" +
                        @" @names = COALESCE(@names+';','') + InstTagName" +
                        @" from" +
                        @" MeterCTE" +
                        @" where InstTagName is not null and groupid = @GroupID and PhysMeasID = @PhysMeasID" +
                        @" Select @names",
                        cnn);
                    cmd.CommandType = CommandType.Text;
                    SqlParameter param = new SqlParameter();
                    param.SqlDbType = SqlDbType.Int;
                    param.ParameterName = "@GroupID";
                    param.Value = groupId;
                    cmd.Parameters.Add(param);
                    SqlParameter param2 = new SqlParameter();
                    param2.SqlDbType = SqlDbType.Int;
                    param2.ParameterName = "@PhysMeasID";
                    param2.Value = physMeasId;
                    cmd.Parameters.Add(param2);
                    // The @names assignment returns no result set, so the reader's first result is
                    // the single row from "Select @names".
                    SqlDataReader rdr = cmd.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        rdr.Read();
                        // When no meter matched, @names stays NULL and the marker string "NULL" is
                        // returned, which DbExec and InstExec skip.
                        returnString = rdr.IsDBNull(0) ? "NULL" : rdr.GetString(0);
                    }
                    // Converts each dotted name to a tag path. The ';' separators are kept for the
                    // callers' Split, so the example above becomes "A\M1;A\M2".
                    returnString = returnString.Replace("Tags.", "");
                    returnString = returnString.Replace(".", @"\");
                }
            }
            catch (Exception)
            {
                // Any failure yields "NULL", so the group's instant value then stays 0 rather than
                // the config pass failing.
                returnString = "NULL";
            }
            return returnString;
        }
    }
}
