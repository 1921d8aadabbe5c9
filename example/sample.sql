-- A small workspace: an event, a termination, a shelf and a counter table, each registered in TOT.
-- Run by NavAnalysisExample through NavDb.SqlExecute; each statement ends with ';' at the end of a line.

CREATE TABLE Events ([ID] COUNTER, [Event Code] TEXT(8) NOT NULL DEFAULT '', [Date/Time] DATETIME, [Date/Time Ticks] DOUBLE,
  [Seq #] LONG, [Controller] TEXT(16) NOT NULL DEFAULT '8680 M', [Firmware] TEXT(16) NOT NULL DEFAULT '10001000',
  [Baselevel] TEXT(16) NOT NULL DEFAULT 'HSV340', [Severity] TEXT(16) NOT NULL DEFAULT 'Informational',
  [Description] MEMO NOT NULL DEFAULT '', [WWID] TEXT(32) NOT NULL DEFAULT '', [Port] TEXT(8) NOT NULL DEFAULT '',
  [Position] TEXT(16) NOT NULL DEFAULT '', [AL-PA] TEXT(2) NOT NULL DEFAULT '', [Sk/Asc/Ascq] TEXT(16) NOT NULL DEFAULT '',
  [Reason] MEMO NOT NULL DEFAULT '', [Extra] MEMO NOT NULL DEFAULT '', [UUID1] TEXT(32) NOT NULL DEFAULT '',
  [UUID2] TEXT(32) NOT NULL DEFAULT '', [UUID3] TEXT(32) NOT NULL DEFAULT '', [Alerts] TEXT(255));
INSERT INTO Events ([Event Code], [Date/Time], [Date/Time Ticks], [Seq #], [WWID], [Position], [Description])
  VALUES ('0936000e', #2011/03/01 12:00:00#, 634345776000000000, 10, '2000000C50A1B2C3', '0-03-05', '0936000e; Disk drive discovered on loop');
INSERT INTO Events ([Event Code], [Date/Time], [Date/Time Ticks], [Seq #], [WWID], [Position], [Description])
  VALUES ('093e420e', #2011/03/01 12:05:00#, 634345779000000000, 11, '2000000C50A1B2C3', '0-03-05', '093e420e; Disk drive removed from loop');
INSERT INTO Events ([Event Code], [Date/Time], [Date/Time Ticks], [Seq #], [WWID], [Position], [Description])
  VALUES ('0936000e', #2011/03/01 12:10:00#, 634345782000000000, 12, '2000000C50A1B2C3', '0-03-05', '0936000e; Disk drive discovered on loop');
INSERT INTO Events ([Event Code], [Date/Time], [Date/Time Ticks], [Seq #], [WWID], [Position], [Sk/Asc/Ascq], [Description], [Extra])
  VALUES ('06020009', #2011/03/01 12:20:00#, 634345788000000000, 13, '2000000C50A1B2D4', '0-03-06', '3/11/00', '06020009; Disk drive check condition', 'Physical disk drive: 2000000C50A1B2D4;');
INSERT INTO TOT ([TableName], [TableType], [Created], [OldestOfThread], [NewestOfThread], [CodeTag], [Links], [AdditionalData], [Description], [Description2])
  VALUES ('Events', 'ED', #2011/03/02 08:00:00#, #2011/03/01 12:00:00#, #2011/03/01 12:20:00#, '50001FE1500B8680', '', '', 'Sample controller events', '');

CREATE TABLE Terms ([ID] COUNTER, [Term Code] TEXT(16), [Location] TEXT(16), [Model] TEXT(16), [Firmware] TEXT(16), [Baselevel] TEXT(16), [Date/Time] DATETIME, [Seq #] LONG);
INSERT INTO Terms ([Term Code], [Location], [Model], [Firmware], [Baselevel], [Date/Time], [Seq #])
  VALUES ('0x0b1c', '0x1a', 'HSV340', '10001000', 'CR1A', #2011/03/01 12:00:00#, 1);
INSERT INTO TOT ([TableName], [TableType], [Created], [OldestOfThread], [NewestOfThread], [CodeTag], [Links], [AdditionalData], [Description], [Description2])
  VALUES ('Terms', 'TD', #2011/03/02 08:00:00#, #2011/03/01 12:00:00#, #2011/03/01 12:00:00#, '50001FE1500B8680', '', '', 'Sample termination records', '');

CREATE TABLE Shelf ([Index] LONG, [Date/Time] DATETIME, [Date/Time Ticks] DOUBLE, [Shelf] LONG, [Slot] TEXT(4), [Loop] LONG,
  [Event] TEXT(64), [Entity] TEXT(64), [Meaning] MEMO, [Parameter Data] TEXT(64));
INSERT INTO Shelf ([Index], [Date/Time], [Date/Time Ticks], [Shelf], [Slot], [Loop], [Event], [Entity], [Meaning], [Parameter Data])
  VALUES (1, #2011/03/01 22:00:00#, 634346136000000000, 1, 'A', 1, 'Time Set (0x30)', '', '', '');
INSERT INTO Shelf ([Index], [Date/Time], [Date/Time Ticks], [Shelf], [Slot], [Loop], [Event], [Entity], [Meaning], [Parameter Data])
  VALUES (2, #2011/03/02 06:00:00#, 634346424000000000, 1, 'A', 1, 'Reset (0x04)', '', 'Reason = Watchdog (3); FW Rev = "0150"', '');
INSERT INTO Shelf ([Index], [Date/Time], [Date/Time Ticks], [Shelf], [Slot], [Loop], [Event], [Entity], [Meaning], [Parameter Data])
  VALUES (3, #2011/03/02 06:01:00#, 634346424600000000, 1, 'A', 1, 'Bypass (0x16)', '0x17 (Device Port)', 'Port=3;Port State=Bypassed (explicit)', '');
INSERT INTO TOT ([TableName], [TableType], [Created], [OldestOfThread], [NewestOfThread], [CodeTag], [Links], [AdditionalData], [Description], [Description2])
  VALUES ('Shelf', 'SD', #2011/03/02 08:00:00#, #2011/03/01 22:00:00#, #2011/03/02 06:01:00#, '', '', '', 'Sample shelf log', '');

CREATE TABLE Counters ([ID] COUNTER, [Port] TEXT(8), [Shelf] LONG, [Slot] TEXT(4), [lossync] LONG, [Notes] TEXT(64));
INSERT INTO Counters ([Port], [Shelf], [Slot], [lossync], [Notes]) VALUES ('DP-1A', 1, 'A', 5, '');
INSERT INTO Counters ([Port], [Shelf], [Slot], [lossync], [Notes]) VALUES ('DP-1B', 1, 'B', 0, '');
INSERT INTO TOT ([TableName], [TableType], [Created], [OldestOfThread], [NewestOfThread], [CodeTag], [Links], [AdditionalData], [Description], [Description2])
  VALUES ('Counters', 'CTR', #2011/03/02 08:00:00#, #2011/03/01 12:00:00#, #2011/03/01 12:00:00#, '', '', '', 'Sample shelf counters', '');
