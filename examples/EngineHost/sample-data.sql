-- Sample data for the engine example, run after sql/NEXT_NRG.sql: two contracts with a time slot
-- each, four meters (meters 2 and 4 have no instant tag), a parent and a child group, a group
-- holding only the gas meter 4, 12 hours of quarter-hour values up to the current quarter for
-- meters 1-3, and today's and yesterday's day rows.
INSERT INTO tbContracts (ContractID, ContractName) VALUES (2, N'Water supply')
INSERT INTO tbTimeSlots (TimeSlotID, TimeSlotName, ContractID, TimeSlotCost, TimeSlotThreshold, TimeSlotNewCost, TimeSlotNewCostStartDate)
VALUES (1, N'F1', 1, 0.18, 250, 0, '1900-01-01 00:00:00.000'), (2, N'W1', 2, 1.2, 20, 0, '1900-01-01 00:00:00.000')
DECLARE @day int = 1, @hour int
WHILE @day <= 8
BEGIN
    SET @hour = 0
    WHILE @hour < 24
    BEGIN
        INSERT INTO tbTimeSlotsCalendar (ContractID, TimeslotWeekday, TimeslotHour, TimeSlotID) VALUES (1, @day, @hour, 1), (2, @day, @hour, 2)
        SET @hour = @hour + 1
    END
    SET @day = @day + 1
END

INSERT INTO tbMeters (MeterID, MeterName, MeterDescr, UmID, TagName, ContractID, ValueLimit, ThresholdChange, IntervalChange, IsActive, TagDetail, PhysMeasID, InstantTagName, InstantUmID)
VALUES (1, N'Main line', N'Main power line', 1, N'Tags.Field.Meter1', 1, 999999, 60, 60, 1, N'Counter', 1, N'Tags.Field.Meter1_Power', 2),
    (2, N'Press', N'Press line', 1, N'Tags.Field.Meter2', 1, 999999, 30, 60, 1, N'Counter', 1, NULL, NULL),
    (3, N'Water inlet', N'Plant water inlet', 3, N'Tags.Field.Meter3', 2, 99999, 5, 60, 1, N'Counter', 2, N'Tags.Field.Meter3_Flow', 4),
    (4, N'Boiler gas', N'Boiler gas supply', 5, N'Tags.Field.Meter4', 1, 99999, 5, 60, 1, N'Counter', 4, NULL, NULL)
INSERT INTO tbGroups (GroupName, GroupDescr, ParentGroupID) VALUES (N'Plant', N'Whole plant', NULL)
INSERT INTO tbGroups (GroupName, GroupDescr, ParentGroupID) VALUES (N'LineA', N'Line A', 1)
INSERT INTO tbGroups (GroupName, GroupDescr, ParentGroupID) VALUES (N'Site', N'Site services', NULL)
EXEC USP_InsertOrDeleteMeterGroup 1, 2, 0
EXEC USP_InsertOrDeleteMeterGroup 2, 1, 0
EXEC USP_InsertOrDeleteMeterGroup 3, 1, 0
EXEC USP_InsertOrDeleteMeterGroup 4, 3, 0

DECLARE @quarter datetime = DATEADD(minute, 15 * (DATEPART(minute, GETDATE()) / 15),
    DATEADD(hour, DATEPART(hour, GETDATE()), CAST(CAST(GETDATE() AS date) AS datetime)))
DECLARE @i int = 0
WHILE @i < 48
BEGIN
    INSERT INTO tbValues15Min (MeterId, RecordDateTime, ConsumValue, ConsumCost)
    VALUES (1, DATEADD(minute, -15 * @i, @quarter), 12 + @i % 4, (12 + @i % 4) * 0.18),
        (2, DATEADD(minute, -15 * @i, @quarter), 5.5, 5.5 * 0.18),
        (3, DATEADD(minute, -15 * @i, @quarter), 0.8, 0.8 * 1.2)
    SET @i = @i + 1
END
INSERT INTO tbValues1Day (MeterId, RecordDateTime, ConsumValue, ConsumCost)
SELECT MeterId, CAST(CAST(GETDATE() AS date) AS datetime), SUM(ConsumValue), SUM(ConsumCost)
FROM tbValues15Min WHERE RecordDateTime >= CAST(CAST(GETDATE() AS date) AS datetime) GROUP BY MeterId
INSERT INTO tbValues1Day (MeterId, RecordDateTime, ConsumValue, ConsumCost)
VALUES (1, DATEADD(day, -1, CAST(CAST(GETDATE() AS date) AS datetime)), 1310, 235.8),
    (2, DATEADD(day, -1, CAST(CAST(GETDATE() AS date) AS datetime)), 528, 95.04),
    (3, DATEADD(day, -1, CAST(CAST(GETDATE() AS date) AS datetime)), 76.8, 92.16)
GO
