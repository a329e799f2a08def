/*
 * Looks up contract names by ID, and IDs by name, in the tbContracts table of the database named
 * by Step1.databaseName. Both lookups share one connection and one reader field. The connection is
 * opened only when ConnectionString is set. Each call closes any reader still held from an earlier
 * call before it runs its own query. A missing row and any exception give the same result: an
 * empty string or 0.
 */
using System.Data.SqlClient;

namespace ProEnergyWizardPlugin
{
    public class ContractIDConversion
    {
        SqlConnection sqlConn;
        SqlDataReader sqlRdr;

        private string _connectionString;
        public string ConnectionString
        {
            get
            {
                return _connectionString;
            }
            set
            {
                _connectionString = value;
                // The connection string can only be changed while the connection is closed, so the
                // connection is closed first and then reopened with the new value.
                sqlConn.Close();
                sqlConn.ConnectionString = _connectionString;
                sqlConn.Open();
            }
        }

        public ContractIDConversion()
        {
            // The connection is left unopened here, so any lookup made before ConnectionString is
            // set throws inside its try and returns the empty result.
            sqlConn = new SqlConnection();
        }

        public string GetContractName(int ID)
        {
            try
            {
                string retVal;
                SqlCommand cmd = new SqlCommand("select ContractName from " + Step1.databaseName + ".dbo.tbContracts where ContractID=@ContractID", sqlConn);
                cmd.Parameters.AddWithValue("@ContractID", ID);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    sqlRdr.Read();
                    retVal = sqlRdr.GetString(0);
                    sqlRdr.Close();
                    return retVal;
                }
                else
                {
                    sqlRdr.Close();
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        public int GetContractID(string Name)
        {
            try
            {
                int retVal;
                SqlCommand cmd = new SqlCommand("select ContractID from " + Step1.databaseName + ".dbo.tbContracts where ContractName=@ContractName", sqlConn);
                cmd.Parameters.AddWithValue("@ContractName", (object)Name ?? System.DBNull.Value);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = cmd.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    sqlRdr.Read();
                    // GetInt16 needs the column to hold a 16-bit integer; any other type throws,
                    // and the catch then returns 0.
                    retVal = sqlRdr.GetInt16(0);
                    sqlRdr.Close();
                    return retVal;
                }
                else
                {
                    sqlRdr.Close();
                    return 0;
                }
            }
            catch
            {
                return 0;
            }
        }
    }
}
