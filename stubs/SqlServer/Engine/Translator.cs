// Part of the SQL Server stand-in's engine: writes SQLite SQL for a T-SQL statement's ScriptDom
// tree. Nodes that differ between the dialects are written here; every other node is copied
// token by token, with its children translated in place.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    sealed class Translator
    {
        static readonly ConcurrentDictionary<Type, PropertyInfo[]> childProps = new ConcurrentDictionary<Type, PropertyInfo[]>();
        static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;
        static readonly string[] precedence = { "datetime", "date", "float", "bigint", "int", "smallint", "bit" };
        readonly Runner run;
        readonly List<QuerySpecification> scopes = new List<QuerySpecification>();
        readonly HashSet<string> ctes = new HashSet<string>(Ci);
        readonly Dictionary<string, string> columnTypes = new Dictionary<string, string>(Ci);
        IList<TSqlParserToken> tokens;

        public Translator(Runner runner) => run = runner;

        /// <summary>Variables the SQL reads as SQLite parameters.</summary>
        public HashSet<string> Vars { get; } = new HashSet<string>(Ci);

        /// <summary>Variables a SELECT @v = ... assigns; they are read and written row by row.</summary>
        public HashSet<string> Live { get; set; }

        public static string Q(string name) => "`" + name.Replace("`", "``") + "`";

        public string Sql(TSqlFragment f)
        {
            tokens = f.ScriptTokenStream;
            return E(f);
        }

        /// <summary>Result column names of a top-level SELECT as SQL Server gives them (null: SQLite's).</summary>
        public static List<string> ColumnNames(SelectStatement s)
        {
            if (s.QueryExpression is not QuerySpecification qs || qs.SelectElements.Any(e => e is not SelectScalarExpression))
                return null;
            return qs.SelectElements.Cast<SelectScalarExpression>().Select(e => OutputName(e) ?? "").ToList();
        }

        /// <summary>A select element's column name: its alias, else the column it reads, else null.</summary>
        static string OutputName(SelectScalarExpression e) =>
            e.ColumnName?.Value ?? (e.Expression as ColumnReferenceExpression)?.MultiPartIdentifier?.Identifiers.Last().Value;

        string E(TSqlFragment f)
        {
            switch (f)
            {
                case null:
                    return "";
                case SchemaObjectName n:
                    return Name(n);
                case NamedTableReference t:
                    // SQLite would look a name missing from the current database up in the attached ones.
                    var so = t.SchemaObject;
                    if (so.DatabaseIdentifier == null && !Ci.Equals(so.SchemaIdentifier?.Value, "sys") && !ctes.Contains(so.BaseIdentifier.Value)
                        && run.Scalar("SELECT 1 FROM sqlite_master WHERE type IN ('table', 'view') AND name = @n COLLATE NOCASE", null, ("@n", so.BaseIdentifier.Value)) == null)
                        throw new SqlError(208, 1, 16, $"Invalid object name '{Runner.Written(so)}'.");
                    var alias = t.Alias?.Value ?? (t.SchemaObject.SchemaIdentifier != null ? t.SchemaObject.BaseIdentifier.Value : null);
                    return Name(t.SchemaObject) + (alias != null ? " AS " + Q(alias) : "");
                case ColumnReferenceExpression c:
                    var ids = c.MultiPartIdentifier?.Identifiers.Select(i => Q(i.Value)).TakeLast(2).ToList() ?? new List<string>();
                    if (c.ColumnType == ColumnType.Wildcard)
                        ids.Add("*");
                    return string.Join(".", ids);
                case Identifier i:
                    return Q(i.Value);
                case VariableReference v:
                    if (Live != null && Live.Contains(v.Name))
                        return $"tsql_get('{v.Name}')";
                    run.Variable(v.Name);
                    Vars.Add(v.Name);
                    return v.Name;
                // Only @@DATEFIRST has a value. Others such as @@ROWCOUNT or @@IDENTITY give error
                // 137 here, though SQL Server provides them.
                case GlobalVariableExpression g:
                    // Sunday first, as DATEPART(weekday) counts.
                    return Ci.Equals(g.Name, "@@DATEFIRST") ? "7"
                        : throw new SqlError(137, 1, 15, $"Must declare the scalar variable \"{g.Name}\".");
                case SelectScalarExpression s:
                    var x = E(s.Expression);
                    if (s.Expression is not ColumnReferenceExpression && T(s.Expression, scopes) == "float")
                        x = $"tsql_float({x})";
                    return x + (s.ColumnName != null ? " AS " + Q(s.ColumnName.Value) : "");
                case SelectSetVariable sv when sv.AssignmentKind == AssignmentKind.Equals:
                    return $"tsql_set('{sv.Variable.Name}', {E(sv.Expression)})";
                case BinaryExpression b when b.BinaryExpressionType == BinaryExpressionType.Add:
                    return $"tsql_add({E(b.FirstExpression)}, {E(b.SecondExpression)})";
                case FunctionCall fc:
                    return Function(fc);
                case LeftFunctionCall l:
                    return $"tsql_left({string.Join(", ", l.Parameters.Select(E))})";
                case RightFunctionCall r:
                    return $"tsql_right({string.Join(", ", r.Parameters.Select(E))})";
                case CastCall cc:
                    return Cast(E(cc.Parameter), cc.DataType);
                case WithCtesAndXmlNamespaces w:
                    ctes.UnionWith(w.CommonTableExpressions.Select(c => c.ExpressionName.Value));
                    return "WITH RECURSIVE " + string.Join(", ", w.CommonTableExpressions.Select(E));
                case QuerySpecification q:
                    scopes.Insert(0, q);
                    try
                    {
                        // TOP becomes a plain LIMIT, so PERCENT and WITH TIES are not honored as
                        // they are in SQL Server.
                        return q.TopRowFilter == null ? Generic(q, null) : Generic(q, q.TopRowFilter) + " LIMIT " + E(q.TopRowFilter.Expression);
                    }
                    finally
                    {
                        scopes.RemoveAt(0);
                    }
                case BinaryLiteral bl:
                    return "X'" + bl.Value[2..] + "'";
                case InsertSpecification ins:
                    return Insert(ins);
                case UpdateSpecification u when u.FromClause == null:
                    return "UPDATE " + E(u.Target) + " SET " + string.Join(", ", u.SetClauses.Select(E))
                        + (u.WhereClause != null ? " " + E(u.WhereClause) : "");
                case AssignmentSetClause a when a.Column != null:
                    return Q(a.Column.MultiPartIdentifier.Identifiers.Last().Value) + " = " + E(a.NewValue);
                case DeleteSpecification d when d.FromClause == null:
                    return "DELETE FROM " + E(d.Target) + (d.WhereClause != null ? " " + E(d.WhereClause) : "");
                case CreateTableStatement ct:
                    return CreateTable(ct);
                case CreateViewStatement vs:
                    return $"CREATE VIEW {E(vs.SchemaObjectName)}{(vs.Columns.Count > 0 ? " (" + string.Join(", ", vs.Columns.Select(E)) + ")" : "")} AS {E(vs.SelectStatement)}";
            }
            return Generic(f, null);
        }

        string Generic(TSqlFragment f, TSqlFragment skip)
        {
            var sb = new StringBuilder();
            var at = f.FirstTokenIndex;
            foreach (var k in Children(f))
            {
                if (k.FirstTokenIndex < at)
                    continue;
                Tokens(sb, at, k.FirstTokenIndex - 1);
                if (k != skip)
                    sb.Append(' ').Append(E(k)).Append(' ');
                at = k.LastTokenIndex + 1;
            }
            Tokens(sb, at, f.LastTokenIndex);
            return sb.ToString();
        }

        static IEnumerable<TSqlFragment> Children(TSqlFragment f)
        {
            var props = childProps.GetOrAdd(f.GetType(), t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && p.Name != "ScriptTokenStream"
                    && (typeof(TSqlFragment).IsAssignableFrom(p.PropertyType) || typeof(System.Collections.IEnumerable).IsAssignableFrom(p.PropertyType) && p.PropertyType != typeof(string)))
                .ToArray());
            var kids = new List<TSqlFragment>();
            foreach (var p in props)
            {
                var v = p.GetValue(f);
                if (v is TSqlFragment one)
                    kids.Add(one);
                else if (v is System.Collections.IEnumerable many)
                    kids.AddRange(many.OfType<TSqlFragment>());
            }
            return kids.Where(k => k.FirstTokenIndex >= 0).OrderBy(k => k.FirstTokenIndex).ThenByDescending(k => k.LastTokenIndex);
        }

        void Tokens(StringBuilder sb, int from, int to)
        {
            for (var i = from; i <= to; i++)
            {
                var t = tokens[i];
                switch (t.TokenType)
                {
                    case TSqlTokenType.QuotedIdentifier:
                        sb.Append(Q(t.Text[0] == '[' ? t.Text[1..^1].Replace("]]", "]") : t.Text[1..^1].Replace("\"\"", "\"")));
                        break;
                    case TSqlTokenType.UnicodeStringLiteral:
                        sb.Append(t.Text[1..]);
                        break;
                    case TSqlTokenType.SingleLineComment:
                    case TSqlTokenType.MultilineComment:
                        sb.Append(' ');
                        break;
                    case TSqlTokenType.Semicolon:
                        break;
                    default:
                        sb.Append(t.Text);
                        break;
                }
            }
        }

        /// <summary>A table or view name: the dbo schema dropped, other databases attached, catalog views filled.</summary>
        string Name(SchemaObjectName n)
        {
            if (Ci.Equals(n.SchemaIdentifier?.Value, "sys"))
                return run.Catalog(n.BaseIdentifier.Value);
            var db = n.DatabaseIdentifier?.Value;
            var attached = db == null ? null : run.Attach(db);
            return (attached != null ? Q(attached) + "." : "") + Q(n.BaseIdentifier.Value);
        }

        string Function(FunctionCall f)
        {
            var name = f.FunctionName.Value.ToLowerInvariant();
            var args = f.Parameters.Select(E).ToList();
            switch (name)
            {
                case "dateadd":
                case "datediff":
                case "datepart":
                    args[0] = "'" + ((Literal)f.Parameters[0]).Value.ToLowerInvariant() + "'";
                    break;
                case "len":
                case "isnull":
                    name = "tsql_" + name;
                    break;
            }
            return name + "(" + (f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") + string.Join(", ", args) + ")"
                + (f.OverClause != null ? " " + E(f.OverClause) : "");
        }

        /// <summary>
        /// CAST handles only date and datetime and throws for every other target type, all of which
        /// SQL Server converts.
        /// </summary>
        static string Cast(string x, DataTypeReference t) => Values.TypeName(t) switch
        {
            "date" => $"tsql_date({x})",
            "datetime" => $"tsql_datetime({x})",
            var other => throw new SqlError(0, 1, 16, $"CAST to {other} is not supported by the stand-in."),
        };

        string Insert(InsertSpecification ins)
        {
            var cols = ins.Columns.Select(c => Q(c.MultiPartIdentifier.Identifiers.Last().Value));
            return "INSERT INTO " + E(ins.Target) + " (" + string.Join(", ", cols) + ") " + E(ins.InsertSource);
        }

        /// <summary>The T-SQL type of an expression where the query shows it (so that a float stays a float).</summary>
        string T(ScalarExpression e, List<QuerySpecification> sc)
        {
            string Max(IEnumerable<string> ts) => ts.Where(t => t != null)
                .OrderBy(t => Array.IndexOf(precedence, t) is var i && i >= 0 ? i : precedence.Length).FirstOrDefault();
            switch (e)
            {
                case ColumnReferenceExpression c when c.MultiPartIdentifier != null:
                    var ids = c.MultiPartIdentifier.Identifiers;
                    var qualifier = ids.Count > 1 ? ids[^2].Value : null;
                    for (var i = 0; i < sc.Count; i++)
                        foreach (var src in Sources(sc[i].FromClause?.TableReferences))
                            if ((qualifier == null || Ci.Equals(qualifier, src.Alias)) && Column(src.Table, ids[^1].Value, sc.Skip(i).ToList()) is string t)
                                return t;
                    return null;
                case IntegerLiteral:
                    return "int";
                case StringLiteral:
                    return "nvarchar";
                case ParenthesisExpression p:
                    return T(p.Expression, sc);
                case BinaryExpression b:
                    return Max(new[] { T(b.FirstExpression, sc), T(b.SecondExpression, sc) });
                case CastCall cc:
                    return Values.TypeName(cc.DataType);
                case SearchedCaseExpression sce:
                    return Max(sce.WhenClauses.Select(w => T(w.ThenExpression, sc)).Append(T(sce.ElseExpression, sc)));
                case ScalarSubquery sq when sq.QueryExpression is QuerySpecification q && q.SelectElements.FirstOrDefault() is SelectScalarExpression se:
                    return T(se.Expression, sc.Prepend(q).ToList());
                case FunctionCall f:
                    switch (f.FunctionName.Value.ToLowerInvariant())
                    {
                        case "sum":
                        case "min":
                        case "max":
                            return T(f.Parameters[0], sc);
                        case "isnull":
                            return T(f.Parameters[0], sc) ?? T(f.Parameters[1], sc);
                        case "count":
                        case "datediff":
                        case "datepart":
                        case "len":
                            return "int";
                    }
                    return null;
            }
            return null;
        }

        static IEnumerable<(string Alias, TableReference Table)> Sources(IEnumerable<TableReference> refs)
        {
            foreach (var r in refs ?? Enumerable.Empty<TableReference>())
            {
                switch (r)
                {
                    case JoinTableReference j:
                        foreach (var x in Sources(new[] { j.FirstTableReference, j.SecondTableReference }))
                            yield return x;
                        break;
                    case NamedTableReference n:
                        yield return (n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value, n);
                        break;
                    case QueryDerivedTable d:
                        yield return (d.Alias?.Value, d);
                        break;
                }
            }
        }

        string Column(TableReference table, string column, List<QuerySpecification> outer)
        {
            if (table is QueryDerivedTable d && d.QueryExpression is QuerySpecification q)
            {
                var se = q.SelectElements.OfType<SelectScalarExpression>().FirstOrDefault(x => Ci.Equals(OutputName(x), column));
                return se == null ? null : T(se.Expression, outer.Prepend(q).ToList());
            }
            if (table is not NamedTableReference n || n.SchemaObject.SchemaIdentifier is { } s && !Ci.Equals(s.Value, "dbo"))
                return null;
            var db = n.SchemaObject.DatabaseIdentifier != null ? run.Attach(n.SchemaObject.DatabaseIdentifier.Value) : null;
            var key = db + "." + n.SchemaObject.BaseIdentifier.Value + "." + column;
            if (!columnTypes.TryGetValue(key, out var type))
                columnTypes[key] = type = (run.Scalar("SELECT type FROM pragma_table_info(@t, @s) WHERE name = @c COLLATE NOCASE", null,
                    ("@t", n.SchemaObject.BaseIdentifier.Value), ("@s", db ?? "main"), ("@c", column)) as string)?.ToLowerInvariant();
            return string.IsNullOrEmpty(type) ? null : type;
        }

        string CreateTable(CreateTableStatement c)
        {
            var def = c.Definition;
            // Only the first IDENTITY column is used, and its seed and increment are ignored, so
            // SQLite's AUTOINCREMENT numbering applies instead of the declared one.
            var identity = def.ColumnDefinitions.FirstOrDefault(d => d.IdentityOptions != null)?.ColumnIdentifier.Value;
            var parts = def.ColumnDefinitions.Select(d => Column(d, identity)).ToList();
            // Of the table constraints, only PRIMARY KEY is kept. Of the column constraints below,
            // only NOT NULL and PRIMARY KEY are kept, so UNIQUE, CHECK and FOREIGN KEY are not
            // enforced as in SQL Server.
            foreach (var pk in def.TableConstraints.OfType<UniqueConstraintDefinition>().Where(u => u.IsPrimaryKey))
                parts.Add("PRIMARY KEY (" + string.Join(", ", pk.Columns.Select(x => E(x.Column))) + ")");
            return $"CREATE TABLE {E(c.SchemaObjectName)} ({string.Join(", ", parts)})";
        }

        string Column(ColumnDefinition d, string identity)
        {
            var name = d.ColumnIdentifier.Value;
            var isIdentity = identity != null && Ci.Equals(name, identity);
            var type = Values.TypeName(d.DataType);
            var sb = new StringBuilder(Q(name)).Append(' ').Append(isIdentity ? "integer PRIMARY KEY AUTOINCREMENT" : type);
            foreach (var k in d.Constraints)
            {
                switch (k)
                {
                    case NullableConstraintDefinition n when !n.Nullable:
                        sb.Append(" NOT NULL");
                        break;
                    case UniqueConstraintDefinition { IsPrimaryKey: true } when !isIdentity:
                        sb.Append(" PRIMARY KEY");
                        break;
                }
            }
            if (d.DefaultConstraint != null)
                sb.Append(" DEFAULT (").Append(E(d.DefaultConstraint.Expression)).Append(')');
            if (type == "nvarchar")
                sb.Append(" COLLATE NOCASE");
            return sb.ToString();
        }
    }
}
