using System;
using System.Data;
using System.Data.OleDb;
using System.Text;
using NavAnalysis;
using NavDbClassLibrary;

namespace NavAnalysis.Event.Virtualization
{
    /// <summary>
    /// Pairs the leveling start and end events through MatchedPair. Runs that have no end are then
    /// checked for a controller boot that cut them short.
    /// </summary>
    public class DiskLeveling : AnalysisReportBaseClass
    {
        public const string routineName = "Disk Group Leveling";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Virtualization;

        private const string eventCodeStart = "07020015";
        private const string eventCodeEnd = "07030015";
        private const string eventCodeBoot = "0303000a";

        public override bool Analyze(ref AnalysisParameters args)
        {
            // call the base class to do the bulk of the work
            string[] column = new string[] { "UUID1", "Reason" };
            string[] tag = new string[] { eventCodeStart, eventCodeEnd };

            MatchedPair matchedPair = new MatchedPair(DiskLeveling.routineName, column, tag);
            bool success = matchedPair.Analyze(ref args);

            // Rows with unknown status indicate that a boot event occurred - in this
            // one case, patch up the result to reflect the actual status as it should
            // have been.
            if (success && args.displayAsGrid)
            {
                // configure grid for nice presentation
                args.displayGridInGroupBy = true;
                args.displayGridGroupExpanded = true;
                args.displayGridGroupExpandLevel = -2;
                // Rows are grouped by UUID1, the first match column.
                args.columnNamesForGrouping = new[] { column[0] };
                args.columnNameForSorting = "Index";

                // get the result table - hardcoded to [0]
                DataTable table = args.ds.Tables[0];

                for (int row = 0; row < table.Rows.Count; row++)
                {
                    DataRow r = table.Rows[row];
                    string status = (string)r["Status"];

                    if (status == "No End Found")
                    {
                        // if we don't find a start/end event pair, there might have
                        // been a boot event in the middle of the leveling process.
                        // Find out if there was a boot event in this time range,
                        // and adjust the results accordingly
                        DateTime start = (DateTime)r["Start Date/Time"];

                        StringBuilder select = new StringBuilder(4096);
                        // The boot event is searched for at or after the start of this run. When a
                        // next row exists, the search is bounded by that row's start time. The
                        // last row has no upper bound.
                        select.AppendFormat("SELECT * FROM {0} WHERE [{1}] = \"{2}\"", args.eventTable, "Event Code", eventCodeBoot);
                        select.AppendFormat(" AND [{0}] >= {1}", "Date/Time Ticks", start.Ticks);

                        if (row < table.Rows.Count - 1)
                        {
                            start = (DateTime)table.Rows[row + 1]["Start Date/Time"];
                            select.AppendFormat(" AND [{0}] <= {1}", "Date/Time Ticks", start.Ticks);
                        }

                        select.AppendFormat(" ORDER BY [{0}] ASC, [{1}] ASC", "Date/Time Ticks", "Seq #");
                        OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, select.ToString());

                        if (reader == null)
                        {
                            args.status = args.dbHandle.TxtStatus;
                            return false;
                        }

                        if (reader.HasRows)
                        {
                            // The first boot after the start is used as the finish, since the
                            // reader is ordered by ticks and then by sequence number. The duration
                            // runs from the start to that boot.
                            r[column[1]] = "Stopped at Boot";
                            r["Status"] = "Unknown";
                            r["Alerts"] = string.Empty;

                            reader.Read();
                            r["Finish Date/Time"] = reader["Date/Time"];
                            r["Finish Seq #"] = reader["Seq #"];

                            // compute the duration
                            TimeSpan ts = (DateTime)r["Finish Date/Time"] - (DateTime)r["Start Date/Time"];
                            r["Duration"] = ts;
                        }

                        reader.Close();
                    }
                } // for row
            }

            return success;
        }


        #region CommandHandler overrides

        public override string RoutineName
        {
            get { return routineName; }
        }

        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.Virtualization; }
        }

        #endregion
    } // class DiskLeveling
} // namespace NavAnalysis.Event.Virtualization
