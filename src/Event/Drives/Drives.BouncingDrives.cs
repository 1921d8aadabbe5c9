using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.OleDb;

namespace NavAnalysis.Event.Drives
{
    /// <summary>
    /// Scans drive loop discovered/disappeared events, keyed by drive WWID, and reports drives that
    /// came and went more than once. With a grid, it shows one "Appeared" row and one "Disappeared"
    /// row per drive.
    /// </summary>
    public class BouncingDrives : AnalysisReportBaseClass
    {
        public const string routineName = "Bouncing Drives";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Drives;

        private const string columnNameMultiple = "Seq #-";
        private const string columnNameAction = "Action";

        private readonly string[] readEvents = { eventCodeDriveDiscovered,
                                                 eventCodeDriveDisappeared };

        private readonly string[] loadColumns = { "Event Code",
                                                  "Seq #",
                                                  "Position",
                                                  "Date/Time",
                                                  "WWID",
                                                  "UUID1",
                                                  "UUID2",
                                                  "UUID3"};

        private const string eventCodeDriveDiscovered = "0936000e"; // DISK_PORT_LOOP_DISCOVERED
        private const string eventCodeDriveDisappeared = "093e420e"; // DISK_PORT_LOOP_DISAPPEARED
        private const string sixteenZeros = "0000000000000000";

        /// <summary>
        /// Caps the number of sequence-number columns in the grid. Drives with more events than
        /// this have the extra events left out of the grid, but they still count in the summary.
        /// </summary>
        private const int maxColumsCountAllowed = 99; // pretty imperical; I've seen one drive boucing 67 times

        /// <summary>
        /// Returns false only when the reader cannot be opened, with args.status taken from the
        /// database handle. "No events" and "no bouncers" both return true.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
        {
            Hashtable countsTable = new Hashtable();

            StringBuilder queryText = new StringBuilder(4096);
            StringBuilder resultsText = new StringBuilder(4096);

            int bouncedDrivesFound = 0;
            int worstOffenderCount = 0;

            //////////////////////////////////////////////
            // first part - retrieve data from database //
            //////////////////////////////////////////////

            //build query string
            queryText.AppendFormat(@"SELECT ");

            // Each column name is bracketed so names with spaces or '#' such as "Seq #" stay valid
            // in the query.
            foreach(string columnName in loadColumns)
            {
                queryText.AppendFormat(@"[{0}], ", columnName);
            }

            // kill last comma separator
            queryText.Length -= 2;

            queryText.AppendFormat(@" FROM {0} WHERE [{1}] IN (",
                                        args.eventTable,
                                        Analysis.columnNameEventCode);

            // Event codes are double-quoted literals here. The query relies on the provider
            // accepting that form.
            foreach(string s in readEvents)
            {
                queryText.AppendFormat(@"""{0}"", ", s);
            }

            // kill last comma separator
            queryText.Length -= 2;

            // Reading in date/time order keeps each drive's appeared/disappeared lists in
            // chronological order. The grid columns then read left to right as a timeline.
            queryText.AppendFormat(@") ORDER BY [{0}] ASC", Analysis.columnNameDateTime);

            // execute read
            OleDbDataReader dataReader = args.dbHandle.DataReader(args.eventTable, queryText.ToString());
            if (dataReader == null)
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            // check for case where no events were found
            if (!dataReader.HasRows)
            {
                dataReader.Close();
                // set results and status
                resultsText.AppendFormat("{0} Summary:\r\n  No events found.\r\n", routineName);
                args.results = resultsText.ToString();
                args.status = "Analysis completed successfully.";
                args.displayAsGrid = false;
                return true;
            }

            int totalCount = 0;

            // Every returned row counts toward totalCount, even rows whose drive ID cannot be
            // found and which are then skipped.
            while (dataReader.Read())
            {
                string wwid = string.Empty;
                string eventCode = (string)dataReader[Analysis.columnNameEventCode];
                string position = (string)dataReader[Analysis.columnNamePosition];
                int sequenceNum = (int)dataReader[Analysis.columnNameSequenceNum];

                totalCount++;

                // find first non-zero WWID from WWID, UUID1, UUID2, UUID3
                for (int i = 0; ((i < 4) && string.IsNullOrEmpty(wwid)); i++)
                {
                    try
                    {
                        switch (i)
                        {
                            case 0: wwid = (string)dataReader[Analysis.columnNameWWID]; break;
                            case 1: wwid = (string)dataReader[Analysis.columnNameUUID1]; break;
                            case 2: wwid = (string)dataReader[Analysis.columnNameUUID2]; break;
                            case 3: wwid = (string)dataReader[Analysis.columnNameUUID3]; break;
                        }
                        // if WWID columns are all zero, keep looking
                        if (wwid.StartsWith(sixteenZeros))
                        {
                            wwid = string.Empty;
                        }
                    }
                    catch
                    {
                        wwid = string.Empty;
                    }
                }

                // n.b. No reason to believe that the drive in the WWID colum was really in a loop,
                // and the one in the UUIDx colums was not.
                if ((wwid.Length == 32) && wwid.EndsWith(sixteenZeros))
                {
                    wwid = wwid.Substring(0, 16);
                }

                if (!string.IsNullOrEmpty(wwid))
                {
                    // add to table if isn't already there
                    if (!countsTable.ContainsKey(wwid))
                    {
                        CountRecord cr = new CountRecord();
                        cr.positions = new ArrayList();
                        cr.appeared = new ArrayList();
                        cr.disappeared = new ArrayList();
                        countsTable.Add(wwid, cr);
                    }

                    // now update the count
                    CountRecord upd = (CountRecord)countsTable[wwid];

                    if (eventCode == eventCodeDriveDisappeared)
                    {
                        // n.b. have to add this entry before the code below
                        //      that possibly appends " ?" to the position
                        upd.disappeared.Add(sequenceNum);
                    }

                    if (eventCode == eventCodeDriveDiscovered)
                    {
                        // n.b. have to add this entry before the code below
                        //      that possibly appends " ?" to the position
                        upd.appeared.Add(sequenceNum);
                    }

                    // Strips a trailing " ?" so "2_3 ?" and "2_3" are recorded as the same
                    // position.
                    if (position.EndsWith(" ?"))
                    {
                        // this suffix was added by NAR_BACKEND.DLL
                        position = position.Substring(0, position.Length - 2);
                    }

                    // Positions are kept once each, in the order first seen. That order is what
                    // appears in the grid's drive label.
                    if (!string.IsNullOrEmpty(position))
                    {
                        // don't add ("" or "?") to the list
                        if (!upd.positions.Contains(position))
                        {
                            upd.positions.Add(position);
                        }
                    }
                }
            }
            dataReader.Close();

            // need to remove the ones that never disconnected
            ArrayList removalKeys = new ArrayList();

            IDictionaryEnumerator dictionaryEnum = countsTable.GetEnumerator();
            
            while (dictionaryEnum.MoveNext())
            {
                CountRecord record = (CountRecord)dictionaryEnum.Value;

                // A drive counts as bouncing only if it appeared more than once or disappeared
                // more than once. A single disappear followed by a single rediscover is not a
                // bounce.
                if ((record.appeared.Count > 1) || (record.disappeared.Count > 1))
                {
                    bouncedDrivesFound++;
                }
                else
                {
                    // dictionaryEnum.Key points to something in countsTable
                    // but you can't modify the collection that's being enumerated.
                    // So push it to an "remove later" list
                    removalKeys.Add(dictionaryEnum.Key);
                }

                // doesn't matter what order you do these comparisons in, once you get to the larrger one -
                // the loop still has to go through all of the records.
                // Could speed up execution by sorting countsTable by worst offender before analyzing it.
                if (worstOffenderCount < record.appeared.Count)
                {
                    worstOffenderCount = record.appeared.Count;
                }

                // ditto previous comment
                if (worstOffenderCount < record.disappeared.Count)
                {
                    worstOffenderCount = record.disappeared.Count;
                }
            }

            int uniqueDrivesFound = countsTable.Count;

            // now that we're done enumerating countsTable, cull the removal list
            foreach (string s in removalKeys)
            {
                countsTable.Remove(s);
            }

            // The grid is built only for a full run. A summary-only run still produces the same
            // text below.
            if (!args.buildSummaryOnly)
            {
                // # of cloumns in results table is only limited so that any UI widget adjust its size to fit.
                // Even though some of these are useful only if you're printing to a landscape orientation page.

                if (bouncedDrivesFound == 0)
                {
                    // no need to generate a result grid if we didn't find anything
                    args.displayAsGrid = false;
                }
                else
                {
                    args.displayAsGrid = true;
                    args.displayGridInGroupBy = true;
                    args.displayGridGroupExpanded = false;
                    // -1 together with displayGridGroupExpanded = false leaves the drive groups
                    // collapsed.
                    args.displayGridGroupExpandLevel = -1;

                    // group by drive
                    args.columnNamesForGrouping = new string[1];
                    // Grouping on the WWID column puts a drive's Appeared and Disappeared rows
                    // under one heading. That works because both rows carry the same label text.
                    args.columnNamesForGrouping[0] = Analysis.columnNameWWID;

                    args.ds.DataSetName = string.Format("Analysis: {0}", BouncingDrives.routineName);

                    DataTable dt = args.ds.Tables.Add(BouncingDrives.routineName);
                    // first colum = WWID
                    dt.Columns.Add(Analysis.columnNameWWID, Type.GetType("System.String"));
                    // Poor man's pivot table, 2nd column indicates whether the row lists
                    // the events where the drive appeared (good), or
                    // the events where the drive disappeared (bad)
                    dt.Columns.Add(columnNameAction, Type.GetType("System.String"));

                    // Adds one Int32 column per event, named "Seq #-01", "Seq #-02", and so on.
                    // For example, a worst offender with 5 events gives 5 columns. The count never
                    // exceeds maxColumsCountAllowed.
                    for (int i = 1; (i <= worstOffenderCount && (i <= maxColumsCountAllowed)); i++)
                    {
                        string tmpColumn = columnNameMultiple + i.ToString("d2");
                        dt.Columns.Add(tmpColumn, Type.GetType("System.Int32"));
                    }

                    StringBuilder wwidText = new StringBuilder(120);

                    dictionaryEnum = countsTable.GetEnumerator();
                    while (dictionaryEnum.MoveNext())
                    {
                        CountRecord record = (CountRecord)dictionaryEnum.Value;
                        DataRow row;
                        int i;

                        // in theory, we could pull this out of the while loop and stash a
                        // StringBuilder in a Hashtable with WWIDs used as keys, but meh
                        wwidText.Length = 0;
                        // Label is the ID followed by its positions, such as "ID (2_3, 2_4)". A
                        // drive with no recorded position gets "ID ()".
                        wwidText.AppendFormat("{0} (", dictionaryEnum.Key);
                        foreach (string positionTmp in record.positions)
                        {
                            wwidText.AppendFormat("{0}, ", positionTmp);
                        }
                        // backup as we have an excess ", " tacked onto the end
                        if (record.positions.Count > 0)
                        {
                            wwidText.Length -= 2;
                        }
                        wwidText.Append(")");

                        if (record.appeared.Count > 0)
                        {
                            row = dt.NewRow();
                            row[Analysis.columnNameWWID] = wwidText;
                            row[columnNameAction] = "Appeared";
                            // Index 2 is the first sequence column, after the WWID and Action
                            // columns.
                            i = 2;
                            foreach (Object o in record.appeared)
                            {
                                row[i] = o;
                                i++;

                                // Stops before writing past the capped set of sequence columns.
                                // Cells after the last event stay DBNull.
                                if (i > maxColumsCountAllowed)
                                {
                                    break;
                                }
                            }
                            dt.Rows.Add(row);
                        }

                        if (record.disappeared.Count > 0)
                        {
                            row = dt.NewRow();
                            row[Analysis.columnNameWWID] = wwidText;
                            row[columnNameAction] = "Disappeared";
                            i = 2;
                            foreach (Object o in record.disappeared)
                            {
                                row[i] = o;
                                i++;

                                if (i > maxColumsCountAllowed)
                                {
                                    break;
                                }
                            }
                            dt.Rows.Add(row);
                        }
                    }
                }
            }
            else
            {
                args.displayAsGrid = false;
            }

            // set results and status
            resultsText.AppendFormat("{0} Summary:\r\n", routineName);
            // The plural "s" is added only when more than one. Zero is never reached here because
            // the no-rows case returned earlier.
            resultsText.AppendFormat("  {0} event{1} analyzed.\r\n", totalCount, (totalCount > 1 ? "s" : ""));
            resultsText.AppendFormat("  {0} unique Drive WWID{1} found.\r\n", uniqueDrivesFound, (uniqueDrivesFound > 1 ? "s" : ""));
            // The check is != 1 so that "0 bouncing drives" reads correctly.
            resultsText.AppendFormat("  {0} bouncing drive{1} found.\r\n", bouncedDrivesFound, (bouncedDrivesFound != 1 ? "s" : ""));
            if (bouncedDrivesFound > 0)
            {
                // This is the largest appeared or disappeared count over all drives seen, not only
                // the bouncing ones.
                resultsText.AppendFormat("  The worst offender bounced {0} times.\r\n", worstOffenderCount);
            }

            args.results = resultsText.ToString();
            args.status = "Analysis completed successfully.";

            return true;
        }

        public override string RoutineName
        {
            get { return routineName; }
        }

        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return routineCategory; }
        }
    }
}
