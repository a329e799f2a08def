/*
 * Translates between numeric IDs and names for two lookup tables, tbPhysicalMeas and tbUM, in the
 * database named by Step1.databaseName. Each converter owns one SqlConnection that is opened only
 * when ConnectionString is assigned, so that property must be set before any lookup; until then
 * every query fails. Each lookup closes any reader left by an earlier call, runs one query, reads
 * only the first matching row and closes the reader again. Any failure, including a missing row or
 * a NULL column, returns "" for names and 0 for IDs.
 */
using System;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows;
using System.Data.SqlClient;

namespace ProEnergyWizardPlugin
{
    public class PhysMeasIDConversion
    {
        private SqlConnection sqlConn;
        /// <summary>
        /// Shared by both lookups and closed before each new query, because a connection normally
        /// allows only one open data reader at a time.
        /// </summary>
        private SqlDataReader sqlRdr;
        private String _connectionString;

        public String ConnectionString
        {
            get { return _connectionString; }
            // The connection is closed first because its ConnectionString can't change while it is
            // open, then reopened; an invalid string throws here, not in a lookup.
            set
            {
                _connectionString = value;
                sqlConn.Close();
                sqlConn.ConnectionString = _connectionString;
                sqlConn.Open();
            }
        }

        public PhysMeasIDConversion()
        {
            sqlConn = new SqlConnection();
        }

        public String GetPhysMeasName(int ID)
        {
            String PhysicalMeasureName;
            try
            {
                // The ID is an int, so the spliced text is digits only; the table path is
                // qualified with Step1.databaseName rather than relying on the connection's
                // default database.
                SqlCommand cmd = new SqlCommand("select PhysMeasName from " + Step1.databaseName + ".dbo.tbPhysicalMeas where PhysMeasID=" + ID.ToString(), sqlConn);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    sqlRdr.Read();
                    PhysicalMeasureName = sqlRdr.GetString(0);
                }
                else
                {
                    PhysicalMeasureName = "";
                }
            }
            catch
            {
                PhysicalMeasureName = "";
            }
            if (sqlRdr != null) sqlRdr.Close();
            return PhysicalMeasureName;
        }

        public int GetPhysMeasID(String Name)
        {
            int PhysicalMeasureID;
            try
            {
                // The name is passed as a parameter; a null name is sent as an empty string, which
                // normally matches no row and so yields 0.
                SqlCommand cmd = new SqlCommand("select PhysMeasID from " + Step1.databaseName + ".dbo.tbPhysicalMeas where PhysMeasName=@name", sqlConn);
                cmd.Parameters.AddWithValue("@name", Name ?? "");
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    sqlRdr.Read();
                    PhysicalMeasureID = sqlRdr.GetInt32(0);
                }
                else
                {
                    PhysicalMeasureID = 0;
                }
            }
            catch
            {
                PhysicalMeasureID = 0;
            }
            if (sqlRdr != null) sqlRdr.Close();
            return PhysicalMeasureID;
        }
    }

    public class UnitMeasIDConversion
    {
        private SqlConnection sqlConn;
        private SqlDataReader sqlRdr;
        private String _connectionString;

        public String ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value;
                sqlConn.Close();
                sqlConn.ConnectionString = _connectionString;
                sqlConn.Open();
            }
        }

        public UnitMeasIDConversion()
        {
            sqlConn = new SqlConnection();
        }

        public String GetUnitMeasName(int ID, int type)
        {
            String UnitMeasureName;
            try
            {
                // A unit is matched on both ID and type, so the same ID under two types can return
                // different names.
                SqlCommand cmd = new SqlCommand("select UMName from " + Step1.databaseName + ".dbo.tbUM where UmID=" + ID.ToString() + " AND UmType=" + type.ToString(), sqlConn);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    sqlRdr.Read();
                    UnitMeasureName = sqlRdr.GetString(0);
                }
                else
                {
                    UnitMeasureName = "";
                }
            }
            catch
            {
                UnitMeasureName = "";
            }
            if (sqlRdr != null) sqlRdr.Close();
            return UnitMeasureName;
        }

        public int GetUnitMeasID(String Name)
        {
            int UnitMeasureID;
            try
            {
                // This lookup ignores the type, so when one name exists under several types the
                // first row returned decides the ID.
                SqlCommand cmd = new SqlCommand("select UmID from " + Step1.databaseName + ".dbo.tbUM where UMName=@name", sqlConn);
                cmd.Parameters.AddWithValue("@name", Name ?? "");
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    sqlRdr.Read();
                    UnitMeasureID = sqlRdr.GetInt32(0);
                }
                else
                {
                    UnitMeasureID = 0;
                }
            }
            catch
            {
                UnitMeasureID = 0;
            }
            if (sqlRdr != null) sqlRdr.Close();
            return UnitMeasureID;
        }
    }

    /// <summary>
    /// Pairs a physical measure ID with its name; no logic.
    /// </summary>
    public class PhysicMeasure
    {
        public int PhysMeasID;
        public String PhysMeasName;

        public PhysicMeasure() { }
    }
}
