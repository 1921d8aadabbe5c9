/*
 * Checks three analysis routines end to end: each test writes a fresh workspace file through
 * Workspace, runs a named routine with Analysis.Analyze, then checks the summary text in
 * GetResults and the rows flattened by Grid. The advisory tests first swap the advisory file
 * beside the assembly for their own lines through WithAdvisoryFile, which restores it even when an
 * assertion fails. The last test leaves those files alone and links the events table to a table
 * that is never created.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using NavAdvisories;
using Xunit;

namespace NavAnalysis.Tests
{
    /// <summary>Sk/Asc/Ascq Statistics with the drive properties table, Event and Term Advisories with their advisory files.</summary>
    public class AdvisoryAndDrivePropertiesTests
    {
        private const string Drive1 = "2000000C50A1B2C3";
        private const string Drive2 = "2000000C50A1B2D4";
        private const string TermColumns = "[ID] COUNTER, [Term Code] TEXT(16), [Location] TEXT(16), [Model] TEXT(16), [Firmware] TEXT(16), [Baselevel] TEXT(16), [Date/Time] DATETIME, [Seq #] LONG";

        /// <summary>
        /// Joins each row of the first result table with '|', so a row holding 0-03-06, Drive2,
        /// Totals, 1 and 1 becomes "0-03-06|2000000C50A1B2D4|Totals|1|1", the whole-row form the
        /// assertions match.
        /// </summary>
        private static string[] Grid(Analysis analysis)
        {
            return analysis.GetDataSet.Tables[0].Rows.Cast<DataRow>().Select(r => String.Join("|", r.ItemArray.Select(v => v.ToString()))).ToArray();
        }

        /// <summary>Run with the advisory file beside the assembly holding the given lines; the shipped file is put back afterwards.</summary>
        private static void WithAdvisoryFile(string fileName, string[] lines, Action action)
        {
            // The shipped text is captured before anything is written; null marks that no file
            // existed, so the finally block deletes the test file instead of rewriting it.
            var file = Path.Combine(Path.GetDirectoryName(typeof(NavEventAdvisoryEditorDlg).Assembly.Location), fileName);
            var shipped = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                File.WriteAllLines(file, lines);
                action();
            }
            finally
            {
                if (shipped == null) File.Delete(file); else File.WriteAllText(file, shipped);
            }
        }

        [Fact]
        public void SkAscAscqStatisticsShowsTheDrivePropertiesOfTheLinkedTable()
        {
            using (var ws = new Workspace())
            {
                ws.Table("Events", "ED", Workspace.EventColumns, Workspace.T0, Workspace.T0.AddDays(1), "DriveProps");
                ws.Table("DriveProps", "DP", "[WWID] TEXT(32), [modelnumber] TEXT(32), [firmwareversion] TEXT(16)", Workspace.T0, Workspace.T0);
                // The stored WWID is Drive1 in lower case with 0000 appended and the model has a
                // trailing space, yet the expected Totals row shows Drive1 with the trimmed model
                // and firmware, so the lookup must ignore case and that suffix.
                ws.Insert("DriveProps", "WWID", Drive1.ToLower() + "0000", "modelnumber", "BF300DA47A ", "firmwareversion", "HPB4");
                var t = Workspace.T0;
                // Two Drive1 events in different case plus one Drive2 event give the expected 3
                // events and 2 unique WWIDs, with Totals counts of 2 and 1.
                ws.Event("06020009", t, "WWID", Drive1.ToLower(), "Position", "0-03-05", "Sk/Asc/Ascq", "3/11/00");
                ws.Event("06020009", t.AddMinutes(5), "WWID", Drive1, "Position", "0-03-05", "Sk/Asc/Ascq", "3/11/00");
                ws.Event("06020009", t.AddMinutes(10), "WWID", Drive2, "Position", "0-03-06", "Sk/Asc/Ascq", "4/44/00");
                ws.Close();

                var analysis = new Analysis();
                analysis.GetAnalysisProcedureListForType("ED");
                Assert.True(analysis.Analyze("Sk/Asc/Ascq Statistics", ws.File, "Events", "", "", "", false), analysis.Status);
                Assert.Contains("3 events analyzed.\r\n  2 unique Drive WWIDs found.", analysis.GetResults);
                var grid = Grid(analysis);
                // Four rows: a code row and a Totals row per drive; Drive2 has no properties row,
                // so its cell holds the bare WWID.
                Assert.Equal(4, grid.Length);
                Assert.Contains("0-03-05|" + Drive1 + "; BF300DA47A; HPB4|Totals|2|2", grid);
                Assert.Contains("0-03-06|" + Drive2 + "|Totals|1|1", grid);
                Assert.Contains(grid, r => r.StartsWith("0-03-06|" + Drive2 + "|4/44/00 (") && r.EndsWith("|1|1"));
            }
        }

        [Fact]
        public void EventAdvisoriesReportTheEventsThatHaveAnAdvisory()
        {
            // Tab-separated fields in the order the header names; the '*' fields of the last line
            // must match any value, since the third event's firmware and base level appear nowhere
            // else.
            WithAdvisoryFile("EventAdvisories.txt", new[]
            {
                "// event code, firmware, base level, advisory",
                "0303000A\t10001000\thsv340\tController restarted: check the boot log",
                "06020009\t*\t*\tDrive check condition: see the drive statistics",
            }, () =>
            {
                using (var ws = new Workspace())
                {
                    ws.EventTable();
                    // This event differs from the first advisory line only in the case of its code
                    // and base level and still matches; the next has other firmware and matches
                    // nothing, so 3 events give 2 advisories.
                    ws.Event("0303000a", Workspace.T0, "Firmware", "10001000", "Baselevel", "HSV340");
                    ws.Event("0303000a", Workspace.T0.AddMinutes(1), "Firmware", "10002000", "Baselevel", "HSV340");
                    ws.Event("06020009", Workspace.T0.AddMinutes(2), "Firmware", "10002000", "Baselevel", "HSV450");
                    ws.Close();

                    var analysis = new Analysis();
                    analysis.GetAnalysisProcedureListForType("ED");
                    Assert.True(analysis.Analyze("Event Advisories", ws.File, "Events", "", "", "", false), analysis.Status);
                    Assert.Contains("3 events analyzed.\r\n  2 advisories found.", analysis.GetResults);
                    var grid = Grid(analysis);
                    Assert.Equal(2, grid.Length);
                    // Rows keep the code and base level as written in the events, not as the file
                    // spells them; the field before the advisory text is 1 and 3, the positions of
                    // the matching events.
                    Assert.StartsWith("0303000a|10001000|HSV340|", grid[0]);
                    Assert.EndsWith("|1|Controller restarted: check the boot log", grid[0]);
                    Assert.EndsWith("|3|Drive check condition: see the drive statistics", grid[1]);
                }
            });
        }

        [Fact]
        public void TermAdvisoriesReportTheRecordsThatHaveAnAdvisory()
        {
            WithAdvisoryFile("TermAdvisories.txt", new[]
            {
                "// term code, location, model, firmware, base level, advisory",
                "0B1C\t1a\tHSV340\t10001000\tCR1A\tKnown termination: see note 7",
                "0c00\t*\t*\t*\t*\tAny 0c00 termination",
            }, () =>
            {
                using (var ws = new Workspace())
                {
                    ws.Table("Terms", "TD", TermColumns, Workspace.T0, Workspace.T0);
                    // Term code and location are stored with a 0x prefix the advisory file lacks;
                    // the expected rows show them without it, and the third record, location 0x1b,
                    // matches no line.
                    ws.Insert("Terms", "Term Code", "0x0b1c", "Location", "0x1a", "Model", "HSV340", "Firmware", "10001000", "Baselevel", "CR1A", "Date/Time", Workspace.T0, "Seq #", 1);
                    ws.Insert("Terms", "Term Code", "0x0c00", "Location", "0x02", "Model", "hsv450", "Firmware", "10002000", "Baselevel", "CR1B", "Date/Time", Workspace.T0, "Seq #", 2);
                    ws.Insert("Terms", "Term Code", "0x0b1c", "Location", "0x1b", "Model", "HSV340", "Firmware", "10001000", "Baselevel", "CR1A", "Date/Time", Workspace.T0, "Seq #", 3);
                    ws.Close();

                    var analysis = new Analysis();
                    analysis.GetAnalysisProcedureListForType("TD");
                    Assert.True(analysis.Analyze("Term Advisories", ws.File, "", "Terms", "", "", false), analysis.Status);
                    Assert.Contains("3 records analyzed.\r\n  2 advisories found.", analysis.GetResults);
                    var grid = Grid(analysis);
                    Assert.Equal(2, grid.Length);
                    Assert.StartsWith("0b1c|1a|HSV340|10001000|CR1A|", grid[0]);
                    Assert.EndsWith("|1|Known termination: see note 7", grid[0]);
                    // The model written as hsv450 comes back upper-cased, and the field before the
                    // advisory text equals the Seq # written for that record.
                    Assert.StartsWith("0c00|02|HSV450|10002000|CR1B|", grid[1]);
                    Assert.EndsWith("|2|Any 0c00 termination", grid[1]);
                }
            });
        }

        [Fact]
        public void NoDrivePropertiesTableAndTheShippedAdvisoryFilesGiveNothing()
        {
            using (var ws = new Workspace())
            {
                // The linked table named Missing is never created, yet the run must succeed and
                // show the bare WWID; the second event carries no WWID and still only one WWID is
                // counted.
                ws.Table("Events", "ED", Workspace.EventColumns, Workspace.T0, Workspace.T0.AddDays(1), "Missing");
                ws.Event("06020009", Workspace.T0, "WWID", Drive1, "Position", "0-03-05", "Sk/Asc/Ascq", "3/11/00");
                ws.Event("0303000a", Workspace.T0.AddMinutes(1));
                ws.Close();

                var analysis = new Analysis();
                analysis.GetAnalysisProcedureListForType("ED");
                Assert.True(analysis.Analyze("Sk/Asc/Ascq Statistics", ws.File, "Events", "", "", "", false), analysis.Status);
                Assert.Contains("1 unique Drive WWID found.", analysis.GetResults);
                Assert.Contains("0-03-05|" + Drive1 + "|Totals|1|1", Grid(analysis));

                // The same Analysis object runs a second routine; with the shipped advisory file
                // left in place, neither event is expected to draw an advisory.
                Assert.True(analysis.Analyze("Event Advisories", ws.File, "Events", "", "", "", false), analysis.Status);
                Assert.Contains("2 events analyzed.\r\n  0 advisories found.", analysis.GetResults);
                Assert.Empty(analysis.GetDataSet.Tables[0].Rows);
            }
        }
    }
}
