using ProEnergyEngine;
using Xunit;
using Engine = ProEnergyEngine.ProEnergyEngine;
using Server = ServerScriptManager.ServerScriptManager;
using static TestDatabase;

/// <summary>
/// One SQL Server stand-in with two energy databases: NRG_Jobs (meters 1-4, a parent group 1 and
/// its child 2, contracts 1-2, quarter values every 15 minutes for 15 hours up to Start - 2 min)
/// and NRG_Rules (a meter with an empty TagDetail, a group with no instant tags); and the licence
/// tool stand-in placed where ManageLicense looks for it.
/// </summary>
public sealed class EngineFixture : IDisposable
{
    public const string Meters = "INSERT INTO tbMeters (MeterID, MeterName, MeterDescr, UmID, TagName, ContractID, ValueLimit, " +
        "ThresholdChange, IntervalChange, IsActive, TagDetail, PhysMeasID, InstantTagName, InstantUmID) VALUES ";

    public readonly SqlServerStandIn.SqlServerHost Host = StartServer();
    public readonly DateTime Start = DateTime.Now;
    public readonly string Jobs, Rules, LicenceFolder;

    public EngineFixture()
    {
        CreateNrgDatabase(Host, "NRG_Jobs");
        Jobs = ConnectionString(Host, "NRG_Jobs");
        Exec(Jobs, "INSERT INTO tbContracts (ContractID, ContractName) VALUES (2, N'C2') " +
            "INSERT INTO tbTimeSlots (TimeSlotID, TimeSlotName, ContractID, TimeSlotCost, TimeSlotThreshold, TimeSlotNewCost, TimeSlotNewCostStartDate) VALUES (1, N'S1', 2, 0.25, 80, 0, @p0) " +
            "DECLARE @n int = 0 WHILE @n < 192 BEGIN " +
            "INSERT INTO tbTimeSlotsCalendar (ContractID, TimeslotWeekday, TimeslotHour, TimeSlotID) VALUES (2, @n / 24 + 1, @n % 24, 1) SET @n = @n + 1 END",
            new DateTime(1900, 1, 1));
        Exec(Jobs, Meters +
            "(1, N'M1', N'Meter one', 1, N'Tags.Field.M1', 1, 1000, 50, 60, 1, N'Counter', 1, N'Tags.Field.P1', 2), " +
            "(2, N'M2', N'Meter two', 1, N'Tags.Field.M2', 1, 1000, 30, 60, 1, N'Counter', 1, N'Tags.Field.P2', 2), " +
            "(3, N'M3', N'Meter three', 1, N'Tags.Field.M3', 2, 1000, 30, 60, 1, N'Counter', 1, NULL, NULL), " +
            "(4, N'M4', N'Meter four', 1, N'Tags.Field.M4', 1, 1000, 30, 60, 1, N'Counter', 1, NULL, NULL)");
        Exec(Jobs, "INSERT INTO tbGroups (GroupName, GroupDescr, ParentGroupID) VALUES (N'Plant', N'Whole plant', NULL) " +
            "INSERT INTO tbGroups (GroupName, GroupDescr, ParentGroupID) VALUES (N'LineA', N'Line A', 1) " +
            "EXEC USP_InsertOrDeleteMeterGroup 1, 2, 0 EXEC USP_InsertOrDeleteMeterGroup 2, 1, 0 " +
            "EXEC USP_InsertOrDeleteMeterGroup 3, 1, 0 EXEC USP_InsertOrDeleteMeterGroup 3, 1, 1");
        Exec(Jobs, "DECLARE @k int = 0 WHILE @k < 60 BEGIN INSERT INTO tbValues15Min (MeterId, RecordDateTime, ConsumValue, ConsumCost) " +
            "VALUES (1, DATEADD(minute, -15 * @k, @p0), 2, 0.5), (2, DATEADD(minute, -15 * @k, @p0), 1, 0.25) SET @k = @k + 1 END " +
            "INSERT INTO tbValues15Min (MeterId, RecordDateTime, ConsumValue, ConsumCost) VALUES (4, @p1, 7, 1), (4, DATEADD(minute, -15, @p1), 7, 1) " +
            "INSERT INTO tbValues1Day (MeterId, RecordDateTime, ConsumValue, ConsumCost) VALUES (1, @p2, 50, 5), (1, DATEADD(day, -1, @p2), 100, 10) " +
            "INSERT INTO tbResources (ResourceId, ResourceName, ResourceDescr, ResourceActive) VALUES (1, N'Power', N'Electric power', 1), (2, N'Steam', N'Steam', 0)",
            Start.AddMinutes(-2), Start.AddMinutes(-20), Start.Date);

        CreateNrgDatabase(Host, "NRG_Rules");
        Rules = ConnectionString(Host, "NRG_Rules");
        Exec(Rules, Meters +
            "(1, N'M1', N'', 1, N'Tags.Field.M1', 1, 1000, 50, 60, 1, N'', 1, NULL, NULL), " +
            "(2, N'M2', N'', 1, N'Tags.Field.M2', 1, 1000, 50, 60, 1, N'Counter', 1, NULL, NULL) " +
            "INSERT INTO tbGroups (GroupName, GroupDescr, ParentGroupID) VALUES (N'Offices', N'', NULL) " +
            "EXEC USP_InsertOrDeleteMeterGroup 2, 1, 0");

        // ManageLicense starts <tbInfo row 2>\NextEnergyLicense.exe; on Linux that backslash is part
        // of the file name, so the tool's launcher goes into the folder under that name.
        LicenceFolder = Path.Combine(Path.GetTempPath(), "nrg-licence-" + Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(LicenceFolder);
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "NextEnergyLicense*"))
        {
            var name = Path.GetFileName(file);
            File.Copy(file, LicenceFolder + (name == "NextEnergyLicense" ? @"\NextEnergyLicense.exe" : name));
        }
    }

    /// <summary>The tags a server holds for the engine on that database; field tag M2 is bad.</summary>
    public Server Tags(string connString)
    {
        var srv = new Server();
        srv.GetTag(@"NRG\NRG_CnnString_NRG").Value = "XpoProvider=MSSqlServer;" + connString;
        srv.GetTag(@"NRG\NRG_InstMeasuresEnable").Value = true;
        srv.GetTag(@"Field\M1").Value = 100.0;
        srv.GetTag(@"Field\M2").Value = 200.0;
        srv.GetTag(@"Field\M2").StatusCode = Opc.Ua.StatusCode.BadCommunicationError;
        srv.GetTag(@"Field\P1").Value = 40.0;
        srv.GetTag(@"Field\P2").Value = 2.5;
        return srv;
    }

    public void Dispose()
    {
        Host.Dispose();
        Directory.Delete(LicenceFolder, true);
    }
}

[CollectionDefinition("Engine")]
public sealed class EngineCollection : ICollectionFixture<EngineFixture>
{
}

[Collection("Engine")]
public sealed class EngineJobTests(EngineFixture f)
{
    readonly Server srv = f.Tags(f.Jobs);

    object Tag(string path) => srv.GetTag(@"NRG\NRG_" + path).Value;

    Engine Configured()
    {
        var engine = new Engine(srv);
        Assert.True(engine.GetMeterConfig());
        Assert.True(engine.GetGroupConfig());
        return engine;
    }

    [Fact]
    public void Start_ReadsConnectionCurrencyAndIds()
    {
        new Engine(srv);
        Assert.Equal(f.Jobs + ";Pooling=True;Application Name=Pro Energy Engine", Utility.GetCleanConnString(srv));
        Assert.Equal("€", Utility.getCurrencySymbol(srv));
        Assert.Equal([1, 2, 3, 4], Utility.getMeterIdList(srv).Order());
        Assert.Equal([(1, 1), (2, 1)], Utility.getGroupIdList(srv).Order());
        Assert.Equal([(short)1, (short)2], Utility.getContractIdList(srv).Order());
    }

    [Fact]
    public void CalcNrg_PublishesMinus2WhileUnlicensed_AndChangesNothing()
    {
        var engine = new Engine(srv);
        Assert.True(engine.CalcNrg());
        Assert.Equal(-2, Tag("License"));
        Exec(f.Jobs, "INSERT INTO tbLicense (LicenseKey, WrittenOn) VALUES (N'any key', @p0)", DateTime.Now);
        Assert.True(engine.CalcNrg());
        Exec(f.Jobs, "DELETE FROM tbLicense");
        Assert.Equal(-2, Tag("License"));
        Assert.Equal(0, Scalar(f.Jobs, "SELECT COUNT(*) FROM tbValues1Hour"));
    }

    [Fact]
    public void ManageLicense_StartsToolFromInfoRow2_WhichRefuses()
    {
        var engine = new Engine(srv);
        Assert.False(engine.ManageLicense());
        Exec(f.Jobs, "UPDATE tbInfo SET StringValue = @p0 WHERE InfoID = 2", f.LicenceFolder);
        try
        {
            Assert.True(engine.ManageLicense());
            var log = f.LicenceFolder + "NextEnergyLicense.log";
            var note = "";
            for (var i = 0; i < 200 && !note.EndsWith('\n'); i++, Thread.Sleep(100))
                note = File.Exists(log) ? File.ReadAllText(log) : "";
            Assert.Equal("/CXpoProvider=MSSqlServer;" + f.Jobs + ";Pooling=False;Application Name=Pro Energy Optimistic\n", note);
            Assert.Equal(0, Scalar(f.Jobs, "SELECT COUNT(*) FROM tbLicense"));
        }
        finally
        {
            Exec(f.Jobs, "UPDATE tbInfo SET StringValue = N'' WHERE InfoID = 2");
        }
    }

    [Fact]
    public void GetMeterConfig_WritesMeterTags()
    {
        Assert.True(new Engine(srv).GetMeterConfig());
        string[] names = ["MeterId", "Currency", "UnitOfMeasure", "MeterTag", "Measure", "MeasureDescription", "PhysicalMeasure", "InstantTag", "InstantUnitOfMeasure"];
        Assert.Equal(["1", "€", "kWh", "Tags.Field.M1", "M1", "Meter one", "Electric energy", @"Field\P1", "kW"], names.Select(n => Tag(@"Meter_001\" + n)));
        Assert.Equal("NULL", Tag(@"Meter_003\InstantTag"));
        Assert.Equal("NULL", Tag(@"Meter_003\InstantUnitOfMeasure"));
    }

    [Fact]
    public void GetGroupConfig_WritesGroupTags_ParentCollectsChildInstantTags()
    {
        Configured();
        string[] names = ["Currency", "UnitOfMeasure", "Measure", "MeasureDescription", "PhysicalMeasure", "InstantUnitOfMeasure"];
        Assert.Equal(["€", "kWh", "Plant", "Whole plant", "Electric energy", "kW"], names.Select(n => Tag(@"Group_001_001\" + n)));
        Assert.Equal([@"Field\P1", @"Field\P2"], ((string)Tag(@"Group_001_001\InstantTag")).Split(';').Order());
        Assert.Equal("LineA", Tag(@"Group_002_001\Measure"));
        Assert.Equal(@"Field\P1", Tag(@"Group_002_001\InstantTag"));
    }

    [Fact]
    public void DbExec_WritesDailyLastHoursAndInstantValues_StaleValuesAsZero()
    {
        Assert.True(Configured().DbExec());
        string[] last = ["SampleValue", "SampleValue1H", "SampleValue3H", "SampleValue8H", "SampleValue12H"];
        Assert.Equal([50.0, 5.0, 0, 50.0, 40.0], new[] { "DailyTotal", "DailyCost", "SampleCost", "HourThreshold", "InstantValue" }.Select(n => Tag(@"Meter_001\" + n)));
        Assert.Equal([2.0, 8.0, 24.0, 64.0, 96.0], last.Select(n => Tag(@"Meter_001\" + n)));
        Assert.InRange((double)Tag(@"Meter_001\PredictedQuarterConsum"), 10, 15);
        Assert.All(last.Append("PredictedQuarterConsum").Append("HourThreshold"), n => Assert.Equal(0.0, Tag(@"Meter_004\" + n)));

        var today = Enumerable.Range(0, 60).Count(k => f.Start.AddMinutes(-2 - 15 * k) >= f.Start.Date);
        Assert.Equal([3.0 * today, 0.75 * today, 42.5], new[] { "DailyTotal", "DailyCost", "InstantValue" }.Select(n => Tag(@"Group_001_001\" + n)));
        Assert.Equal([3.0, 12.0, 36.0, 96.0, 144.0], last.Select(n => Tag(@"Group_001_001\" + n)));
        Assert.Equal([2.0, 8.0, 40.0], new[] { "SampleValue", "SampleValue1H", "InstantValue" }.Select(n => Tag(@"Group_002_001\" + n)));
    }

    [Fact]
    public void OverviewExec_WritesContractForecast()
    {
        var engine = new Engine(srv);
        var now = DateTime.Now;
        Exec(f.Jobs, "DELETE FROM tbValues15Min WHERE MeterId = 3 INSERT INTO tbValues15Min (MeterId, RecordDateTime, ConsumValue, ConsumCost) VALUES (3, @p0, 6, 1.5)",
            now.Date.AddHours(now.Hour));
        Assert.True(engine.OverviewExec());
        Assert.Equal([6.0, 1.5, 80.0], new[] { "TotalConsumption", "TotalCost", "Threshold" }.Select(n => Tag(@"Contract_002\" + n)));
        Assert.Contains(Tag(@"Contract_002\PredictedConsumption"), new object[] { 360.0 / (now.Minute + 1), 360.0 / (DateTime.Now.Minute + 1) });
    }

    [Fact]
    public void InstExec_SumsInstantTags_NonNumericValueFails()
    {
        var engine = Configured();
        Assert.True(engine.InstExec());
        Assert.Equal([40.0, 2.5, 42.5, 40.0], new[] { @"Meter_001\", @"Meter_002\", @"Group_001_001\", @"Group_002_001\" }.Select(p => Tag(p + "InstantValue")));
        srv.GetTag(@"Field\P2").Value = "n/a";
        Assert.False(engine.InstExec());
    }

    [Fact]
    public void CommCheck_BadFieldStatusGivesCommError1()
    {
        var engine = Configured();
        Assert.True(engine.CommCheck());
        Assert.Equal([0, 1, 0, 0], new[] { 1, 2, 3, 4 }.Select(m => Tag($@"Meter_{m:000}\CommError")));
    }

    [Fact]
    public void GetDtResources_ListsActiveResources()
    {
        var table = Utility.GetDtResources(f.Jobs);
        Assert.Equal(["ResourceId", "ResourceName", "ResourceDescr"], table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
        Assert.Equal([1, "Power", "Electric power"], Assert.Single(table.Rows.Cast<System.Data.DataRow>()).ItemArray);
    }
}

[Collection("Engine")]
public sealed class EngineRuleTests(EngineFixture f)
{
    [Fact]
    public void EmptyTagDetailSkipsMeter_GroupWithoutInstantTagsGetsNULL()
    {
        var srv = f.Tags(f.Rules);
        var engine = new Engine(srv);
        Assert.True(engine.GetMeterConfig());
        Assert.True(engine.GetGroupConfig());
        Assert.Null(srv.GetTag(@"NRG\NRG_Meter_001\MeterId").Value);
        Assert.Equal("2", srv.GetTag(@"NRG\NRG_Meter_002\MeterId").Value);
        Assert.Equal("NULL", srv.GetTag(@"NRG\NRG_Group_001_001\InstantTag").Value);
        Assert.True(engine.CommCheck());
        Assert.Equal(1, srv.GetTag(@"NRG\NRG_Meter_002\CommError").Value);
    }

    [Fact]
    public void GroupWithoutInstantTag_KeepsZero_LaterGroupsStillGetValues()
    {
        CreateNrgDatabase(f.Host, "NRG_Groups");
        var db = ConnectionString(f.Host, "NRG_Groups");
        Exec(db, EngineFixture.Meters +
            "(1, N'Gas', N'', 5, N'Tags.Field.G1', 1, 1000, 50, 60, 1, N'Counter', 4, NULL, NULL), " +
            "(2, N'M2', N'', 1, N'Tags.Field.M2', 1, 1000, 50, 60, 1, N'Counter', 1, N'Field\\P1', 2) " +
            "INSERT INTO tbGroups (GroupName, GroupDescr, ParentGroupID) VALUES (N'Site', N'', NULL), (N'Hall', N'', NULL) " +
            "EXEC USP_InsertOrDeleteMeterGroup 1, 1, 0 EXEC USP_InsertOrDeleteMeterGroup 2, 2, 0 " +
            "INSERT INTO tbValues15Min (MeterId, RecordDateTime, ConsumValue, ConsumCost) VALUES (2, @p0, 7, 1)", DateTime.Today);
        var srv = f.Tags(db);
        var engine = new Engine(srv);
        Assert.True(engine.GetMeterConfig());
        Assert.True(engine.GetGroupConfig());
        Assert.Equal("NULL", srv.GetTag(@"NRG\NRG_Group_001_004\InstantTag").Value);

        Assert.True(engine.DbExec());
        Assert.Equal(0, srv.GetTag(@"NRG\NRG_Group_001_004\InstantValue").Value);
        Assert.Equal([7.0, 40.0], new[] { "DailyTotal", "InstantValue" }.Select(n => srv.GetTag(@"NRG\NRG_Group_002_001\" + n).Value));
        srv.GetTag(@"Field\P1").Value = 12.5;
        Assert.True(engine.InstExec());
        Assert.Equal(0, srv.GetTag(@"NRG\NRG_Group_001_004\InstantValue").Value);
        Assert.Equal(12.5, srv.GetTag(@"NRG\NRG_Group_002_001\InstantValue").Value);
    }

    [Fact]
    public void UnreachableDatabase_JobsReturnFalse()
    {
        Engine engine;
        using (var host = StartServer())
        {
            CreateNrgDatabase(host, "NRG_Gone");
            engine = new Engine(f.Tags(ConnectionString(host, "NRG_Gone")));
        }
        Assert.False(engine.CalcNrg());
        Assert.False(engine.GetMeterConfig());
        Assert.False(engine.GetGroupConfig());
        Assert.False(engine.DbExec());
        Assert.False(engine.OverviewExec());
    }
}
