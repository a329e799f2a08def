// Example host for the engine: does what the server's script host does around it. It makes the
// NEXT_NRG database (schema and sample data), sets the tags a server holds, runs each engine job
// once as a server script would, and prints every NRG tag.
// Usage: EngineHost <server,port> <user> <password>, run from the repository's folder.
using System.Data.SqlClient;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using log4net.Config;
using Opc.Ua;

// Any argument count other than three prints the usage line and ends the run with exit code 1.
if (args.Length != 3)
{
    Console.Error.WriteLine("Usage: EngineHost <server,port> <user> <password>");
    return 1;
}
// BasicConfigurator sends log4net output, including the engine's, to the console.
BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
var login = $"Data Source={args[0]};User ID={args[1]};Password={args[2]};";
var master = login + "Initial Catalog=master";
var nrg = login + "Initial Catalog=NEXT_NRG";

// Dropping an existing NEXT_NRG makes every run start from the schema script and sample data
// alone.
if ((int)Scalar(master, "SELECT COUNT(*) FROM sys.databases WHERE name = @p0", "NEXT_NRG") > 0)
    Exec(master, "DROP DATABASE [NEXT_NRG]");
Exec(master, "CREATE DATABASE [NEXT_NRG]");
var root = Directory.GetCurrentDirectory();
// Walks up the parent folders until one holds Energy.sln; GetDirectoryName returns null past the
// root, which throws.
while (!File.Exists(Path.Combine(root, "Energy.sln")))
    root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("Run the example from the repository's folder.");
// SqlCommand cannot run GO separators, so each script is split at lines holding only GO, and blank
// pieces are skipped.
foreach (var script in new[] { "sql/NEXT_NRG.sql", "examples/EngineHost/sample-data.sql" })
    foreach (var batch in Regex.Split(File.ReadAllText(Path.Combine(root, script)), @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        if (!string.IsNullOrWhiteSpace(batch))
            Exec(nrg, batch);

// The licence tool goes where the engine looks for it: <tbInfo row 2>\NextEnergyLicense.exe.
var licenceFolder = Path.Combine(Path.GetTempPath(), "NextEnergyLicense") + "/";
// Emptying the folder first removes an old NextEnergyLicense.log, which would otherwise end the
// wait after ManageLicense at once.
if (Directory.Exists(licenceFolder))
    Directory.Delete(licenceFolder, true);
Directory.CreateDirectory(licenceFolder);
foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "NextEnergyLicense*"))
{
    var name = Path.GetFileName(file);
    // A file named just NextEnergyLicense is copied as NextEnergyLicense.exe; any other match
    // keeps its name.
    File.Copy(file, licenceFolder + (name == "NextEnergyLicense" ? @"\NextEnergyLicense.exe" : name));
}
Exec(nrg, "UPDATE tbInfo SET StringValue = @p0 WHERE InfoID = 2", licenceFolder);

var srv = new ServerScriptManager.ServerScriptManager();
srv.GetTag(@"NRG\NRG_CnnString_NRG").Value = "XpoProvider=MSSqlServer;" + nrg;
srv.GetTag(@"NRG\NRG_InstMeasuresEnable").Value = true;
srv.GetTag(@"Field\Meter1").Value = 15234.5;
srv.GetTag(@"Field\Meter2").Value = 8120.0;
// Meter2 keeps a value but carries a communication-error status.
srv.GetTag(@"Field\Meter2").StatusCode = StatusCode.BadCommunicationError;
srv.GetTag(@"Field\Meter3").Value = 402.7;
srv.GetTag(@"Field\Meter4").Value = 1520.0;
srv.GetTag(@"Field\Meter1_Power").Value = 48.2;
srv.GetTag(@"Field\Meter3_Flow").Value = 3.1;

// Each job runs once, in this order, and its return value is printed.
var engine = new ProEnergyEngine.ProEnergyEngine(srv);
Console.WriteLine("GetMeterConfig: " + engine.GetMeterConfig());
Console.WriteLine("GetGroupConfig: " + engine.GetGroupConfig());
Console.WriteLine("CalcNrg: " + engine.CalcNrg());
Console.WriteLine("DbExec: " + engine.DbExec());
Console.WriteLine("OverviewExec: " + engine.OverviewExec());
Console.WriteLine("InstExec: " + engine.InstExec());
Console.WriteLine("CommCheck: " + engine.CommCheck());
Console.WriteLine("ManageLicense: " + engine.ManageLicense());
// Polls every 100 ms and gives up after 100 tries, about 10 seconds, without failing the run.
for (var i = 0; i < 100 && !File.Exists(licenceFolder + "NextEnergyLicense.log"); i++)
    Thread.Sleep(100);

// Ordinal ordering gives a stable listing; the connection string is hidden because it holds the
// password given on the command line.
foreach (var tag in srv.Tags.Where(t => t.Path.StartsWith(@"NRG\")).OrderBy(t => t.Path, StringComparer.Ordinal))
    Console.WriteLine($"{tag.Path} = {(tag.Path.EndsWith("CnnString_NRG") ? "(connection string)" : tag.Value)}");
return 0;

static object Scalar(string connString, string sql, params object[] args) => Run(connString, sql, args, c => c.ExecuteScalar());

static void Exec(string connString, string sql, params object[] args) => Run(connString, sql, args, c => c.ExecuteNonQuery());

// Each call opens its own connection, disposed on return, and binds args by position as @p0, @p1
// and so on.
static object Run(string connString, string sql, object[] args, Func<SqlCommand, object> run)
{
    using var cnn = new SqlConnection(connString);
    using var cmd = new SqlCommand(sql, cnn);
    for (var i = 0; i < args.Length; i++)
        cmd.Parameters.AddWithValue("@p" + i, args[i]);
    cnn.Open();
    return run(cmd);
}
