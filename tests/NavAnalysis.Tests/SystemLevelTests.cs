/*
 * Runs the System Level routines of Analysis on small event tables built in a fresh Workspace,
 * then checks the summary text from GetResults and the rows of the first table in GetDataSet. Each
 * test creates the Events table and inserts events at offsets from T before it calls Run. Run
 * closes the workspace so that Analysis opens the file itself. Columns a test leaves out take the
 * Workspace defaults: Controller '8680 M', Severity 'Informational', a Seq # one above the
 * previous event, and a Description made of the code followed by '; event'. Disposing the
 * workspace deletes its temp folder.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace NavAnalysis.Tests
{
    /// <summary>System Level routines through Analysis.Analyze on event tables the tests build.</summary>
    public class SystemLevelTests
    {
        /// <summary>
        /// T is 2011-03-01 12:00:00, so each expected timestamp is T plus that event's offset; for
        /// example, T.AddHours(13) is 2011-Mar-02 01:00:00.
        /// </summary>
        private static readonly DateTime T = Workspace.T0;

        /// <summary>The grid's rows.</summary>
        private static DataRow[] Grid(Analysis analysis)
        {
            // Cast is needed because DataRowCollection is non-generic; the array lets tests index
            // rows, as in grid[3], in the table's row order.
            return analysis.GetDataSet.Tables[0].Rows.Cast<DataRow>().ToArray();
        }

        /// <summary>
        /// Battery 1 enters load test at 12:00 and returns at 01:00 the next day, which is 13
        /// hours, so the expected result is critical for going past 12 hours. Battery 2 is inserted
        /// at 02:00 and enters load test at 03:00 with no recorded end.
        /// </summary>
        [Fact]
        public void Battery()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                const string desc = "09050005; Cache battery state changed";
                ws.Event("09050005", T, "Position", "1", "Description", desc,
                    "Reason", "Battery state: Charged --> Under Load Test; Assembly serial number: 'PMB1234567';");
                ws.Event("09050005", T.AddHours(13), "Position", "1", "Description", desc,
                    "Reason", "Battery state: Under Load Test --> Charged; Assembly serial number: 'PMB1234567';");
                ws.Event("091e0005", T.AddHours(14), "Position", "2", "Description", "091e0005; Cache battery 2 inserted",
                    "Reason", "Assembly serial number: 'PMB7654321';");
                // This event has no Position, yet the expected grid gives battery 2 for this row;
                // only the quoted description names that battery.
                ws.Event("09050005", T.AddHours(15), "Description", "09050005; Cache battery \"2\" state changed",
                    "Reason", "Battery state: Charged --> Under Load Test;");
                // This event is not battery related, so the count stays at 4. Its time, T+16h =
                // 04:00, is the open-ended '> 04:00:00' end that the expected text gives battery
                // 2.
                ws.Event("0303000a", T.AddHours(16));

                var analysis = ws.Run("Battery");
                var text = analysis.GetResults;
                Assert.Contains("4 battery related events found.", text);
                Assert.Contains("1 critical events found for Controller 8680 - Battery 1.", text);
                Assert.Contains("1 warning events found for Controller 8680 - Battery 2.", text);
                Assert.Contains("[8680/1] Elapsed Time = 13.00 hrs; Start Time: [2011-Mar-01 12:00:00]; End Time: [2011-Mar-02 01:00:00] (> 12 hours).", text);
                Assert.Contains("[8680/2] Elapsed Time > 1.00 hrs; Start Time: [2011-Mar-02 03:00:00]; End Time: [> 2011-Mar-02 04:00:00] (End missing).", text);
                Assert.Contains("Controller/Battery: [8680/2] replaced on [2011-Mar-02 02:00:00].", text);
                var grid = Grid(analysis);
                Assert.Equal(new[] { "1", "1", "2", "2" }, grid.Select(r => r["Battery"].ToString()));
                Assert.Equal(new[] { "", "Load Test Elapsed time = 13.00 hrs. > 12.00 hrs.", "", "Elapsed time > 1.00 hrs (End missing)." },
                    grid.Select(r => r["Status/State"].ToString()));
                // This fourth row's Reason holds no serial; the expected PMB7654321 is the serial
                // logged when battery 2 was inserted.
                Assert.Equal("PMB7654321", grid[3]["Serial Number"]);
            }
        }

        [Fact]
        public void BootSequence()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // A boot that finishes; a boot after a resynch, with a termination, cut short by a
                // second boot that never ends, logged without firmware and followed by a battery event.
                ws.Event("0303000a", T, "WWID", "50001FE1500B8680");
                ws.Event("0e2b0019", T.AddSeconds(10));
                ws.Event("091e0005", T.AddSeconds(20));
                ws.Event("0304000a", T.AddSeconds(30));
                // This event is five seconds before the second 0303000a, yet the expected second
                // group lists it after that event.
                ws.Event("0b000010", T.AddHours(2).AddSeconds(-5));
                ws.Event("0303000a", T.AddHours(2));
                ws.Event("04000300", T.AddHours(2).AddSeconds(5));
                ws.Event("0303000a", T.AddHours(2).AddMinutes(1), "Firmware", "");
                ws.Event("09210005", T.AddHours(2).AddMinutes(2));

                var analysis = ws.Run("Boot Sequence");
                var text = analysis.GetResults;
                Assert.Contains("3 individual data sequences identified, comprised of 5 individual events.", text);
                Assert.Contains("1 completed successfully.", text);
                Assert.Contains("1 did not complete", text);
                Assert.Contains("1 was undetermined.", text);
                var groups = Grid(analysis).GroupBy(r => (string)r["Results"]).ToArray();
                // GroupBy keeps first-appearance order, so 4, 3 and 2 are the sequences in log
                // order: T to T+30s, the three events around 14:00, and the last two events.
                Assert.Equal(new[] { 4, 3, 2 }, groups.Select(g => g.Count()));
                // 00:00:30 is the span from the event at T to the 0304000a at T+30s.
                Assert.Equal("001: [8680] Finished successfully, 00:00:30 @ 2011-Mar-01 12:00:00, 4 events", groups[0].Key);
                // 00:01:00 runs from 14:00:00 to the next 0303000a at 14:01:00, the boot that cuts
                // this sequence short.
                Assert.Equal("002: [] Did not complete, 00:01:00 @ 2011-Mar-01 14:00:00, 3 events, Resynch, Term", groups[1].Key);
                Assert.Equal(new[] { "0303000a", "0b000010", "04000300" }, groups[1].Select(r => r["Event Code"]));
                Assert.Equal("003: [8680] Undetermined, 00:00:00, 2 events", groups[2].Key);
            }
        }

        [Fact]
        public void CellStateManager()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // A CSM-related last gasp that takes in a reset, a termination entry and an event an
                // hour earlier; a reset on the other controller hours later stands alone.
                ws.Event("0b000010", T.AddMinutes(-63));
                ws.Event("030d001e", T, "Reason", "Process: cache_mgr; Reason: heartbeat timeout;");
                ws.Event("04010300", T.AddMinutes(2), "WWID", "50001FE1500B8680", "Reason", "Cleared Last_gasp; CSM reset;");
                ws.Event("04000300", T.AddMinutes(3), "WWID", "50001FE1500B8680", "Reason", "Termination; CSM reset;");
                // This reset is three hours later and on controller 867C, so it is expected as a
                // separate group labelled without last gasp.
                ws.Event("030d001e", T.AddHours(3), "Controller", "867C", "Reason", "Process: fc_mgr; Reason: heartbeat timeout;");

                var analysis = ws.Run("Cell State Manager (CSM)");
                var text = analysis.GetResults;
                Assert.Contains("1 CSM resets for controller 50001FE1500B8680.\r\n       1 unique controller 'Last Gasp' event found (CSM related last gasp).", text);
                Assert.Contains("1 CSM resets for controller 867C.\r\n       1 csm reset group without last gasp.", text);
                var grid = Grid(analysis);
                Assert.Equal(new[] { "", "cache_mgr", "Last Gasp", "Termination entry", "fc_mgr" }, grid.Select(r => r["Process Name"].ToString()));
                // The first four rows, including the unlabelled 10:57 event, share the 12:02
                // last-gasp label.
                Assert.All(grid.Take(4), r => Assert.Equal("2011-Mar-01 12:02:00 @ Controller - 50001FE1500B8680 (CSM related last gasp)", r["Last Gasp"]));
                Assert.Equal("-1 hour (2011-Mar-01 11:02:00) from last gasp event.", grid[0]["Events"]);
                Assert.Equal("2011-Mar-01 15:00:00 @ Controller - 867C (CSM resets without last gasp)", grid[4]["Last Gasp"]);
            }
        }

        /// <summary>
        /// A lone termination row, with no reset or last gasp near it, selects the third summary
        /// wording.
        /// </summary>
        [Fact]
        public void CellStateManagerTerminationEntryWithoutLastGasp()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                ws.Event("04000300", T, "WWID", "50001FE1500B8680", "Reason", "Termination; CSM reset;");

                var analysis = ws.Run("Cell State Manager (CSM)");
                Assert.Contains("1 CSM resets for controller 50001FE1500B8680.\r\n       1 termination entry without csm reset and last gasp events.", analysis.GetResults);
                Assert.Equal("Termination entry", Grid(analysis).Single()["Process Name"]);
            }
        }

        [Fact]
        public void HostPortErrors()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // The link down 30 s after the boot and the 09cdc305 on a non-FC port are dropped.
                ws.Event("42010008", T.AddHours(-1), "Port", "FP1", "Severity", "Warning");
                ws.Event("42000008", T.AddMinutes(-55), "Port", "FP2", "Controller", "867C");
                ws.Event("0303000a", T);
                ws.Event("42000008", T.AddSeconds(30), "Port", "FP1");
                // The grid expects this Description with the leading code and '; ' removed.
                ws.Event("09cdc305", T.AddMinutes(10), "Port", "FP3", "Description", "09cdc305; Fibre channel port failed");
                ws.Event("09cdc305", T.AddMinutes(11), "Port", "MP1");
                ws.Event("42030007", T.AddMinutes(20), "Port", "FP4");
                ws.Event("42044a08", T.AddMinutes(30), "Port", "FP4");

                var analysis = ws.Run("Host Port Errors");
                var text = analysis.GetResults;
                Assert.Contains("5 events found.", text);
                Assert.Contains("1 transition to link down found.", text);
                Assert.Contains("1 transition to link failed state found.", text);
                Assert.Contains("1 transition from normail to failed state found.", text);
                Assert.Contains("1 excessive link errors found.", text);
                Assert.Contains("1 failed to respond found.", text);
                var grid = Grid(analysis);
                Assert.Equal(new[] { "42010008", "42000008", "09cdc305", "42030007", "42044a08" }, grid.Select(r => r["Event Code"]));
                // 867C comes from the second event; the other rows use the column default '8680
                // M', which is expected as 8680.
                Assert.Equal(new[] { "8680", "867C", "8680", "8680", "8680" }, grid.Select(r => r["Controller"]));
                Assert.Equal("Fibre channel port failed", grid[2]["Description"]);
            }
        }

        [Fact]
        public void LastEventLogged()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // The first marker names the event before it; the second names a wrong Seq #.
                ws.Event("0b000010", T.AddSeconds(-2), "Seq #", 100);
                // This marker names Seq 100, 11:59:58 and 0b000010, all of which match the event
                // before it, so both rows are expected as Correct.
                ws.Event("04130003", T, "Reason", "Sequence number: 100; Report time: 01-Mar-2011 11:59:58; Event code: 0b000010");
                ws.Event("0e2b0019", T.AddHours(1));
                // This marker uses the shorter EC:/SeqNr:/TS: form; it names Seq 99 while the
                // event before it has 102, so this pair is expected as Incorrect.
                ws.Event("04130003", T.AddHours(1).AddMinutes(5), "Reason", "EC:0e2b0019 SeqNr:99 TS:01-Mar-2011 13:00:00");

                var analysis = ws.Run("Last Event Logged");
                var text = analysis.GetResults;
                Assert.Contains("4 events analyzed.", text);
                Assert.Contains("2 'Last Event Logged' events found.", text);
                Assert.Contains("1 'Last Event Logged' event did not match the previously logged event.", text);
                var grid = Grid(analysis);
                Assert.Equal(new[] { "001: Correct", "001: Correct", "002: Incorrect", "002: Incorrect" }, grid.Select(r => r["Results"]));
                // Only the first pair's Seq # is checked: 100 is the explicit value and 101 comes
                // from the counter.
                Assert.Equal(new object[] { 100, 101 }, grid.Take(2).Select(r => r["Seq #"]));
            }
        }

        [Fact]
        public void LastEventLoggedMarkerFirstInTheLogIsUnmatched()
        {
            using (var ws = new Workspace())
            {
                // A marker first in the log has nothing before it; a later marker without a Reason is skipped.
                ws.Table("Events", "ED", Workspace.EventColumns.Replace(" NOT NULL DEFAULT ''", ""), T, T.AddDays(1));
                // The table drops only the exact " NOT NULL DEFAULT ''" text, so columns with an
                // empty default accept NULL, while Controller, Severity and the others keep their
                // defaults. This marker is the first row, so no event precedes it.
                ws.Event("04130003", T, "Reason", "Sequence number: 7; Report time: 01-Mar-2011 11:59:58; Event code: 0b000010");
                ws.Event("0b000010", T.AddMinutes(1));
                // Literal writes null as NULL, so this Reason is stored as NULL; the marker still
                // counts among the 2 found.
                ws.Event("04130003", T.AddMinutes(2), "Reason", null);

                var analysis = ws.Run("Last Event Logged");
                Assert.Contains("2 'Last Event Logged' events found.\r\n  1 'Last Event Logged' event did not match the previously logged event.", analysis.GetResults);
                // The grid has a single row; neither the plain event nor the marker with a NULL
                // Reason appears in it.
                Assert.Equal(new[] { "001: Unmatched" }, Grid(analysis).Select(r => r["Results"]));
            }
        }

        [Fact]
        public void LastReportedStatus()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                ws.Event("0303000a", T, "Description", "0303000a; Controller HSV340 booted");
                ws.Event("091d2205", T.AddMinutes(10), "Position", "1", "Description", "091d2205; Cache battery 1 failed",
                    "Reason", "Battery 1 State: Good --> Failed;");
                ws.Event("09110005", T.AddMinutes(11), "Position", "1", "Description", "09110005; Blower 1 present",
                    "Reason", "Blower 1 State: Good;");
                ws.Event("0e220019", T.AddMinutes(12), "Controller", "867C", "Description", "0e220019; Power supply status",
                    "Reason", "Power Supply 1: Status: Good; Power Supply 2: Status: Failed;");

                var analysis = ws.Run("Last Reported Status");
                var text = analysis.GetResults;
                Assert.Contains("4 events analyzed.", text);
                Assert.Contains("2 controllers/enclosures found.", text);
                Assert.Contains("2 elements reporting a failed or degraded state.", text);
                // The rows are keyed by Element so that the test checks each element by name
                // rather than by position.
                var grid = Grid(analysis).ToDictionary(r => (string)r["Element"]);
                Assert.Equal(new[] { "Battery1", "Blower1", "Power Supply1", "Power Supply2" }, grid.Keys.OrderBy(k => k));
                Assert.Equal("Failed/Degraded", grid["Battery1"]["Alerts"]);
                Assert.Equal("Failed/Degraded", grid["Power Supply2"]["Alerts"]);
                // Blower 1 reports Good, so its Alerts value stays DBNull rather than an empty
                // string.
                Assert.Equal(DBNull.Value, grid["Blower1"]["Alerts"]);
                // 12:00:00 and Seq # 1 belong to the 0303000a row at T. Controller 867C has only
                // its own row, Seq # 4 at T+12 min, which the expected text marks (incomplete
                // data).
                Assert.Equal("8680, After: 2011-Mar-01 12:00:00, Seq # 1", grid["Battery1"]["Controller"]);
                Assert.Equal("867C, After: 2011-Mar-01 12:12:00, Seq # 4 (incomplete data)", grid["Power Supply2"]["Controller"]);
            }
        }

        [Fact]
        public void ManagementModule()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                ws.Event("0e3e7969", T, "Severity", "Critical");
                ws.Event("0e4d2e99", T.AddMinutes(5), "Severity", "Warning");
                // No Severity is given, so the default Informational applies and the expected
                // Alerts value is empty.
                ws.Event("0e2cdbd9", T.AddMinutes(10));
                // This event comes after the three module events and is left out of the count of
                // 3.
                ws.Event("0303000a", T.AddMinutes(20));

                var analysis = ws.Run("Management Module (ABM)");
                var text = analysis.GetResults;
                Assert.Contains("3 Management module events found.", text);
                Assert.Contains("1 warning events found.", text);
                Assert.Contains("1 critical events found.", text);
                var grid = Grid(analysis);
                Assert.Equal(new[] { "0e3e7969", "0e4d2e99", "0e2cdbd9" }, grid.Select(r => r["Event Code"]));
                Assert.Equal(new[] { "Critical", "Warning", "" }, grid.Select(r => r["Alerts"]));
            }
        }

        [Fact]
        public void EmptyEventTableGivesNoEventsResults()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                foreach (var routine in new[] { "Battery", "Boot Sequence", "Cell State Manager (CSM)", "Host Port Errors",
                    "Last Event Logged", "Last Reported Status", "Management Module (ABM)" })
                {
                    // The same file is reused: each Run closes the workspace again and builds a
                    // new Analysis over the still empty Events table.
                    var analysis = ws.Run(routine);
                    Assert.Equal(routine + " Summary:\r\n  No events found.\r\n", analysis.GetResults);
                    // These seven routines are expected to add no grid table when no events are
                    // found.
                    Assert.Empty(analysis.GetDataSet.Tables);
                }
                // Recent System Issues adds its empty grid table before it looks for events.
                foreach (var routine in new[] { "Recent System Issues", "Sequence Number Checks", "Temperature Events", "Time Synch Check",
                    "Controller Code Load", "Disk Drives Online Code Load (NMCL)", "Storage Shelf Code Load" })
                {
                    // Only the text is checked for these routines.
                    Assert.Equal(routine + " Summary:\r\n  No events found.\r\n", ws.Run(routine).GetResults);
                }

                // Uptime has no such text: with no events and no controllers, the whole log counts as down time.
                var uptime = ws.Run("Uptime");
                // 1.00:00:00 is one day, the span that EventTable registered for Events, from T0
                // to T0.AddDays(1). With no up time, the percentage is 0.
                Assert.Contains("  Total up time: 00:00:00\r\n  Total down time: 1.00:00:00\r\n  Uptime percentage: 0.0000%\r\n", uptime.GetResults);
                Assert.Equal(new[] { "No controllers up!", "No controllers up!" }, Grid(uptime).Select(r => r["Alerts"].ToString()));
            }
        }
    }
}
