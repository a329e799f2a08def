// Stand-in for SQL Server's database engine: each database is one SQLite file <data>/<name>.db,
// T-SQL is parsed with ScriptDom and run by Runner (control flow, variables, procedures,
// databases, backups) or handed to SQLite after translation (Translator).
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public sealed class Engine : ISqlEngine
    {
        readonly object gate = new object();
        readonly Dictionary<string, (string Name, int Id)> dbs = new Dictionary<string, (string, int)>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<int, SessionInfo> sessions = new Dictionary<int, SessionInfo>();
        int nextSession = 51, nextDb = 5;

        public Engine(string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(Path.Combine(DataFolder, "Backup"));
            Runner.CreateFile(FileOf("master"));
            dbs["master"] = ("master", 1);
            foreach (var f in Directory.GetFiles(DataFolder, "*.db").OrderBy(f => f, StringComparer.Ordinal))
            {
                Runner.CreateFile(f);
                Added(Path.GetFileNameWithoutExtension(f));
            }
        }

        internal string DataFolder { get; }

        internal string FileOf(string db) => Path.Combine(DataFolder, db + ".db");

        /// <summary>The database's name as created, or null if there is none.</summary>
        internal string Find(string db) => db != null && dbs.TryGetValue(db, out var d) ? d.Name : null;

        internal int? IdOf(string db) => db != null && dbs.TryGetValue(db, out var d) ? d.Id : (int?)null;

        internal IEnumerable<(string Name, int Id)> Databases => dbs.Values.OrderBy(d => d.Id);

        internal IEnumerable<SessionInfo> Sessions => sessions.Values;

        internal void Added(string db)
        {
            if (!dbs.ContainsKey(db))
                dbs[db] = (db, nextDb++);
        }

        internal void Removed(string db) => dbs.Remove(db);

        public SessionInfo OpenSession(string loginName, string hostName, string programName, string database)
        {
            lock (gate)
            {
                var db = string.IsNullOrEmpty(database) ? "master" : Find(database);
                if (db == null)
                    throw new SqlErrorException(4060, 1, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
                var s = new SessionInfo
                {
                    Id = nextSession++,
                    LoginName = loginName,
                    HostName = hostName,
                    ProgramName = programName,
                    LoginDatabase = db,
                    Database = db,
                    State = new SessionState(),
                };
                sessions[s.Id] = s;
                return s;
            }
        }

        public void CloseSession(SessionInfo session)
        {
            lock (gate)
                sessions.Remove(session.Id);
        }

        public void ResetSession(SessionInfo session)
        {
            lock (gate)
            {
                session.Database = Find(session.LoginDatabase) ?? "master";
                session.State = new SessionState();
            }
        }

        public List<ResultItem> ExecuteBatch(SessionInfo session, string sql, IReadOnlyList<Parameter> parameters)
        {
            lock (gate)
                return new Runner(this, session).Batch(sql, parameters);
        }

        public List<ResultItem> ExecuteProcedure(SessionInfo session, string name, IReadOnlyList<Parameter> parameters)
        {
            lock (gate)
                return new Runner(this, session).Procedure(name, parameters);
        }

        /// <summary>Splits a script into batches on lines that hold only GO.</summary>
        public static List<string> SplitBatches(string script) =>
            Regex.Split(script, @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                .Where(b => !string.IsNullOrWhiteSpace(b)).ToList();
    }

    /// <summary>Per-session SET options.</summary>
    sealed class SessionState
    {
        public bool NoCount;
    }
}
