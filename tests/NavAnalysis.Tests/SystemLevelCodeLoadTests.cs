/*
 * Tests the System Level and Code Load routines, each through the Run helper. Run builds a
 * Workspace with an event table, lets a lambda log events, runs the named routine and requires a
 * successful status before returning the Analysis. Each event takes a code, a time relative to T0
 * (2011-Mar-01 12:00:00 per the code load text) and pairs of column name and value. Assertions
 * read GetResults and the first result table in its own row order, unlike the sorted grid of the
 * event map tests. Run returns the Analysis after its Workspace is disposed, so the results and
 * data set must stay readable afterwards.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace NavAnalysis.Tests
{
    /// <summary>
    /// The System Level routines (Recent System Issues, Sequence Number Checks, Temperature Events, Time Synch
    /// Check, Uptime) and the Code Load routines (Controller, Disk Drives Online, Storage Shelf), each run through
    /// Analysis.Analyze on an event table of its own.
    /// </summary>
    public class SystemLevelCodeLoadTests
    {
        private static readonly DateTime T0 = Workspace.T0;
        /// <summary>
        /// These WWIDs are 32 digits long. The first 16 digits of DriveA are the "Disk drive" value
        /// in the revision event's Reason.
        /// </summary>
        private const string DriveA = "2000000C50A1B2C30000000000000801";
        private const string DriveB = "2000000C50A1B2D40000000000000802";

        /// <summary>Build a workspace with an event table holding the given events, run the routine as a host does.</summary>
        private static Analysis Run(string routine, Action<Workspace> events)
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                events(ws);
                var analysis = ws.Run(routine);
                // Checking the status here makes a failed run stop the test before any result text
                // is compared.
                Assert.Equal("Analysis completed successfully.", analysis.Status);
                return analysis;
            }
        }

        private static DataRow[] Rows(Analysis analysis)
        {
            // Rows keep the table's order, so column assertions rely on the order the routine
            // writes them.
            return analysis.GetDataSet.Tables[0].Rows.Cast<DataRow>().ToArray();
        }

        private static string[] Column(Analysis analysis, string column)
        {
            // ToString turns a DBNull cell into "", which is why several expected columns hold
            // empty strings.
            return Rows(analysis).Select(r => r[column].ToString()).ToArray();
        }

        [Fact]
        public void RecentSystemIssuesListsTheListedEventsOfTheLastThreeDays()
        {
            var a = Run("Recent System Issues", ws =>
            {
                // At T0, March 1, this event lies before the three-day window and is not listed.
                ws.Event("0915b905", T0, "Description", "0915b905; Controller inoperative");
                // The window starts on March 3, three days before the last event's date of March
                // 6, so this event on March 5 is listed.
                ws.Event("0303000a", new DateTime(2011, 3, 5, 8, 0, 0), "Description", "0303000a; Sequencing finished");
                ws.Event("42000008", new DateTime(2011, 3, 6, 10, 0, 0), "Port", "FP1", "Alerts", "Warning", "Description", "42000008; Host link down");
                // This event sets "Last event @ 2011-Mar-06 11:00:00" but is not one of the listed
                // codes, so only two rows result.
                ws.Event("0936000e", new DateTime(2011, 3, 6, 11, 0, 0));
            });

            // The date goes through ToShortDateString, so the expected text follows the current
            // culture, just as the routine's output does.
            Assert.Contains("2 event(s) of interest identified in the last 3 days (since " + new DateTime(2011, 3, 3).ToShortDateString() + ").", a.GetResults);
            Assert.Contains("Last event @ 2011-Mar-06 11:00:00", a.GetResults);
            Assert.Equal(new[] { "0303000a; Sequencing finished", "42000008; Host link down" }, Column(a, "Description"));
            Assert.Equal(new[] { "", "FP1" }, Column(a, "Port"));
            Assert.Equal(new[] { "", "Warning" }, Column(a, "Alerts"));
            // The second row logged no Controller and shows the default, "8680 m".
            Assert.Equal("8680 m", Rows(a)[1]["Controller"]);
        }

        [Fact]
        public void SequenceNumberChecksFindsGapDuplicateBackwardJumpAndUnreportedEvents()
        {
            var a = Run("Sequence Number Checks", ws =>
            {
                // Events logged without a Seq # follow on from the previous one. As the range 100
                // to 108 shows, the numbers run 100, 101, 105, 105, 106, 107, 108.
                ws.Event("0936000e", T0, "Seq #", 100);
                ws.Event("0936000e", T0.AddMinutes(1));
                // The jump from 101 to 105 is the gap "102 - 104", with a count of 3.
                ws.Event("0936000e", T0.AddMinutes(2), "Seq #", 105);
                // Repeating 105 gives the duplicate "105 - 105", with a count of 1.
                ws.Event("0936000e", T0.AddMinutes(3), "Seq #", 105);
                // Number 106 is timed a day before 105, which gives the backward time change "105
                // - 106".
                ws.Event("0936000e", T0.AddDays(-1));
                // The count 12 is read from Reason. The event becomes its own row, with its event
                // code in Alerts and a blank range.
                ws.Event("04060803", T0.AddDays(-1).AddMinutes(1), "Reason", "Local events not reported: 12;");
                ws.Event("04070803", T0.AddDays(-1).AddMinutes(2), "Reason", "Remote events not reported: 3;");
            });

            // Every result line starts with two spaces and ends with "\r\n", so the expected text
            // must match both exactly.
            Assert.Contains("7 events analyzed.\r\n  Sequence numbers ranged from 100 to 108.\r\n  1 duplicate sequence number range found.\r\n" +
                "  1 gap found in the sequence numbers.\r\n  1 abrupt time change (backwards) found as sequence number increases.\r\n" +
                "  12 local events not reported.\r\n  3 remote events not reported.\r\n", a.GetResults);
            Assert.Equal(new[] { "Gap", "Abrupt Time Change", "Duplicate", "Local Events Not Reported  (ec=04060803)", "Remote Events Not Reported  (ec=04070803)" },
                Column(a, "Alerts"));
            Assert.Equal(new[] { "102 - 104", "105 - 106", "105 - 105", "", "" }, Column(a, "Sequence Number Range"));
            Assert.Equal(new[] { "3", "1", "1", "12", "3" }, Column(a, "Count"));
        }

        [Fact]
        public void TemperatureEventsGroupsByShelfOrControllerAndCountsAlerts()
        {
            var a = Run("Temperature Events", ws =>
            {
                // No Controller is logged, so Element shows "Controller: 8680". The "0e213619; "
                // prefix is removed from Description.
                ws.Event("0e213619", T0, "Alerts", "Warning", "Description", "0e213619; Controller temperature elevated");
                // A Position makes the element "Shelf: 0-03-00". No alert is logged, so this row
                // adds nothing to the 2 Temperature Alerts.
                ws.Event("0d5b8606", T0.AddMinutes(5), "Position", "0-03-00", "Description", "0d5b8606; Shelf temperature elevated");
                // With no Description logged, the row's Description reads "event".
                ws.Event("0e412e19", T0.AddMinutes(10), "Controller", "867C", "Alerts", "Critical");
                // This code is not a temperature event, so only 3 events are found.
                ws.Event("0936000e", T0.AddMinutes(15));
            });

            Assert.Contains("  3 events found.\r\n  2 Temperature Alerts.\r\n", a.GetResults);
            Assert.Equal(new[] { "Controller: 8680", "Shelf: 0-03-00", "Controller: 867C" }, Column(a, "Element"));
            Assert.Equal(new[] { "Controller temperature elevated", "Shelf temperature elevated", "event" }, Column(a, "Description"));
            Assert.Equal(new[] { "Warning", "", "Critical" }, Column(a, "Alerts"));
        }

        [Fact]
        public void TimeSynchCheckFindsGapsClockDifferencesAndUninitializedDates()
        {
            var a = Run("Time Synch Check", ws =>
            {
                ws.Event("0936000e", T0.AddHours(-12));
                // This event comes 17 hours after the first, over the 16:30 limit, giving Delta
                // 2-3 of "0 17:00:00".
                ws.Event("0936000e", T0.AddHours(5));
                // Together with the 8680 events at 5:00 and 5:00:30, this 867C event at 5:10 forms
                // the clock synch row. Its deltas are 30 s and 9:30, over the one-minute limit.
                ws.Event("0936000e", T0.AddHours(5).AddMinutes(10), "Controller", "867C");
                ws.Event("0936000e", T0.AddHours(5).AddSeconds(30));
                // A date before 2000-Jan-01 is reported as an Uninitialized Date.
                ws.Event("0936000e", new DateTime(1980, 1, 1));
            });

            Assert.Contains("  5 events analyzed.\r\n  Found time differences between controllers (greater than 00:01:00).\r\n" +
                "  Found uninitialized dates (before 2000-Jan-01).\r\n  Found event reporting gaps (greater than 16:30:00).\r\n", a.GetResults);
            Assert.Equal(new[] { "Uninitialized Date", "Sixteen Hour Event Gap", "Contoller Clock Synch" }, Column(a, "Problem"));
            Assert.Equal(new[] { "", "0 17:00:00", "0 00:09:30.000" }, Column(a, "Delta 2-3"));
            Assert.Equal(new[] { "", "", "0 00:00:30.000" }, Column(a, "Delta 1-2"));

            // Firmware before 9.0 keeps the 12:15 limit, and its gap keeps its own name after a run on newer firmware.
            a = Run("Time Synch Check", ws =>
            {
                ws.Event("0936000e", T0, "Firmware", "6220");
                // Thirteen hours passes the 12:15 limit that firmware 6220 keeps, though it is
                // under 16:30.
                ws.Event("0936000e", T0.AddHours(13), "Firmware", "6220");
            });
            Assert.Contains("Found event reporting gaps (greater than 12:15:00).", a.GetResults);
            Assert.Equal(new[] { "Twelve Hour Event Gap" }, Column(a, "Problem"));
        }

        [Fact]
        public void UptimeFollowsEachControllerIncludingOneNamedInExtra()
        {
            var a = Run("Uptime", ws =>
            {
                ws.Event("0304000a", T0);
                ws.Event("0304000a", T0.AddMinutes(1), "Controller", "867C");
                // The controller is named only in Extra. The last four digits, 867C, put this
                // event in the "Cntrlr: 867c" column.
                ws.Event("0971000f", T0.AddHours(2), "Extra", "controller: 50001FE1500B867C;");
                // With no Extra, this event belongs to the default 8680.
                ws.Event("0971000f", T0.AddHours(2).AddSeconds(30));
                ws.Event("0304000a", T0.AddHours(3));
            });

            // Up and down time add to 24:00:00, and 23:00:30 out of 24:00:00 gives 95.8681%.
            Assert.Contains("  Total up time: 23:00:30\r\n  Total down time: 00:59:30\r\n  Uptime percentage: 95.8681%\r\n", a.GetResults);
            Assert.Equal(new[] { "0", "1", "2", "1", "0", "1", "1" }, Column(a, "Cntrlrs Up"));
            Assert.Equal(new[] { "Down", "", "Up", "Down", "", "", "Down" }, Column(a, "Cntrlr: 867c"));
            Assert.Equal(new[] { "Down", "Up", "", "", "Down", "Up", "Up" }, Column(a, "Cntrlr: 8680"));
            // Row index 4 is the fifth row, where Cntrlrs Up drops to 0.
            Assert.Equal("No controllers up!", Rows(a)[4]["Alerts"]);
        }

        [Fact]
        public void UptimeTakesTheStateBeforeAFirstBootOrNormalUpAsItsOpposite()
        {
            var a = Run("Uptime", ws =>
            {
                // In the 8680 column this event reads Down, after an assumed Up row placed ahead
                // of it.
                ws.Event("0303000a", T0.AddHours(1));
                // The next event brings 8680 back Up five minutes later. That is the only down
                // time, 00:05:00.
                ws.Event("0304000a", T0.AddHours(1).AddMinutes(5));
                // 867C first appears Up here, so its column opens with an assumed Down.
                ws.Event("0e2e0019", T0.AddHours(2), "Controller", "867C");
            });

            Assert.Contains("  Total down time: 00:05:00\r\n", a.GetResults);
            Assert.Equal(new[] { "Up", "Down", "Up", "", "Up" }, Column(a, "Cntrlr: 8680"));
            Assert.Equal(new[] { "Down", "", "", "Up", "Up" }, Column(a, "Cntrlr: 867c"));
        }

        [Fact]
        public void ControllerCodeLoadMergesBothControllersAndFlagsAnIncompleteLoad()
        {
            var a = Run("Controller Code Load", ws =>
            {
                // Both controllers start a load from 09534000 within a minute, and the two starts
                // merge into load 01.
                ws.Event("0b06001a", T0, "Firmware", "09534000", "Reason", "State: codeload started;");
                ws.Event("0b06001a", T0.AddMinutes(1), "Controller", "867C", "Firmware", "09534000", "Reason", "State: codeload started;");
                // These boots log no Firmware. The load's closing version, 10001000, comes from
                // them, ending load 01 at 12:22, 22 minutes and 4 events after it began.
                ws.Event("0303000a", T0.AddMinutes(20));
                ws.Event("0303000a", T0.AddMinutes(22), "Controller", "867C");
                // This start, 21 hours later, has no boot after it. It becomes load 02, incomplete
                // and ending in "Attention", which makes it the one operation needing attention.
                ws.Event("0b06001a", T0.AddHours(21), "Reason", "State: codeload started;");
            });

            Assert.Contains("  5 events analyzed total.\r\n  5 significant events identified.\r\n  2 controller code load operations found.\r\n" +
                "  1 operation found that requires attention.\r\n", a.GetResults);
            // Every row repeats its load's text. Distinct leaves one entry per load, in the order
            // first seen.
            var loads = Column(a, "Code Load").Distinct().ToArray();
            Assert.Equal(2, loads.Length);
            Assert.StartsWith("01: 09534000/HSV340 --> 10001000/HSV340 between 2011-Mar-01 12:00:00 and 2011-Mar-01 12:22:00;  Elapsed time: 00:22:00; Events: 4;", loads[0]);
            Assert.StartsWith("02: 10001000/HSV340; Incomplete Code Load between 2011-Mar-02 09:00:00", loads[1]);
            Assert.EndsWith("Attention", loads[1]);
            Assert.Equal(new[] { "01 - Codeload", "01 - Codeload", "02 - Boot", "02 - Boot", "01 - Codeload" }, Column(a, "Element/Action"));
            // The default controller is shown as "8680 M"; 867C has no suffix.
            Assert.Equal(new[] { "8680 M", "867C", "8680 M", "867C", "8680 M" }, Column(a, "Controller"));
        }

        [Fact]
        public void ControllerCodeLoadLeavesOutAShutdownFarBackInSequence()
        {
            // A load found in the first pass; a later boot on new firmware is rebuilt in the second pass,
            // without the shutdown logged 100 sequence numbers before it.
            var a = Run("Controller Code Load", ws =>
            {
                ws.Event("0b06001a", T0, "Firmware", "06100000", "Reason", "State: codeload started;");
                ws.Event("0303000a", T0.AddMinutes(20), "Firmware", "06220000");
                ws.Event("0303000a", T0.AddHours(1), "Firmware", "06220000");
                // Seq # 100 is 100 numbers before the 867C boot at 200, and this shutdown is not
                // among the 3 significant events.
                ws.Event("0971000f", T0.AddHours(2), "Firmware", "06220000", "Seq #", 100);
                ws.Event("0303000a", T0.AddHours(3), "Controller", "867C", "Firmware", "06300000", "Seq #", 200);
            });

            Assert.Contains("  3 significant events identified.\r\n  2 controller code load operations found.\r\n", a.GetResults);
            Assert.Equal(new[] { "0b06001a", "0303000a", "0303000a" }, Column(a, "Event Code"));
        }

        [Fact]
        public void DiskDrivesOnlineCodeLoadTimesEachDriveAndFailsOnCheckConditions()
        {
            var a = Run("Disk Drives Online Code Load (NMCL)", ws =>
            {
                // This revision event supplies Model # BF0728A4CB and the latest known revision
                // HP05, which the rows show as Current FW rather than HP03. It is not a row of its
                // own.
                ws.Event("06354d04", T0.AddMinutes(-10), "Position", "0-03-05", "WWID", DriveA,
                    "Reason", "SCSI Product ID: BF0728A4CB;Current Firmware Revision: HP03;Latest Known Revision: HP05;Disk drive: 2000000C50A1B2C3;");
                ws.Event("097d000f", T0, "Position", "0-03-05", "WWID", DriveA, "Description", "097d000f; Disk drive maintenance mode changed",
                    "Reason", "Previous state: 00;New state: 08;");
                // This event comes two minutes after the maintenance mode change, so DriveA
                // succeeds in 120 seconds.
                ws.Event("07050015", T0.AddMinutes(2), "Position", "0-03-05", "WWID", DriveA);
                ws.Event("097d000f", T0.AddMinutes(10), "Position", "0-03-06", "WWID", DriveB, "Description", "097d000f; Disk drive maintenance mode changed",
                    "Reason", "Previous state: 00;New state: 08;");
                // DriveB ends one minute after its mode change and fails with "Check Conditions."
                // Having no revision event, it shows "No Info".
                ws.Event("060a0013", T0.AddMinutes(11), "Position", "0-03-06", "WWID", DriveB);
            });

            // The average is (120 + 60) / 2 = 90 secs and the total is 180 s = 3.00 mins. That
            // last line ends in a bare "\n", unlike the lines before it.
            Assert.Contains("  2 devices attempted code load.\r\n  1 code load succeeded.\r\n  1 code load failures.\r\n" +
                "  Average Disk Code LoadTime: 90.00 secs. Total Disk Code Load Time: 3.00 mins.\n", a.GetResults);
            Assert.Equal(new[] { "0-03-05 - Success (Elapsed Time: 120 seconds)", "0-03-05 - Success (Elapsed Time: 120 seconds)",
                "0-03-06 - Fail (Elapsed Time: 60 seconds)", "0-03-06 - Fail (Elapsed Time: 60 seconds)" }, Column(a, "Position"));
            Assert.Equal(new[] { "BF0728A4CB", "BF0728A4CB", "No Info", "No Info" }, Column(a, "Model #"));
            Assert.Equal(new[] { "HP05", "HP05", "No Info", "No Info" }, Column(a, "Current FW"));
            Assert.Equal(new[] { "", "", "Check Conditions.", "Check Conditions." }, Column(a, "Alerts"));
            Assert.Equal(new[] { DriveA, DriveA, DriveB, DriveB }, Column(a, "Disk Drive"));
        }

        [Fact]
        public void DiskDrivesOnlineCodeLoadOverFiveMinutesIsOnlyAFailure()
        {
            // A load lasting six minutes fails on time; the revision event ends with the latest known revision.
            var a = Run("Disk Drives Online Code Load (NMCL)", ws =>
            {
                // Reason ends at the latest known revision, with no "Disk drive" entry, and the
                // model is still found.
                ws.Event("06354d04", T0.AddMinutes(-10), "Position", "0-03-05", "WWID", DriveA,
                    "Reason", "SCSI Product ID: BF0728A4CB;Current Firmware Revision: HP03;Latest Known Revision: HP05;");
                ws.Event("097d000f", T0, "Position", "0-03-05", "WWID", DriveA, "Description", "097d000f; Disk drive maintenance mode changed",
                    "Reason", "Previous state: 00;New state: 08;");
                // This is the same ending event that succeeded after two minutes in the test
                // above. Six minutes is over five, so the load counts only as a failure.
                ws.Event("07050015", T0.AddMinutes(6), "Position", "0-03-05", "WWID", DriveA);
            });

            Assert.Contains("  1 devices attempted code load.\r\n  0 code load succeeded.\r\n  1 code load failures.\r\n", a.GetResults);
            Assert.Equal(new[] { "Exceeded codeload time.", "Exceeded codeload time." }, Column(a, "Alerts"));
            Assert.Equal(new[] { "BF0728A4CB", "BF0728A4CB" }, Column(a, "Model #"));
        }

        [Fact]
        public void StorageShelfCodeLoadPairsStartsAndFinishesPerShelf()
        {
            var a = Run("Storage Shelf Code Load", ws =>
            {
                ws.Event("06180013", T0, "Position", "0-03-00", "WWID", "50050CC100112233");
                ws.Event("06190013", T0.AddMinutes(4), "Position", "0-03-00", "WWID", "50050CC100112233");
                // A start with a different WWID and no finish: Unmatched Start, with a blank
                // Duration.
                ws.Event("064f0006", T0.AddHours(1), "Position", "0-04-00", "WWID", "50050CC100114455");
                // No Position is logged, yet the row shows 0-03-00, the shelf with this WWID. It
                // does not pair with the earlier events and stands as an Unmatched Finish.
                ws.Event("06500006", T0.AddMinutes(90), "WWID", "50050CC100112233");
            });

            Assert.Contains("  4 events analyzed.\r\n  2 unique identifiers found.\r\n  1 successful sequences identified.\r\n" +
                "  2 unmatched events identified.\r\n", a.GetResults);
            // The rows are sorted so the assertion does not rely on the table's order.
            var rows = Rows(a).Select(r => r["Position"] + "|" + r["Status"] + "|" + r["Duration"]).OrderBy(r => r).ToArray();
            Assert.Equal(new[] { "0-03-00|Success|00:04:00", "0-03-00|Unmatched Finish|", "0-04-00|Unmatched Start|" }, rows);
        }
    }
}
