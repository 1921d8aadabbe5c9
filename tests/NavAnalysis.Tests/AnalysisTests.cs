/*
 * Exercises Analysis the way a host does: it fetches routine lists by table type, runs routines
 * against a workspace file, reloads and deletes saved results, builds summary text and reads
 * Status after failures. Most tests share the four events written by BouncingWorkspace, and each
 * disposes its workspace through using.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace NavAnalysis.Tests
{
    /// <summary>Analysis as a host calls it: routine lists, a run, the cache, the summary text, errors.</summary>
    public class AnalysisTests
    {
        private const string Drive1 = "2000000C50A1B2C3";
        private const string Drive2 = "2000000C50A1B2D4";

        /// <summary>
        /// Drive1 gets three events, the last with position "0-03-05 ?", and Drive2 one; the run
        /// below expects only Drive1 to be reported, bouncing 2 times. Close is called before
        /// returning, and the caller owns disposal.
        /// </summary>
        private static Workspace BouncingWorkspace()
        {
            var ws = new Workspace();
            ws.EventTable();
            var t = Workspace.T0;
            ws.Event("0936000e", t, "WWID", Drive1, "Position", "0-03-05");
            ws.Event("093e420e", t.AddMinutes(5), "WWID", Drive1, "Position", "0-03-05");
            ws.Event("0936000e", t.AddMinutes(10), "WWID", Drive1, "Position", "0-03-05 ?");
            ws.Event("0936000e", t.AddMinutes(15), "WWID", Drive2, "Position", "0-03-06");
            ws.Close();
            return ws;
        }

        private static string[] Grid(DataSet ds)
        {
            return ds.Tables[0].Rows.Cast<DataRow>().Select(r => String.Join("|", r.ItemArray.Select(v => v.ToString()))).ToArray();
        }

        [Fact]
        public void ProcedureListsFollowTheTableType()
        {
            var analysis = new Analysis();
            var events = analysis.GetAnalysisProcedureListForType("ED").Select(r => r.name).ToList();
            Assert.Equal(45, events.Count);
            Assert.Contains("Bouncing Drives", events);
            Assert.Contains(Summary.routineName, events);
            // Each list call also sets AnalysisType, to AN_ED here and to AN_TD after the TD call.
            Assert.Equal("AN_ED", analysis.AnalysisType);
            Assert.Equal(new[] { "Term Advisories" }, analysis.GetAnalysisProcedureListForType("TD").Select(r => r.name));
            Assert.Equal("AN_TD", analysis.AnalysisType);
            Assert.Equal(4, analysis.GetAnalysisProcedureListForType("SD").Length);
            Assert.Equal(new[] { "Counter Map" }, analysis.GetAnalysisProcedureListForType("CTR").Select(r => r.name));
            // An unknown type returns null and leaves AnalysisType as the CTR call set it, which,
            // unlike ED and TD, has no AN_ prefix.
            Assert.Null(analysis.GetAnalysisProcedureListForType("XYZ"));
            Assert.Equal("CTR", analysis.AnalysisType);
        }

        [Fact]
        public void AnalyzeRunsCachesReloadsAndDeletes()
        {
            using (var ws = BouncingWorkspace())
            {
                var analysis = new Analysis();
                analysis.GetAnalysisProcedureListForType("ED");

                // The first run, with true as the last argument, computes and stores the result;
                // the second, with false, reports that it loaded the stored one, and text and grid
                // must match exactly.
                Assert.True(analysis.Analyze("Bouncing Drives", ws.File, "Events", "", "", "", true), analysis.Status);
                var results = analysis.GetResults;
                Assert.Contains("4 events analyzed.", results);
                Assert.Contains("1 bouncing drive found.", results);
                Assert.Contains("The worst offender bounced 2 times.", results);
                var grid = Grid(analysis.GetDataSet);
                Assert.Contains(grid, row => row.Contains(Drive1));
                Assert.DoesNotContain(grid, row => row.Contains(Drive2));
                Assert.Equal(1, Analysis.CountStoredAnalyses(ws.File));

                Assert.True(analysis.Analyze("Bouncing Drives", ws.File, "Events", "", "", "", false), analysis.Status);
                Assert.Equal("Loaded Analysis Results: Bouncing Drives", analysis.Status);
                Assert.Equal(results, analysis.GetResults);
                Assert.Equal(grid, Grid(analysis.GetDataSet));
                Assert.Equal(1, Analysis.CountStoredAnalyses(ws.File));

                // Deleting needs the workspace open through ws.Db, and it is closed again before
                // counting from the file.
                Assert.True(ws.Db.WsOpen(ws.File));
                Assert.True(Analysis.DeleteSavedAnalysis("Bouncing Drives", ws.Db, "Events", ""));
                ws.Close();
                Assert.Equal(0, Analysis.CountStoredAnalyses(ws.File));

                // With the saved result gone, a run with false computes again instead of loading
                // and stores again: two routines give two saved analyses, which the '*' wildcards
                // then delete together.
                Assert.True(analysis.Analyze("Bouncing Drives", ws.File, "Events", "", "", "", false));
                Assert.NotEqual("Loaded Analysis Results: Bouncing Drives", analysis.Status);
                Assert.True(analysis.Analyze("Last Event Logged", ws.File, "Events", "", "", "", false));
                Assert.Equal(2, Analysis.CountStoredAnalyses(ws.File));
                Assert.True(Analysis.DeleteAllSavedAnalysis(ws.File, "*", "*"));
                Assert.Equal(0, Analysis.CountStoredAnalyses(ws.File));
            }
        }

        [Fact]
        public void SummaryTextHoldsEachRoutineUnderItsCategory()
        {
            using (var ws = BouncingWorkspace())
            {
                var analysis = new Analysis();
                analysis.GetAnalysisProcedureListForType("ED");
                var text = analysis.GetSummaryText(ws.File, "Events", new StringCollection { "Bouncing Drives", "Disk Drive Errors" });

                Assert.StartsWith("Summary of Analysis Results:", text);
                Assert.Contains("with 4 events in date range: 2011-Mar-01 12:00:00 to 2011-Mar-02 12:00:00", text);
                Assert.Contains("Analysis Category: Drives", text);
                // Splitting on the category header and skipping the text before the first one
                // counts the headers: both routines fall under Drives, so exactly one is expected.
                Assert.Single(text.Split(new[] { "Analysis Category:" }, StringSplitOptions.None).Skip(1));
                Assert.Contains("1 bouncing drive found.", text);
                Assert.Contains("Disk Drive Errors Summary:", text);
                Assert.Equal("Summary analysis completed successfully.", analysis.Status);
            }
        }

        [Fact]
        public void ErrorPathsReturnFalseWithAStatus()
        {
            var analysis = new Analysis();
            Assert.False(analysis.Analyze("Bouncing Drives", null, null, null, null, null, false));
            Assert.Equal("Invalid parameters to Analyse routine.", analysis.Status);

            // A random name under the temp folder gives a file that does not exist; counting saved
            // analyses there gives -1, distinct from the 0 of a workspace with none.
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".nav");
            Assert.False(analysis.Analyze("Bouncing Drives", missing, "Events", "", "", "", false));
            Assert.Contains(missing, analysis.Status);
            Assert.Equal(-1, Analysis.CountStoredAnalyses(missing));

            using (var ws = BouncingWorkspace())
            {
                // This Analysis object never fetched a routine list, yet an unknown routine name
                // gets its own status rather than the parameter error.
                Assert.False(analysis.Analyze("No Such Routine", ws.File, "Events", "", "", "", false));
                Assert.Equal("Error: Analysis routine not found.", analysis.Status);
            }
        }
    }
}
