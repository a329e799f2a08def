// Stand-in for Microsoft SQL Server (which can't be had on these machines): the types shared by
// its two halves. The TDS listener (Tds*.cs) speaks the wire protocol and hands each request to
// the T-SQL engine (Engine/*.cs), which keeps each database as a SQLite file.
namespace SqlServerStandIn
{
    /// <summary>The SQL Server types the stand-in sends and receives on the wire.</summary>
    public enum SqlType
    {
        Int,
        SmallInt,
        Bit,
        Float,
        DateTime,
        NVarChar,
    }

    /// <summary>One column of a result set: its name and wire type.</summary>
    public sealed class ColumnInfo
    {
        public ColumnInfo(string name, SqlType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public SqlType Type { get; }
    }

    /// <summary>
    /// A parameter of an RPC (a stored procedure's argument, or an sp_executesql parameter).
    /// Name is with its '@', or null for a positional argument. Value is null for SQL NULL, else
    /// short, int, DateTime or string.
    /// </summary>
    public sealed class Parameter
    {
        public string Name { get; set; }
        public SqlType Type { get; set; }
        public object Value { get; set; }
    }

    /// <summary>What one request produced, in order.</summary>
    public abstract class ResultItem
    {
    }

    /// <summary>A result set; row values use the same CLR types as Parameter.Value.</summary>
    public sealed class ResultSet : ResultItem
    {
        public List<ColumnInfo> Columns { get; } = new List<ColumnInfo>();
        public List<object[]> Rows { get; } = new List<object[]>();
    }

    /// <summary>A statement that affected rows (sent as DONE with a count unless NOCOUNT is on).</summary>
    public sealed class RowsAffected : ResultItem
    {
        public RowsAffected(long count)
        {
            Count = count;
        }

        public long Count { get; }
    }

    /// <summary>An INFO (class 10 or below, e.g. PRINT) or ERROR (class 11 and above) message.</summary>
    public sealed class Message : ResultItem
    {
        public Message(int number, int state, int @class, string text)
        {
            Number = number;
            State = state;
            Class = @class;
            Text = text;
        }

        public int Number { get; }
        public int State { get; }
        public int Class { get; }
        public string Text { get; }
        public bool IsError => Class > 10;
    }

    /// <summary>A stored procedure's RETURN value (sent as RETURNSTATUS).</summary>
    public sealed class ReturnStatus : ResultItem
    {
        public ReturnStatus(int value)
        {
            Value = value;
        }

        public int Value { get; }
    }

    /// <summary>
    /// One client connection as the engine sees it. Database is the current database (USE
    /// changes it). The listener fills the login fields from LOGIN7.
    /// </summary>
    public sealed class SessionInfo
    {
        public int Id { get; set; }
        public string LoginName { get; set; }
        public string HostName { get; set; }
        public string ProgramName { get; set; }
        public string LoginDatabase { get; set; }
        public string Database { get; set; }
        /// <summary>The engine's own per-session state (SET options and the like).</summary>
        public object State { get; set; }
    }

    /// <summary>
    /// Raised by OpenSession when the login database can't be opened; the listener sends it as
    /// an ERROR and fails the login.
    /// </summary>
    public sealed class SqlErrorException : Exception
    {
        public SqlErrorException(int number, int state, int @class, string message)
            : base(message)
        {
            Number = number;
            State = state;
            Class = @class;
        }

        public int Number { get; }
        public int State { get; }
        public int Class { get; }
    }

    /// <summary>The T-SQL engine the listener hands requests to.</summary>
    public interface ISqlEngine
    {
        /// <summary>
        /// Opens a session on database (null or empty: master). Throws SqlErrorException 4060
        /// ("Cannot open database \"x\" requested by the login. The login failed.") when it
        /// doesn't exist.
        /// </summary>
        SessionInfo OpenSession(string loginName, string hostName, string programName, string database);

        /// <summary>Ends a session (the connection closed).</summary>
        void CloseSession(SessionInfo session);

        /// <summary>A pooled connection's reset: back to its login database, state cleared.</summary>
        void ResetSession(SessionInfo session);

        /// <summary>
        /// Runs one batch. parameters are sp_executesql's (empty for a plain SQL batch). An error
        /// ends the batch and is the last item.
        /// </summary>
        List<ResultItem> ExecuteBatch(SessionInfo session, string sql, IReadOnlyList<Parameter> parameters);

        /// <summary>
        /// Runs a stored procedure of the current database (a name such as X or dbo.X) with its
        /// arguments; the list ends with its ReturnStatus unless an error ended it.
        /// </summary>
        List<ResultItem> ExecuteProcedure(SessionInfo session, string name, IReadOnlyList<Parameter> parameters);
    }
}

namespace SqlServerStandIn
{
    /// <summary>The stand-in's settings (command line: --port, --data, --user, --password, --run).</summary>
    public sealed class ServerOptions
    {
        /// <summary>TCP port on loopback; 0 picks a free one.</summary>
        public int Port { get; set; }
        /// <summary>Folder of the SQLite database files; backups go to its Backup subfolder.</summary>
        public string DataFolder { get; set; }
        /// <summary>The SQL login's user and password.</summary>
        public string User { get; set; }
        public string Password { get; set; }
        /// <summary>T-SQL script files run at start, batches split on GO lines.</summary>
        public List<string> RunScripts { get; } = new List<string>();
    }
}
