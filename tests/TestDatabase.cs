#pragma warning disable CS0618 // System.Data.SqlClient, as the engine uses
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using SqlServerStandIn;

/// <summary>
/// The tests' SQL Server: a stand-in on a free loopback port with a fresh data folder and one SQL
/// login, and energy databases made from sql/NEXT_NRG.sql.
/// </summary>
public static class TestDatabase
{
    public const string User = "sa";
    public const string Password = "Energy-Test-1";

    /// <summary>A started server; dispose it at the end. Its data folder goes when the process ends.</summary>
    public static SqlServerHost StartServer()
    {
        var folder = Path.Combine(Path.GetTempPath(), "nrg-sql-" + Guid.NewGuid().ToString("N"));
        AppDomain.CurrentDomain.ProcessExit += (s, e) =>
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        };
        return SqlServerHost.Start(new ServerOptions { Port = 0, DataFolder = folder, User = User, Password = Password });
    }

    public static string ConnectionString(SqlServerHost host, string database) =>
        $"Data Source=127.0.0.1,{host.Port};Initial Catalog={database};User ID={User};Password={Password};Connect Timeout=5";

    /// <summary>The folder holding Energy.sln.</summary>
    public static string RepoRoot([CallerFilePath] string source = "")
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Energy.sln")))
                    return dir.FullName;
        throw new DirectoryNotFoundException("Energy.sln not found above " + AppContext.BaseDirectory);
    }

    /// <summary>Creates database name from sql/NEXT_NRG.sql, with tbInfo row 1 (the version) set to version.</summary>
    public static void CreateNrgDatabase(SqlServerHost host, string name, int version = 180)
    {
        Exec(ConnectionString(host, "master"), $"CREATE DATABASE [{name}]");
        var connString = ConnectionString(host, name);
        var script = File.ReadAllText(Path.Combine(RepoRoot(), "sql", "NEXT_NRG.sql"));
        foreach (var batch in Engine.SplitBatches(script))
            Exec(connString, batch);
        if (version != 180)
            Exec(connString, "UPDATE tbInfo SET IntValue = @p0 WHERE InfoID = 1", version);
    }

    /// <summary>Runs sql with args as @p0, @p1, ...; returns the rows affected.</summary>
    public static int Exec(string connString, string sql, params object[] args) =>
        Run(connString, sql, args, cmd => cmd.ExecuteNonQuery());

    /// <summary>Runs sql with args as @p0, @p1, ...; returns the first column of the first row.</summary>
    public static object Scalar(string connString, string sql, params object[] args) =>
        Run(connString, sql, args, cmd => cmd.ExecuteScalar());

    static T Run<T>(string connString, string sql, object[] args, Func<SqlCommand, T> run)
    {
        using var cnn = new SqlConnection(connString);
        using var cmd = new SqlCommand(sql, cnn);
        for (var i = 0; i < args.Length; i++)
            cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        cnn.Open();
        return run(cmd);
    }
}
