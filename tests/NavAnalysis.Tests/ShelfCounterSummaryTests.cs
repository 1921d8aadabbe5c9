/*
 * Runs the shelf, counter and Summary routines through Analysis the way a host does. Each test
 * builds a Shelf (type SD) or Counters (type CTR) table in a Workspace and closes it. It then
 * loads the routine list for that type and calls Analyze with the table name in the argument slot
 * for its type. Grid flattens result rows into pipe-joined strings for comparison. The Summary
 * tests start a Windows Forms timer before Analyze; while the dialog is up, the timer finds it,
 * checks one routine and clicks a button.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NavAnalysis.Tests
{
    /// <summary>The shelf (enclosure) and counter routines, and the Summary dialog, as a host calls them.</summary>
    public class ShelfCounterSummaryTests
    {
        /// <summary>
        /// Column list used to create the shelf table. Tests swap parts of it with Replace, for
        /// example to store Shelf as text.
        /// </summary>
        private const string ShelfColumns = "[Index] LONG, [Date/Time] DATETIME, [Date/Time Ticks] DOUBLE, [Shelf] LONG, [Slot] TEXT(4), " +
            "[Loop] LONG, [Event] TEXT(64), [Entity] TEXT(64), [Meaning] MEMO, [Parameter Data] TEXT(64)";

        /// <summary>A shelf table named Shelf (type SD); each row is index, time, shelf, slot, loop, event, entity, meaning, parameter data.</summary>
        private static Workspace ShelfWorkspace(params object[][] rows)
        {
            return ShelfWorkspace(ShelfColumns, rows);
        }

        private static Workspace ShelfWorkspace(string columns, params object[][] rows)
        {
            var ws = new Workspace();
            // The shelf table covers one day from the shared start time.
            ws.Table("Shelf", "SD", columns, Workspace.T0, Workspace.T0.AddDays(1));
            foreach (var r in rows)
            {
                var time = (DateTime)r[1];
                // Each row supplies nine values; the tick count is stored from the same time
                // value.
                ws.Insert("Shelf", "Index", r[0], "Date/Time", time, "Date/Time Ticks", time.Ticks, "Shelf", r[2], "Slot", r[3],
                    "Loop", r[4], "Event", r[5], "Entity", r[6], "Meaning", r[7], "Parameter Data", r[8]);
            }
            // Closed before returning, so Analyze can open the file. The caller disposes the
            // workspace.
            ws.Close();
            return ws;
        }

        /// <summary>A counter table named Counters (type CTR) with the given columns; each row lists their values in order.</summary>
        private static Workspace CounterWorkspace(string[] columns, string types, params object[][] rows)
        {
            var ws = new Workspace();
            // ID numbers rows automatically, and Notes is filled with an empty string for every
            // row.
            ws.Table("Counters", "CTR", "[ID] COUNTER, " + types + ", [Notes] TEXT(64)", Workspace.T0, Workspace.T0);
            foreach (var r in rows)
                ws.Insert("Counters", columns.Zip(r, (c, v) => new object[] { c, v }).SelectMany(p => p).Concat(new object[] { "Notes", "" }).ToArray());
            ws.Close();
            return ws;
        }

        private static Analysis Run(Workspace ws, string routine, bool counter = false)
        {
            var analysis = new Analysis();
            // Shelf tables go in the fifth argument and counter tables in the sixth; the other
            // slot stays empty.
            analysis.GetAnalysisProcedureListForType(counter ? "CTR" : "SD");
            Assert.True(analysis.Analyze(routine, ws.File, "", "", counter ? "" : "Shelf", counter ? "Counters" : "", false), analysis.Status);
            Assert.Equal("Executed Analysis: " + routine, analysis.Status);
            return analysis;
        }

        private static string[] Grid(DataSet ds)
        {
            // A data set without tables gives no rows. DBNull prints as an empty string, so
            // missing cells show as adjacent pipes.
            return ds.Tables.Count == 0 ? new string[0]
                : ds.Tables[0].Rows.Cast<DataRow>().Select(r => String.Join("|", r.ItemArray.Select(v => v.ToString()))).ToArray();
        }

        private static readonly DateTime T0 = Workspace.T0;

        [Fact]
        public void ElmoTimeChangesFindsJumpsPerShelfAndSlot()
        {
            using (var ws = ShelfWorkspace(
                new object[] { 1, T0.AddHours(10), 1, "A", 1, "Time Set (0x30)", "", "", "" },
                new object[] { 2, T0.AddHours(18), 1, "A", 1, "Time Set (0x30)", "", "", "" },
                new object[] { 3, T0.AddHours(19), 1, "A", 1, "Time Set (0x30)", "", "", "" },
                new object[] { 4, T0.AddHours(24), 2, "B", 2, "Time Set (0x30)", "", "", "" },
                new object[] { 5, T0.AddHours(19), 2, "B", 2, "Time Set (0x30)", "", "", "" }))
            {
                var analysis = Run(ws, "Elmo Time Changes");
                Assert.Contains("Elmo Time Changes Summary:\r\n  Total significant time change Found: 2\r\n", analysis.GetResults);
                var grid = Grid(analysis.GetDataSet);
                Assert.Equal(2, grid.Length);
                // The reported row carries the index of the later event, 2 or 5.
                Assert.Contains(grid, row => row.Contains("|01/A|Time Set (0x30)|2|") && row.EndsWith("10:00 PM -> 06:00 AM (8.00 hrs.)|Forwards"));
                Assert.Contains(grid, row => row.Contains("|02/B|Time Set (0x30)|5|") && row.EndsWith("12:00 PM <- 07:00 AM (5.00 hrs.)|Backwards"));
            }
        }

        [Fact]
        public void BypassEventsCountsBypassedPortsPerSlot()
        {
            using (var ws = ShelfWorkspace(
                new object[] { 1, T0, 1, "A", 1, "Bypass (0x16)", "0x17 (Device Port)", "Port=3;Port State=Bypassed (explicit)", "" },
                new object[] { 2, T0.AddMinutes(1), 2, "B", 2, "Bypass (0x16)", "0x17 (Device Port)", "Port=5;Port State=22;Port=6;Port State=Not Bypassed", "" },
                new object[] { 3, T0.AddMinutes(2), 1, "A", 1, "Bypass (0x16)", "0x18 (Other)", "Port=4;Port State=Bypassed (explicit)", "" }))
            {
                var analysis = Run(ws, "Bypass Events");
                Assert.Contains("Bypass Events Summary:\r\n", analysis.GetResults);
                Assert.Contains("  2 Enclosure bypass events found.\r\n" +
                    "      Slot [A] was bypassed 1 times:\r\n          Bay 03 was bypassed 1 times: (1 x Bypassed).\r\n" +
                    "      Slot [B] was bypassed 1 times:\r\n          Bay 05 was bypassed 1 times: (1 x 16).\r\n", analysis.GetResults);
                var table = analysis.GetDataSet.Tables[0];
                // One extra column for each bypassed bay, named with its count on a second line.
                Assert.Equal(new[] { "Shelf", "Slot", "Shelf/Slot", "Date/Time", "Index", "Bay 03\n(1)", "Bay 05\n(1)" },
                    table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                var grid = Grid(analysis.GetDataSet);
                Assert.Equal(2, grid.Length);
                Assert.StartsWith("01|A|01/A|", grid[0]);
                Assert.EndsWith("|1|Bypassed|", grid[0]);
                Assert.StartsWith("02|B|02/B|", grid[1]);
                // Bay 03 is empty in row 2 and holds 16 in bay 05, so the row ends with two pipes.
                Assert.EndsWith("|2||16", grid[1]);
            }
        }

        [Fact]
        public void BypassEventsKeepsAStateWithoutReasonCode()
        {
            using (var ws = ShelfWorkspace(
                new object[] { 1, T0, 1, "A", 1, "Bypass (0x16)", "0x17 (Device Port)", "Port=3;Port State=Bypassed", "" }))
            {
                var analysis = Run(ws, "Bypass Events");
                Assert.Contains("Bay 03 was bypassed 1 times: (1 x Bypassed).\r\n", analysis.GetResults);
                Assert.EndsWith("|1|Bypassed", Grid(analysis.GetDataSet).Single());
            }
        }

        [Fact]
        public void LipSequenceGroupsStartAndDonePerLoopPort()
        {
            // Loop port 1B starts its sequence at the same tick as 1A: it still counts as its own group.
            var t = T0.AddHours(1);
            using (var ws = ShelfWorkspace(
                new object[] { 1, t, 1, "A", 1, "CTS LIP Start (0x92)", "", "", "" },
                new object[] { 2, t.AddMilliseconds(500), 1, "A", 1, "CTS LIP Done (0x12)", "", "", "0x12,00,00,01,F4" },
                new object[] { 3, t.AddSeconds(1), 2, "A", 1, "CTS LIP Start (0x92)", "", "", "" },
                new object[] { 4, t.AddSeconds(1), 2, "A", 1, "CTS LIP Done (0x12)", "", "", "0x12,00,00,00,00" },
                new object[] { 5, t, 1, "B", 1, "CTS LIP Start (0x92)", "", "", "" },
                new object[] { 6, t, 1, "B", 1, "Loop Up (0x20)", "", "Port 1", "" },
                new object[] { 7, t, 1, "B", 1, "CTS LIP Done (0x12)", "", "", "0x12,00,00,00,00" }))
            {
                var analysis = Run(ws, "LIP Sequence");
                // This routine ends lines with \n, while the others use \r\n.
                Assert.Equal("LIP Sequence Summary:\n  2 Total LIP Sequence groups found.\n" +
                    "     1 LIP Sequence groups found for 1A (Shelf 1/2).\n     1 LIP Sequence groups found for 1B (Shelf 1).\n\n" +
                    "  Total LIP related events per shelf per loop port:\n" +
                    "     Loop Port 1A: Shelf 1 has 2; Shelf 2 has 2; \n     Loop Port 1B: Shelf 1 has 3; \n", analysis.GetResults);
                var grid = Grid(analysis.GetDataSet);
                Assert.Equal(7, grid.Length);
                Assert.Equal(4, grid.Count(row => row.StartsWith("1A (Shelf 1/2)|Group 1 @ 2011-Mar-01 13:00:00|")));
                Assert.Contains(grid, row => row.StartsWith("1B (Shelf 1)|Group 1 @ 2011-Mar-01 13:00:00|1|Loop Up (0x20)|") && row.EndsWith("|6|Port 1"));
            }
        }

        [Fact]
        public void LipSequenceAcceptsADoneEventWithShortParameterData()
        {
            var t = T0.AddHours(1);
            using (var ws = ShelfWorkspace(
                new object[] { 1, t, 1, "A", 1, "CTS LIP Start (0x92)", "", "", "" },
                new object[] { 2, t.AddMilliseconds(500), 1, "A", 1, "CTS LIP Done (0x12)", "", "", "0x12,01,F4" }))
            {
                var analysis = Run(ws, "LIP Sequence");
                Assert.StartsWith("LIP Sequence Summary:\n  1 Total LIP Sequence groups found.\n", analysis.GetResults);
                Assert.Equal(2, Grid(analysis.GetDataSet).Length);
            }
        }

        [Fact]
        public void LipSequenceGroupsRowsWithoutShelfBesideTextShelves()
        {
            // Shelf held as text; a null shelf counts as shelf 0 and sorts first.
            var t = T0.AddHours(1);
            using (var ws = ShelfWorkspace(ShelfColumns.Replace("[Shelf] LONG", "[Shelf] TEXT(4)"),
                new object[] { 1, t, null, "A", 1, "CTS LIP Start (0x92)", "", "", "" },
                new object[] { 2, t, null, "A", 1, "CTS LIP Done (0x12)", "", "", "0x12,00,00,00,00" },
                new object[] { 3, t.AddSeconds(1), "01", "A", 1, "CTS LIP Start (0x92)", "", "", "" },
                new object[] { 4, t.AddSeconds(1), "01", "A", 1, "CTS LIP Done (0x12)", "", "", "0x12,00,00,00,00" }))
            {
                var analysis = Run(ws, "LIP Sequence");
                Assert.Contains("Loop Port 1A: Shelf 0 has 2; Shelf 1 has 2; \n", analysis.GetResults);
                Assert.Equal(4, Grid(analysis.GetDataSet).Length);
            }
        }

        [Fact]
        public void SmcResetsCountsResetsPerShelfAndLoopPair()
        {
            using (var ws = ShelfWorkspace(
                new object[] { 1, T0, 2, "B", 2, "Reset (0x04)", "", "Reason = Watchdog (3); FW Rev = \"0150\"", "" },
                new object[] { 2, T0.AddMinutes(5), 1, "A", 1, "Reset (0x04)", "", "Reason = Power On (1); FW Rev = \"0160\"", "" },
                new object[] { 3, T0.AddMinutes(6), 1, "A", 1, "Reset (0x04)", "", "Reason = Watchdog (3); FW Rev = \"0160\"", "" },
                new object[] { 4, T0.AddMinutes(7), 1, "A", 1, "Time Set (0x30)", "", "", "" }))
            {
                var analysis = Run(ws, "SMC Resets");
                // Enclosures print as two digits, and loop pairs join loop and slot: loop 1, slot
                // A gives 1A.
                Assert.Equal("SMC Resets Summary:\r\n  Total Resets Found: 3\r\n" +
                    "      Enclosure 01 has 2 resets. (1 x Power On; 1 x Watchdog) \r\n      Enclosure 02 has 1 resets. (1 x Watchdog) \r\n\r\n" +
                    "      Loop Pair 1A has 2 resets. (1 x Power On; 1 x Watchdog) \r\n      Loop Pair 2B has 1 resets. (1 x Watchdog) \r\n",
                    analysis.GetResults);
                var grid = Grid(analysis.GetDataSet);
                Assert.Equal(3, grid.Length);
                Assert.StartsWith("02|B|2|", grid[0]);
                Assert.EndsWith("|1|Reason = Watchdog (3); FW Rev = \"0150\"|0150|Watchdog", grid[0]);
                Assert.EndsWith("|2|Reason = Power On (1); FW Rev = \"0160\"|0160|Power On", grid[1]);
            }
        }

        [Fact]
        public void SmcResetsReportsUnknownFirmwareForAnUnclosedRevision()
        {
            using (var ws = ShelfWorkspace(
                new object[] { 1, T0, 1, "A", 1, "Reset (0x04)", "", "Reason = Power On (1); FW Rev = \"0160", "" }))
            {
                var analysis = Run(ws, "SMC Resets");
                Assert.Contains("Total Resets Found: 1\r\n", analysis.GetResults);
                Assert.EndsWith("|Unknown|Power On", Grid(analysis.GetDataSet).Single());
            }
        }

        [Fact]
        public void CounterMapTotalsShelfCounters()
        {
            using (var ws = CounterWorkspace(new[] { "Port", "Shelf", "Slot", "lossync", "badcrc" },
                "[Port] TEXT(8), [Shelf] LONG, [Slot] TEXT(4), [lossync] LONG, [badcrc] LONG",
                new object[] { "DP-1A", 1, "A", 5, 0 }, new object[] { "DP-1A", 2, "B", 0, 7 }, new object[] { "DP-1B", 1, "B", 0, 0 }))
            {
                var analysis = Run(ws, "Counter Map", true);
                // Totals are named in uppercase and listed alphabetically. Zero totals give empty
                // cells, so DP-1B's row ends in two pipes.
                Assert.Equal("Counter Map Summary:\r\n  Total for BADCRC = 7.\r\n  Total for LOSSYNC = 5.\r\n", analysis.GetResults);
                Assert.Equal(new[] { "DP-1A [counter totals]|00: Shelf 1|5|", "DP-1A [counter totals]|01: Shelf 2||7", "DP-1B [counter totals]|00: Shelf 1||" },
                    Grid(analysis.GetDataSet));
            }
        }

        [Fact]
        public void CounterMapSplitsFcDriveCounters()
        {
            using (var ws = CounterWorkspace(new[] { "Port", "Shelf", "Bay", "looppos", "badword", "badcrc", "lossync" },
                "[Port] TEXT(8), [Shelf] LONG, [Bay] LONG, [looppos] LONG, [badword] LONG, [badcrc] LONG, [lossync] LONG",
                new object[] { "DP-1A", 1, 3, 10, 2, 1, 4 }, new object[] { "DP-1A", 2, 12, 5, 0, 0, 6 }))
            {
                var analysis = Run(ws, "Counter Map", true);
                Assert.Equal("Counter Map Summary:\r\n  Total for BADCRC = 1.\r\n  Total for BADWORD = 2.\r\n  Total for LOSSYNC = 10.\r\n",
                    analysis.GetResults);
                // Shelves are ordered by loop position: shelf 2 (looppos 5) before shelf 1 (looppos 10).
                Assert.Equal(new[] { "DP-1A [badword_or_badcrc/others]|00: Shelf 2||0/6", "DP-1A [badword_or_badcrc/others]|01: Shelf 1|3/4|" },
                    Grid(analysis.GetDataSet));
            }
        }

        [Fact]
        public void CounterMapTotalsSasDriveCounters()
        {
            using (var ws = CounterWorkspace(new[] { "Port", "Shelf", "Bay", "devid", "invdword", "disperr" },
                "[Port] TEXT(8), [Shelf] LONG, [Bay] LONG, [devid] LONG, [invdword] LONG, [disperr] LONG",
                new object[] { "1A", 1, 1, 20, 3, 0 }, new object[] { "1A", 2, 4, 8, 0, 9 }))
            {
                var analysis = Run(ws, "Counter Map", true);
                Assert.Equal("Counter Map Summary:\r\n  Total for DISPERR = 9.\r\n  Total for INVDWORD = 3.\r\n", analysis.GetResults);
                Assert.Equal(new[] { "1A [counter totals]|00: Shelf 2||9", "1A [counter totals]|01: Shelf 1|3|" }, Grid(analysis.GetDataSet));
            }
        }

        [Fact]
        public void EmptyTablesAndALipTableWithoutLoopShelfAndSlot()
        {
            using (var ws = ShelfWorkspace())
            {
                Assert.Equal("Elmo Time Changes Summary:\r\n  No events found.\r\n", Run(ws, "Elmo Time Changes").GetResults);
                Assert.Equal("Bypass Events Summary:\r\n  No events found.\r\n", Run(ws, "Bypass Events").GetResults);
                Assert.Equal("LIP Sequence Summary:\n  0 Total LIP Sequence groups found.\n", Run(ws, "LIP Sequence").GetResults);
                var analysis = Run(ws, "SMC Resets");
                Assert.Equal("SMC Resets Summary:\r\n  No events found.\r\n", analysis.GetResults);
                // With no resets the data set has no tables; Grid checks for that case.
                Assert.Empty(analysis.GetDataSet.Tables);
            }
            using (var ws = CounterWorkspace(new string[0], "[Port] TEXT(8), [Shelf] LONG, [Slot] TEXT(4), [lossync] LONG"))
            {
                Assert.Equal("Counter Map Summary:\r\n  No records found.\r\n", Run(ws, "Counter Map", true).GetResults);
            }
            using (var ws = new Workspace())
            {
                // Without Loop, Shelf and Slot columns, LIP Sequence fails. Its status message is
                // returned after the summary header.
                ws.Table("Shelf", "SD", "[Index] LONG, [Date/Time] DATETIME, [Event] TEXT(64), [Meaning] MEMO", Workspace.T0, Workspace.T0);
                ws.Insert("Shelf", "Index", 1, "Date/Time", T0, "Event", "CTS LIP Start (0x92)", "Meaning", "");
                ws.Close();
                var analysis = new Analysis();
                analysis.GetAnalysisProcedureListForType("SD");
                Assert.False(analysis.Analyze("LIP Sequence", ws.File, "", "", "Shelf", "", false));
                Assert.Equal("Cannot perform analysis on the shelf table without loop, slot and shelf information.", analysis.Status);
                Assert.Equal("LIP Sequence Summary:\n" + analysis.Status, analysis.GetResults);
            }
        }

        /// <summary>Runs the Summary routine while a timer, once the dialog is up, checks only the given routine and clicks a button.</summary>
        private static bool RunSummaryDialog(Analysis analysis, Workspace ws, string button, Action<TreeView> inspect = null)
        {
            // A Windows Forms timer ticks only while a message loop runs, and the dialog shown
            // during Analyze provides one. Each tick polls every 100 ms until a visible Summary
            // form exists, then stops the timer so it acts only once.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var form = Application.OpenForms.OfType<Summary>().FirstOrDefault(f => f.Visible);
                    if (form == null) return;
                    timer.Stop();
                    var tree = (TreeView)form.Controls["treeViewAnalyses"];
                    // Inspect runs before any box changes, so it sees the dialog's default checks.
                    if (inspect != null) inspect(tree);
                    // Unchecks the root, then checks the single routine two levels below it named
                    // Bouncing Drives. Single throws if that name is missing or repeated.
                    tree.Nodes[0].Checked = false;
                    tree.Nodes[0].Nodes.Cast<TreeNode>().SelectMany(c => c.Nodes.Cast<TreeNode>()).Single(n => n.Text == "Bouncing Drives").Checked = true;
                    ((Button)form.Controls[button]).PerformClick();
                };
                timer.Start();
                // Returns Analyze's result after the clicked button closes the dialog.
                return analysis.Analyze(Summary.routineName, ws.File, "Events", "", "", "", false);
            }
        }

        [Fact]
        public void SummaryDialogRunsCheckedRoutinesShowsLastResultsAndCancels()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // The same drive WWID and position appear in three events five minutes apart,
                // which the routine reports as one bouncing drive.
                ws.Event("0936000e", T0, "WWID", "2000000C50A1B2C3", "Position", "0-03-05");
                ws.Event("093e420e", T0.AddMinutes(5), "WWID", "2000000C50A1B2C3", "Position", "0-03-05");
                ws.Event("0936000e", T0.AddMinutes(10), "WWID", "2000000C50A1B2C3", "Position", "0-03-05");
                ws.Close();
                var analysis = new Analysis();
                analysis.GetAnalysisProcedureListForType("ED");

                var routines = new string[0];
                // Records the routines that are checked by default under checked categories before
                // the test narrows the choice.
                Assert.True(RunSummaryDialog(analysis, ws, "buttonOk", tree => routines = tree.Nodes[0].Nodes.Cast<TreeNode>()
                    .SelectMany(c => c.Nodes.Cast<TreeNode>()).Where(n => n.Checked && n.Parent.Checked).Select(n => n.Text).ToArray()));
                Assert.Equal(44, routines.Length);
                Assert.Equal("Summary analysis completed successfully.", analysis.Status);
                var text = analysis.GetResults;
                Assert.Contains("Analysis Category: Drives\r\n\r\nBouncing Drives Summary:", text);
                Assert.Contains("1 bouncing drive found.", text);
                // No Battery text shows that only the checked routine ran.
                Assert.DoesNotContain("Battery", text);

                analysis.LinksActive = false;
                Assert.True(RunSummaryDialog(analysis, ws, "buttonLastResults"));
                // The last-results button gives back the text of the previous run unchanged.
                Assert.Equal(text, analysis.GetResults);

                analysis.LinksActive = false;
                // Cancel makes Analyze return false and leaves Status empty.
                Assert.False(RunSummaryDialog(analysis, ws, "buttonCancel"));
                Assert.Equal("", analysis.Status);
            }
        }
    }
}
