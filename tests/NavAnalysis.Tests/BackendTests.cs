/*
 * Runs each backend analysis routine on a few event rows built in a Workspace, then checks the
 * routine's summary text and its result grid. Each test creates the event table and adds events at
 * offsets from Workspace.T0. It then calls Run with the routine's display name and compares
 * GetResults exactly before reading GetDataSet.Tables[0], either directly or through Grid. The
 * last test passes a closed workspace's file to Analysis.Analyze for every routine name, including
 * the drive routines, and expects the no-events text with no tables.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace NavAnalysis.Tests
{
    /// <summary>The Backend routines, run as a host runs them, on event rows that reach their findings.</summary>
    public class BackendTests
    {
        /// <summary>
        /// Reason text shared by the four LID detections, which cover DP-1A and DP-1B and both
        /// controllers with identical wording.
        /// </summary>
        private const string LidCause = "Peer device unresponsive; failure cause: loop init with signal;";

        /// <summary>The grid's rows, each as its cells joined by '|'.</summary>
        private static string[] Grid(Analysis analysis)
        {
            // Only the first table is read. A DateTime cell becomes its time of day, so 12:00:00
            // in an expected row stands for Workspace.T0. Other cells use ToString, so a DBNull
            // cell gives an empty field between two bars.
            return analysis.GetDataSet.Tables[0].Rows.Cast<DataRow>()
                .Select(r => String.Join("|", r.ItemArray.Select(v => v is DateTime ? ((DateTime)v).ToString("HH:mm:ss") : v.ToString()))).ToArray();
        }

        /// <summary>
        /// Of three events, the summary counts two and one alert, so the 0936000e row at 0-03-05 is
        /// expected to stay out of the grid.
        /// </summary>
        [Fact]
        public void DiskDriveEnclosureEventsListsShelfRowsAndAlerts()
        {
            using (var ws = new Workspace())
            {
                // Every test creates the table before its first Event call, because each Event
                // adds a row to it.
                ws.EventTable();
                var t = Workspace.T0;
                // The arguments after the time come in column/value pairs; columns that are not
                // named keep the table's column defaults.
                ws.Event("0d8d9011", t, "Position", "0-03-00", "Port", "DP-1A", "Alerts", "Warning");
                ws.Event("0d8d9006", t.AddMinutes(1), "Position", "0-04-00", "Port", "DP-1B");
                ws.Event("0936000e", t.AddMinutes(2), "Position", "0-03-05");

                var a = ws.Run("Disk Drive Enclosure Events");
                // No event names a controller, yet both rows are expected with 8680 M. Seq numbers
                // 1 and 2 follow event order, and only the first row carries Warning in its last
                // cell.
                Assert.Equal("Disk Drive Enclosure Events Summary:\r\n  2 events found.\r\n  1 Alerts.\r\n", a.GetResults);
                Assert.Equal(new[] { "Shelf: 0-03-00|0d8d9011|12:00:00|8680 M|1|DP-1A|event||Warning",
                    "Shelf: 0-04-00|0d8d9006|12:01:00|8680 M|2|DP-1B|event||" }, Grid(a));
            }
        }

        /// <summary>
        /// Four detections, seven to ten seconds before the recovery started, are expected to form
        /// one group together with the start, the unbypass and the completion events.
        /// </summary>
        [Fact]
        public void LoopDisruptorTiesLidDetectionsToTheirRecovery()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                // Events without a Controller pair appear as 8680 throughout these tests, so these
                // four cover 8680 and 867C on both ports.
                ws.Event("06014a08", t.AddSeconds(-10), "Port", "DP-1A", "Reason", LidCause);
                ws.Event("06014a08", t.AddSeconds(-9), "Port", "DP-1A", "Controller", "867C", "Reason", LidCause);
                ws.Event("06014a08", t.AddSeconds(-8), "Port", "DP-1B", "Reason", LidCause);
                ws.Event("06014a08", t.AddSeconds(-7), "Port", "DP-1B", "Controller", "867C", "Reason", LidCause);
                ws.Event("063a0008", t, "Port", "DP-1A", "Reason", "EMU 1920 Loop Recovery Started: LID recovery; reason code: 3; recovery status: 0x0; status text: ;");
                ws.Event("063c0008", t.AddMinutes(1), "Port", "DP-1A", "Description", "063c0008; Drive unbypassed");
                // The exit status carries its meaning after the code, as in the routine's own examples.
                ws.Event("063b0008", t.AddMinutes(2), "Port", "DP-1A",
                    "Reason", "EMU 2560 Recovery Completed; recovery status: 0x2 = Bypass did not eliminate error condition ; status text: ;");

                var a = ws.Run("Loop Disruptor (LID/DDD/DED)");
                // The completion's status 0x2 is expected to read as "Could not find valid FNB in
                // shelf" with 2 repeated in brackets, not as the text after '=' in the event.
                Assert.Equal("Loop Disruptor (LID/DDD/DED) Analysis Summary:\r\n" +
                    "  1 Loop Initialization Disruptor (LID) group found.\r\n" +
                    "  1 LID recovery attempt. Result:\r\n" +
                    "    1 - Could not find valid FNB in shelf. (Recovery Status: 2).\r\n", a.GetResults);
                // Seven rows means every event, detections and recovery alike, lands in the one
                // group.
                var grid = Grid(a);
                Assert.Equal(7, grid.Length);
                // The label time 11:59:53 is the last detection (T0 minus seven seconds), not the
                // first one at 11:59:50.
                Assert.All(grid, row => Assert.StartsWith("LID @ 2011-Mar-01 11:59:53|", row));
                Assert.Equal(3, grid.Count(row => row.Contains("|Recovery|")));
                // The unbypass row keeps the description text after its code and has seq 6, its
                // place among the seven events.
                Assert.Contains(grid, row => row.Contains("|Recovery| Drive unbypassed|063c0008|6|"));
                Assert.Equal(4, grid.Count(row => row.Contains("|Detection|Peer device unresponsive|06014a08|")));
            }
        }

        /// <summary>
        /// The same three-event pattern is repeated a day later; the summary must still count two
        /// groups, so the day-long gap neither merges them nor drops the second.
        /// </summary>
        [Fact]
        public void LoopDisruptorKeepsEachDedGroupAfterALongGap()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // The start reason carries no recovery status, and the summary files both attempts
                // under Unknown result.
                const string Started = "EMU 1920 Loop Recovery Started: enclosure storage collision detected; shelf 6.2 ; failure cause: unknown;";
                // Two DED groups from the M controller, a day apart, each followed by its recovery.
                foreach (var t in new[] { Workspace.T0, Workspace.T0.AddDays(1) })
                {
                    ws.Event("063d9b09", t.AddMinutes(-2), "Port", "DP-1A");
                    ws.Event("063d9b09", t.AddMinutes(-1), "Port", "DP-1A");
                    ws.Event("06490008", t, "Port", "DP-1A", "Reason", Started);
                }

                var a = ws.Run("Loop Disruptor (LID/DDD/DED)");
                Assert.Equal("Loop Disruptor (LID/DDD/DED) Analysis Summary:\r\n" +
                    "  2 Drive Enclosure Disruptor (DED) groups found.\r\n" +
                    "  2 DED recovery attempts. Result:\r\n" +
                    "    2 - Unknown result.\r\n", a.GetResults);
                // The second group's label, 2011-Mar-02 11:59:00, is its later detection: T0 plus
                // one day minus one minute.
                Assert.Equal(2, Grid(a).Count(row => row.StartsWith("DED @ 2011-Mar-02 11:59:00|Detection|")));
            }
        }

        [Fact]
        public void LoopMapHistorySasPathFindsInconsistentShelfOrder()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                const string Change = "Enclosure device map has changed; ";
                // Each map lists its Controller and Enclosure entries in chain order. The expected
                // cell under "controller/port" is the controller id and then E plus each enclosure
                // number, in the same order.
                ws.Event("0678002d", t, "Port", "DP-1A", "Reason", Change + "Controller 8680 1234:abcdef; Enclosure 1 0001:123456; Enclosure 2 0002:654321;");
                ws.Event("0678002d", t, "Port", "DP-1B", "Controller", "867C", "Reason", Change + "Controller 867C 5678:fedcba; Enclosure 1 0001:123456; Enclosure 2 0002:654321;");
                // This map names no devices and carries the Extra text. It is counted neither
                // among the four change events nor as a grid row, which leaves rows 0 to 3 for the
                // t, t, t+10 and t+20 maps.
                ws.Event("0678002d", t.AddMinutes(5), "Port", "DP-1A", "Extra", "No enclosure changes detected", "Reason", Change);
                ws.Event("0678002d", t.AddMinutes(10), "Port", "DP-1A", "Reason", Change + "Controller 8680 1234:abcdef; Enclosure 2 0002:654321; Enclosure 1 0001:123456;");
                ws.Event("0678002d", t.AddMinutes(20), "Port", "DP-1B", "Controller", "867C", "Reason", Change + "Controller 867C 5678:fedcba;");

                var a = ws.Run("Loop Map History");
                // The two alert groups line up with the alerts expected on rows 2 and 3.
                Assert.Equal("Loop Map History Summary:\r\n  4 Loop map has changed event(s) found.\r\n" +
                    "  2 alert group(s) of interest found.\r\n  1 inconsistent shelf ordering found between domains A/B.\r\n", a.GetResults);
                var table = a.GetDataSet.Tables[0];
                Assert.Equal(4, table.Rows.Count);
                Assert.Equal("8680,E1,E2", table.Rows[0]["8680/DP-1A"]);
                Assert.Equal("867C,E1,E2", table.Rows[1]["867C/DP-1B"]);
                Assert.Equal("8680,E2,E1", table.Rows[2]["8680/DP-1A"]);
                // At t+10, 8680 lists E2 before E1 on DP-1A, while 867C's latest list on DP-1B
                // still has E1 first, so the alert names that other column.
                Assert.Equal("Inconsistent shelf ordering with 867C/DP-1B", table.Rows[2]["Alerts"]);
                // The t+20 map lists only its controller and no enclosures.
                Assert.Equal("No I/O module or shelves reported", table.Rows[3]["Alerts"]);
            }
        }

        /// <summary>
        /// Both controllers report on DP-1A at the same times, so the comparison happens within one
        /// port column pair rather than across A and B.
        /// </summary>
        [Fact]
        public void LoopMapHistorySasPathComparesBothControllersOnOnePort()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                const string Change = "Enclosure device map has changed; ";
                // 867C sees the DP-1A chain from the other end (controller last), yet lists the shelves in 8680's order: inconsistent.
                ws.Event("0678002d", t, "Port", "DP-1A", "Reason", Change + "Controller 8680 1234:abcdef; Enclosure 1 0001:123456; Enclosure 2 0002:654321;");
                ws.Event("0678002d", t, "Port", "DP-1A", "Controller", "867C", "Reason", Change + "Enclosure 1 0001:123456; Enclosure 2 0002:654321; Controller 867C 5678:fedcba;");
                // Later 867C no longer sees enclosure 1, only 12, while 8680 sees both.
                ws.Event("0678002d", t.AddMinutes(10), "Port", "DP-1A", "Reason", Change + "Controller 8680 1234:abcdef; Enclosure 1 0001:123456; Enclosure 12 000c:abcdef;");
                ws.Event("0678002d", t.AddMinutes(10), "Port", "DP-1A", "Controller", "867C", "Reason", Change + "Controller 867C 5678:fedcba; Enclosure 12 000c:abcdef;");

                var a = ws.Run("Loop Map History");
                var table = a.GetDataSet.Tables[0];
                Assert.Equal(4, table.Rows.Count);
                // 867C's list keeps the event's order, controller last, yet it is still judged
                // against 8680's E1,E2 order.
                Assert.Equal("E1,E2,867C", table.Rows[1]["867C/DP-1A"]);
                Assert.Equal("Inconsistent shelf ordering with 8680/DP-1A", table.Rows[1]["Alerts"]);
                // Shelf sets that differ (E1 and E12 against E12 alone) are expected as Enclosure
                // differences, not as an ordering alert.
                Assert.Equal("867C,E12", table.Rows[3]["867C/DP-1A"]);
                Assert.Equal("Enclosure differences", table.Rows[3]["Alerts"]);
            }
        }

        [Fact]
        public void LoopMapHistoryFcPathDecodesLoopMapPages()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                // Every event here carries Firmware and Baselevel, which the SAS tests leave out;
                // this test goes through the loop-map page decoding instead.
                const string Fw = "09534000", Bl = "HSV450";
                foreach (var port in new[] { "DP-1A", "DP-1B" })
                {
                    // These shelf events, an hour earlier, tie AL-PA 0f to 0-03-00 and AL-PA 10 to
                    // 0-04-00 on each port, which is how the map entries below become E3 and E4.
                    ws.Event("0d8d9011", t.AddHours(-1), "Firmware", Fw, "Baselevel", Bl, "Port", port, "Position", "0-03-00", "AL-PA", "0f");
                    ws.Event("0d8d9011", t.AddHours(-1), "Firmware", Fw, "Baselevel", Bl, "Port", port, "Position", "0-04-00", "AL-PA", "10");
                }
                // One map split over two pages. Each page counts toward the three change events,
                // but together they give the single row C1,E3,E4: 01 becomes C1, 0f becomes E3 and
                // 10 becomes E4, while e8 matches no shelf event and is absent.
                ws.Event("06410017", t, "Firmware", Fw, "Baselevel", Bl, "Port", "DP-1A", "Reason", "Loop map page: 1 of 2; Entries in this page: 2; 01>0f;");
                ws.Event("06410017", t.AddSeconds(1), "Firmware", Fw, "Baselevel", Bl, "Port", "DP-1A", "Reason", "Loop map page: 2 of 2; Entries in this page: 2; 10>e8;");
                // A single page on DP-1B: 02 becomes C2, then 10 and 0f become E4 and E3, the
                // reverse of DP-1A's shelf order.
                ws.Event("06410017", t.AddSeconds(1), "Firmware", Fw, "Baselevel", Bl, "Port", "DP-1B", "Controller", "867C",
                    "Reason", "Loop map page: 1 of 1; Entries in this page: 3; 02>10>0f;");

                var a = ws.Run("Loop Map History");
                Assert.Equal("Loop Map History Summary:\r\n  3 Loop map has changed event(s) found.\r\n" +
                    "  1 alert group(s) of interest found.\r\n  1 inconsistent shelf ordering found between domains A/B.\r\n", a.GetResults);
                var table = a.GetDataSet.Tables[0];
                Assert.Equal(2, table.Rows.Count);
                Assert.Equal("C1,E3,E4", table.Rows[0]["8680/DP-1A"]);
                Assert.Equal("C2,E4,E3", table.Rows[1]["867C/DP-1B"]);
                Assert.Equal("Inconsistent shelf ordering with 8680/DP-1A", table.Rows[1]["Alerts"]);
            }
        }

        [Fact]
        public void LoopPortCommunicationCountsRecentTimeoutsByShelfAndBay()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                // Forty days before T0, outside the 30-day window named in the summary, so it is
                // not among the three events analyzed.
                ws.Event("060b4709", t.AddDays(-40), "Port", "DP-1A", "Position", "0-03-07", "AL-PA", "e2");
                // Not a timeout code. It ties AL-PA e8 on DP-1A to position 0-03-02, which lets
                // the next event place its timeouts on Shelf 03 even though it names no Position.
                ws.Event("0936000e", t.AddHours(-1), "Port", "DP-1A", "Position", "0-03-02", "AL-PA", "e8");
                // The reason reports 3 timeouts, so this one event adds 3 to DP-1A, not 1.
                ws.Event("060b4709", t, "Port", "DP-1A", "AL-PA", "e8", "Reason", "Non-data exchange timed out; Number of timeouts detected: 3;");
                ws.Event("061c4709", t.AddMinutes(1), "Port", "DP-1B", "Position", "0-04-01", "AL-PA", "e4");
                // MP-1 is totalled under MP* using the 2 from its reason, and its AL-PA 01 shows
                // as Controller 01.
                ws.Event("06034713", t.AddMinutes(2), "Port", "MP-1", "AL-PA", "01", "Reason", "Number of timeouts detected: 2;");

                var a = ws.Run("Loop Port Communication");
                Assert.Equal("Loop Port Communication Summary:\r\n  Analyzed 3 timeout events from the last 30 days.\r\n" +
                    "  DP-1A had 3 timeouts.\r\n  DP-1B had 1 timeout.\r\n  MP* had 2 timeouts.\r\n", a.GetResults);
                var grid = Grid(a);
                Assert.Equal(7, grid.Length);
                // Each cell holds a count and then a five-part breakdown in brackets. DP-1A's 3 is
                // in the fourth slot and appears twice, with an empty column between the two
                // cells.
                Assert.Contains(grid, row => row.StartsWith("DP-1A\n") && row.Contains("|Shelf 03|3\n(0/0/0/3/0)||3\n(0/0/0/3/0)|"));
                Assert.Contains(grid, row => row.StartsWith("DP-1B\n") && row.Contains("|Shelf 04|1\n(0/0/0/0/1)|1\n(0/0/0/0/1)|"));
                Assert.Contains(grid, row => row.StartsWith("MP-1\n") && row.Contains("|Controller 01|2\n(2/0/0/0/0)"));
            }
        }

        /// <summary>
        /// Each timeout whose Reason is null is expected to count as one timeout.
        /// </summary>
        [Fact]
        public void LoopPortCommunicationCountsTimeoutsWithoutReasonAsOne()
        {
            using (var ws = new Workspace())
            {
                // The columns drop their NOT NULL DEFAULT '' clause so that Reason can hold null.
                // The table is given type ED and a span from T0 to one day later.
                ws.Table("Events", "ED", Workspace.EventColumns.Replace(" NOT NULL DEFAULT ''", ""), Workspace.T0, Workspace.T0.AddDays(1));
                var t = Workspace.T0;
                ws.Event("060b4709", t, "Port", "DP-1A", "Position", "0-03-05", "AL-PA", "e8", "Reason", null);
                ws.Event("06034713", t.AddMinutes(1), "Port", "MP-1", "Position", "", "AL-PA", "01", "Reason", null);

                var a = ws.Run("Loop Port Communication");
                // DP-1B is listed with 0 timeouts even though no event names it.
                Assert.Equal("Loop Port Communication Summary:\r\n  Analyzed 2 timeout events from the last 30 days.\r\n" +
                    "  DP-1A had 1 timeout.\r\n  DP-1B had 0 timeouts.\r\n  MP* had 1 timeout.\r\n", a.GetResults);
            }
        }

        [Fact]
        public void LoopPortErrorsCountsMissingDataSenseCodesAndTransceiverErrors()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                // Sense codes b/47/00 and b/4b/00 are the 0b47 and 0b4b named in the grid's port
                // label.
                ws.Event("061d4709", t, "Port", "DP-1A", "Position", "0-03-05", "AL-PA", "e8", "Sk/Asc/Ascq", "b/47/00");
                ws.Event("06020009", t.AddMinutes(1), "Port", "DP-1A", "Position", "0-03-05", "AL-PA", "e8", "Sk/Asc/Ascq", "b/4b/00");
                ws.Event("0d8d9011", t.AddMinutes(2), "Port", "DP-1B", "Controller", "867C", "Position", "0-03-00");
                // This event names Controller 867C but no Port, yet it is expected to count toward
                // 867c on DP-1B.
                ws.Event("0d8d9006", t.AddMinutes(3), "Controller", "867C", "Position", "0-03-00", "Reason", "Enclosure loop b fault");

                var a = ws.Run("Loop Port Errors");
                // Controllers are expected in lower case, with 867c listed before 8680.
                Assert.Equal("Loop Port Errors Summary:\r\n  Controller(867c)+Port(DP-1B) had 2 events of interest.\r\n" +
                    "  Controller(8680)+Port(DP-1A) had 3 events of interest.\r\n", a.GetResults);
                var grid = Grid(a);
                Assert.Equal(4, grid.Length);
                Assert.Contains("867c|DP-1B  (missing data count/0b47 or 0b4b count)|Shelf 03|2||||||", grid);
                // 8680's row shows 0 in the count column and ends with "-  1/2".
                Assert.Contains("8680|DP-1A  (missing data count/0b47 or 0b4b count)|Shelf 03|0||||||-  1/2", grid);
            }
        }

        /// <summary>
        /// Only DP-1A's three events and one DP-1B event are expected in the grid; the MP-1 and FP1
        /// events and the early DP-1B transition make no rows.
        /// </summary>
        [Fact]
        public void LoopPortStateReportsLinkErrorsFailuresAndPairedTransitions()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                ws.Event("06080007", t, "Port", "DP-1A");
                ws.Event("09cdc305", t.AddMinutes(1), "Port", "DP-1A");
                // Two minutes after the 12:01 failure, so this row's previous state reads FAILED
                // (0.00:02:00), the time spent failed.
                ws.Event("09070005", t.AddMinutes(3), "Port", "DP-1A");
                ws.Event("09070005", t.AddMinutes(4), "Port", "DP-1B");
                // The row at 13:00:30 carries seq 7, so this event is seq 5 and the three failure
                // events that follow are seq 6 to 8.
                ws.Event("0303000a", t.AddHours(1));
                ws.Event("06014a08", t.AddHours(1).AddSeconds(30), "Port", "MP-1");
                ws.Event("06014a08", t.AddHours(1).AddSeconds(30), "Port", "DP-1B", "Controller", "867C");
                ws.Event("06014a08", t.AddHours(1).AddSeconds(40), "Port", "FP1");

                var a = ws.Run("Loop Port State");
                Assert.Equal("Loop Port State Summary:\r\n  1 'excessive link errors' event found.\r\n  1 'failure to respond' event found.\r\n" +
                    "  1 'transition to normal' event found.\r\n  1 'transition to failed' event found.\r\n", a.GetResults);
                // The state column shows the state before each transition: NORMAL with empty
                // brackets at the first one, and FAILED with its duration at the second.
                Assert.Equal(new[] {
                    "DP-1A|8680|12:00:00|1||06080007; event||Excessive Link Errors",
                    "DP-1A|8680|12:01:00|2|NORMAL ()|09cdc305; event||Transition To Failed",
                    "DP-1A|8680|12:03:00|3|FAILED (0.00:02:00)|09070005; event||",
                    "DP-1B|867c|13:00:30|7||06014a08; event||Failed To Respond" }, Grid(a));
            }
        }

        /// <summary>
        /// Devices are counted per distinct position: 0-03-05 gives the one degraded link rate and
        /// 0-03-06 the one exception state.
        /// </summary>
        [Fact]
        public void PortTransitionsCountsDownTransitionsAndDegradedDevices()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                ws.Event("0303000a", t.AddMinutes(-1));
                ws.Event("0672002d", t, "Port", "DP-1A");
                ws.Event("0679002d", t.AddSeconds(2), "Port", "DP-1A", "Position", "0-03-05");
                ws.Event("0673002d", t.AddSeconds(5), "Port", "DP-1A");
                // Phy Number 2 in the reason files this event and the following ones under header
                // 0002, not 0000.
                ws.Event("0674002d", t.AddMinutes(10), "Port", "DP-1A", "Reason", "Controller 8680 encountered physical link transition; Phy went down; Phy Number: 2;");
                ws.Event("067e002d", t.AddMinutes(10).AddSeconds(1), "Port", "DP-1A", "Position", "0-03-06");
                ws.Event("0673002d", t.AddMinutes(11), "Port", "DP-1A");
                ws.Event("0672002d", t.AddMinutes(20), "Port", "DP-1B", "Controller", "867C");

                var a = ws.Run("Port Transitions");
                Assert.Equal("Port Transitions Summary:\r\n  DP-1A had 2 down transitions on ctrlr(8680)\r\n  DP-1B had 1 down transition on ctrlr(867c)\r\n" +
                    "  Devices in 1 different position had a degraded link rate.\r\n  Devices in 1 different position entered an exception state.\r\n", a.GetResults);
                var grid = Grid(a);
                Assert.Equal(8, grid.Length);
                // The 0000 header's time 12:00:02 is that of the degraded-device event, two
                // seconds after the first down event.
                Assert.Equal(3, grid.Count(row => row.StartsWith("DP-1A|0000: State = DownAfterBoot\t@ 2011-Mar-01 12:00:02.\tEvents(3); Degraded(1/1); Exception(0/0)|8680\t(4 transitions)|")));
                // The 0002 header's time 12:10:01 is that of the exception event, one second after
                // its phy went down.
                Assert.Equal(2, grid.Count(row => row.StartsWith("DP-1A|0002: State = Down\t\t@ 2011-Mar-01 12:10:01.\tEvents(2); Degraded(0/0); Exception(1/1)|")));
                // The DP-1B row is last, after DP-1A's rows and the grid's other rows.
                Assert.StartsWith("DP-1B|0000: State = Down\t\t@ 2011-Mar-01 12:20:00.\tEvents(1); Degraded(0/0); Exception(0/0)|867c\t(1 transitions)|", grid[7]);
            }
        }

        [Fact]
        public void SasPathsCountsDownAndDegradedPhysAlongEachPath()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                // This map, an hour before, lists 8680, E1, E2, 867C on DP-1A. The expected grid
                // numbers that chain 04 down to 01 for DP-1A and lists DP-1B with the two
                // enclosures swapped.
                ws.Event("0678002d", t.AddHours(-1), "Port", "DP-1A",
                    "Reason", "Enclosure device map has changed; Controller 8680 1234:abcdef; Enclosure 1 0001:123456; Enclosure 2 0002:654321; Controller 867C 5678:fedcba;");
                // Phy 2 down on 8680 shows as 0/0/1 in 8680's DP-1A row, one count per phy index,
                // with index 2 holding the 1.
                ws.Event("0674002d", t, "Port", "DP-1A", "Reason", "Controller 8680 encountered physical link transition; Phy went down; Phy Number: 2;");
                // Expected as the 1 in the last column of E1's DP-1A row.
                ws.Event("0679002d", t.AddMinutes(1), "Port", "DP-1A", "Position", "0-01-05");
                // Connector B1, phy 3 degraded, gives 0/0/0/1 in E2's DP-1B row.
                ws.Event("067c002d", t.AddMinutes(2), "Controller", "867C", "Position", "0-02-00", "Reason", "Connector B1; Phy 3; Updated Condition: Degraded;");
                // The non-operational path on 867C gives the 1 in 867C's DP-1B row, so each side
                // totals two instances.
                ws.Event("068b002d", t.AddMinutes(3), "Controller", "867C", "Reason", "Controller 867C has a non-operational path; Port Number: 1; Phy Number: 0;");

                var a = ws.Run("SAS Paths");
                Assert.Equal("SAS Paths Summary:\r\n  DP-1A had 2 instances where a phy went down or was degraded.\r\n" +
                    "  DP-1B had 2 instances where a phy went down or was degraded.\r\n", a.GetResults);
                const string A = "DP-1A (down or degraded phy counts)|", B = "DP-1B (down or degraded phy counts)|";
                Assert.Equal(new[] {
                    A + "01|867C|||||||", A + "02|E2|||||||", A + "03|E1|||||||1", A + "04|8680|0/0/1||||||",
                    B + "01|867C|1||||||", B + "02|E1|||||||", B + "03|E2|0/0/0/1||||||", B + "04|8680|||||||" }, Grid(a));
            }
        }

        [Fact]
        public void SinglePortOnFiberErrorsCountsEachKind()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                ws.Event("061e4c13", t, "Port", "DP-1A", "Position", "0-03-05");
                ws.Event("061e4c13", t.AddMinutes(1), "Port", "DP-1B", "Position", "0-03-06");
                ws.Event("061f0013", t.AddMinutes(5), "Port", "DP-1A", "Position", "0-03-05");
                ws.Event("06304e13", t.AddMinutes(6), "Port", "DP-1A", "Position", "0-04-00");
                // Not a SPOF code, so it makes no row and seq 5 is absent from the grid.
                ws.Event("0936000e", t.AddMinutes(7), "Port", "DP-1A", "Position", "0-04-00");

                var a = ws.Run("Single Port On Fiber Errors");
                Assert.Equal("Single Port On Fiber Errors Summary:\r\n  2 DRIVE SPOF events found.\r\n  1 DRIVE SPOF FIXED event found.\r\n" +
                    "  1 SHELF SPOF event found.\r\n", a.GetResults);
                // Each kind cell puts a number before the name and the code: 0, 1 and 4 here.
                Assert.Equal(new[] {
                    "061e4c13|12:00:00|0 DRIVE_SPOF (061e4c13)|1|0-03-05|8680 M|DP-1A|061e4c13; event|",
                    "061e4c13|12:01:00|0 DRIVE_SPOF (061e4c13)|2|0-03-06|8680 M|DP-1B|061e4c13; event|",
                    "061f0013|12:05:00|1 DRIVE_SPOF_FIXED (061f0013)|3|0-03-05|8680 M|DP-1A|061f0013; event|",
                    "06304e13|12:06:00|4 SHELF_SPOF (06304e13)|4|0-04-00|8680 M|DP-1A|06304e13; event|" }, Grid(a));
            }
        }

        [Fact]
        public void EmptyEventTableGivesNoEventsResults()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // Closed before Analyze is given ws.File, so the routines read the database file
                // on their own.
                ws.Close();
                var analysis = new Analysis();
                // Loads the ED routine list once, before the loop, and every name below is then
                // run on the same Analysis object.
                analysis.GetAnalysisProcedureListForType("ED");
                foreach (var routine in new[] { "Disk Drive Enclosure Events", "Loop Disruptor (LID/DDD/DED)", "Loop Map History",
                    "Loop Port Communication", "Loop Port Errors", "Loop Port State", "Port Transitions", "SAS Paths", "Single Port On Fiber Errors",
                    "Bouncing Drives", "Disk Drive Errors", "Inoperable Drives", "Media Errors", "Sk/Asc/Ascq Analysis" })
                {
                    // Status is appended to the failure message so that a failed routine is named
                    // with its reason.
                    Assert.True(analysis.Analyze(routine, ws.File, "Events", "", "", "", false), routine + ": " + analysis.Status);
                    var heading = routine == "Loop Disruptor (LID/DDD/DED)" ? routine + " Analysis Summary:" : routine + " Summary:";
                    // SAS Paths is the one routine with a different line: it reports no SAS
                    // backend instead of no events.
                    var expected = routine == "SAS Paths" ? "  This EVA has no SAS backend (i.e. HSV340/HSV360).\r\n" : "  No events found.\r\n";
                    Assert.Equal(heading + "\r\n" + expected, analysis.GetResults);
                    // No table at all is expected, not an empty one.
                    Assert.Empty(analysis.GetDataSet.Tables);
                }
            }
        }
    }
}
