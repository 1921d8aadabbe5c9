/*
 * Reports storage shelf code load activity by handing pairs of start and end event codes to a
 * MatchedPair analysis keyed on the Position column. When that succeeds and a grid is shown, it
 * asks for the grid to be grouped by that same column.
 */
using System.Text.RegularExpressions;

namespace NavAnalysis.Event.CodeLoad
{
	public class EmuCodeLoad : AnalysisReportBaseClass
	{
        public const string routineName = "Storage Shelf Code Load";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Code_Load;
        override public string RoutineName { get { return routineName; } }
        override public Analysis.AnalysisCategory RoutineCategory { get { return Analysis.AnalysisCategory.Code_Load; } }


        public override bool Analyze(ref AnalysisParameters args)
        {
            // Display EMU codeload events ordered by shelf position
            string[] GroupColumns = { "Position" };
            // Match start events
            string[] EventCodesStart = {
                    eventEventCodeStartEMU,
                    eventEventCodeStartELMo
            };
            // Matching end events
            string[] EventCodesEnd = {
                    eventEventCodeEndEMU,
                    eventEventCodeEndELMo
            };
            // Match by shelf position, allow codeloads that go past segment boundaries
            MatchedPair codeUpdate = new MatchedPair(routineName, GroupColumns, EventCodesStart, EventCodesEnd, true);
            // The MatchedPair instance does the querying and pairing, and its result is passed
            // straight back. args is changed only after a successful run, so the grouping settings
            // are never applied on failure.
            bool ret = codeUpdate.Analyze(ref args);
            if (ret && args.displayAsGrid)
            {
                args.displayGridInGroupBy = true;
                // Grouping uses the same single column the pairs were matched on, so each shelf
                // position becomes one group.
                args.columnNamesForGrouping = new string[1];
                args.columnNamesForGrouping[0] = GroupColumns[0];
            }
            return ret;
        }

        private const string eventEventCodeStartEMU = @"06180013";
        private const string eventEventCodeEndEMU = @"06190013";
        private const string eventEventCodeStartELMo = @"064F0006";
        private const string eventEventCodeEndELMo = @"06500006";
	}
}
