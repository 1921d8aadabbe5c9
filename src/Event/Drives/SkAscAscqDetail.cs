/*
 * Counts Sk/Asc/Ascq check-condition events per drive and per month from an event table, and
 * presents them as a grouped grid plus a text summary. Analyze queries up to 60 months of events
 * ordered by date and sequence number. It folds each row into a DriveData keyed by upper-cased
 * WWID, seeded from drive properties by InitializeDriveDataObject, and tracks removals and
 * reinsertions along the way. It then writes one header row per drive with month totals and one
 * detail row per sense code. ErrorProfile reads failure rules from a text or encrypted profile
 * file beside the executable, and LookupFailureProfile matches a drive's codes, model and event
 * timing against them to fill the Alerts column.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LogFile;
using NavAdvisories;
using NavAnalysis;
using NavReader;
using NavReader.Tools;

// This code will analyze the Sk/Asc/Ascq data.
namespace NavAnalysis.Event.Drives
{
    /// <summary>
    /// Drive analysis routine in the Drives category. All of its work happens in Analyze, which
    /// fills args with grid data and summary text, and returns false only when the dataset fill
    /// fails.
    /// </summary>
    public class SkAscAscqDetail : AnalysisReportBaseClass
    {
        private const string columnDate = "Date/Time";
        private const string columnSeqNum = "Seq #";
        private const string columnEventCode = "Event Code";
        private const string columnPosition = "Position";
        private const string columnWwid = "WWID";
        private const string columnSkAscAscq = "Sk/Asc/Ascq";
        /// <summary>
        /// Event-row WWIDs longer than this are cut to this length before they are used as keys in
        /// the drives table.
        /// </summary>
        private const int wwidLength = DriveLocations.wwidLength;

        /// <summary>
        /// Runs the whole analysis in one pass: pick the month window, query the events, build a
        /// DriveData per WWID, then emit grid rows and the summary. Rows must arrive sorted by
        /// date, because the removal/reinsert logic and the per-month run counting both assume
        /// chronological order.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
        {
            DataSet ds = new DataSet();
            Hashtable drives = new Hashtable();
            StringBuilder sbSql = new StringBuilder(2048);
            StringBuilder sbSummary = new StringBuilder(4096);
            bool displaySerialNum = false;      // Flag used to indicate a column is displayed.
            bool displayIssueType = false;      // Flag used to indicate a column is displayed.
            bool displayExtraDate = false;      // Flag used to indicate a column is displayed.
            int failureCount = 0;               // Count of how many drives had an automatic alert condition.
            int removeReinsertCount = 0;        // Count of how many remove/reinsert operations were detected.
            int removedNoIssueCount = 0;      // Count of how many drives were removed, but didn't have issues.
            ArrayList monthList = new ArrayList();  // Contains all the months DateTimes for this analysis.

            // Determine how far back to examine data.
            string unused;
            // firstQueryDate starts as the table's first query date and is later moved to the
            // first of the start month. It becomes the lower bound of the SQL query and of the "no
            // drive IDs" message.
            DateTime tableDate, firstQueryDate;
            DateTime analysisEndDate, analysisStartDate;
            // When TableGet returns false, monthList stays empty and the query bound and end date
            // are whatever TableGet left in the out parameters; the summary then reports months
            // examined from that empty list.
            if (args.dbHandle.TableGet(args.eventTable, out unused, out tableDate, out firstQueryDate, out analysisEndDate,
                                        out unused, out unused, out unused, out unused, out unused))
            {
                // A positive span of more than 24 hours means the recorded end lies over a day in
                // the future. Smaller offsets are kept as they are.
                TimeSpan tsTemp = analysisEndDate - DateTime.Now;
                if (tsTemp.TotalHours > 24)
                {
                    // Sometimes citizen clocks are incorrectly set in the future.
                    // This code masks that issue.
                    analysisEndDate = DateTime.Now;
                }
                // lastMonth is the first instant of the end month. An end date in mid-March gives
                // March 1; AddMonths(-59) then lands on April 1 five years earlier, and the loop
                // below yields 60 months.
                DateTime lastMonth = new DateTime(analysisEndDate.Year, analysisEndDate.Month, 1, 0, 0, 0);
                analysisStartDate = lastMonth;
                // A default end date (year 1, January) skips the 60-month window, since
                // AddMonths(-59) from that value would throw ArgumentOutOfRangeException. The
                // start then equals lastMonth.
                if (lastMonth != default(DateTime))
                {
                    // Examine at most the last 60 months of data.
                    analysisStartDate = lastMonth.AddMonths(-59);
                    // If data only begins later than the 60-month window, the start moves to the
                    // first of that data's month, so months before any data are not listed.
                    if (firstQueryDate > analysisStartDate)
                    {
                        analysisStartDate = new DateTime(firstQueryDate.Year, firstQueryDate.Month, 1, 0, 0, 0);
                    }
                    // Overwriting firstQueryDate makes the SQL lower bound the start of a whole
                    // month, so partial-month counts at the front are avoided.
                    firstQueryDate = analysisStartDate;
                }
                // Inclusive of lastMonth. monthList drives the candidate month columns and the
                // "months examined" count.
                for (DateTime tempDate = analysisStartDate; tempDate <= lastMonth; tempDate = tempDate.AddMonths(1))
                {
                    monthList.Add(tempDate);
                }
            }

            // Build the query command.
            sbSql.Append("SELECT ");
            foreach (string columnName in LoadColumns)
            {
                // Brackets are needed because several column names contain spaces or symbols, such
                // as "Seq #" and "Sk/Asc/Ascq".
                sbSql.AppendFormat("[{0}], ", columnName);
            }
            sbSql.Length -= 2;      // Remove last ", "
            // The date is written as a #...# literal. The slashes are escaped in the format string
            // so they stay literal '/' rather than becoming the culture's date separator. Sorting
            // by date and then Seq # keeps each drive's check-condition list in ascending order.
            sbSql.AppendFormat(" FROM {0} WHERE ([{1}]>=#{2}#) ORDER BY [{3}] ASC, [{4}] ASC",
                                args.eventTable,
                                columnDate,
                                firstQueryDate.ToString("yyyy\\/MM\\/dd HH:mm:ss"),
                                columnDate,
                                columnSeqNum
                               );
            // Populate the dataset.
            if (!args.dbHandle.DatasetFill(ds, args.eventTable, sbSql.ToString()))
            {
                // The database layer's status text is passed back as the failure reason; no grid
                // is set up.
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            // Determine if data was returned.
            if (ds.Tables[0].Rows.Count == 0)
            {
                // An empty result set ends the run early with a summary-only result and
                // displayAsGrid off.
                sbSummary.AppendFormat("{0} Summary:\r\n  No events found.\r\n", routineName);
                args.results = sbSummary.ToString();
                args.status = "Analysis completed successfully.";
                args.displayAsGrid = false;
                return true;
            }

            // Parse Drive Property Data into drive array list.
            NavDriveProperties driveProps = new NavDriveProperties(args.dbHandle.FileSpec, args.eventTable, DriveProperties);
            if (driveProps != null)
            {
                // Pre-seeding every WWID that has properties means drives with no events still get
                // a grid row, with Total 0.
                foreach (string wwid in driveProps.GetListOfIds())
                {
                    DriveData dd = InitializeDriveDataObject(driveProps, wwid);
                    if (!string.IsNullOrEmpty(dd.SerialNum))
                    {
                        displaySerialNum = true;
                    }
                    drives[wwid] = dd;
                }
            }

            // MaxValue acts as the "no check condition seen" sentinel; it is replaced later by
            // firstQueryDate if still unset.
            DateTime earliestCheckCondition = DateTime.MaxValue;
            // Analyze the time series data.
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                // GetColumn turns DBNull into null, so the string casts yield null rather than
                // throwing on empty cells.
                string wwid = (string)GetColumn(row, columnWwid);
                string eventCode = (string)GetColumn(row, columnEventCode);
                DateTime date = (DateTime)GetColumn(row, columnDate);
                // Don't log data on system drives.
                if (!string.IsNullOrEmpty(wwid) && wwid[0] == '2')     // TF drives always start with a '2'.
                {
                    // Reformat the WWID in case the port contained an invalid value.
                    if (wwid.Length > wwidLength)
                    {
                        wwid = wwid.Substring(0, wwidLength);
                    }
                    // Upper-casing lets the same drive reported in different letter case share one
                    // DriveData entry.
                    wwid = wwid.ToUpper();

                    // This is a drive we care about.
                    DriveData dd;
                    // WWIDs seen in events but absent from the property table get a fresh, mostly
                    // empty DriveData built the same way as the seeded ones.
                    if (drives.ContainsKey(wwid))
                    {
                        dd = (DriveData)drives[wwid];
                    }
                    else
                    {
                        // This should never happen.
                        dd = InitializeDriveDataObject(driveProps, wwid);
                        drives[wwid] = dd;
                        if (!string.IsNullOrEmpty(dd.SerialNum))
                        {
                            displaySerialNum = true;
                        }
                    }
                    // Save position.
                    string position = (string)GetColumn(row, columnPosition);
                    // Ensure this is really a drive position.
                    if (position != null && position.EndsWith(" ?"))
                    {
                        // The tilde biffs the grouping code, so just remove it.
                        position = position.Substring(0, position.Length - 2);
                    }
                    // Positions are de-duplicated, so repeated events in the same slot add
                    // nothing. A drive seen in several slots keeps all of them, in order of first
                    // appearance.
                    if (!string.IsNullOrEmpty(position) && !dd.Positions.Contains(position))
                    {
                        dd.Positions.Add(position);
                    }
                    // See if this was a removed drive.
                    if (eventCode == eventCodeDriveDisappeared)
                    {
                        // The drive is removed.
                        dd.RemovalDate = date;
                        dd.RemovalComments = "Disappeared";
                    }
                    else if (eventCode == eventCodeDSLAddition)
                    {
                        // The drive is removed.
                        dd.RemovalDate = date;
                        dd.RemovalComments = "DSL";
                    }
                    else if (eventCode == eventCodeDriveAppeared)
                    {
                        // The drive was inserted.
                        dd.AppearanceDate = date;
                        // A reinsert is counted only when a removal was recorded earlier. Clearing
                        // RemovalDate afterwards stops a second Appeared event from counting
                        // again. For example, Disappeared then Appeared adds one to
                        // removeReinsertCount, while Appeared alone only sets AppearanceDate.
                        if ((dd.RemovalDate != DateTime.MinValue) && (date > dd.RemovalDate))
                        {
                            // Looks like a disk insertion after a removal.
                            removeReinsertCount++;
                            dd.RemovalDate = DateTime.MinValue;
                            dd.RemovalComments = string.Empty;
                            dd.AppearanceComments = "Reinserted";
                        }
                    }
                    else if (eventCode == eventCodeCheckCondition)
                    {
                        // Get the check condition code.
                        string skAscAscq = (string)GetColumn(row, columnSkAscAscq);
                        // Check-condition rows with an empty or null code are ignored and do not
                        // move earliestCheckCondition.
                        if (!string.IsNullOrEmpty(skAscAscq))
                        {
                            // Upper-casing makes the code the single key for its date list, so
                            // case variants of the same code are counted together.
                            skAscAscq = skAscAscq.ToUpper();

                            ArrayList chkConds;
                            if (dd.ChkConds.ContainsKey(skAscAscq))
                            {
                                chkConds = (ArrayList)dd.ChkConds[skAscAscq];
                            }
                            else
                            {
                                chkConds = new ArrayList();
                                dd.ChkConds[skAscAscq] = chkConds;
                            }
                            // Dates are appended in query order, so each list is ascending. The
                            // month run counting and the time-window test in LookupFailureProfile
                            // both depend on that order.
                            chkConds.Add(date);
                            if (earliestCheckCondition > date)
                            {
                                earliestCheckCondition = date;
                            }
                        }
                    }
                }
            }

            // Make sure we have drive data to display.
            if (drives.Count == 0)
            {
                // This branch is reached only when the property table gave no WWIDs and no event
                // row carried a WWID starting with '2'.
                sbSummary.AppendFormat("{0} Summary:\r\n  No drive IDs found in the date range {1} to {2}.\r\n",
                                        routineName,
                                        firstQueryDate.ToString("yyyy-MMM-dd HH:mm:ss"),
                                        analysisEndDate.ToString("yyyy-MMM-dd HH:mm:ss")
                                       );
                args.results = sbSummary.ToString();
                args.status = "Analysis completed successfully.";
                args.displayAsGrid = false;
                return true;
            }

            // Setup the error profile object to detect faulty drives.
            ErrorProfile errProfile = new ErrorProfile(args.Log);
            // Create the data grid.
            args.displayAsGrid = true;
            // The grid groups by Position and then Disk. Detail rows copy both values from their
            // header row so they fall into the same group.
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;
            args.columnNamesForGrouping = new string[2];
            args.columnNamesForGrouping[0] = columnPosition;
            args.columnNamesForGrouping[1] = columnDisk;
            args.columnNameForSorting = columnSkAscAscq;
            args.ds.DataSetName = "Analysis: " + routineName;
            DataTable dgTable = args.ds.Tables.Add(routineName);
            foreach (string columnName in OutputColumns)
            {
                if (columnName == columnAppearedDate || columnName == columnRemovedDate)
                {
                    dgTable.Columns.Add(columnName, typeof(DateTime));
                }
                else
                {
                    dgTable.Columns.Add(columnName, typeof(string));
                }
            }
            // Without any check condition, month columns start from the query start month.
            if (earliestCheckCondition == DateTime.MaxValue)
            {
                earliestCheckCondition = firstQueryDate;
            }
            foreach (DateTime tempDate in monthList)
            {
                // Only months from the earliest check condition onward get a column, so leading
                // empty months are left out. If the earliest condition falls in June and monthList
                // starts the previous January, the columns run from June.
                if (tempDate.Year > earliestCheckCondition.Year || (tempDate.Year == earliestCheckCondition.Year && tempDate.Month >= earliestCheckCondition.Month))
                {
                    // The column name uses dateFormat, the same text later used as the monthCounts
                    // key and the detail row column, so all three must match.
                    string month = tempDate.ToString(dateFormat);
                    if (!dgTable.Columns.Contains(month))
                    {
                        dgTable.Columns.Add(month, typeof(int));
                    }
                }
            }
            // The total column is always created, since every row writes to it.
            dgTable.Columns.Add(columnTotalCount, typeof(int));

            // This column is initially hidden until an issue is found.
            dgTable.Columns.Add(columnAlertType, typeof(string));

            // Process drives.
            foreach (string wwid in drives.Keys)
            {
                DriveData dd = (DriveData)drives[wwid];

                DataRow row = dgTable.NewRow();
                // Display all loop positions for the drive.
                StringBuilder allPositions = null;
                // All positions are joined with "; ", for example "0-01-05; 0-02-03". A drive with
                // none gets an empty string.
                foreach (string position in dd.Positions)
                {
                    if (allPositions == null)
                    {
                        allPositions = new StringBuilder(position);
                    }
                    else
                    {
                        allPositions.AppendFormat("; {0}", position);
                    }
                }
                row[columnPosition] = allPositions == null ? string.Empty : allPositions.ToString();
                // Display all the disk information.
                sbSql.Length = 0;
                sbSql.Append(wwid);
                if (!string.IsNullOrEmpty(dd.ModelNum))
                {
                    sbSql.AppendFormat("; {0}", dd.ModelNum);
                }
                if (!string.IsNullOrEmpty(dd.FwVersion))
                {
                    sbSql.AppendFormat("; {0}", dd.FwVersion);
                }
                // displaySerialNum is set once any drive has a serial number. The per-drive empty
                // check stops a blank "SN:" field from being added.
                if (displaySerialNum && !string.IsNullOrEmpty(dd.SerialNum))
                {
                    sbSql.AppendFormat("; SN: {0}", dd.SerialNum);
                }
                if (dd.AppearanceDate != DateTime.MinValue)
                {
                    sbSql.AppendFormat(";   Inserted: {0}", dd.AppearanceDate.ToString("yyyy-MMM-dd HH:mm:ss"));
                    if (!string.IsNullOrEmpty(dd.AppearanceComments))
                    {
                        sbSql.AppendFormat(" ({0})", dd.AppearanceComments);
                    }
                }
                if (dd.RemovalDate != DateTime.MinValue)
                {
                    sbSql.AppendFormat(";   Removed: {0}", dd.RemovalDate.ToString("yyyy-MMM-dd HH:mm:ss"));
                    if (!string.IsNullOrEmpty(dd.RemovalComments))
                    {
                        sbSql.AppendFormat(" ({0})", dd.RemovalComments);
                    }
                }
                row[columnDisk] = sbSql.ToString();

                // Only drives with at least one check condition are matched against failure
                // profiles and given per-code detail rows.
                if (dd.ChkConds.Count > 0)
                {
                    string statusText;
                    string issueText;
                    // Any profile match counts toward failureCount. The Alerts column is kept only
                    // if at least one match carried non-empty issue text.
                    if (errProfile.LookupFailureProfile(dd, out statusText, out issueText))
                    {
                        row[columnAlertType] = issueText;
                        if (!string.IsNullOrEmpty(issueText))
                        {
                            displayIssueType = true;
                        }
                        failureCount++;
                    }
                    else if (dd.RemovalDate != DateTime.MinValue)
                    {
                        // The drive was removed without an alert condition.
                        removedNoIssueCount++;
                    }
                    // Display all appropriate counts.
                    Hashtable monthCounts = new Hashtable(monthList.Count);
                    int total;
                    foreach (string skAscAscq in dd.ChkConds.Keys)
                    {
                        DataRow trow = dgTable.NewRow();
                        // Copies Position, Disk and Sk/Asc/Ascq so the detail row groups under its
                        // drive; the code column is then overwritten.
                        foreach (string columnName in OutputColumns)
                        {
                            trow[columnName] = row[columnName];
                        }
                        // The code is shown together with the description that SkAscAscqCodes
                        // returns for it.
                        trow[columnSkAscAscq] = string.Format("{0} ({1})", skAscAscq, SkAscAscqCodes.SkAscAscqDescription(skAscAscq));
                        ArrayList chkConds = (ArrayList)dd.ChkConds[skAscAscq];

                        // Extract the counts on each month to display.
                        int count = 0;
                        // Run-length count over the sorted dates, seeded with the first date's
                        // month. Dates in January, January and March give January = 2, written
                        // when March is reached, and March = 1, written after the loop, for a
                        // total of 3.
                        int month = ((DateTime)chkConds[0]).Month;
                        int year = ((DateTime)chkConds[0]).Year;
                        string monthStr = ((DateTime)chkConds[0]).ToString(dateFormat);
                        total = 0;
                        foreach (DateTime dt in chkConds)
                        {
                            if (dt.Month == month && dt.Year == year)
                            {
                                count++;
                            }
                            else
                            {
                                // A month change flushes the finished month's count to the detail
                                // row and the drive's month totals. The new month starts at 1 for
                                // the date that triggered the change.
                                total += count;
                                // Add current info to detail line.
                                trow[monthStr] = count;
                                // Add current info to month totals.
                                if (monthCounts.ContainsKey(monthStr))
                                {
                                    monthCounts[monthStr] = (int)monthCounts[monthStr] + count;
                                }
                                else
                                {
                                    monthCounts[monthStr] = count;
                                }
                                // Reset for the new month.
                                monthStr = dt.ToString(dateFormat);    // Month changed so change the month display string.
                                month = dt.Month;
                                year = dt.Year;
                                count = 1;
                            }
                        }
                        // The last run is never flushed inside the loop, so it is added here.
                        total += count;
                        // Add current info to detail line.
                        if (!dgTable.Columns.Contains(monthStr))
                        {
                            displayExtraDate = true;
                            dgTable.Columns.Add(monthStr);
                        }
                        trow[monthStr] = count;
                        // Add current info to month totals.
                        if (monthCounts.ContainsKey(monthStr))
                        {
                            monthCounts[monthStr] = (int)monthCounts[monthStr] + count;
                        }
                        else
                        {
                            monthCounts[monthStr] = count;
                        }
                        // Add current info to detail line.  We could calcaulte this off the month totals, however if a month should be omitted, then the result would be wrong.
                        trow[columnTotalCount] = total;

                        // Put this detail line into the table.
                        dgTable.Rows.Add(trow);
                    }

                    // Add the month totals to the header line.
                    total = 0;
                    // The header row receives the sum per month across all codes. Its total equals
                    // the sum of the detail rows' totals.
                    foreach (string monthStr in monthCounts.Keys)
                    {
                        int count = (int)monthCounts[monthStr];
                        total += count;
                        row[monthStr] = count;
                    }
                    row[columnTotalCount] = total;

                    // Set the header Sk/Asc/Ascq to indicate the month totals.
                    row[columnSkAscAscq] = "Totals";
                }
                else
                {
                    // Indicate a zero count for the drive.
                    row[columnTotalCount] = 0;
                }

                dgTable.Rows.Add(row);
            }

            // If we have no failure types, then remove that table column.
            if (!displayIssueType)
            {
                // The Alerts column is removed when no matched profile supplied issue text.
                dgTable.Columns.Remove(columnAlertType);
            }

            // Summarize the analysis results.
            sbSummary.AppendFormat("{0} Summary:\r\n", routineName);
            // Plural "s" is added only when the count is above one, so a count of zero reads "0
            // event analyzed".
            sbSummary.AppendFormat("  {0} event{1} analyzed.\r\n", ds.Tables[0].Rows.Count, (ds.Tables[0].Rows.Count > 1 ? "s" : ""));
            sbSummary.AppendFormat("  {0} unique Drive WWID{1} found.\r\n", drives.Count, (drives.Count > 1 ? "s" : ""));
            if (failureCount > 0)
            {
                sbSummary.AppendFormat("  {0} alert condition{1} detected.\r\n", failureCount, (failureCount > 1 ? "s" : ""));
            }
            if (removeReinsertCount > 0)
            {
                sbSummary.AppendFormat("  {0} remove/reinsert action{1} detected.\r\n", removeReinsertCount, (removeReinsertCount > 1 ? "s" : ""));
            }
            if (removedNoIssueCount > 0)
            {
                // The "that did not have issues" qualifier is added only when some drives did
                // raise alerts, to set these apart.
                sbSummary.AppendFormat("  {0} drive{1} removed{2}.\r\n", removedNoIssueCount, (removedNoIssueCount > 1 ? "s" : ""), (failureCount > 0 ? " that did not have issues" : ""));
            }
            if (displayExtraDate)
            {
                sbSummary.Append("  Bogus dates were found in the Check Condition data.\r\n");
            }
            // This reports the length of the full month window, not the number of month columns
            // shown in the grid.
            sbSummary.AppendFormat("  {0} month{1} data examined.\r\n", monthList.Count, (monthList.Count > 1 ? "s" : ""));
            args.results = sbSummary.ToString();
            args.status = "Analysis completed successfully.";
            return true;
        }

        public override string RoutineName { get { return routineName; } }
        public override Analysis.AnalysisCategory RoutineCategory { get { return routineCategory; } }

        public const string routineName = "Sk/Asc/Ascq Statistics";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Drives;

        /// <summary>
        /// These codes are compared with the Event Code column by exact, case-sensitive string
        /// equality.
        /// </summary>
        private const string eventCodeCheckCondition = "06020009";          // <Program,Initiator,Target,LUN> <*,Drive,System,0,0x01> Check Condition, (Sense:<Sk,Asc,Ascq:00,00,00> <*>)
        private const string eventCodeDriveDisappeared = "093e420e";        // "093e420e"; //  <Tachyon,Loop,Node,Port Id> <"NONE","$PORT","$WWID",$ID> Loop port 00:00:00 has disappeared. ($WWID)
        private const string eventCodeDriveAppeared = "0936000e";           //  <Tachyon,Loop,Node,Port Id> <"INFO","$PORT","$WWID",$ID> Loop port 00:21:01 has appeared. (3000AP320C13KGDH)
        private const string eventCodeDSLAddition = "064c0004";             //  <Fibre Channel Loop,Loop,Port,MemberDriveAdded> <WARNING,00,00,00> Drive Placed Into Loop Pair, Do Not Use In Storage Configuration: ST600MX0002, 007250685022, 6SL2523Y0000E418003N
        private const string columnDisk = "Disk";
        private const string columnAlertType = "Alerts";
        private const string columnAppearedDate = "Inserted On";
        private const string columnRemovedDate = "Removed On";
        private const string columnTotalCount = "Total";
        /// <summary>
        /// Gives a three-letter month abbreviation followed by a four-digit year. The abbreviation
        /// follows the current culture, and the same text names both the grid column and the
        /// monthCounts key.
        /// </summary>
        private const string dateFormat = "MMMyyyy";

        /// <summary>
        /// All of these are queried, though Analyze reads only the date, event code, position, WWID
        /// and Sk/Asc/Ascq values.
        /// </summary>
        private readonly string[] LoadColumns =                 // Columns to add to the dataset for the analysis from the event table.
        {
            "Date/Time",
            "Seq #",
            "Event Code",
            "Position",
            "Port",
            "WWID",
            "UUID1",
            "UUID2",
            "UUID3",
            "Sk/Asc/Ascq",
            "Reason",
            "Extra"
        };
        /// <summary>
        /// These values are copied from each drive's header row into its detail rows.
        /// </summary>
        private readonly string[] OutputColumns =             // Columns to add to the analysis visiable grid.
        {
            columnPosition,
            columnDisk,
            columnSkAscAscq
        };
        /// <summary>
        /// Both naming sets are requested. InitializeDriveDataObject reads the Cx names after the
        /// Cfg names, so a Cx firmware or model value wins when both exist.
        /// </summary>
        private readonly string[] DriveProperties =             // Columns to add to the analysis from the drive properties table.
        {
            propertyFwVersionCfg,
            propertyFwVersionCx,
            propertyModelCfg,
            propertyModelCx,
            propertySerialNumCfg,
            propertyShelfCfg,
            propertyShelfCx,
            propertyBayCfg,
            propertyBayCx
        };

        // Columns from the Drive Properties table.
        private const string propertyFwVersionCfg = "firmwareversion";
        private const string propertyModelCfg = "modelnumber";
        private const string propertySerialNumCfg = "serialnumber";
        private const string propertyShelfCfg = "shelfnumber";
        private const string propertyBayCfg = "diskbaynumber";
        // Columns from the Drive Properties table as stored by CX.
        private const string propertyFwVersionCx = "vvers";
        private const string propertyModelCx = "vprod";
        private const string propertyShelfCx = "shelf";
        private const string propertyBayCx = "bay";

        /// <summary>
        /// Maps DBNull to null so callers can test with IsNullOrEmpty and cast strings without
        /// first checking for DBNull.
        /// </summary>
        private static object GetColumn(DataRow r, string column)
        {
            if (r[column] == DBNull.Value)
            {
                return null;
            }
            return r[column];
        }

        /// <summary>
        /// Builds a DriveData from one WWID's properties. It returns an empty object when there is
        /// no property source or no entry for the WWID. Cx firmware and model values overwrite the
        /// Cfg ones, and each complete shelf/bay pair adds a position, so a drive can get two.
        /// Shelf "3" with bay "7" gives "0-03-07". A value that does not parse as an integer adds
        /// "unknown" instead. The serial number comes only from the Cfg naming.
        /// </summary>
        private static DriveData InitializeDriveDataObject(NavDriveProperties driveInfo, string wwid)
        {
            DriveData dd = new DriveData();
            // Pull drive attributes from drive attributes table.
            if (driveInfo != null)
            {
                Hashtable properties = driveInfo.GetPropertiesHash(wwid);
                if (properties != null)
                {
                    // Calculate short description.
                    if (properties.ContainsKey(propertyFwVersionCfg))
                    {
                        dd.FwVersion = ((string)properties[propertyFwVersionCfg]).Trim();
                    }
                    if (properties.ContainsKey(propertyFwVersionCx))
                    {
                        dd.FwVersion = ((string)properties[propertyFwVersionCx]).Trim();
                    }
                    // Calculate long description.
                    if (properties.ContainsKey(propertyModelCfg))
                    {
                        dd.ModelNum = ((string)properties[propertyModelCfg]).Trim();
                    }
                    if (properties.ContainsKey(propertyModelCx))
                    {
                        dd.ModelNum = ((string)properties[propertyModelCx]).Trim();
                    }
                    // Get drive shelf and bay position from disk properties.
                    if (properties.ContainsKey(propertyShelfCfg) && properties.ContainsKey(propertyBayCfg))
                    {
                        try
                        {
                            int shelf = int.Parse((string)properties[propertyShelfCfg]);
                            int bay = int.Parse((string)properties[propertyBayCfg]);
                            dd.Positions.Add(string.Format("0-{0:d2}-{1:d2}", shelf, bay));
                        }
                        catch
                        {
                            dd.Positions.Add("unknown");
                        }
                    }
                    if (properties.ContainsKey(propertyShelfCx) && properties.ContainsKey(propertyBayCx))
                    {
                        try
                        {
                            int shelf = int.Parse((string)properties[propertyShelfCx]);
                            int bay = int.Parse((string)properties[propertyBayCx]);
                            dd.Positions.Add(string.Format("0-{0:d2}-{1:d2}", shelf, bay));
                        }
                        catch
                        {
                            dd.Positions.Add("unknown");
                        }
                    }
                    // Calculate serial number.
                    if (properties.ContainsKey(propertySerialNumCfg))
                    {
                        dd.SerialNum = ((string)properties[propertySerialNumCfg]).Trim();
                    }
                }
            }
            return dd;
        }

        /// <summary>
        /// Set the encrypion object pass phrase to a default value.
        /// </summary>
        /// <param name="crypt"></param>
        public static void SetDefaultPassPhrase(NavCrypto crypt)
        {
            // Delegates to ErrorProfile so callers can set up a NavCrypto with the same pass
            // phrase used to read the encrypted profile.
            ErrorProfile.SetDefaultPassPhrase(crypt);
        }
    }

    /// <summary>
    /// Holds failure rules read from the profile file. _issues maps each rule's Sk/Asc/Ascq list
    /// object to the rest of its record, keyed by reference. _ascAscqList keeps those same list
    /// objects in file order, which sets the order in which rules are tried.
    /// </summary>
    public class ErrorProfile
    {
        /// <summary>
        /// The rules are loaded during construction. If no profile file exists, both collections
        /// stay null and every lookup returns false.
        /// </summary>
        public ErrorProfile(Log log)
        {
            this._log = log;
            this.LoadFailureProfiles();
        }

        /// <summary>
        /// Returns true on the first rule that fits. A rule fits when the drive's code starts with
        /// one of the rule's code prefixes, the model matches, and the count or timing test passes.
        /// Codes are tried in Hashtable order and rules in file order for each code. For example, a
        /// rule listing a two-character prefix matches every code that begins with those two
        /// characters.
        /// </summary>
        public bool LookupFailureProfile(DriveData dd, out string statusText, out string issueText)
        {
            statusText = issueText = string.Empty;
            if (this._issues != null && this._ascAscqList != null)
            {
                // Extract drive information.
                foreach (string skAscAscq in dd.ChkConds.Keys)
                {
                    foreach (ArrayList alAscAscq in this._ascAscqList)
                    {
                        // See if we find a match.
                        bool found = false;
                        foreach (string ascAscq in alAscAscq)
                        {
                            if (skAscAscq.StartsWith(ascAscq))
                            {
                                found = true;
                                break;
                            }
                        }
                        if (found)
                        {
                            // "alAscAscq" contains a matching entry for skAscAscq, verify the model.
                            Hashtable issueEntry = (Hashtable)this._issues[alAscAscq];
                            // A rule with no ModelList falls back to an empty list here, so it can
                            // never fire.
                            foreach (string model in (ArrayList)issueEntry[ErrorProfile.KeyModelList] ?? new ArrayList())
                            {
                                // "*" matches any model. Otherwise the upper-cased model must
                                // start with an entry; entries were upper-cased when loaded.
                                if (model == "*" || dd.ModelNum.ToUpper().StartsWith(model))
                                {
                                    // Found a drive model match, check the occurance count and date range.
                                    bool issue = false;
                                    ArrayList occurs = (ArrayList)dd.ChkConds[skAscAscq];
                                    // The defaults apply when the record lacks these keys.
                                    // Unboxing the null that Hashtable returns throws, and the
                                    // empty catch keeps the default. TimeSpan.MinValue means "no
                                    // time period".
                                    int occurances = 1;
                                    TimeSpan timePeriod = TimeSpan.MinValue;
                                    try
                                    {
                                        occurances = (int)issueEntry[ErrorProfile.KeyOccurrences];
                                    }
                                    catch { }
                                    try
                                    {
                                        timePeriod = (TimeSpan)issueEntry[ErrorProfile.KeyTimePeriod];
                                    }
                                    catch { }
                                    // Since && binds tighter than ||, this is true when the count
                                    // reaches the threshold with no time period set, or whenever
                                    // the threshold is 1.
                                    if (occurs.Count >= occurances && timePeriod == TimeSpan.MinValue || occurances == 1)
                                    {
                                        // A simple drive occurance count defines the failure profile.
                                        issue = true;
                                    }
                                    else
                                    {
                                        // Failure profile operates off a time analysis of occurances.
                                        int loopMax = occurs.Count - occurances + 1;
                                        for (int beginLoop = 0; beginLoop < loopMax; beginLoop++)
                                        {
                                            int endLoop = beginLoop + occurances - 1;
                                            if (endLoop < occurs.Count)
                                            {
                                                if ((DateTime)occurs[endLoop] < (DateTime)occurs[beginLoop] + timePeriod)
                                                {
                                                    issue = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    if (issue)
                                    {
                                        // A rule without Status or FailureType text yields null
                                        // here, because Hashtable returns null for a missing key.
                                        statusText = (string)issueEntry[ErrorProfile.KeyStatus];
                                        issueText = (string)issueEntry[ErrorProfile.KeyIssue];
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Loads the error profile data from a file.
        /// </summary>
        private void LoadFailureProfiles()
        {
            string ecText = string.Empty;
            ASCIIEncoding enc = new ASCIIEncoding();
            // This code expects the error profile text to be located in the same folder as the executable.
            string ecFile = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + ErrorProfile.ProfilesFileName1;
            if (File.Exists(ecFile))
            {
                _log.Message("Loading the text version of the error profile.");
                BinaryReader binFile = new BinaryReader(new FileStream(ecFile, FileMode.Open, FileAccess.Read, FileShare.Read));
                byte[] encBuffer = binFile.ReadBytes((int)binFile.BaseStream.Length);
                binFile.Close();
                ecText = enc.GetString(encBuffer);
            }
            else
            {
                // Swaps only the file name in the already-built path, keeping the same folder.
                ecFile = ecFile.Replace(ProfilesFileName1, ErrorProfile.ProfilesFileName2);
                if (File.Exists(ecFile))
                {
                    _log.Message("Loading the binary version of the error profile.");
                    BinaryReader binFile = new BinaryReader(new FileStream(ecFile, FileMode.Open, FileAccess.Read, FileShare.Read));
                    byte[] encBuffer = binFile.ReadBytes((int)binFile.BaseStream.Length);
                    binFile.Close();
                    NavCrypto crypt = new NavCrypto();
                    ecText = enc.GetString(crypt.Convert(encBuffer, ErrorProfile.GetPassPhrase()));
                }
                else
                {
                    _log.Message("No Error Profile file found.");
                }
            }

            // Splits a list value into items. Each item must be followed by a comma or a carriage
            // return, so the last item on a CRLF line is kept because the value group ends with
            // the \r. "A1, B2\r" gives "A1" and "B2".
            Regex reComma = new Regex(@"(?<value>.+?)(,\s*|\r)");
            // Three alternatives, tried in order: a number with a time unit, a value followed by a
            // '#' comment, and a plain value. The '#' is escaped because IgnorePatternWhitespace
            // treats a bare '#' as a pattern comment. Multiline lets ^ match at each line start. A
            // TimePeriod with no unit falls to the plain alternative and leaves units empty.
            Regex re = new Regex(
                              @"^\s*(?<tag>[a-zA-Z0-9]+):\s*(?<value>\d+)\s*(?<units>(?:month(?:s)*|day(?:s)*|d|hour(?:s)*|hr|h|minute(?:s)*|min|m|second(?:s)*)|sec|s)\s*|" +
                              @"^\s*(?<tag>[a-zA-Z0-9]+):\s*(?<value>.+)\s*\#+.*|" +
                              @"^\s*(?<tag>[a-zA-Z0-9]+):\s*(?<value>.+)\s*",
                              RegexOptions.IgnorePatternWhitespace | RegexOptions.Multiline);
            // Iterate though items in the failure profile looking for the Sk/Asc/Ascq list.
            Match m = re.Match(ecText);
            // Stays null until the first FailureType line, so tags that appear before it are
            // skipped.
            Hashtable record = null;
            while (m.Success)
            {
                // Tag matching is case-sensitive. Each line after a FailureType belongs to that
                // record until the next FailureType starts a new one.
                switch (m.Groups["tag"].Value)
                {
                    case ErrorProfile.KeyStatus:
                        if (record != null)
                        {
                            // Adding a second Status to the same record makes Hashtable.Add throw,
                            // which ends construction with an exception.
                            record.Add(m.Groups["tag"].Value.Trim(), m.Groups["value"].Value.Trim());
                        }
                        break;
                    case ErrorProfile.KeyIssue:
                        if (record != null)
                        {
                            // The previous record is finished before a new one begins.
                            AddRecord(record);  // Record already in progres, complete it.
                        }
                        // Begin a new record.
                        record = new Hashtable();
                        record.Add(m.Groups["tag"].Value.Trim(), m.Groups["value"].Value.Trim());
                        break;
                    case ErrorProfile.KeyModelList:
                        if (record != null)
                        {
                            ArrayList modelList = new ArrayList();
                            Match comma = reComma.Match(m.Groups["value"].Value);
                            while (comma.Success)
                            {
                                // List items are upper-cased to match the upper-cased model and
                                // code comparisons in LookupFailureProfile.
                                modelList.Add(comma.Groups["value"].Value.ToUpper());
                                comma = comma.NextMatch();
                            }
                            if (modelList.Count > 0)
                            {
                                record.Add(m.Groups["tag"].Value.Trim(), modelList);
                            }
                            else
                            {
                                _log.Message("Detected a drive model list with no entries decoded at offset {0}", m.Index);
                            }
                        }
                        break;
                    case ErrorProfile.KeyAscAscqList:
                        if (record != null)
                        {
                            ArrayList ascAscqList = new ArrayList();
                            Match comma = reComma.Match(m.Groups["value"].Value);
                            while (comma.Success)
                            {
                                ascAscqList.Add(comma.Groups["value"].Value.ToUpper());
                                comma = comma.NextMatch();
                            }
                            if (ascAscqList.Count > 0)
                            {
                                record.Add(m.Groups["tag"].Value.Trim(), ascAscqList);
                            }
                            else
                            {
                                _log.Message("Detected an Sk/Asc/Ascq list with no entries decoded at offset {0}", m.Index);
                            }
                        }
                        break;
                    case ErrorProfile.KeyOccurrences:
                        if (record != null)
                        {
                            try
                            {
                                // If the value does not parse, it is logged and the key is left
                                // out, so the lookup falls back to an occurrence count of 1.
                                int occurances = int.Parse(m.Groups["value"].Value.Trim());
                                record.Add(m.Groups["tag"].Value.Trim(), occurances);
                            }
                            catch
                            {
                                _log.Message("Error converting an occurances value to an integer at offset {0}", m.Index);
                            }
                        }
                        break;
                    case ErrorProfile.KeyTimePeriod:
                        if (record != null)
                        {
                            try
                            {
                                int amount = int.Parse(m.Groups["value"].Value.Trim());
                                TimeSpan timePeriod = TimeSpan.MinValue;
                                switch (m.Groups["units"].Value.ToLower())
                                {
                                    case "months":
                                    // A month counts as 30 days, so "2 months" becomes a 60-day
                                    // period.
                                    case "month": timePeriod = new TimeSpan(30 * amount, 0, 0, 0); break;
                                    case "days":
                                    case "day":
                                    case "d": timePeriod = new TimeSpan(amount, 0, 0, 0); break;
                                    case "hours":
                                    case "hour":
                                    case "hr":
                                    case "h":
                                    // An empty unit, from a TimePeriod written without one, is
                                    // read as hours.
                                    case "": timePeriod = new TimeSpan(amount, 0, 0); break;
                                    case "minutes":
                                    case "minute":
                                    case "min":
                                    case "m": timePeriod = new TimeSpan(0, amount, 0); break;
                                    case "seconds":
                                    case "second":
                                    case "sec":
                                    case "s": timePeriod = new TimeSpan(0, 0, amount); break;
                                    default:
                                        _log.Message("Error, unrecognized units '{0}' in time period at offset {1}", m.Groups["units"].Value, m.Index);
                                        break;
                                }
                                // An unrecognised unit leaves the MinValue sentinel, so no
                                // TimePeriod key is stored and the rule uses plain counting.
                                if (timePeriod != TimeSpan.MinValue)
                                {
                                    record.Add(m.Groups["tag"].Value.Trim(), timePeriod);
                                }
                            }
                            catch
                            {
                                _log.Message("Error converting a time period value to an integer at offset {0}", m.Index);
                            }
                        }
                        break;
                    default:
                        _log.Message("Error, unrecognized tag field at offset {0}", m.Index);
                        break;
                }
                m = m.NextMatch();
            }
            // Complete any final record.
            if (record != null)
            {
                // The last record has no following FailureType to close it, so it is added here.
                AddRecord(record);
            }
        }

        /// <summary>
        /// Creates both collections on first use. The rule's own code list becomes its key in
        /// _issues and its entry in _ascAscqList, so the two stay in step. A record without a code
        /// list is logged and dropped.
        /// </summary>
        private void AddRecord(Hashtable record)
        {
            if (this._issues == null || this._ascAscqList == null)
            {
                this._issues = new Hashtable();
                this._ascAscqList = new ArrayList();
            }
            if (record.ContainsKey(ErrorProfile.KeyAscAscqList))
            {
                ArrayList ascAscq = (ArrayList)record[ErrorProfile.KeyAscAscqList];
                record.Remove(ErrorProfile.KeyAscAscqList);
                this._issues.Add(ascAscq, record);        // Complete the record.
                this._ascAscqList.Add(ascAscq);
            }
            else
            {
                _log.Message("Internal Error; Adding an error profile with no Sk/Asc/Ascq entry.");
            }
        }

        /// <summary>
        /// Supplies the pass phrase used both to decrypt the encrypted profile and by
        /// SetDefaultPassPhrase.
        /// </summary>
        private static string GetPassPhrase()
        {
            return "PASS_PHRASE_PLACEHOLDER".Replace("!", "");
        }

        /// <summary>
        /// Set the encrypion object pass phrase to a default value.
        /// </summary>
        /// <param name="crypt"></param>
        public static void SetDefaultPassPhrase(NavCrypto crypt)
        {
            // Sets the phrase on the caller's NavCrypto instance, so it can work with the same
            // phrase as the profile loader.
            crypt.SetPassPhrase(GetPassPhrase());
        }

        #region class constants

        /// <summary>
        /// These tag names must appear in the profile file exactly as written, because the loader's
        /// switch compares them case-sensitively.
        /// </summary>
        public const string KeyIssue = "FailureType";
        public const string KeyStatus = "Status";
        public const string KeyModelList = "ModelList";
        public const string KeyAscAscqList = "SkAscAscqList";
        public const string KeyOccurrences = "Occurrences";
        public const string KeyTimePeriod = "TimePeriod";

        /// <summary>
        /// The text file is checked first; the encrypted file is read only when the text file is
        /// absent.
        /// </summary>
        private const string ProfilesFileName1 = "ErrorProfiles.txt";
        private const string ProfilesFileName2 = "ErrorProfiles.enc";

        #endregion

        #region local variables

        /// <summary>
        /// Stays null until AddRecord stores the first record; LookupFailureProfile checks for null
        /// before matching.
        /// </summary>
        private Hashtable _issues;
        private ArrayList _ascAscqList;
        private readonly Log _log;

        #endregion
    }

    // This object is used to simplify receiving drive statistic data.
    public class DriveData
    {
        /// <summary>
        /// Empty strings and DateTime.MinValue mean "not known" or "not seen". Analyze and
        /// LookupFailureProfile test against these values.
        /// </summary>
        public string ModelNum = string.Empty;
        public string SerialNum = string.Empty;
        public string FwVersion = string.Empty;
        public string LoopPair = string.Empty;
        public ArrayList Positions = new ArrayList();
        /// <summary>
        /// Maps each upper-cased code to an ArrayList of its event dates, in ascending order.
        /// </summary>
        public Hashtable ChkConds = new Hashtable();
        public DateTime AppearanceDate = DateTime.MinValue;
        public string AppearanceComments = string.Empty;
        public DateTime RemovalDate = DateTime.MinValue;
        public string RemovalComments = string.Empty;
    }
}
