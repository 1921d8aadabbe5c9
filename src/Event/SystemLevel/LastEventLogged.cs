using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using NavAnalysis;

namespace NavAnalysis.Event.SystemLevel
{
    /// <summary>
    /// Checks that each "last event logged" event names the event logged just before it, matching
    /// on event code, sequence number and timestamp.
    /// </summary>
    public class LastEventLogged : AnalysisReportBaseClass
    {
        public const string routineName = "Last Event Logged";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.System_Level;
        private readonly string[] outputColumns = new string[] {
            "Event Code", "Date/Time", "Seq #", "Controller",
            "Firmware","Baselevel","Description","WWID", "Port",
            "Position", "AL-PA", "Sk/Asc/Ascq", "Reason",
            "Extra","UUID1","UUID2","UUID3"};

        private const string eventCodeLastLogged = "04130003";
        private const string columnNameResults = "Results";

        private DataTable table;

        public override string RoutineName { get { return routineName; } }

        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.System_Level; }
        }

        public override bool Analyze(ref AnalysisParameters args)
        {
            int foundLogged = 0;
            DataSet ds = new DataSet();
            StringBuilder sbQuery = new StringBuilder(2048);
            StringBuilder sbSummary = new StringBuilder(4096);

            Regex matchReason = new Regex(@"EC:(?<code>[0-9a-fA-F]*) SeqNr:(?<seqnum>\d*) TS:(?<datetime>\d*-\w*-\d* *\d*:\d*:\d*)");
            Regex matchReason2 = new Regex(@"Sequence number: (?<seqnum>\d*).*Report time: (?<datetime>\d*-\w*-\d* *\d*:\d*:\d*).*Event code: (?<code>[0-9a-fA-F]*)");

            // Since we need to compare against previous results, adding the ORDER BY
            // clause directly in the query.
            sbQuery.AppendFormat("SELECT * FROM {0} ORDER BY [{1}] ASC", args.eventTable, "Date/Time");

            if (!args.dbHandle.DatasetFill(ds, args.eventTable, sbQuery.ToString()))
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            // Don't do anything if the eventTable doesn't exist or if it has no rows
            if (ds.Tables[0].Rows.Count == 0)
            {
                sbSummary.AppendFormat("{0} Summary:\r\n  No events found.\r\n", routineName);
                args.results = sbSummary.ToString();

                args.status = "Analysis completed successfully.";
                args.displayAsGrid = false;

                return true;
            }

            // Set the default to not be a grid, to support the build summary only option
            args.displayAsGrid = false;

            int unmatchedRows = 0;

            for (int rowIndex = 0; rowIndex < ds.Tables[0].Rows.Count; rowIndex++)
            {
                DataRow rowCurrentEvent = ds.Tables[0].Rows[rowIndex];
                string eventCodeValue = (string)rowCurrentEvent["Event Code"];

                if (eventCodeValue == eventCodeLastLogged)
                {
                    // For the display grid
                    string result = "Incorrect";
                    DataRow rowPrevEvent = null;

                    foundLogged++;

                    // set up the array of columns to display in the grid
                    if (foundLogged == 1 && !args.buildSummaryOnly)
                        InitializeOutputDataSet(args, ds.Tables[0].Columns);

                    // The exception case where the first record in a file is a last event logged event.
                    // In this case, there's no previous event
                    if (rowIndex == 0)
                    {
                        result = "Unmatched";
                        unmatchedRows++;
                    }
                    else
                    {
                        // Grab the reason string and do a regex to extract the three fields of interest (see the regex above)

                        string reason = rowCurrentEvent["Reason"] as string;

                        // A marker with an empty reason is skipped entirely. It is counted in
                        // foundLogged but adds no grid row and is not counted as unmatched.
                        if (string.IsNullOrEmpty(reason))
                            continue;

                        // Two reason formats are accepted, and the newer "Sequence number:" form
                        // is tried first. A reason matching neither form aborts the whole
                        // analysis.
                        Match match = matchReason2.Match(reason);
                        if (!match.Success)
                            match = matchReason.Match(reason);

                        if (!match.Success)
                        {
                            args.status = "Analyze: Error decoding the reason field: \"" + reason + "\"";
                            return false;
                        }

                        DateTime reasonEventTime = DateTime.Parse(match.Groups["datetime"].Value);
                        string reasonEventCode = match.Groups["code"].Value;
                        int reasonSeqNumValue = int.Parse(match.Groups["seqnum"].Value);

                        // We now have three pieces of info about this "last" event, so let's search for that event in
                        // our dataset.

                        // slide backwards in time for this entire group
                        long currDateTime = -1;

                        // The search looks only at the run of earlier rows that share the
                        // timestamp of the row immediately before the marker. Leaving that run
                        // counts the marker as unmatched.
                        for (int rDiff = rowIndex - 1; rDiff >= 0; rDiff--)
                        {
                            // get the previous row in this group of event codes
                            rowPrevEvent = ds.Tables[0].Rows[rDiff];

                            // extract the previous date/time value, and verify it is still in this group of events
                            if (currDateTime == -1)
                            {
                                currDateTime = ((DateTime)rowPrevEvent["Date/Time"]).Ticks;
                            }
                            long currDateTime2 = ((DateTime)rowPrevEvent["Date/Time"]).Ticks;

                            // if the previous item has a different datetime, then we're out of this event's group, and
                            // need to stop looking for matching events
                            if (currDateTime2 != currDateTime)
                            {
                                unmatchedRows++;
                                break;
                            }

                            // if we found a match, break out of loop and save match as our row to display ...
                            DateTime prevEventDateTime = (DateTime)rowPrevEvent["Date/Time"];
                            string prevEventCode = (string)rowPrevEvent["Event Code"];
                            int prevSeqNum = (int)rowPrevEvent["Seq #"];

                            // The event code is compared without regard to case, and the sequence
                            // number and time must match exactly.
                            if (string.Compare(reasonEventCode, prevEventCode, true) == 0 && reasonSeqNumValue == prevSeqNum && reasonEventTime == prevEventDateTime)
                            {
                                result = "Correct";
                                break;
                            }
                        }
                    }

                    // add rows to the array related to those columns
                    if (table != null)
                    {
                        // A marker at row 0 has no previous row, so only the marker itself is
                        // added.
                        if (rowPrevEvent != null)
                        {
                            // Add the matching row (before the LastEventLogged row)
                            table.Rows.Add(this.BuildRow(foundLogged, result, rowPrevEvent));
                        }

                        // this is the "Last Event Logger" row. The Result will either be Correct/Incorrect/Unmatched
                        table.Rows.Add(this.BuildRow(foundLogged, result, rowCurrentEvent));
                    }
                }
            }

            sbSummary.AppendFormat("{0} Summary:\r\n", routineName);
            sbSummary.AppendFormat("  {0} event{1} analyzed.\r\n", ds.Tables[0].Rows.Count, ds.Tables[0].Rows.Count > 1 ? "s" : "");

            if (foundLogged > 0)
            {
                sbSummary.AppendFormat("  {0} 'Last Event Logged' event{1} found.\r\n", foundLogged, foundLogged > 1 ? "s" : "");
                if (unmatchedRows > 0)
                    sbSummary.AppendFormat("  {0} 'Last Event Logged' event{1} did not match the previously logged event.\r\n", unmatchedRows, unmatchedRows > 1 ? "s" : "");
                else
                    sbSummary.AppendFormat("  All 'Last Event Logged' events matched the previously logged events.\r\n");
            }
            else
            {
                sbSummary.AppendFormat("  No 'Last Event Logged' events found.\r\n");
            }
            args.results = sbSummary.ToString();

            args.status = "Analysis completed successfully.";
            return true;
        }

        /// <summary>
        /// Output columns take their types from the source table, so every name in outputColumns
        /// must exist in the query result.
        /// </summary>
        private void InitializeOutputDataSet(AnalysisParameters args, DataColumnCollection columns)
        {
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = false;
            args.displayGridGroupExpandLevel = -1;
            args.columnNamesForGrouping = new[] { columnNameResults };
            args.columnNameForSorting = "Date/Time, Seq #";

            // initialize the result grid
            args.ds.DataSetName = "Analysis: " + routineName;

            this.table = args.ds.Tables.Add(routineName);
            this.table.Columns.Add(columnNameResults, typeof(string));

            foreach (string column in this.outputColumns)
            {
                this.table.Columns.Add(column, columns[column].DataType);
            }
        }

        /// <summary>
        /// This private method builds a row for the output table. Note that the
        /// original event data is done on a field by field basis in order to
        /// match the columns that appears in the output.
        /// </summary>
        private DataRow BuildRow(int group, string result, DataRow source)
        {
            DataRow row = this.table.NewRow();

            foreach (DataColumn column in this.table.Columns)
            {
                // The prefix is the marker's ordinal padded to three digits, for example "007:
                // Correct", so the group-by rows sort in order.
                if (column.Caption == columnNameResults)
                    row[columnNameResults] = group.ToString("000") + ": " + result;
                else
                    row[column.Caption] = source[column.Caption];
            }

            return row;
        }
    }
}
