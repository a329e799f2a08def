// Stand-in for the licence tool, NextEnergyLicense.exe, which the engine's ManageLicense starts
// with one argument, "/C<connection string>", to write a licence into that database. This one
// never issues a licence: it writes nothing to the database, appends the argument it received to
// NextEnergyLicense.log beside itself, says that it refused, and exits with 1.
using System;
using System.Data.Common;
using System.IO;

DbConnectionStringBuilder target = new DbConnectionStringBuilder();
try
{
    if (args.Length != 1 || !args[0].StartsWith("/C", StringComparison.Ordinal))
        throw new ArgumentException();
    target.ConnectionString = args[0].Substring(2);
}
catch (ArgumentException)
{
    Console.Error.WriteLine("Usage: NextEnergyLicense \"/C<connection string>\"");
    return 2;
}
target.TryGetValue("Initial Catalog", out object database);
target.TryGetValue("Data Source", out object server);
Console.Error.WriteLine($"NextEnergyLicense: licence refused for database {database} on {server}; no licence written.");
File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "NextEnergyLicense.log"), args[0] + Environment.NewLine);
return 1;
