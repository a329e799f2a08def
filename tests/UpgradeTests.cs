#pragma warning disable CS0618 // System.Data.SqlClient, as the tool uses
using System.Data.SqlClient;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;
using static TestDatabase;

/// <summary>
/// The upgrade tool run as a process, with the wizard's arguments, against a stand-in
/// holding Plant, an old-version database with the user's rows, and BAK folders made from
/// new-version databases.
/// </summary>
public sealed class UpgradeTests : IDisposable
{
    readonly SqlServerStandIn.SqlServerHost host = StartServer();
    readonly string folder = Directory.CreateTempSubdirectory("nrg-upgrade-").FullName;

    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    // Windows authentication: gss-ntlmssp signs the tool in as this file's first user, and the
    // stand-in in this process checks the password there; gss-ntlmssp reads the native environment.
    static UpgradeTests()
    {
        var users = Path.Combine(Path.GetTempPath(), "nrg-ntlm-users");
        File.WriteAllText(users, "TESTDOMAIN:operator:Operator-Pass-1\n");
        Environment.SetEnvironmentVariable("NTLM_USER_FILE", users);
        setenv("NTLM_USER_FILE", users, 1);
    }

    public void Dispose()
    {
        host.Dispose();
        Directory.Delete(folder, true);
    }

    string Cs(string db) => ConnectionString(host, db) + ";Pooling=false";

    static (int Code, string Output) Tool(params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ProNextDbUpgrade.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var tool = Process.Start(start);
        var output = tool.StandardOutput.ReadToEnd();
        tool.WaitForExit();
        return ((sbyte)tool.ExitCode, output); // Linux keeps the low byte of -1..-6
    }

    (int Code, string Output) Upgrade(string bakFolder, string password = Password) =>
        Tool($"127.0.0.1,{host.Port}", "Plant", User, password, bakFolder);

    /// <summary>Plant at version, with a meter, a group and a renamed contract and currency.</summary>
    void OldPlant(int version = 150)
    {
        CreateNrgDatabase(host, "Plant", version);
        Exec(Cs("Plant"), "INSERT INTO tbMeters (MeterID, MeterName, MeterDescr, UmID, TagName, ContractID, ValueLimit, " +
            "ThresholdChange, IntervalChange, IsActive, TagDetail, PhysMeasID) VALUES (7, N'Press', N'', 1, N'Tags.Press', 1, 1000, 50, 60, 1, N'', 1) " +
            "INSERT INTO tbGroups (GroupName, GroupDescr) VALUES (N'Hall', N'') " +
            "UPDATE tbContracts SET ContractName = N'Mine' UPDATE tbCurrency SET CurrencyName = N'USD'");
        SqlConnection.ClearAllPools();
    }

    /// <summary>A folder holding NEXT_NRG.BAK, a backup of a new database at version, changed by change.</summary>
    string Bak(int version, string change = null)
    {
        var name = "New" + Guid.NewGuid().ToString("N");
        CreateNrgDatabase(host, name, version);
        if (change != null)
            Exec(Cs(name), change);
        var dir = Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
        Exec(Cs("master"), "BACKUP DATABASE @p0 TO DISK = @p1", name, Path.Combine(dir, "NEXT_NRG.BAK"));
        SqlConnection.ClearAllPools();
        return dir;
    }

    object Plant(string sql) => Scalar(Cs("Plant"), sql);

    /// <summary>Plant holds the user's rows at version, and the temporary copy is gone.</summary>
    void AssertPlant(int version, string currency)
    {
        Assert.Equal(version, Plant("SELECT IntValue FROM tbInfo WHERE InfoID = 1"));
        Assert.Equal("Press", Plant("SELECT MeterName FROM tbMeters WHERE MeterID = 7"));
        Assert.Equal(1, Plant("SELECT COUNT(*) FROM tbGroups WHERE GroupID = 1 AND GroupName = N'Hall'"));
        Assert.Equal("Mine", Plant("SELECT ContractName FROM tbContracts WHERE ContractID = 1"));
        Assert.Equal(currency, Plant("SELECT CurrencyName FROM tbCurrency WHERE CurrencyID = 1"));
        Assert.Null(Scalar(Cs("master"), "SELECT name FROM sys.databases WHERE name = N'Plant_Copy'"));
    }

    [Fact]
    public void UsageWhenArgumentsAreMissing()
    {
        var (code, output) = Tool("127.0.0.1");
        Assert.Equal(0, code);
        Assert.Contains("<SQL-Server-Instance> <Database-Name>", output);
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(-2, "NEXT_NRG.BAK", "NEXT_OEE.BAK")]
    [InlineData(-3, "next_nrg.BAK")]
    public void BakFolderChecks(int expected, params string[] files)
    {
        foreach (var file in files)
            File.WriteAllText(Path.Combine(folder, file), "");
        Assert.Equal(expected, Tool("127.0.0.1,1", "Plant", folder).Code);
    }

    [Theory]
    [InlineData(160)]
    [InlineData(180)]
    public void UpgradeMigratesTheRows(int target)
    {
        OldPlant();
        var (code, output) = Upgrade(Bak(target));
        Assert.True(code == 0, output);
        Assert.Contains("Migrating tbMeters", output);
        Assert.NotNull(Plant($"SELECT OBJECT_ID(N'Sys_UpgradeDatabaseMigrate_Max_Version_{(target <= 160 ? 160 : 180)}')"));
        AssertPlant(target, "EUR");
    }

    [Fact]
    public void SameVersionRestoresTheOriginal()
    {
        OldPlant(180);
        var (code, output) = Upgrade(Bak(180));
        Assert.True(code == 0, output);
        Assert.Contains("Upgrade was not needed", output);
        AssertPlant(180, "USD");
    }

    [Fact]
    public void FailuresLeaveTheOriginal()
    {
        OldPlant();
        using (var session = new SqlConnection(Cs("Plant")))
        {
            session.Open();
            Assert.Equal(-6, Upgrade(Bak(180)).Code);
        }
        var junk = Directory.CreateDirectory(Path.Combine(folder, "junk")).FullName;
        File.WriteAllText(Path.Combine(junk, "NEXT_NRG.BAK"), "not a backup");
        Assert.Equal(-5, Upgrade(junk).Code);
        AssertPlant(150, "USD");
        // The new version adds a column that rows must fill and the migration doesn't.
        var (code, output) = Upgrade(Bak(180, "DROP TABLE tbContracts CREATE TABLE tbContracts " +
            "(ContractID smallint NOT NULL PRIMARY KEY, ContractName nvarchar(50) NOT NULL, Supplier nvarchar(50) NOT NULL)"));
        Assert.True(code == -4, output);
        AssertPlant(150, "USD");
    }

    [Fact]
    public void WindowsAndSqlAuthentication()
    {
        OldPlant();
        Assert.Equal(-6, Upgrade(Bak(180), "wrong").Code);
        var (code, output) = Tool($"127.0.0.1,{host.Port}", "Plant", Bak(160));
        Assert.True(code == 0, output);
        AssertPlant(160, "EUR");
        Assert.Equal(0, Upgrade(Bak(180)).Code);
        AssertPlant(180, "EUR");
    }
}
