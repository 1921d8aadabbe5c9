/*
 * Finds RSS split and merge sequences in the event table and reports them. Analyze queries rows
 * with four event codes ordered by time and puts them into buckets keyed by WWID, an operation
 * word parsed from Reason, and the target RSS. It then walks each bucket in order, pairing each
 * start with the finish that directly follows it to get a duration, and counts starts and finishes
 * that have no partner. Unless buildSummaryOnly is set, it writes one row per start, pair or lone
 * event to a table added to args.ds and sets grid options. Whenever the query succeeds it writes
 * summary text to args.results; it returns false only when the query fails.
 */
namespace NavAnalysis.Event.Virtualization
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// This class examines the event table looking for merge/split events
    /// </summary>
    public class RSSSplitMerge : AnalysisReportBaseClass
    {
        /// <summary>
        /// Used as the summary heading, the output table name and part of the DataSet name.
        /// </summary>
        public const string routineName = "RSS Split/Merge";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Virtualization;

        /// <summary>
        /// A row counts as a start when its code equals eventCodeStart or mergeStart, and as a
        /// finish when it equals eventCodeEnd or mergeEnd; all comparisons ignore case.
        /// </summary>
        private const string mergeStart = "07060015";
        private const string mergeEnd = "07070015";
        private const string eventCodeStart = "03090018";
        private const string eventCodeEnd = "030a0018";

        /// <summary>
        /// Column names of the output grid; the Start Date/Time column is also the grid's sort
        /// column.
        /// </summary>
        public const string reportColumnNameStatus = "Status";
        public const string reportColumnNameDTStart = "Start Date/Time";
        public const string reportColumnNameDTEnd = "Finish Date/Time";
        public const string reportColumnNameSNStart = "Start Seq #";
        public const string reportColumnNameSNEnd = "Finish Seq #";
        public const string reportColumnNameDuration = "Duration";
        public const string reportColumnNameAlerts = "Alerts";
        public const string reportStatusSuccess = "Success";
        public const string reportStatusSlow = "/Slow";
        public const string reportStatusUnmatchedStart = "Unmatched Start";
        public const string reportStatusUnmatchedFinish = "Unmatched Finish";
        public const string reportStatusNoEndFound = "Unmatched Start";

        #region Public methods
        /// <summary>
        /// Requires args.dbHandle and args.eventTable. The WWID, Reason, Event Code and Description
        /// fields must hold strings, Seq # an int and Date/Time a DateTime; the direct casts below
        /// throw on anything else, including DBNull.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
        {
            //Setup for what we will grab - add events to the array if you need more
            string[] outputColumnNames = new string[2] { "WWID", "Reason" };

            //This part pulls the necessary data--------------------------------
            DataSet ds_split_merge = new DataSet();
            
            // The ascending Date/Time Ticks order is what makes pairing work: rows are appended to
            // buckets in this order, so a start is followed by the finish that came after it.
            string evtQuery = String.Format("SELECT * FROM {0} WHERE [{1}] IN {2} ORDER BY [{3}] ASC",
                args.eventTable, "Event Code", String.Format("(\"{0}\", \"{1}\", \"{2}\", \"{3}\")", eventCodeStart, eventCodeEnd, mergeStart, mergeEnd), "Date/Time Ticks");

            // On a failed fill only the status is set from the handle; results and display fields
            // are left unchanged.
            if (!args.dbHandle.DatasetFill(ds_split_merge, args.eventTable, evtQuery))
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            //----------------------------------
            // Exit gracefully if there are no events found
            // 
            if (ds_split_merge.Tables[0].Rows.Count == 0)
            {
                // An empty result is still a success: the summary says so and no grid table is
                // added.
                args.results = String.Format("{0} Summary:\r\n  No events found.\r\n", RSSSplitMerge.routineName);
                args.status = "Analysis completed successfully.";
                args.displayAsGrid = false;
                return true;
            }
            //----------------------------------

            int intSuccesses = 0;
            // intUnmatchedStart counts starts that are last in their bucket; intUnmatchedEnd
            // counts lone finishes and starts not directly followed by a finish; the two are added
            // together for the summary.
            int intAdditional = 0;
            int intUnmatchedStart = 0;
            int intUnmatchedEnd = 0;
            // Shared column index, reused by each loop that copies WWID and Reason values.
            int i;
            // A collection of lists of hash dictionary items. Key is built from the WWID, operation and target RSS,
            // and each dictionary item has an array of Occurance structures.
            //
            Hashtable occurances = new Hashtable();
            StringBuilder sbSummary = new StringBuilder(4096);
            // Distinct WWIDs for the summary count, kept in first-seen order.
            ArrayList diskGroupIdsForSummary = new ArrayList();

            DataTable outputTable = null;
            // In summary-only mode no table is added to args.ds and every row-building step below
            // is skipped.
            if (args.buildSummaryOnly)
            {
                args.displayAsGrid = false;
            }
            else
            {
                // Set up the grid
                args.displayAsGrid = true;
                args.displayGridInGroupBy = true; // Grouping is allowed
                args.displayGridGroupExpanded = false; // Grouping initially collapsed
                args.displayGridGroupExpandLevel = -1; // Expand all groups
                // Rows are grouped by WWID and sorted by start time in the grid, since the rows
                // themselves are added in bucket order.
                args.columnNamesForGrouping = new string[1] { "WWID" };
                args.columnNameForSorting = RSSSplitMerge.reportColumnNameDTStart;
                args.ds.DataSetName = "Analysis: " + RSSSplitMerge.routineName;
                // DataTableCollection.Add throws if a table with this name is already in args.ds,
                // so a second run on the same DataSet needs that table removed first.
                outputTable = args.ds.Tables.Add(RSSSplitMerge.routineName);
                outputTable.Columns.Add(RSSSplitMerge.reportColumnNameStatus, typeof(String));
                outputTable.Columns.Add(RSSSplitMerge.reportColumnNameDuration, typeof(TimeSpan));
                outputTable.Columns.Add(RSSSplitMerge.reportColumnNameSNStart, typeof(int));
                outputTable.Columns.Add(RSSSplitMerge.reportColumnNameDTStart, typeof(DateTime));
                outputTable.Columns.Add(RSSSplitMerge.reportColumnNameSNEnd, typeof(int));
                outputTable.Columns.Add(RSSSplitMerge.reportColumnNameDTEnd, typeof(DateTime));
                // The WWID and Reason columns follow the fixed columns, and Alerts comes last.
                foreach (string s in outputColumnNames)
                {
                    outputTable.Columns.Add(s, typeof(String));
                }
                outputTable.Columns.Add(RSSSplitMerge.reportColumnNameAlerts, typeof(String));
            }

            // This part sorts the data we just pulled ---------------------------------------
            Regex operationRegex = new Regex(@"(?<operation>\w*)\s*(finished|started|began|complete)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // The operation is the word just before the first finished/started/began/complete:
            // "Merge completed" and "Merge started" both give "Merge", so a start and its finish
            // land in the same bucket. Reasons with no match get an empty operation.
            Regex targetRegex = new Regex(@"Target Redundant Storage Set:\s(?<target>[0-9a-fA-f]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            foreach (DataRow row in ds_split_merge.Tables[0].Rows)
            {
                //Initialize for this round of sorting
                string wwid = (string)row["WWID"];
                // Each distinct value is added once, in the order first seen.
                string reason = (string)row["Reason"];
                string operation = String.Empty;
                string targetRSS = String.Empty;
                Match match;

                // Track unique Disk Group identifiers
                if (!diskGroupIdsForSummary.Contains(wwid))
                {
                    diskGroupIdsForSummary.Add(wwid);
                }

                //Try to glean the operation (merge/split) and the affected RSS
                match = operationRegex.Match(reason);
                if (match.Success)
                {
                    operation = match.Groups["operation"].Value;
                }

                match = targetRegex.Match(reason);
                if (match.Success)
                {
                    targetRSS = match.Groups["target"].Value;
                }

                //If this is a new WWID-operation combo, create a new bucket (ArrayList) to hold matching entries
                //
                string dictionaryEntryKey = String.Format("{0};{1};{2};{3}", wwid, operation, operation, targetRSS);
                // Example: WWID "W1", operation "Merge", target "0A1F" gives the key
                // "W1;Merge;Merge;0A1F".
                if (!occurances.ContainsKey(dictionaryEntryKey))
                {
                    ArrayList occurancesArray = new ArrayList();
                    occurances.Add(dictionaryEntryKey, occurancesArray);
                }

                //Add the current entry to the matching bucket
                Occurance newOccurance = new Occurance();
                newOccurance.dt = (DateTime)row["Date/Time"];
                newOccurance.seqNum = (int)row["Seq #"];
                newOccurance.eventCode = (string)row["Event Code"];
                newOccurance.description = (string)row["Description"];
                // Indexed in parallel with outputColumnNames, so outputColumnData[0] is WWID and
                // [1] is Reason.
                newOccurance.outputColumnData = new string[outputColumnNames.Length];
                i = 0;
                foreach (string s in outputColumnNames)
                {
                    newOccurance.outputColumnData[i++] = (string)row[s];
                }
                ((ArrayList)occurances[dictionaryEntryKey]).Add(newOccurance);
            }
            //End sorting ------------------------------------------------------------

            //This part is the meat of the analysis - look for overlaps/gaps in events then compute the durations
            IDictionaryEnumerator myEnumerator = occurances.GetEnumerator();
            {
                // Hashtable enumeration order is unspecified, so buckets, and therefore output
                // rows, come out in no particular order; within a bucket the query's time order is
                // kept.
                while (myEnumerator.MoveNext())
                {
                    ArrayList occuranceArray = (ArrayList)myEnumerator.Value;
                    for (int index = 0; index < occuranceArray.Count; index++)
                    {
                        Occurance oStart = (Occurance)occuranceArray[index];
                        DataRow outputRow = null;
                        // Decides whether this occurrence opens a sequence; a finish consumed by
                        // the previous start is skipped by index++ below and never reaches here.
                        bool bStart = String.Compare(oStart.eventCode, eventCodeStart, true) == 0 || String.Compare(oStart.eventCode, mergeStart, true) == 0;

                        if (!args.buildSummaryOnly)
                        {
                            if (outputTable != null)
                            {
                                outputRow = outputTable.NewRow();
                            }
                            if (outputRow != null)
                            {
                                // Each new row gets the dtStart, snStart
                                if (bStart)
                                {
                                    // A start fills the Start columns; any other occurrence puts
                                    // its time into the Finish columns instead.
                                    outputRow[RSSSplitMerge.reportColumnNameDTStart] = oStart.dt;
                                    outputRow[RSSSplitMerge.reportColumnNameSNStart] = oStart.seqNum;
                                }
                                else
                                {
                                    // If this is a singleton record, just leave the dtStart and snStart blank
                                    outputRow[RSSSplitMerge.reportColumnNameDTEnd] = oStart.dt;
                                    outputRow[RSSSplitMerge.reportColumnNameSNEnd] = oStart.seqNum;
                                }
                            }
                            i = 0;
                            // WWID and Reason come from this occurrence first and are overwritten
                            // by the finish's values if a pair is found.
                            foreach (string column in oStart.outputColumnData)
                            {
                                if (outputRow != null)
                                {
                                    outputRow[outputColumnNames[i]] = column;
                                }
                                i++;
                            }
                        }
                        // Completed row data insertion

                        if (bStart) // Is a split/merge event?
                        {
                            if (index + 1 == occuranceArray.Count) //This is the last recorded event, so will be unmatched
                            {
                                // A start that is last in its bucket has no finish to pair with.
                                intUnmatchedStart++;
                                if (!args.buildSummaryOnly && outputRow != null)
                                {
                                    outputRow[RSSSplitMerge.reportColumnNameAlerts] = reportStatusUnmatchedStart;
                                    outputRow[RSSSplitMerge.reportColumnNameStatus] = reportStatusUnmatchedStart;
                                }
                            }
                            else // process it as a normal start of a split/merge
                            {
                                // Only the next occurrence is checked. Example: start, start,
                                // finish in one bucket gives the first start an unmatched status
                                // and pairs the second start with the finish.
                                Occurance oEnd = (Occurance)occuranceArray[index + 1];
                                if (String.Compare(oEnd.eventCode, eventCodeEnd, true) == 0 || String.Compare(oEnd.eventCode, mergeEnd, true) == 0)
                                {
                                    intSuccesses++;
                                    if (!args.buildSummaryOnly)
                                    {
                                        if (outputRow != null)
                                        {
                                            outputRow[RSSSplitMerge.reportColumnNameDTEnd] = oEnd.dt;
                                            outputRow[RSSSplitMerge.reportColumnNameSNEnd] = oEnd.seqNum;
                                        }

                                        // Example: start 10:00:00 and finish 10:03:30 give a
                                        // duration of 00:03:30. It is computed only when rows are
                                        // built.
                                        TimeSpan tSpan = oEnd.dt - oStart.dt;

                                        if (outputRow != null)
                                        {
                                            outputRow[RSSSplitMerge.reportColumnNameDuration] = tSpan;
                                            outputRow[RSSSplitMerge.reportColumnNameStatus] = RSSSplitMerge.reportStatusSuccess;
                                        }

                                        i = 0;
                                        // The finish's WWID and Reason replace the start's, so the
                                        // row shows the finishing event's text.
                                        foreach (string column in oEnd.outputColumnData)
                                        {
                                            if (outputRow != null)
                                            {
                                                outputRow[outputColumnNames[i]] = column;
                                            }
                                            i++;
                                        }
                                    }

                                    // Steps past the consumed finish so that it does not produce a
                                    // row of its own.
                                    index++;
                                }
                                else //must have gap between start & end, so no summary complete
                                {
                                    // The next occurrence is another start or some other code, so
                                    // this start stays open; the row gets the unmatched-start
                                    // status.
                                    intUnmatchedEnd++;
                                    if (!args.buildSummaryOnly && outputRow != null)
                                    {
                                        outputRow[RSSSplitMerge.reportColumnNameAlerts] = reportStatusUnmatchedStart;
                                        outputRow[RSSSplitMerge.reportColumnNameStatus] = reportStatusUnmatchedStart;
                                    }
                                }
                            }
                        }
                        else if (String.Compare(oStart.eventCode, eventCodeEnd, true) == 0 || String.Compare(oStart.eventCode, mergeEnd, true) == 0)
                        {
                            // A finish reached here had no start directly before it, for example
                            // the first occurrence in its bucket.
                            intUnmatchedEnd++;
                            if (!args.buildSummaryOnly && outputRow != null)
                            {
                                outputRow[RSSSplitMerge.reportColumnNameAlerts] = RSSSplitMerge.reportStatusUnmatchedFinish;
                                outputRow[RSSSplitMerge.reportColumnNameStatus] = RSSSplitMerge.reportStatusUnmatchedFinish;
                            }
                        }
                        else // an ancillary or informational event associated with a split/merge process (such as "split RSS in progress")
                        {
                            // Counts any occurrence whose code matches none of the four constants;
                            // its Description becomes the row status.
                            intAdditional++;
                            if (!args.buildSummaryOnly && outputRow != null)
                            {
                                outputRow[RSSSplitMerge.reportColumnNameStatus] = oStart.description;

                            }
                        }
                        // Add the just built row to the table
                        if (!args.buildSummaryOnly && outputTable != null && outputRow != null)
                        {
                            // One row per occurrence processed here, so a matched pair gives a
                            // single row.
                            outputTable.Rows.Add(outputRow);
                        }
                        // output row build complete
                    }
                }

                // Build summary
                sbSummary.AppendFormat("{0} Summary:\r\n", RSSSplitMerge.routineName);
                // Only "1 event" stays singular, because the empty case returned earlier.
                sbSummary.AppendFormat("  {0} event{1} analyzed.\r\n", ds_split_merge.Tables[0].Rows.Count,
                    ds_split_merge.Tables[0].Rows.Count > 1 ? "s" : "");
                sbSummary.AppendFormat("  {0} unique Disk Group identifier{1} found.\r\n", diskGroupIdsForSummary.Count, diskGroupIdsForSummary.Count != 1 ? "s" : "");
                sbSummary.AppendFormat("  {0} successful sequences identified.\r\n", intSuccesses);
                // Example: 2 starts at bucket ends plus 1 lone finish gives "3 unmatched events".
                intUnmatchedEnd += intUnmatchedStart;
                if (intAdditional > 0)
                {
                    sbSummary.AppendFormat("  {0} significant additional event{1} identified.\r\n", intAdditional, intAdditional > 1 ? "s" : "");
                }
                // The additional-event and unmatched lines are left out when their counts are
                // zero.
                if (intUnmatchedEnd > 0)
                {
                    sbSummary.AppendFormat("  {0} unmatched event{1} identified.\r\n", intUnmatchedEnd, intUnmatchedEnd > 1 ? "s" : "");
                }
                args.results = sbSummary.ToString();
                args.status = "Analysis completed successfully.";
            }
            //Done with summary ---------------
            return true;
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Returns the constant name so callers can list the routine without running it.
        /// </summary>
        public override string RoutineName
        {
            get { return RSSSplitMerge.routineName; }
        }

        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return RSSSplitMerge.routineCategory; }
        }
        #endregion

    }

}
