/*
 * Groups selected events into per-volume operations and reports them as a grouped grid and a text
 * summary. Analyze loads operation events plus drive-missing and drive-discovered events, then
 * walks the operation events once. During that pass it fills in missing volume or drive IDs
 * through an EventMap and keeps one MRRDrive per volume as the operation in progress. An event
 * with a status moves the record to the volume's completed list, a repeated state closes it as
 * restarted, and events without a volume ID are kept as uncorrelated. OutputRowData and AddRow
 * then write each record's history as rows and update the alert counters used in the summary.
 */
namespace NavAnalysis.Event.Virtualization
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Reflection;
    using System.Text;

    using NavDbClassLibrary;

    /// <summary>
    /// The count fields are instance state reset at the start of each Analyze; countWarnings and
    /// countAlerts rise only inside AddRow, so they stay zero when args.buildSummaryOnly skips row
    /// output.
    /// </summary>
    public class MigrateReconstructRevert : AnalysisReportBaseClass
    {
        public const string routineName = "Migrate/Reconstruct/Revert";
        public const NavAnalysis.Analysis.AnalysisCategory routineCategory = NavAnalysis.Analysis.AnalysisCategory.Virtualization;

        /// <summary>
        /// Columns read by all three queries; the event handling below relies on UUID1, UUID2,
        /// Reason, Date/Time and Seq # being among them.
        /// </summary>
        private readonly string[] loadColumns = { "Date/Time", "Seq #", "Event Code", "WWID", "UUID1", "UUID2", "Reason" };
        /// <summary>
        /// Output grid columns in display order; InitializeOutputDataSet gives Date/Time and Seq #
        /// typed columns and makes the rest strings.
        /// </summary>
        private readonly string[] columns = { "State", "Status", "Category", "Volume ID", "Disk ID", "RSS ID", "Position", "Seq #", "Date/Time", "Alerts" };
        /// <summary>
        /// Only these codes go into the main query; the drive-missing and drive-discovered codes
        /// are loaded by two separate queries.
        /// </summary>
        private readonly string[] eventCodes = { eventCodeOperationStart, eventCodeOperationComplete, eventCodeStateChange, eventCodeOperationStalled, eventCodeAbnormalState };
        /// <summary>
        /// Splits a reason into a state, an optional target state after "--&gt;", and an optional
        /// status. Example: "State: Reconstructing; Status: success;" gives state "Reconstructing"
        /// and status "success"; a reason without "Status:" leaves the status group empty.
        /// </summary>
        private readonly System.Text.RegularExpressions.Regex Eip15Decode = new System.Text.RegularExpressions.Regex(@"(?:State:\s*|)(?<state>.*?)(?:\s*-.*-->\s*(?<state2>.*?)\s*-.*)*;(?:\s*Status:\s*(?<status>.*?);|.*)");

        private const string eventCodeOperationStart = "07040015";
        private const string eventCodeOperationComplete = "07050015";
        private const string eventCodeOperationStalled = "0709b515";
        private const string eventCodeStateChange = "09020005";
        private const string eventCodeDriveMissing = "0906bf05";
        private const string eventCodeDriveDiscovered = "0936000e";
        private const string eventCodeAbnormalState = "03624218";

        private const string outputColumnVolume = "Volume ID";
        private const string outputColumnDisk = "Disk ID";
        private const string outputColumnRSS = "RSS ID";
        private const string outputColumnState = "State";
        private const string outputColumnStatus = "Status";
        private const string outputColumnCategory = "Category";

        /// <summary>
        /// Width in minutes of the window before an operation event in which a matching missing or
        /// discovered event is searched for.
        /// </summary>
        private const int SearchMinutes = 5;

        int countFinishedSuccess = 0;
        int countFinishedFailed = 0;
        int countRestarts = 0;
        int countAlerts = 0;
        int countWarnings = 0;
        int uniqueOperations = 0;
        int uniqueIDs = 0;

        /// <summary>
        /// Returns false only when one of the three queries fails, with a suffix (1), (2) or (3) on
        /// the status naming which one; an empty operation-event set ends early with a text-only
        /// summary.
        /// </summary>
        public override bool Analyze(ref NavAnalysis.AnalysisParameters args)
        {
            DataSet dsMrrEvents = new DataSet();
            DataSet dsMissingEvents = new DataSet();
            DataSet dsFoundEvents = new DataSet();

            System.Data.DataTable dTable = null;

            // Key: volID; Value: MRRDrive object
            Hashtable inProgressOpsByVolID = new Hashtable();
            // Key: volID; Value: ArrayList with MRRDrive objects
            Hashtable completedOpsByVolID = new Hashtable();
            // Hash tables with the row data of events that cannot be correlated
            ArrayList irrelevantEvents = new ArrayList();

            // sb is reused to build each query in turn, while sbResult collects only the summary
            // text.
            StringBuilder sb = new StringBuilder(4096);
            StringBuilder sbResult = new StringBuilder(4096);

            // The counters are fields, so they are zeroed here to keep one run's totals out of the
            // next.
            countFinishedSuccess = 0;
            countFinishedFailed = 0;
            countRestarts = 0;
            countAlerts = 0;
            countWarnings = 0;
            uniqueOperations = 0;
            uniqueIDs = 0;

            // Load data
            sb.Append("SELECT ");
            foreach (string col in loadColumns)
            {
                sb.AppendFormat("[{0}], ", col);
            }
            // Drops the trailing ", " left by the loop, so the column list ends with "[Reason]"
            // rather than "[Reason], ".
            sb.Length -= 2;
            sb.AppendFormat(" FROM {0} WHERE [{1}] IN (", args.eventTable, "Event Code");
            foreach (string ec in eventCodes)
            {
                sb.AppendFormat("\"{0}\", ", ec);
            }
            sb.Length -= 2;
            // Ordering by time and then sequence number lets each volume's record be built in one
            // pass, with the latest state always recorded last.
            sb.AppendFormat(") ORDER BY [{0}] ASC, [{1}] ASC", "Date/Time", "Seq #");
            if (!args.dbHandle.DatasetFill(dsMrrEvents, args.eventTable, sb.ToString()))
            {
                args.status = args.dbHandle.TxtStatus + "(1)";
                return false;
            }

            if (dsMrrEvents.Tables[0].Rows.Count == 0)
            {
                sbResult.AppendFormat("{0} Summary:\r\n  No events found.\r\n", routineName);
                args.results = sbResult.ToString();
                args.status = "Analysis completed successfully.";
                args.displayAsGrid = false;
                return true;
            }

            sb.Length = 0;
            sb.Append("SELECT ");
            foreach (string col in loadColumns)
            {
                sb.AppendFormat("[{0}], ", col);
            }
            sb.Length -= 2;
            // Missing and discovered events are ordered by time because FindRowFor stops at the
            // first row past its window.
            sb.AppendFormat(" FROM {0} WHERE [{1}] = \"{2}\" ORDER BY [{3}] ASC", args.eventTable, "Event Code", eventCodeDriveMissing, "Date/Time");
            if (!args.dbHandle.DatasetFill(dsMissingEvents, args.eventTable, sb.ToString()))
            {
                args.status = args.dbHandle.TxtStatus + "(2)";
                return false;
            }

            sb.Length = 0;
            sb.Append("SELECT ");
            foreach (string col in loadColumns)
            {
                sb.AppendFormat("[{0}], ", col);
            }
            sb.Length -= 2;
            sb.AppendFormat(" FROM {0} WHERE [{1}] = \"{2}\" ORDER BY [{3}] ASC", args.eventTable, "Event Code", eventCodeDriveDiscovered, "Date/Time");
            if (!args.dbHandle.DatasetFill(dsFoundEvents, args.eventTable, sb.ToString()))
            {
                args.status = args.dbHandle.TxtStatus + "(3)";
                return false;
            }

            // Find event map in case we need to find missing information
            NavReader.ParseFiles.EventMap eventMap = new NavReader.ParseFiles.EventMap(args.dbHandle.FileSpec, args.eventTable);

            // Each operation event is handled inside its own try; any exception abandons that one
            // event, keeps whatever it had already changed, and moves on.
            foreach (DataRow dr in dsMrrEvents.Tables[0].Rows)
            {
                try
                {
                    string volID = dr["UUID1"].ToString();
                    string driveID = dr["UUID2"].ToString();
                    DateTime eventTime = (DateTime)dr["Date/Time"];
                    int seqNum = (int)dr["Seq #"];
                    string eventCode = dr["Event Code"].ToString();
                    string reason = dr["Reason"].ToString();
                    // Matched for every event but only used once a volume ID is known or when the
                    // event is kept as uncorrelated.
                    System.Text.RegularExpressions.Match matchMultipleStates = Eip15Decode.Match(reason);
                    string memstate = string.Empty;

                    // For this code the volume and member state come from the reason text instead;
                    // when that pattern does not match, both are empty, and the event then needs
                    // the drive lookup below to get a volume.
                    if (eventCode == eventCodeAbnormalState)
                    {
                        // Get new volID because it could have changed from UUID
                        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(reason, @"Volume:\s*(?<volID>.*?); Member state:\s*(?<memState>.*?);");
                        volID = m.Groups["volID"].Value;
                        memstate = m.Groups["memState"].Value;
                    }

                    // Correct volID IDs if volume doesn't have a vdisk ID
                    if (string.IsNullOrEmpty(volID) && !string.IsNullOrEmpty(driveID))
                    {
                        // Only one missing ID is looked up; when both IDs are empty, volID stays
                        // empty and the event goes to the uncorrelated list.
                        volID = eventMap.FindVolume(driveID, eventTime.Ticks);
                    }
                    else if (!string.IsNullOrEmpty(volID) && string.IsNullOrEmpty(driveID))
                    {
                        // After the disk is found, a volume ID of exactly four characters is
                        // replaced by the volume the event map returns for that disk.
                        driveID = eventMap.FindDisk(volID, eventTime.Ticks);

                        // Make sure we have vdisk id
                        if (volID.Length == 4)
                        {
                            volID = eventMap.FindVolume(driveID, eventTime.Ticks);
                        }
                    }

                    if (!string.IsNullOrEmpty(volID))
                    {
                        // A 32-character drive ID is cut to its first 16 characters before it is
                        // stored on a record or used in lookups.
                        if (driveID.Length == 32)
                        {
                            driveID = driveID.Substring(0, 16);
                        }

                        MRRDrive rec;
                        // The record is fetched or registered before the reason is checked, so a
                        // volume whose reason does not match still leaves an in-progress record
                        // with no operations.
                        if (inProgressOpsByVolID.ContainsKey(volID))
                        {
                            rec = (MRRDrive)inProgressOpsByVolID[volID];
                        }
                        else
                        {
                            rec = new MRRDrive(volID, driveID);
                            inProgressOpsByVolID.Add(volID, rec);
                        }

                        // Track operation state/status
                        if (matchMultipleStates.Success)
                        {
                            // A member state taken from the abnormal-state reason is recorded with
                            // no result, which marks the record as in progress.
                            if (!string.IsNullOrEmpty(memstate))
                            {
                                rec.RecordOperation(memstate, eventTime, seqNum, "");
                            }
                            else
                            {
                                string state = matchMultipleStates.Groups["state"].Value;
                                string state2 = matchMultipleStates.Groups["state2"].Value;
                                string status = matchMultipleStates.Groups["status"].Value;

                                // A target state containing "Normal" forces a success status; any
                                // other target is folded into the state text. Example: state
                                // "Failed" with target "Degraded" becomes "Failed --> Degraded"
                                // and keeps its parsed status.
                                if (state2.IndexOf("Normal", StringComparison.CurrentCultureIgnoreCase) != -1)
                                {
                                    status = "success";
                                }
                                else if (!string.IsNullOrEmpty(state2))
                                {
                                    state = state + " --> " + state2;
                                }

                                // A completion event with no status still gets a result so it is
                                // filed as completed; this text equals MRRDrive.msgNoStatus, which
                                // RecordOperation maps to the Abnormal category.
                                if (eventCode == eventCodeOperationComplete && string.IsNullOrEmpty(status))
                                {
                                    status = "finished - unknown status";
                                }

                                // Save id in list when it is completed
                                if (!string.IsNullOrEmpty(status))
                                {
                                    // A stalled event records its status but leaves the record in
                                    // progress, so later events for the volume keep adding to it.
                                    if (eventCode == eventCodeOperationStalled)
                                    {
                                        rec.RecordOperation(MRRDrive.opStalled, eventTime, seqNum, status);
                                    }
                                    else
                                    {
                                        bool insertInCommpleted = true;
                                        ArrayList completedList;
                                        if (completedOpsByVolID.ContainsKey(volID))
                                        {
                                            completedList = (ArrayList)completedOpsByVolID[volID];

                                            // Determine if we should add multiple rows or just one row
                                            // (Ex: "Failed --> Normal" only shows the "Failed" row)
                                            MRRDrive lastRec = (MRRDrive)completedList[completedList.Count - 1];
                                            // Only a target of exactly "Normal" skips the row,
                                            // while the check that forced success accepts any
                                            // target containing that word.
                                            if (lastRec.Result == status && state2 == "Normal")
                                            {
                                                insertInCommpleted = false;
                                            }
                                        }
                                        else
                                        {
                                            completedList = new ArrayList();
                                            completedOpsByVolID.Add(volID, completedList);
                                        }

                                        if (insertInCommpleted)
                                        {
                                            rec.RecordOperation(state, eventTime, seqNum, status);
                                            completedList.Add(rec);
                                        }

                                        // The record leaves the in-progress table even when it was
                                        // not appended, so the next event for this volume starts a
                                        // new MRRDrive.
                                        inProgressOpsByVolID.Remove(volID);
                                    }
                                }
                                else
                                {
                                    // Search for missing and discovered events
                                    if (state == MRRDrive.opReconstructing || state == MRRDrive.opReverting)
                                    {
                                        // Search for missing event
                                        DataRow row;
                                        // Missing events are matched on UUID1 against the volume
                                        // ID within the five minutes up to and including this
                                        // event. RecordOperation ignores a sequence number it
                                        // already holds, so a row found for several events is
                                        // added only once.
                                        if (FindRowFor(dsMissingEvents, volID, eventTime.AddMinutes(-SearchMinutes), eventTime, out row))
                                        {
                                            // A failed cast of the found row's time or sequence
                                            // number only skips adding that entry.
                                            try
                                            {
                                                rec.RecordOperation(MRRDrive.opMissing, (DateTime)row["Date/Time"], (int)row["Seq #"], string.Empty);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }

                                    if (state == MRRDrive.opReverting)
                                    {
                                        // Search for discovered event
                                        DataRow row;
                                        // Discovered events are matched on their UUID1 against the
                                        // drive ID, not the volume ID.
                                        if (FindRowFor(dsFoundEvents, driveID, eventTime.AddMinutes(-SearchMinutes), eventTime, out row))
                                        {
                                            try
                                            {
                                                rec.RecordOperation(MRRDrive.opDiscovered, (DateTime)row["Date/Time"], (int)row["Seq #"], string.Empty);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }

                                    // Determine if this is a restarted operation
                                    if (rec.IsNewOperation(state))
                                    {
                                        // A state equal to the latest recorded one closes the
                                        // current record as restarted and files it as completed,
                                        // and then a fresh record takes over. Example:
                                        // Reconstructing followed later by Reconstructing again
                                        // yields one restarted record and a new in-progress one.
                                        rec.MarkAsRestart();
                                        countRestarts++;

                                        ArrayList completedList;
                                        if (completedOpsByVolID.ContainsKey(volID))
                                        {
                                            completedList = (ArrayList)completedOpsByVolID[volID];
                                        }
                                        else
                                        {
                                            completedList = new ArrayList();
                                            completedOpsByVolID.Add(volID, completedList);
                                        }
                                        completedList.Add(rec);
                                        inProgressOpsByVolID.Remove(volID);

                                        rec = new MRRDrive(volID, driveID);
                                        inProgressOpsByVolID.Add(volID, rec);
                                    }

                                    // Recorded with an empty result, so the record's result
                                    // becomes "in progress" until a status event arrives.
                                    rec.RecordOperation(state, eventTime, seqNum, string.Empty);

                                    // Position and RSS ID are filled in only while still empty,
                                    // and the property setters ignore empty answers, so the first
                                    // found value sticks.
                                    if (string.IsNullOrEmpty(rec.Position))
                                    {
                                        rec.Position = eventMap.FindPosition(driveID, eventTime.Ticks);
                                    }

                                    if (string.IsNullOrEmpty(rec.RssID))
                                    {
                                        string idString = eventMap.FindRss(driveID, eventTime.Ticks);
                                        if (!string.IsNullOrEmpty(idString))
                                        {
                                            // The RSS ID text is parsed as hex and shown in hex
                                            // and decimal, e.g. "1a" becomes "0x1A (26)"; zero is
                                            // left out, and text that is not hex throws into the
                                            // per-event catch.
                                            int id = Int32.Parse(idString, System.Globalization.NumberStyles.HexNumber);
                                            if (id != 0)
                                            {
                                                rec.RssID = string.Format("0x{0:X} ({1})", id, id);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // This is an irrelevant event because it doesn't have volID/vdisk ID
                        Hashtable data = new Hashtable(5);
                        data.Add("Date/Time", eventTime);
                        data.Add("Seq #", seqNum);
                        data.Add(outputColumnDisk, driveID);

                        string state = string.Empty;
                        string status = string.Empty;
                        if (matchMultipleStates.Success)
                        {
                            state = matchMultipleStates.Groups["state"].Value;
                            string state2 = matchMultipleStates.Groups["state2"].Value;
                            status = matchMultipleStates.Groups["status"].Value;

                            if (!string.IsNullOrEmpty(state2))
                            {
                                state = state + " --> " + state2;
                            }
                        }

                        data.Add(outputColumnState, state);
                        data.Add(outputColumnStatus, status);

                        irrelevantEvents.Add(data);
                    }
                }
                catch
                {
                }
            }

            // In summary-only mode no table is created, dTable stays null, and no rows are written
            // below.
            if (args.buildSummaryOnly)
            {
                args.displayAsGrid = false;
            }
            else
            {
                // Prepare output result
                dTable = InitializeOutputDataSet(args, columns);
            }

            // Starts with the volumes that have completed operations; in-progress volumes not
            // already counted are added later.
            uniqueIDs = completedOpsByVolID.Count;

            int recovered = 0;
            // hasPendingFailures is not reset per volume, so a pending failure streak from one list can carry
            // into the next volume's first success.
            bool hasPendingFailures = false;
            // Collect completed events and output to data grid
            foreach (ArrayList list in completedOpsByVolID.Values)
            {
                // failCount restarts at zero for each volume's list.
                int failCount = 0;
                foreach (MRRDrive record in list)
                {
                    // Each completed record counts as one operation, restarted ones included.
                    uniqueOperations++;

                    if (!args.buildSummaryOnly)
                    {
                        OutputRowData(dTable, record);
                    }

                    // A success that follows failures turns those failures into recoveries: for
                    // example, fail, fail, success gives 3 successes with 2 recovered. failCount
                    // is reset after each recovery.
                    if (record.Result.ToLower() == "success")
                    {
                        countFinishedSuccess++;
                        if (hasPendingFailures)
                        {
                            hasPendingFailures = false;
                            recovered += failCount;
                            countFinishedSuccess += failCount;
                            failCount = 0;
                        }
                    }
                    else
                    {
                        failCount++;
                        hasPendingFailures = true;
                    }
                }

                // Failures with no later success in this volume's list are counted as failed.
                if (hasPendingFailures)
                {
                    countFinishedFailed += failCount;
                }
            }
            // Restarted records have the result "restarted" rather than "success", so the loop
            // counted them as failures or, after a later success, as recovered. Example: a volume
            // with a restarted record and then a success gives 2 successes, 1 recovered, and a
            // failed count of 0 - 1 = -1.
            countFinishedFailed -= countRestarts;

            // Collect in-progress events and output to data grid
            foreach (MRRDrive record in inProgressOpsByVolID.Values)
            {
                // Every remaining in-progress record is one operation; its volume adds to
                // uniqueIDs only if it has no completed list.
                uniqueOperations++;
                if (!completedOpsByVolID.ContainsKey(record.VolID))
                {
                    uniqueIDs++;
                }

                if (!args.buildSummaryOnly)
                {
                    OutputRowData(dTable, record);
                }
            }

            // Collect irrelevant events and output to data grid
            int countIncompleteEvents = 0;
            foreach (Hashtable fields in irrelevantEvents)
            {
                // Look up the position of the disk
                DateTime dt = (DateTime)fields["Date/Time"];
                string driveID = (string)fields[outputColumnDisk];
                // Position is looked up by drive ID at the event's time and falls back to
                // "Unknown".
                string position = eventMap.FindPosition(driveID, dt.Ticks);
                if (string.IsNullOrEmpty(position))
                {
                    position = "Unknown";
                }

                if (dTable != null)
                {
                    DataRow row = dTable.NewRow();

                    row[outputColumnState] = fields[outputColumnState];
                    row[outputColumnStatus] = fields[outputColumnStatus];

                    // Counted only while a table exists, so this count stays zero in summary-only
                    // mode.
                    if (!string.IsNullOrEmpty((string)fields[outputColumnStatus]))
                    {
                        countIncompleteEvents++;
                    }

                    row[outputColumnDisk] = driveID;

                    if (dt != DateTime.MinValue)
                    {
                        row["Date/Time"] = dt;
                    }

                    row["Seq #"] = (int)fields["Seq #"];
                    row[outputColumnVolume] = "Unknown";
                    row["Position"] = position;

                    dTable.Rows.Add(row);
                }
            }

            sbResult.AppendFormat("{0} Summary:\r\n", routineName);
            // The event total adds the rows of all three loaded sets, not only the operation
            // events.
            sbResult.AppendFormat("   {0} operations found for {1} unique volume IDs after searching {2} individual events.\r\n", uniqueOperations, uniqueIDs, dsMrrEvents.Tables[0].Rows.Count+dsMissingEvents.Tables[0].Rows.Count+dsFoundEvents.Tables[0].Rows.Count);

            // When failures were recovered, the sentence continues with a space and a bracketed
            // count instead of ending, e.g. "3 completed successfully (2 recovered from errors)."
            sbResult.AppendFormat("   {0} completed successfully{1}", countFinishedSuccess, (recovered > 0 ? " " : ".\r\n"));

            if (recovered > 0)
            {
                sbResult.AppendFormat("({0} recovered from error{1}).\r\n", recovered, recovered > 1 ? "s" : "");
            }
            // A negative failure count prints as 0, and the plural "failures." is used only for
            // counts above one.
            sbResult.AppendFormat("   {0} completed with failure{1}\r\n", countFinishedFailed > 0 ? countFinishedFailed : 0, countFinishedFailed > 1 ? "s." : ".");

            if (countRestarts > 0)
            {
                sbResult.AppendFormat("   {0} restarted\r\n", countRestarts);
            }

            // Counts volumes whose record is still open, including stalled records and records
            // that never recorded an operation.
            if (inProgressOpsByVolID.Count > 0)
            {
                sbResult.AppendFormat("   {0} still in progress.\r\n", inProgressOpsByVolID.Count);
            }

            if (countWarnings > 0)
            {
                sbResult.AppendFormat("   {0} warning event{1} found.\r\n", countWarnings, countWarnings == 1 ? "" : "s");
            }

            if (countAlerts > 0)
            {
                sbResult.AppendFormat("   {0} significant event{1} found.\r\n", countAlerts, countAlerts == 1 ? "" : "s");
            }

            if (irrelevantEvents.Count > 0)
            {
                sbResult.AppendFormat("   {0} events with insufficient data to correlate\r\n", irrelevantEvents.Count);
            }

            if (countIncompleteEvents > 0)
            {
                sbResult.AppendFormat("   {0} events with insufficient data to correlate but with status\r\n", countIncompleteEvents);
            }

            args.results = sbResult.ToString();
            args.status = "Analysis completed successfully.";

            return true;
        }

        /// <summary>
        /// Scans rows in order and stops at the first row later than endDT, so the rows must be
        /// sorted by Date/Time ascending. Among rows from startDT to endDT inclusive whose UUID1
        /// equals targetID, the last one seen wins, which is the latest match in the window.
        /// Returns false with a null row when nothing matches.
        /// </summary>
        private static bool FindRowFor(DataSet ds, string targetID, DateTime startDT, DateTime endDT, out DataRow row)
        {
            row = null;

            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                DateTime eventTime = (DateTime)dr["Date/Time"];
                if (eventTime > endDT)
                {
                    break;
                }

                if (startDT <= eventTime)
                {
                    string eventVolID = dr["UUID1"] as string;
                    if (eventVolID == targetID)
                    {
                        row = dr;
                    }
                }
            }

            return row != null;
        }

        /// <summary>
        /// Switches args to a grouped grid, grouped by position and then volume with expand level 0
        /// and sorted by time and sequence number. Then adds an empty table named after the routine
        /// with typed Date/Time and Seq # columns.
        /// </summary>
        private static DataTable InitializeOutputDataSet(AnalysisParameters args, IEnumerable<string> columns)
        {
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;

            args.columnNamesForGrouping = new string[2];
            args.columnNamesForGrouping[0] = "Position";
            args.columnNamesForGrouping[1] = outputColumnVolume;
            args.columnNameForSorting = "Date/Time, Seq #";

            args.ds.DataSetName = "Analysis: Migrate/Reconstruct/Revert";
            DataTable dTable = args.ds.Tables.Add(routineName);
            foreach (string col in columns)
            {
                if (col == "Date/Time")
                {
                    dTable.Columns.Add(col, typeof(DateTime));
                }
                else if (col == "Seq #")
                {
                    dTable.Columns.Add(col, typeof(int));
                }
                else
                {
                    dTable.Columns.Add(col, typeof(string));
                }
            }

            return dTable;
        }

        /// <summary>
        /// Writes one row per recorded operation in sequence-number order; only the final row
        /// carries the record's result as its status, so AddRow's status-based alerts apply to that
        /// row alone.
        /// </summary>
        private void OutputRowData(DataTable table, MRRDrive record)
        {
            record.ResetGetNextOperation();

            string state;
            DateTime operationTime;
            int seqNum;
            bool isLast;

            while (record.GetNextOperation(out state, out operationTime, out seqNum, out isLast))
            {
                AddRow(table, state, isLast ? record.Result : string.Empty, operationTime, seqNum, record);
            }
        }

        /// <summary>
        /// Fills a row from the record's fixed fields plus one operation and sets Alerts. A status
        /// on an Abnormal record gives Warning. A status on any other non-empty category except
        /// Normal gives Error. A stalled operation without a status gives Alert. Only Warning and
        /// Alert raise counters.
        /// </summary>
        private void AddRow(DataTable table, string state, string status, DateTime dt, int seqNum, MRRDrive record)
        {
            DataRow row = table.NewRow();

            row[outputColumnState] = state;
            row[outputColumnStatus] = status;
            row[outputColumnCategory] = record.Category;

            row[outputColumnVolume] = record.VolID;
            row[outputColumnDisk] = record.DriveID;
            row[outputColumnRSS] = record.RssID;
            row["Position"] = record.Position;

            // DateTime.MinValue and -1 are GetNextOperation's empty defaults; cells with those
            // values are left null.
            if (dt != DateTime.MinValue)
            {
                row["Date/Time"] = dt;
            }

            if (seqNum != -1)
            {
                row["Seq #"] = seqNum;
            }

            // Record alert state
            if (!string.IsNullOrEmpty(status))
            {
                if (record.Category == MRRDrive.msgAbnormal)
                {
                    row["Alerts"] = "Warning";
                    countWarnings++;
                }
                else if (record.Category != MRRDrive.msgNormal && !string.IsNullOrEmpty(record.Category))
                {
                    row["Alerts"] = "Error";
                }
            }
            else if (state == MRRDrive.opStalled)
            {
                row["Alerts"] = "Alert";
                countAlerts++;
            }

            // Checked after the rules above, so an "in progress" status overwrites any earlier
            // Alerts value with Warning and is counted.
            if (status == MRRDrive.msgInProgress)
            {
                row["Alerts"] = "Warning";
                countWarnings++;
            }

            table.Rows.Add(row);
        }

        public override string RoutineName { get { return MigrateReconstructRevert.routineName; } }
        public override NavAnalysis.Analysis.AnalysisCategory RoutineCategory { get { return NavAnalysis.Analysis.AnalysisCategory.Virtualization; } }
    }
    

    /// <summary>
    /// Holds one operation on a volume as a history of entries keyed by event sequence number.
    /// Alongside the history it keeps the current result and category taken from the latest
    /// recorded result, the identifying details, and a cursor for reading the history back.
    /// RecordOperation updates result and category, and GetNextOperation reads entries in sequence
    /// order after ResetGetNextOperation.
    /// </summary>
    public class MRRDrive
    {
        /// <summary>
        /// One history entry; its sequence number is the key in _operation rather than a field
        /// here.
        /// </summary>
        private struct OperationDateTime
        {
            public DateTime dt;
            public string operation;
        }

        /// <summary>
        /// State texts stored in or compared with history entries; Analyze compares parsed states
        /// with opReconstructing and opReverting and itself records opMissing, opDiscovered and
        /// opStalled.
        /// </summary>
        public const string opMissing = "Missing";
        public const string opDiscovered = "Discovered";
        public const string opMigrating = "Migrating";
        public const string opReconstructing = "Reconstructing";
        public const string opReverting = "Reverting";
        public const string opStalled = "Stalled";

        /// <summary>
        /// msgNoStatus must match the text Analyze assigns to completions without a status, since
        /// RecordOperation compares against it case-insensitively.
        /// </summary>
        public const string msgNormal = "Normal";
        public const string msgAbnormal = "Abnormal";
        public const string msgFailed = "Failed";
        public const string msgRestart = "restarted";
        public const string msgInProgress = "in progress";
        public const string msgNoStatus = "finished - unknown status";

        string result = string.Empty;
        string volID = string.Empty;
        string driveID = string.Empty;
        string position = string.Empty;
        string rssID = string.Empty;
        string category = string.Empty;

        /// <summary>
        /// Keyed by event sequence number, so entries come back in sequence order and each sequence
        /// number is stored at most once.
        /// </summary>
        System.Collections.Generic.SortedList<int, OperationDateTime> _operation = new System.Collections.Generic.SortedList<int, OperationDateTime>();

        public MRRDrive()
        {
            Initialize();
        }

        /// <summary>
        /// Initialize clears the IDs, so they are assigned after it runs.
        /// </summary>
        public MRRDrive(string volID, string driveID)
        {
            Initialize();
            this.volID = volID;
            this.driveID = driveID;
        }

        public void Initialize()
        {
            _operation.Clear();
            result = string.Empty;
            volID = string.Empty;
            driveID = string.Empty;
            position = string.Empty;
            rssID = string.Empty;
            category = string.Empty;
            currentIndex = 0;
        }

        /// <summary>
        /// A sequence number already present returns before anything changes; otherwise the entry
        /// is added and result and category are updated. An empty result means in progress with no
        /// category, and "success" in any letter case gives Normal or Abnormal. The no-status text
        /// gives Abnormal, and any other result gives Failed.
        /// </summary>
        public void RecordOperation(string op, DateTime dt, int seqNumIn, string resultIn)
        {
            OperationDateTime dodt;
            dodt.dt = dt;
            dodt.operation = op;

            if (_operation.ContainsKey(seqNumIn))
                return;

            _operation.Add(seqNumIn, dodt);

            if (!string.IsNullOrEmpty(resultIn))
            {
                result = resultIn;
                // For a success, a Missing entry followed by another entry more than two minutes
                // later makes the category Abnormal, but only when that following entry is not the
                // last one. Example: Missing at 10:00 (seq 5), Reverting at 10:03 (seq 6), success
                // at 10:04 (seq 7): next index 1 is below 2 and the 3-minute gap gives Abnormal.
                if (string.Compare(resultIn, "success", true) == 0)
                {
                    bool good = true;
                    foreach (int seqNum in _operation.Keys)
                    {
                        dodt = _operation[seqNum];
                        int next = _operation.IndexOfKey(seqNum) + 1;
                        if (dodt.operation == opMissing && next < _operation.Count - 1)
                        {
                            DateTime dtStart = dodt.dt;
                            DateTime dtEnd = _operation[_operation.Keys[next]].dt;
                            if (dtEnd - dtStart > TimeSpan.FromMinutes(2))
                            {
                                good = false;
                            }
                        }
                    }

                    category = good ? msgNormal : msgAbnormal;
                }
                else if (string.Compare(resultIn, msgNoStatus, true) == 0)
                {
                    category = msgAbnormal;
                }
                else
                {
                    category = msgFailed;
                }
            }
            else
            {
                result = msgInProgress;
                category = string.Empty;
            }
        }

        public void ResetGetNextOperation()
        {
            currentIndex = 0;
        }

        /// <summary>
        /// Returns entries in ascending sequence number, one per call, and sets isLast on the final
        /// one. With three entries the third call has isLast true, and a fourth returns false with
        /// op null, DateTime.MinValue and -1.
        /// </summary>
        public bool GetNextOperation(out string op, out DateTime dt, out int sn, out bool isLast)
        {
            op = null;
            dt = DateTime.MinValue;
            sn = -1;
            isLast = false;

            if (currentIndex < _operation.Count)
            {
                int seqNum = _operation.Keys[currentIndex];
                OperationDateTime odt = _operation[seqNum];
                op = odt.operation;
                dt = odt.dt;
                sn = seqNum;
                currentIndex++;

                isLast = (currentIndex == _operation.Count);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when op equals the state of the entry with the highest sequence
        /// number; an empty history gives false, and Analyze treats a true result as a restart.
        /// </summary>
        public bool IsNewOperation(string op)
        {
            if (_operation.Count > 0)
            {
                string lastOp = _operation[_operation.Keys[_operation.Count - 1]].operation;
                return lastOp == op;
            }

            return false;
        }

        /*
         * This is called if an operation was restarted and finished as complete.  We'll assume a "normal" state regardless
         * of previous results.
         */
        public void MarkAsRestart()
        {
            result = msgRestart;
            category = msgNormal;
        }

        /// <summary>
        /// These setters ignore null or empty values, so a lookup that finds nothing never erases a
        /// value already set.
        /// </summary>
        public string VolID
        {
            get { return volID; }
            set { if (!string.IsNullOrEmpty(value)) volID = value; }
        }

        public string DriveID
        {
            get { return driveID; }
            set { if (!string.IsNullOrEmpty(value)) driveID = value; }
        }

        public string Position
        {
            get { return position; }
            set { if (!string.IsNullOrEmpty(value)) position = value; }
        }

        public string RssID
        {
            get { return rssID; }
            set { if (!string.IsNullOrEmpty(value)) rssID = value; }
        }

        public string Result { get { return result; } }

        public string Category { get { return category; } }

        /// <summary>
        /// Cursor into _operation for GetNextOperation; Initialize and ResetGetNextOperation set it
        /// back to zero.
        /// </summary>
        int currentIndex = 0;
    }
}
