-- The energy database (NEXT_NRG): tables, bundled rows, views and procedures.
-- Run in an empty database; batches are separated by GO. All times are local time.

-- Settings: 1 = database version, 2 = folder of the licence tool, 3..8 = retention depths in days.
CREATE TABLE dbo.tbInfo (
    InfoID int NOT NULL PRIMARY KEY,
    InfoDescr nvarchar(100) NOT NULL,
    IntValue int NULL,
    StringValue nvarchar(max) NULL)
GO
INSERT INTO dbo.tbInfo (InfoID, InfoDescr, IntValue, StringValue) VALUES
    (1, N'Database version', 180, NULL),
    (2, N'Licence tool folder', NULL, N''),
    (3, N'Retention days: historian', 30, NULL),
    (4, N'Retention days: 15 minutes', 90, NULL),
    (5, N'Retention days: 1 hour', 365, NULL),
    (6, N'Retention days: 1 day', 1825, NULL),
    (7, N'Retention days: 1 month', 3650, NULL),
    (8, N'Retention days: 1 year', 3650, NULL)
GO

-- Written by the licence tool only.
CREATE TABLE dbo.tbLicense (
    LicenseID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    LicenseKey nvarchar(max) NOT NULL,
    WrittenOn datetime NOT NULL)
GO

-- Row 1 is the active currency.
CREATE TABLE dbo.tbCurrency (
    CurrencyID int NOT NULL PRIMARY KEY,
    CurrencyName nvarchar(10) NOT NULL,
    CurrencySymbol nvarchar(10) NOT NULL)
GO
INSERT INTO dbo.tbCurrency (CurrencyID, CurrencyName, CurrencySymbol) VALUES (1, N'EUR', N'€')
GO

-- UmType: 0 = environmental measure unit, 1 = meter unit, 2 = instant unit.
CREATE TABLE dbo.tbUmTypes (
    UmType int NOT NULL PRIMARY KEY,
    UmTypeName nvarchar(50) NOT NULL)
GO
INSERT INTO dbo.tbUmTypes (UmType, UmTypeName) VALUES (0, N'Measure'), (1, N'Meter'), (2, N'Instant')
GO
CREATE TABLE dbo.tbUM (
    UmID int NOT NULL PRIMARY KEY,
    UmName nvarchar(50) NOT NULL,
    UmType int NOT NULL)
GO
INSERT INTO dbo.tbUM (UmID, UmName, UmType) VALUES
    (1, N'kWh', 1), (2, N'kW', 2), (3, N'm3', 1), (4, N'm3/h', 2), (5, N'Nm3', 1), (6, N'Nm3/h', 2),
    (7, N'°C', 0), (8, N'm/s', 0), (9, N'lx', 0), (10, N'%RH', 0), (11, N'kg', 1), (12, N'kg/h', 2),
    (13, N'kvarh', 1), (14, N'kvar', 2), (15, N'bar', 0)
GO

-- PhysMeasType: 1 = meters only, 2 = environmental measures only, 3 = both.
CREATE TABLE dbo.tbPhysicalMeasTypes (
    PhysMeasTypeID int NOT NULL PRIMARY KEY,
    PhysMeasTypeName nvarchar(50) NOT NULL)
GO
INSERT INTO dbo.tbPhysicalMeasTypes (PhysMeasTypeID, PhysMeasTypeName) VALUES
    (1, N'Meter'), (2, N'Measure'), (3, N'Meter and measure')
GO
CREATE TABLE dbo.tbPhysicalMeas (
    PhysMeasID int NOT NULL PRIMARY KEY,
    PhysMeasName nvarchar(50) NOT NULL,
    PhysMeasType int NOT NULL,
    VarName nvarchar(50) NOT NULL)
GO
INSERT INTO dbo.tbPhysicalMeas (PhysMeasID, PhysMeasName, PhysMeasType, VarName) VALUES
    (1, N'Electric energy', 1, N'Electric'), (2, N'Water', 3, N'Water'), (3, N'Air', 3, N'Air'),
    (4, N'Gas', 3, N'Gas'), (5, N'Temperature', 2, N'Temperature'), (6, N'Speed', 2, N'Speed'),
    (7, N'Luminance', 2, N'Luminance'), (8, N'Humidity', 2, N'Humidity'), (9, N'Steam', 3, N'Steam'),
    (10, N'Reactive energy', 1, N'Reactive')
GO
CREATE TABLE dbo.tbPhysicalMeasUM (
    PhysMeasID int NOT NULL,
    UmID int NOT NULL,
    PRIMARY KEY (PhysMeasID, UmID))
GO
INSERT INTO dbo.tbPhysicalMeasUM (PhysMeasID, UmID) VALUES
    (1, 1), (1, 2), (2, 3), (2, 4), (3, 5), (3, 6), (4, 5), (4, 6), (5, 7), (6, 8), (7, 9), (8, 10),
    (9, 11), (9, 12), (10, 13), (10, 14), (2, 15), (3, 15), (4, 15), (9, 15)
GO
CREATE TABLE dbo.tbCounterTypes (
    CounterTypeID int NOT NULL PRIMARY KEY,
    CounterTypeName nvarchar(50) NOT NULL)
GO
CREATE TABLE dbo.tbHours (
    HourID int NOT NULL PRIMARY KEY)
GO
CREATE TABLE dbo.tbQuarters (
    QuarterID int NOT NULL PRIMARY KEY)
GO

CREATE TABLE dbo.tbContracts (
    ContractID smallint NOT NULL PRIMARY KEY,
    ContractName nvarchar(50) NOT NULL)
GO
INSERT INTO dbo.tbContracts (ContractID, ContractName) VALUES (1, N'Contract 1')
GO
-- TimeSlotNewCostStartDate 1900-01-01 means no new cost.
CREATE TABLE dbo.tbTimeSlots (
    TimeSlotID smallint NOT NULL PRIMARY KEY,
    TimeSlotName nvarchar(50) NOT NULL,
    ContractID smallint NOT NULL,
    TimeSlotCost float NOT NULL,
    TimeSlotThreshold float NOT NULL,
    TimeSlotNewCost float NOT NULL,
    TimeSlotNewCostStartDate datetime NOT NULL)
GO
-- TimeslotWeekday: 1..7 = Monday..Sunday, 8 = holiday; TimeslotHour: 0..23.
CREATE TABLE dbo.tbTimeSlotsCalendar (
    ContractID smallint NOT NULL,
    TimeslotWeekday smallint NOT NULL,
    TimeslotHour smallint NOT NULL,
    TimeSlotID smallint NOT NULL,
    PRIMARY KEY (ContractID, TimeslotWeekday, TimeslotHour))
GO
CREATE TABLE dbo.tbHolidays (
    HolidayDate datetime NOT NULL PRIMARY KEY,
    HolidayDescr nvarchar(100) NOT NULL)
GO

-- A meter is live in the engine when MeterID > 0, IsActive = 1 and TagDetail is not empty.
CREATE TABLE dbo.tbMeters (
    MeterID int NOT NULL PRIMARY KEY,
    MeterName nvarchar(50) NOT NULL,
    MeterDescr nvarchar(255) NOT NULL,
    UmID int NOT NULL,
    TagName nvarchar(255) NOT NULL,
    ContractID smallint NOT NULL,
    ValueLimit float NOT NULL,
    ThresholdChange float NOT NULL,
    IntervalChange int NOT NULL,
    IsActive bit NOT NULL,
    TagDetail nvarchar(255) NOT NULL,
    PhysMeasID int NOT NULL,
    InstantTagName nvarchar(255) NULL,
    InstantUmID int NULL)
GO
-- ParentGroupID NULL = root group.
CREATE TABLE dbo.tbGroups (
    GroupID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    GroupName nvarchar(50) NOT NULL,
    GroupDescr nvarchar(255) NOT NULL,
    ParentGroupID int NULL)
GO
CREATE TABLE dbo.tbMeterGroups (
    MeterId int NOT NULL,
    GroupID int NOT NULL,
    PRIMARY KEY (MeterId, GroupID))
GO
CREATE TABLE dbo.tbMeasures (
    MeasureID int NOT NULL PRIMARY KEY,
    MeasureName nvarchar(50) NOT NULL,
    MeasureDescr nvarchar(255) NOT NULL,
    TagName nvarchar(255) NOT NULL,
    UmID int NOT NULL,
    PhysMeasID int NOT NULL)
GO
CREATE TABLE dbo.tbResources (
    ResourceId int NOT NULL PRIMARY KEY,
    ResourceName nvarchar(50) NOT NULL,
    ResourceDescr nvarchar(255) NOT NULL,
    ResourceActive bit NOT NULL)
GO
CREATE TABLE dbo.tbRawValuesCfg (
    RawValuesCfgID int NOT NULL PRIMARY KEY,
    RawValuesCfgName nvarchar(50) NOT NULL)
GO
CREATE TABLE dbo.tbOptimistic (
    OptimisticID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    OptimisticName nvarchar(50) NOT NULL)
GO
CREATE TABLE dbo.tbPeriod (
    PeriodID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PeriodName nvarchar(50) NOT NULL)
GO

-- Value tables. RecordDateTime is the start of the period; a 15-minute row is the quarter-hour's
-- consumption (and its cost) so far, so the newest quarter grows until the next one starts.
CREATE TABLE dbo.tbValues15Min (
    MeterId int NOT NULL,
    RecordDateTime datetime NOT NULL,
    ConsumValue float NULL,
    ConsumCost float NULL,
    PRIMARY KEY (MeterId, RecordDateTime))
GO
CREATE TABLE dbo.tbValues1Hour (
    MeterId int NOT NULL,
    RecordDateTime datetime NOT NULL,
    ConsumValue float NULL,
    ConsumCost float NULL,
    PRIMARY KEY (MeterId, RecordDateTime))
GO
CREATE TABLE dbo.tbValues1Day (
    MeterId int NOT NULL,
    RecordDateTime datetime NOT NULL,
    ConsumValue float NULL,
    ConsumCost float NULL,
    PRIMARY KEY (MeterId, RecordDateTime))
GO
CREATE TABLE dbo.tbValues1Month (
    MeterId int NOT NULL,
    RecordDateTime datetime NOT NULL,
    ConsumValue float NULL,
    ConsumCost float NULL,
    PRIMARY KEY (MeterId, RecordDateTime))
GO
CREATE TABLE dbo.tbValues1Year (
    MeterId int NOT NULL,
    RecordDateTime datetime NOT NULL,
    ConsumValue float NULL,
    ConsumCost float NULL,
    PRIMARY KEY (MeterId, RecordDateTime))
GO
CREATE TABLE dbo.tbWork15Min (
    MeterId int NOT NULL,
    RecordDateTime datetime NOT NULL,
    CounterValue float NULL,
    PRIMARY KEY (MeterId, RecordDateTime))
GO
CREATE TABLE dbo.tbWork1Hour (
    MeterId int NOT NULL,
    RecordDateTime datetime NOT NULL,
    CounterValue float NULL,
    PRIMARY KEY (MeterId, RecordDateTime))
GO
CREATE TABLE dbo.tbWork1Day (
    MeterId int NOT NULL,
    RecordDateTime datetime NOT NULL,
    CounterValue float NULL,
    PRIMARY KEY (MeterId, RecordDateTime))
GO
CREATE TABLE dbo.tbMeasures15Min (
    MeasureID int NOT NULL,
    RecordDateTime datetime NOT NULL,
    MeasureValue float NULL,
    PRIMARY KEY (MeasureID, RecordDateTime))
GO
CREATE TABLE dbo.tbMeasures1Hour (
    MeasureID int NOT NULL,
    RecordDateTime datetime NOT NULL,
    MeasureValue float NULL,
    PRIMARY KEY (MeasureID, RecordDateTime))
GO
CREATE TABLE dbo.tbMeasures1Day (
    MeasureID int NOT NULL,
    RecordDateTime datetime NOT NULL,
    MeasureValue float NULL,
    PRIMARY KEY (MeasureID, RecordDateTime))
GO
CREATE TABLE dbo.UFUAAuditDataLog (
    AuditDataLogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    RecordDateTime datetime NOT NULL,
    UserName nvarchar(100) NOT NULL,
    Action nvarchar(50) NOT NULL,
    CryptedData nvarchar(max) NULL,
    IsProtected bit NOT NULL DEFAULT (0))
GO
CREATE TABLE dbo.UFUAAuditDataItem (
    AuditDataItemID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AuditDataLogID bigint NOT NULL,
    ItemName nvarchar(100) NOT NULL,
    ItemValue nvarchar(max) NULL,
    CryptedData nvarchar(max) NULL)
GO

-- Each live meter with its own group and every ancestor group.
CREATE VIEW dbo.VwGroupMeters AS
WITH Links (GroupID, MeterId) AS (
    SELECT GroupID, MeterId FROM dbo.tbMeterGroups
    UNION ALL
    SELECT G.ParentGroupID, L.MeterId
    FROM Links AS L INNER JOIN dbo.tbGroups AS G ON G.GroupID = L.GroupID
    WHERE G.ParentGroupID IS NOT NULL)
SELECT DISTINCT L.GroupID, M.MeterID AS MeterId, M.PhysMeasID
FROM Links AS L INNER JOIN dbo.tbMeters AS M ON M.MeterID = L.MeterId
WHERE M.MeterID > 0 AND M.IsActive = 1
GO

-- One row per group and physical measure of the meters beneath it.
CREATE VIEW dbo.VwGroupMeasures AS
SELECT GM.GroupID, GM.PhysMeasID,
    ISNULL(MIN(U.UmName), N'') AS UnitOfMeasure,
    ISNULL(MIN(IU.UmName), N'NULL') AS InstantUnitOfMeasure,
    G.GroupName, G.GroupDescr
FROM dbo.VwGroupMeters AS GM
    INNER JOIN dbo.tbGroups AS G ON G.GroupID = GM.GroupID
    INNER JOIN dbo.tbMeters AS M ON M.MeterID = GM.MeterId
    LEFT JOIN dbo.tbUM AS U ON U.UmID = M.UmID
    LEFT JOIN dbo.tbUM AS IU ON IU.UmID = M.InstantUmID
GROUP BY GM.GroupID, GM.PhysMeasID, G.GroupName, G.GroupDescr
GO

-- Today's consumption and cost of each group and physical measure.
CREATE VIEW dbo.VwTodayGroupValues AS
SELECT GM.GroupID AS GroupId, GM.PhysMeasID AS PhysMeasId,
    SUM(V.ConsumValue) AS ConsumValue, ISNULL(SUM(V.ConsumCost), 0) AS ConsumCost
FROM dbo.VwGroupMeters AS GM
    INNER JOIN dbo.tbValues15Min AS V ON V.MeterId = GM.MeterId
WHERE V.ConsumValue IS NOT NULL
    AND V.RecordDateTime >= CAST(CAST(GETDATE() AS date) AS datetime)
GROUP BY GM.GroupID, GM.PhysMeasID
GO

-- Per meter: its newest quarter (LastTime), the consumption of that quarter and of the 1, 3, 8
-- and 12 hours up to it, the quarter's consumption extrapolated to 15 minutes, and the meter's
-- threshold.
CREATE VIEW dbo.VwLastHoursMeterConsum AS
SELECT S.MeterId, S.LastQuarterConsum, S.LastHourConsum, S.Last3HourConsum, S.Last8HourConsum,
    S.Last12HourConsum,
    S.LastQuarterConsum * 15 / CASE
        WHEN DATEDIFF(minute, S.LastTime, GETDATE()) < 1 THEN 1
        WHEN DATEDIFF(minute, S.LastTime, GETDATE()) > 15 THEN 15
        ELSE DATEDIFF(minute, S.LastTime, GETDATE()) END AS PredictedQuarterConsum,
    M.ThresholdChange AS MeterThreshold, S.LastTime
FROM (
    SELECT L.MeterId, L.LastTime,
        SUM(CASE WHEN V.RecordDateTime > DATEADD(minute, -15, L.LastTime) THEN V.ConsumValue ELSE 0 END) AS LastQuarterConsum,
        SUM(CASE WHEN V.RecordDateTime > DATEADD(hour, -1, L.LastTime) THEN V.ConsumValue ELSE 0 END) AS LastHourConsum,
        SUM(CASE WHEN V.RecordDateTime > DATEADD(hour, -3, L.LastTime) THEN V.ConsumValue ELSE 0 END) AS Last3HourConsum,
        SUM(CASE WHEN V.RecordDateTime > DATEADD(hour, -8, L.LastTime) THEN V.ConsumValue ELSE 0 END) AS Last8HourConsum,
        SUM(V.ConsumValue) AS Last12HourConsum
    FROM (SELECT MeterId, MAX(RecordDateTime) AS LastTime
          FROM dbo.tbValues15Min WHERE ConsumValue IS NOT NULL GROUP BY MeterId) AS L
        INNER JOIN dbo.tbValues15Min AS V ON V.MeterId = L.MeterId
            AND V.RecordDateTime > DATEADD(hour, -12, L.LastTime) AND V.RecordDateTime <= L.LastTime
            AND V.ConsumValue IS NOT NULL
    GROUP BY L.MeterId, L.LastTime) AS S
    INNER JOIN dbo.tbMeters AS M ON M.MeterID = S.MeterId
GO

-- Per group and physical measure: the same sums over the meters beneath the group, up to the
-- group's newest quarter.
CREATE VIEW dbo.VwLastHoursGroupConsum AS
SELECT L.GroupID, L.PhysMeasID AS PhysMeasId, L.LastTime,
    SUM(CASE WHEN V.RecordDateTime > DATEADD(minute, -15, L.LastTime) THEN V.ConsumValue ELSE 0 END) AS LastQuarterConsum,
    SUM(CASE WHEN V.RecordDateTime > DATEADD(hour, -1, L.LastTime) THEN V.ConsumValue ELSE 0 END) AS LastHourConsum,
    SUM(CASE WHEN V.RecordDateTime > DATEADD(hour, -3, L.LastTime) THEN V.ConsumValue ELSE 0 END) AS Last3HourConsum,
    SUM(CASE WHEN V.RecordDateTime > DATEADD(hour, -8, L.LastTime) THEN V.ConsumValue ELSE 0 END) AS Last8HourConsum,
    SUM(V.ConsumValue) AS Last12HourConsum
FROM (SELECT GM.GroupID, GM.PhysMeasID, MAX(Q.RecordDateTime) AS LastTime
      FROM dbo.VwGroupMeters AS GM INNER JOIN dbo.tbValues15Min AS Q ON Q.MeterId = GM.MeterId
      WHERE Q.ConsumValue IS NOT NULL GROUP BY GM.GroupID, GM.PhysMeasID) AS L
    INNER JOIN dbo.VwGroupMeters AS GM ON GM.GroupID = L.GroupID AND GM.PhysMeasID = L.PhysMeasID
    INNER JOIN dbo.tbValues15Min AS V ON V.MeterId = GM.MeterId
        AND V.RecordDateTime > DATEADD(hour, -12, L.LastTime) AND V.RecordDateTime <= L.LastTime
        AND V.ConsumValue IS NOT NULL
GROUP BY L.GroupID, L.PhysMeasID, L.LastTime
GO

-- Per contract: consumption and cost of its meters in the current hour, that consumption
-- extrapolated to the whole hour (NULL while the hour has no values), and the threshold of the
-- time slot in force (weekday 8 on a holiday).
CREATE VIEW dbo.VwContractForecast AS
SELECT C.ContractID AS ContractId,
    ISNULL(H.ConsumValue, 0) AS CurrentHourlyConsum,
    H.ConsumValue * 60 / (DATEPART(minute, GETDATE()) + 1) AS PredictedHourlyConsum,
    ISNULL((SELECT MAX(S.TimeSlotThreshold)
            FROM dbo.tbTimeSlotsCalendar AS K INNER JOIN dbo.tbTimeSlots AS S ON S.TimeSlotID = K.TimeSlotID
            WHERE K.ContractID = C.ContractID AND K.TimeslotHour = DATEPART(hour, GETDATE())
                AND K.TimeslotWeekday = CASE
                    WHEN EXISTS (SELECT 1 FROM dbo.tbHolidays WHERE CAST(HolidayDate AS date) = CAST(GETDATE() AS date)) THEN 8
                    ELSE (DATEPART(weekday, GETDATE()) + @@DATEFIRST + 5) % 7 + 1 END), 0) AS Threshold,
    ISNULL(H.ConsumCost, 0) AS CurrentHourlyCost
FROM dbo.tbContracts AS C
    LEFT JOIN (
        SELECT M.ContractID, SUM(V.ConsumValue) AS ConsumValue, SUM(V.ConsumCost) AS ConsumCost
        FROM dbo.tbMeters AS M INNER JOIN dbo.tbValues15Min AS V ON V.MeterId = M.MeterID
        WHERE M.MeterID > 0 AND M.IsActive = 1 AND V.ConsumValue IS NOT NULL
            AND V.RecordDateTime >= DATEADD(hour, DATEPART(hour, GETDATE()), CAST(CAST(GETDATE() AS date) AS datetime))
        GROUP BY M.ContractID) AS H ON H.ContractID = C.ContractID
GO

-- Links (@Unlink = 0) or unlinks (@Unlink = 1) a meter and a group.
CREATE PROCEDURE dbo.USP_InsertOrDeleteMeterGroup
    @MeterID int,
    @GroupID int,
    @Unlink int
AS
BEGIN
    SET NOCOUNT ON
    IF @Unlink = 0
    BEGIN
        IF NOT EXISTS (SELECT 1 FROM dbo.tbMeterGroups WHERE MeterId = @MeterID AND GroupID = @GroupID)
            INSERT INTO dbo.tbMeterGroups (MeterId, GroupID) VALUES (@MeterID, @GroupID)
    END
    ELSE
        DELETE FROM dbo.tbMeterGroups WHERE MeterId = @MeterID AND GroupID = @GroupID
END
GO

-- Rolls the 15-minute values up into the hour, day, month and year tables; every period that has
-- rows beneath it is recomputed. Returns -1000, and changes nothing, while tbLicense holds no
-- licence written by the licence tool: a key counts only when its SHA-256 is the issuer's value
-- below, and no key in this repository has it.
CREATE PROCEDURE dbo.USP_UpdateValueTables
AS
BEGIN
    SET NOCOUNT ON
    IF NOT EXISTS (SELECT 1 FROM dbo.tbLicense
                   WHERE HASHBYTES('SHA2_256', LicenseKey) = 0x94AFE524119C4A768487F49C4678EEC99582354A9A0D93868BC927920380BC58)
        RETURN -1000

    DELETE FROM dbo.tbValues1Hour WHERE EXISTS (SELECT 1 FROM dbo.tbValues15Min AS V
        WHERE V.MeterId = tbValues1Hour.MeterId
            AND DATEADD(hour, DATEPART(hour, V.RecordDateTime), CAST(CAST(V.RecordDateTime AS date) AS datetime)) = tbValues1Hour.RecordDateTime)
    INSERT INTO dbo.tbValues1Hour (MeterId, RecordDateTime, ConsumValue, ConsumCost)
    SELECT MeterId, DATEADD(hour, DATEPART(hour, RecordDateTime), CAST(CAST(RecordDateTime AS date) AS datetime)),
        SUM(ConsumValue), SUM(ConsumCost)
    FROM dbo.tbValues15Min
    GROUP BY MeterId, DATEADD(hour, DATEPART(hour, RecordDateTime), CAST(CAST(RecordDateTime AS date) AS datetime))

    DELETE FROM dbo.tbValues1Day WHERE EXISTS (SELECT 1 FROM dbo.tbValues1Hour AS V
        WHERE V.MeterId = tbValues1Day.MeterId
            AND CAST(CAST(V.RecordDateTime AS date) AS datetime) = tbValues1Day.RecordDateTime)
    INSERT INTO dbo.tbValues1Day (MeterId, RecordDateTime, ConsumValue, ConsumCost)
    SELECT MeterId, CAST(CAST(RecordDateTime AS date) AS datetime), SUM(ConsumValue), SUM(ConsumCost)
    FROM dbo.tbValues1Hour
    GROUP BY MeterId, CAST(CAST(RecordDateTime AS date) AS datetime)

    DELETE FROM dbo.tbValues1Month WHERE EXISTS (SELECT 1 FROM dbo.tbValues1Day AS V
        WHERE V.MeterId = tbValues1Month.MeterId
            AND DATEADD(day, 1 - DATEPART(day, V.RecordDateTime), V.RecordDateTime) = tbValues1Month.RecordDateTime)
    INSERT INTO dbo.tbValues1Month (MeterId, RecordDateTime, ConsumValue, ConsumCost)
    SELECT MeterId, DATEADD(day, 1 - DATEPART(day, RecordDateTime), RecordDateTime), SUM(ConsumValue), SUM(ConsumCost)
    FROM dbo.tbValues1Day
    GROUP BY MeterId, DATEADD(day, 1 - DATEPART(day, RecordDateTime), RecordDateTime)

    DELETE FROM dbo.tbValues1Year WHERE EXISTS (SELECT 1 FROM dbo.tbValues1Month AS V
        WHERE V.MeterId = tbValues1Year.MeterId
            AND DATEADD(month, 1 - DATEPART(month, V.RecordDateTime), V.RecordDateTime) = tbValues1Year.RecordDateTime)
    INSERT INTO dbo.tbValues1Year (MeterId, RecordDateTime, ConsumValue, ConsumCost)
    SELECT MeterId, DATEADD(month, 1 - DATEPART(month, RecordDateTime), RecordDateTime), SUM(ConsumValue), SUM(ConsumCost)
    FROM dbo.tbValues1Month
    GROUP BY MeterId, DATEADD(month, 1 - DATEPART(month, RecordDateTime), RecordDateTime)

    RETURN 0
END
GO
