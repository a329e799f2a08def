// Part of the SQL Server stand-in's engine: runs one request's T-SQL statements. Control flow,
// variables, procedures, databases and backups are done here; queries, DML and DDL are
// translated (Translator) and handed to the session's current SQLite database.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>A SQL Server error (one or more messages) that ends the batch.</summary>
    sealed class SqlError : Exception
    {
        public SqlError(int number, int state, int @class, string text) : base(text) =>
            Messages.Add(new Message(number, state, @class, text));

        public List<Message> Messages { get; } = new List<Message>();

        public SqlError Then(int number, string text)
        {
            Messages.Add(new Message(number, 1, 16, text));
            return this;
        }
    }

    sealed class ReturnSignal : Exception
    {
        public int? Value;
    }

    sealed class Var
    {
        public Var(string type, object value)
        {
            Type = type;
            Value = Values.Coerce(value, type);
        }

        public string Type;
        public object Value;
    }

    sealed class Runner
    {
        internal const string Procs = "__procedures";
        static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ProcedureStatementBody> procCache =
            new System.Collections.Concurrent.ConcurrentDictionary<string, ProcedureStatementBody>();
        readonly Engine eng;
        readonly SessionInfo ses;
        readonly SessionState state;
        readonly List<ResultItem> output = new List<ResultItem>();
        HashSet<string> attached;

        public Runner(Engine engine, SessionInfo session)
        {
            eng = engine;
            ses = session;
            state = (SessionState)session.State;
        }

        internal SqliteConnection Conn { get; private set; }
        internal Dictionary<string, Var> Vars { get; private set; } = new Dictionary<string, Var>(Ci);
        internal string Database => ses.Database;
        internal SqlError Pending { get; set; }
        internal Engine Engine => eng;

        public List<ResultItem> Batch(string sql, IReadOnlyList<Parameter> parameters)
        {
            return Guard(() =>
            {
                foreach (var p in parameters)
                    Vars[p.Name] = new Var(Values.TypeName(p.Type), Values.Norm(p.Value));
                Run(sql);
            });
        }

        public List<ResultItem> Procedure(string name, IReadOnlyList<Parameter> parameters)
        {
            return Guard(() =>
            {
                var n = new TSql160Parser(true).ParseSchemaObjectName(new StringReader(name), out var errors);
                if (errors.Count > 0)
                    throw new SqlError(2812, 62, 16, $"Could not find stored procedure '{name}'.");
                var result = Call(n, parameters.Select(p => (p.Name, Values.Norm(p.Value))).ToList());
                output.Add(new ReturnStatus(result));
            });
        }

        List<ResultItem> Guard(Action action)
        {
            try
            {
                Open();
                action();
            }
            catch (SqlError e)
            {
                output.AddRange(e.Messages);
            }
            catch (Exception e)
            {
                output.Add(new Message(0, 1, 16, e.Message));
            }
            finally
            {
                Conn?.Dispose();
            }
            return output;
        }

        void Open()
        {
            if (eng.Find(ses.Database) == null || !File.Exists(eng.FileOf(ses.Database)))
                ses.Database = "master";
            var cs = new SqliteConnectionStringBuilder
            {
                DataSource = eng.FileOf(ses.Database),
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false,
            };
            Conn = new SqliteConnection(cs.ToString());
            Conn.Open();
            attached = new HashSet<string>(Ci);
            Functions.Register(this);
        }

        void Switch(string db)
        {
            Conn.Dispose();
            ses.Database = db;
            Open();
        }

        internal static void CreateFile(string path)
        {
            using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = $"CREATE TABLE IF NOT EXISTS {Procs}(name nvarchar PRIMARY KEY COLLATE NOCASE, body nvarchar)";
            cmd.ExecuteNonQuery();
        }

        static TSqlFragment Parse(string sql)
        {
            var f = new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
            if (errors.Count > 0)
            {
                var m = Regex.Match(errors[0].Message, "near (.*?)\\.?$");
                var text = m.Success ? $"Incorrect syntax near '{m.Groups[1].Value.Trim('\'')}'." : errors[0].Message;
                throw new SqlError(102, 1, 15, text);
            }
            f.Accept(new CteAfterStatement());
            return f;
        }

        /// <summary>
        /// As SQL Server: a statement that opens with WITH must have a ';' before it when another
        /// statement comes first in its batch or block (error 319).
        /// </summary>
        sealed class CteAfterStatement : TSqlFragmentVisitor
        {
            public override void Visit(TSqlBatch node) => Check(node.Statements);

            public override void Visit(StatementList node) => Check(node.Statements);

            static void Check(IList<TSqlStatement> list)
            {
                for (int i = 1; i < list.Count; i++)
                    if (list[i] is StatementWithCtesAndXmlNamespaces { WithCtesAndXmlNamespaces: not null } w &&
                        !Enumerable.Range(list[i - 1].LastTokenIndex, w.FirstTokenIndex - list[i - 1].LastTokenIndex)
                            .Any(t => w.ScriptTokenStream[t].TokenType == TSqlTokenType.Semicolon))
                        throw new SqlError(319, 1, 15, "Incorrect syntax near the keyword 'with'. If this statement is a common table expression, " +
                            "an xmlnamespaces clause or a change tracking context clause, the previous statement must be terminated with a semicolon.");
            }
        }

        void Run(string sql)
        {
            // Batches split by GO run in turn and share one set of variables. SQL Server itself
            // rejects GO, which only client tools split on, and scopes each variable to one batch.
            foreach (var b in ((TSqlScript)Parse(sql)).Batches)
                foreach (var s in b.Statements)
                    Exec(s);
        }

        void Statements(StatementList list)
        {
            if (list != null)
                foreach (var s in list.Statements)
                    Exec(s);
        }

        void Exec(TSqlStatement s)
        {
            switch (s)
            {
                case UseStatement u:
                    Switch(eng.Find(u.DatabaseName.Value) ?? throw NoDatabase(u.DatabaseName.Value));
                    break;
                case CreateDatabaseStatement c:
                    CreateDatabase(c.DatabaseName.Value);
                    break;
                case DropDatabaseStatement d:
                    foreach (var db in d.Databases)
                        DropDatabase(db.Value, d.IsIfExists);
                    break;
                case BackupDatabaseStatement b:
                    Backup(b);
                    break;
                case RestoreStatement r:
                    Restore(r);
                    break;
                // ALTER DATABASE only checks that the named database exists and changes nothing,
                // where SQL Server applies the requested change.
                case AlterDatabaseStatement a:
                    if (a.DatabaseName != null && eng.Find(a.DatabaseName.Value) == null)
                        throw new SqlError(5011, 1, 14, $"User does not have permission to alter database '{a.DatabaseName.Value}', the database does not exist, or the database is not in a state that allows access checks.");
                    break;
                case ProcedureStatementBody p:
                    CreateProcedure(p);
                    break;
                case DropProcedureStatement d:
                    DropProcedures(d);
                    break;
                case ExecuteStatement e:
                    Execute(e.ExecuteSpecification);
                    break;
                case DeclareVariableStatement d:
                    foreach (var v in d.Declarations)
                        Vars[v.VariableName.Value] = new Var(Values.TypeName(v.DataType), v.Value == null ? null : Eval(v.Value));
                    break;
                case SetVariableStatement sv when sv.AssignmentKind == AssignmentKind.Equals:
                    var value = Eval(sv.Expression);
                    var target = Variable(sv.Variable.Name);
                    target.Value = Values.Coerce(value, target.Type);
                    break;
                case IfStatement i:
                    if (Cond(i.Predicate))
                        Exec(i.ThenStatement);
                    else if (i.ElseStatement != null)
                        Exec(i.ElseStatement);
                    break;
                case WhileStatement w:
                    while (Cond(w.Predicate))
                        Exec(w.Statement);
                    break;
                case BeginEndBlockStatement b:
                    Statements(b.StatementList);
                    break;
                case ReturnStatement r:
                    throw new ReturnSignal { Value = r.Expression == null ? null : Convert.ToInt32(Eval(r.Expression)) };
                case PrintStatement p:
                    output.Add(new Message(0, 1, 0, Values.Str(Eval(p.Expression)) ?? ""));
                    break;
                case PredicateSetStatement ps:
                    // Only NOCOUNT is kept. Every other SET option is accepted and ignored, where
                    // SQL Server applies it.
                    if (ps.Options.HasFlag(SetOptions.NoCount))
                        state.NoCount = ps.IsOn;
                    break;
                // SET IDENTITY_INSERT is ignored, while SQL Server refuses explicit values for an
                // identity column until it is turned on.
                case SetIdentityInsertStatement:
                    break;
                case SelectStatement sel:
                    Select(sel);
                    break;
                case InsertStatement:
                case UpdateStatement:
                case DeleteStatement:
                    var tr = new Translator(this);
                    var sql = tr.Sql(s);
                    Count(NonQuery(sql, tr.Vars));
                    break;
                case DropTableStatement drop:
                    foreach (var o in drop.Objects)
                    {
                        var td = new Translator(this);
                        try
                        {
                            NonQuery($"DROP TABLE {(drop.IsIfExists ? "IF EXISTS " : "")}{td.Sql(o)}", td.Vars);
                        }
                        catch (SqlError e) when (e.Messages[0].Number == 208)
                        {
                            throw new SqlError(3701, 5, 11, $"Cannot drop the table '{Written(o)}', because it does not exist or you do not have permission.");
                        }
                    }
                    break;
                default:
                    var td2 = new Translator(this);
                    NonQuery(td2.Sql(s), td2.Vars);
                    break;
            }
        }

        void Count(long n)
        {
            if (!state.NoCount)
                output.Add(new RowsAffected(n));
        }

        internal static string Written(SchemaObjectName n) => string.Join(".", n.Identifiers.Select(i => i.Value));

        static SqlError NoDatabase(string name) =>
            new SqlError(911, 1, 16, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");

        internal Var Variable(string name) =>
            Vars.TryGetValue(name, out var v) ? v : throw new SqlError(137, 2, 15, $"Must declare the scalar variable \"{name}\".");

        // ---- queries handed to SQLite ----

        internal T Sqlite<T>(Func<T> f)
        {
            try
            {
                return f();
            }
            catch (SqliteException e)
            {
                throw Pending ?? Map(e);
            }
            finally
            {
                Pending = null;
            }
        }

        static SqlError Map(SqliteException e)
        {
            var m = Regex.Match(e.Message, @"^SQLite Error \d+: '(.*)'\.$", RegexOptions.Singleline);
            var text = m.Success ? m.Groups[1].Value : e.Message;
            string Arg(string prefix) => text.Substring(prefix.Length).Replace("main.", "");
            if (text.StartsWith("no such table: ") || text.StartsWith("no such view: "))
                return new SqlError(208, 1, 16, $"Invalid object name '{Arg(text.StartsWith("no such table: ") ? "no such table: " : "no such view: ")}'.");
            if (text.StartsWith("no such column: "))
                return new SqlError(207, 1, 16, $"Invalid column name '{Arg("no such column: ").Split('.').Last()}'.");
            if (text.StartsWith("ambiguous column name: "))
                return new SqlError(209, 1, 16, $"Ambiguous column name '{Arg("ambiguous column name: ").Split('.').Last()}'.");
            if (text.StartsWith("no such function: "))
                return new SqlError(195, 10, 15, $"'{Arg("no such function: ")}' is not a recognized built-in function name.");
            var exists = Regex.Match(text, "^(?:table|view|index) (.*) already exists$");
            if (exists.Success)
                return new SqlError(2714, 6, 16, $"There is already an object named '{exists.Groups[1].Value.Trim('"', '`')}' in the database.");
            if (text.StartsWith("UNIQUE constraint failed: "))
                return new SqlError(2627, 1, 14, $"Violation of PRIMARY KEY constraint. Cannot insert duplicate key in object 'dbo.{Arg("UNIQUE constraint failed: ").Split('.')[0]}'.");
            if (text.StartsWith("NOT NULL constraint failed: "))
            {
                var tc = Arg("NOT NULL constraint failed: ").Split('.');
                return new SqlError(515, 2, 16, $"Cannot insert the value NULL into column '{tc.Last()}', table 'dbo.{tc[0]}'; column does not allow nulls. INSERT fails.");
            }
            return new SqlError(0, 1, 16, text);
        }

        internal SqliteCommand Command(string sql, IEnumerable<string> vars, params (string, object)[] extra)
        {
            var c = Conn.CreateCommand();
            c.CommandText = sql;
            foreach (var v in vars ?? Enumerable.Empty<string>())
                c.Parameters.AddWithValue(v, Values.Db(Variable(v).Value));
            foreach (var (n, v) in extra)
                c.Parameters.AddWithValue(n, Values.Db(v));
            return c;
        }

        internal int NonQuery(string sql, IEnumerable<string> vars, params (string, object)[] extra) =>
            Sqlite(() =>
            {
                using var c = Command(sql, vars, extra);
                return c.ExecuteNonQuery();
            });

        internal object Scalar(string sql, IEnumerable<string> vars = null, params (string, object)[] extra) =>
            Sqlite(() =>
            {
                using var c = Command(sql, vars, extra);
                var v = c.ExecuteScalar();
                return v is DBNull ? null : v;
            });

        object Eval(ScalarExpression e)
        {
            var tr = new Translator(this);
            return Scalar("SELECT " + tr.Sql(e), tr.Vars);
        }

        bool Cond(BooleanExpression b)
        {
            var tr = new Translator(this);
            return Convert.ToInt64(Scalar($"SELECT CASE WHEN {tr.Sql(b)} THEN 1 ELSE 0 END", tr.Vars)) == 1;
        }

        void Select(SelectStatement sel)
        {
            var tr = new Translator(this);
            if (sel.QueryExpression is QuerySpecification q && q.SelectElements.Any(e => e is SelectSetVariable))
            {
                tr.Live = new HashSet<string>(q.SelectElements.OfType<SelectSetVariable>().Select(v => v.Variable.Name), Ci);
                foreach (var name in tr.Live)
                    Variable(name);
                var sql = tr.Sql(sel);
                Count(Sqlite(() =>
                {
                    using var c = Command(sql, tr.Vars);
                    using var r = c.ExecuteReader();
                    long n = 0;
                    while (r.Read())
                        n++;
                    return n;
                }));
                return;
            }
            var text = tr.Sql(sel);
            var rs = Sqlite(() =>
            {
                using var c = Command(text, tr.Vars);
                using var r = c.ExecuteReader();
                return Values.Read(r, Translator.ColumnNames(sel));
            });
            output.Add(rs);
        }

        // ---- catalog and attached databases ----

        /// <summary>Attaches another database for a three-part name; null for the current one.</summary>
        internal string Attach(string db)
        {
            var name = eng.Find(db) ?? throw NoDatabase(db);
            if (Ci.Equals(name, ses.Database))
                return null;
            if (attached.Add(name))
                NonQuery($"ATTACH DATABASE @f AS {Translator.Q(name)}", null, ("@f", eng.FileOf(name)));
            return name;
        }

        /// <summary>Fills a temporary table with a sys catalog view's rows and returns its name.</summary>
        internal string Catalog(string name)
        {
            var key = "sys_" + name.ToLowerInvariant();
            // Only these three catalog views exist, with a few columns each, and any other sys
            // name gives error 208, where SQL Server has many more views and columns.
            switch (key)
            {
                case "sys_databases":
                    return Temp(key, "name nvarchar COLLATE NOCASE, database_id int", eng.Databases.Select(d => new object[] { d.Name, d.Id }));
                case "sys_dm_exec_sessions":
                    // The caller's own session is left out of sys.dm_exec_sessions, which in SQL
                    // Server lists it as well.
                    var others = eng.Sessions.Where(x => x.Id != ses.Id)
                        .Select(x => new object[] { x.Id, eng.IdOf(x.Database), x.HostName, x.ProgramName, x.LoginName });
                    return Temp(key, "session_id int, database_id int, host_name nvarchar COLLATE NOCASE, program_name nvarchar COLLATE NOCASE, login_name nvarchar COLLATE NOCASE", others);
                case "sys_master_files":
                    var files = eng.Databases.Select(d => new object[] { d.Id, d.Name, eng.FileOf(d.Name) });
                    return Temp(key, "database_id int, name nvarchar COLLATE NOCASE, physical_name nvarchar COLLATE NOCASE", files);
            }
            throw new SqlError(208, 1, 16, $"Invalid object name 'sys.{name}'.");
        }

        string Temp(string name, string columns, IEnumerable<object[]> rows)
        {
            NonQuery($"DROP TABLE IF EXISTS temp.{name}; CREATE TEMP TABLE {name}({columns})", null);
            foreach (var row in rows)
                NonQuery($"INSERT INTO temp.{name} VALUES ({string.Join(",", row.Select((_, i) => "@p" + i))})", null,
                    row.Select((v, i) => ("@p" + i, v)).ToArray());
            return name;
        }

        /// <summary>OBJECT_ID: the id of a table, view or procedure of the current database, or null.</summary>
        internal object ObjectId(string name)
        {
            if (name == null)
                return null;
            var parts = name.Split('.').Select(p => p.Trim().Trim('[', ']', '"')).ToArray();
            var bare = parts.Last();
            // A name in another database gives null, where SQL Server's OBJECT_ID looks it up in
            // that database. The ids are SQLite rowids, with procedures offset by 1000000, rather
            // than SQL Server object ids.
            if (parts.Length >= 3 && parts[^3].Length > 0 && !Ci.Equals(parts[^3], ses.Database))
                return null;
            var id = Scalar("SELECT rowid FROM sqlite_master WHERE type IN ('table', 'view') AND name = @n COLLATE NOCASE", null, ("@n", bare));
            if (id != null)
                return Convert.ToInt64(id);
            var pid = Scalar($"SELECT rowid FROM {Procs} WHERE name = @n", null, ("@n", bare));
            return pid == null ? null : Convert.ToInt64(pid) + 1000000;
        }

        // ---- procedures ----

        void CreateProcedure(ProcedureStatementBody p)
        {
            var name = p.ProcedureReference.Name.BaseIdentifier.Value;
            var tokens = p.ScriptTokenStream;
            var text = string.Concat(Enumerable.Range(p.FirstTokenIndex, p.LastTokenIndex - p.FirstTokenIndex + 1).Select(i => tokens[i].Text));
            // ALTER PROCEDURE on a missing procedure creates it here, where SQL Server fails
            // because the object does not exist. The schema part of the name is dropped in either
            // case.
            if (p is CreateProcedureStatement && Scalar($"SELECT 1 FROM {Procs} WHERE name = @n", null, ("@n", name)) != null)
                throw new SqlError(2714, 3, 16, $"There is already an object named '{name}' in the database.");
            NonQuery($"INSERT OR REPLACE INTO {Procs}(name, body) VALUES (@n, @b)", null, ("@n", name), ("@b", text));
        }

        void DropProcedures(DropProcedureStatement d)
        {
            foreach (var o in d.Objects)
            {
                if (NonQuery($"DELETE FROM {Procs} WHERE name = @n", null, ("@n", o.BaseIdentifier.Value)) == 0 && !d.IsIfExists)
                    throw new SqlError(3701, 5, 11, $"Cannot drop the procedure '{Written(o)}', because it does not exist or you do not have permission.");
            }
        }

        void Execute(ExecuteSpecification spec)
        {
            switch (spec.ExecutableEntity)
            {
                case ExecutableProcedureReference { ProcedureReference.ProcedureReference: { } proc } pr when spec.Variable == null:
                    Call(proc.Name, pr.Parameters.Select(a => (a.Variable?.Name, Eval(a.ParameterValue))).ToList());
                    break;
                case ExecutableStringList sl:
                    Dynamic(string.Concat(sl.Strings.Select(x => Values.Str(Eval(x)))));
                    break;
                // EXEC @status = proc and EXEC @name both end up here as errors, while SQL Server
                // supports both forms.
                default:
                    throw new SqlError(0, 1, 16, "EXEC with a variable is not supported by the stand-in.");
            }
        }

        /// <summary>Runs a string as its own batch scope (EXEC of a string).</summary>
        void Dynamic(string sql)
        {
            var vars = Vars;
            Vars = new Dictionary<string, Var>(Ci);
            try
            {
                Run(sql);
            }
            finally
            {
                Vars = vars;
            }
        }

        /// <summary>Runs a procedure of the current database; returns its RETURN value.</summary>
        int Call(SchemaObjectName n, List<(string Name, object Value)> args)
        {
            var name = n.BaseIdentifier.Value;
            // A procedure named with a database part is reported as not found, where SQL Server
            // would run it in that database.
            var text = n.DatabaseIdentifier != null ? null
                : Scalar($"SELECT body FROM {Procs} WHERE name = @n", null, ("@n", name)) as string;
            if (text == null)
                throw new SqlError(2812, 62, 16, $"Could not find stored procedure '{Written(n)}'.");
            var proc = procCache.GetOrAdd(text, t => ((TSqlScript)Parse(t)).Batches[0].Statements.OfType<ProcedureStatementBody>().First());
            var positional = args.Where(a => a.Name == null).ToList();
            var vars = new Dictionary<string, Var>(Ci);
            for (var i = 0; i < proc.Parameters.Count; i++)
            {
                var p = proc.Parameters[i];
                var pn = p.VariableName.Value;
                var named = args.FindIndex(a => Ci.Equals(a.Name, pn));
                object value;
                if (named >= 0)
                    value = args[named].Value;
                else if (i < positional.Count)
                    value = positional[i].Value;
                else
                    throw new SqlError(201, 4, 16, $"Procedure or function '{name}' expects parameter '{pn}', which was not supplied.");
                vars[pn] = new Var(Values.TypeName(p.DataType), value);
            }
            var (saved, nocount) = (Vars, state.NoCount);
            Vars = vars;
            try
            {
                Statements(proc.StatementList);
                return 0;
            }
            catch (ReturnSignal r)
            {
                return r.Value ?? 0;
            }
            finally
            {
                // OUTPUT parameters are not copied back to the caller's variables, unlike SQL
                // Server.
                Vars = saved;
                state.NoCount = nocount;
            }
        }

        // ---- databases, backup and restore ----

        void CreateDatabase(string name)
        {
            if (eng.Find(name) != null)
                throw new SqlError(1801, 3, 16, $"Database '{name}' already exists. Choose a different database name.");
            CreateFile(eng.FileOf(name));
            eng.Added(name);
        }

        void DropDatabase(string name, bool ifExists)
        {
            var db = eng.Find(name);
            if (db == null)
            {
                if (ifExists)
                    return;
                throw new SqlError(3701, 1, 11, $"Cannot drop the database '{name}', because it does not exist or you do not have permission.");
            }
            // Other sessions that use the database do not block the drop, as they would in SQL
            // Server. Only the caller's current database and master are refused.
            if (Ci.Equals(db, ses.Database) || Ci.Equals(db, "master"))
                throw new SqlError(3702, 4, 16, $"Cannot drop database \"{db}\" because it is currently in use.");
            Detach(db);
            File.Delete(eng.FileOf(db));
            eng.Removed(db);
        }

        void Detach(string db)
        {
            if (attached.Remove(db))
                NonQuery($"DETACH DATABASE {Translator.Q(db)}", null);
        }

        string DbName(IdentifierOrValueExpression x) => x.Identifier?.Value ?? Values.Str(Eval(x.ValueExpression));

        string Device(IList<DeviceInfo> devices)
        {
            var f = Values.Str(Eval(devices[0].PhysicalDevice));
            return Path.IsPathRooted(f) ? f : Path.Combine(eng.DataFolder, "Backup", f);
        }

        void Backup(BackupDatabaseStatement b)
        {
            var name = DbName(b.DatabaseName);
            var db = eng.Find(name) ?? throw NoDatabase(name).Then(3013, "BACKUP DATABASE is terminating abnormally.");
            var path = Device(b.Devices);
            try
            {
                // The backup is a plain copy of the SQLite file rather than SQL Server backup
                // media, and only the first device is used.
                File.Copy(eng.FileOf(db), path, true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new SqlError(3201, 1, 16, $"Cannot open backup device '{path}'. Operating system error 2({e.Message}).")
                    .Then(3013, "BACKUP DATABASE is terminating abnormally.");
            }
        }

        void Restore(RestoreStatement r)
        {
            // Only RESTORE DATABASE is accepted, and only from a file that starts with the SQLite
            // header, so a real SQL Server backup is rejected as incorrectly formed media.
            if (r.Kind != RestoreStatementKind.Database)
                throw new SqlError(0, 1, 16, "Only RESTORE DATABASE is supported by the stand-in.");
            var name = DbName(r.DatabaseName);
            var path = Device(r.Devices);
            const string abort = "RESTORE DATABASE is terminating abnormally.";
            if (!File.Exists(path))
                throw new SqlError(3201, 2, 16, $"Cannot open backup device '{path}'. Operating system error 2(The system cannot find the file specified.).").Then(3013, abort);
            var head = new byte[16];
            using (var f = File.OpenRead(path))
                f.ReadAtLeast(head, 16, false);
            if (System.Text.Encoding.ASCII.GetString(head) != "SQLite format 3\0")
                throw new SqlError(3241, 0, 16, $"The media family on device '{path}' is incorrectly formed. SQL Server cannot process this media family.").Then(3013, abort);
            var db = eng.Find(name);
            if (db != null && !r.Options.Any(o => o.OptionKind == RestoreOptionKind.Replace))
                throw new SqlError(3159, 1, 16, $"The tail of the log for the database \"{db}\" has not been backed up. Use BACKUP LOG WITH NORECOVERY to backup the log if it contains work you do not want to lose. Use the WITH REPLACE or WITH STOPAT clause of the RESTORE statement to just overwrite the contents of the log.").Then(3013, abort);
            db ??= name;
            Detach(db);
            var current = Ci.Equals(db, ses.Database);
            if (current)
                Conn.Dispose();
            File.Copy(path, eng.FileOf(db), true);
            CreateFile(eng.FileOf(db));
            eng.Added(db);
            if (current)
                Open();
        }
    }
}
