/*
 * Flags virtual disks whose controller ownership changes ten or more times in one day, and reports
 * those events. VdiskOwnership.Analyze queries the event table for three ownership event codes in
 * time order and copies each row into an array laid out by VDiskColumns. It groups the arrays in
 * an OwnershipGroup by logical disk name, or by UUID when no name is found. ProcessCollection then
 * walks each group day by day, tags mastership-change entries with the preceding transition type,
 * and fills OwnershipCollection and Alert, which DisplayResult and SummaryReport read.
 * ProcessCollection must run after all AddToCollection calls, since it recreates both outputs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Text.RegularExpressions;

namespace NavAnalysis.Event.Virtualization
{
    class OwnershipGroup
    {
        /// <summary>
        /// Keyed by disk name or UUID. Each list keeps entries in the order they were added, which
        /// ProcessCollection relies on to see them in time order.
        /// </summary>
        private readonly SortedList<string, List<object[]>> _collection = new SortedList<string, List<object[]>>();

        /// <summary>
        /// Filled by ProcessCollection with the mastership-change entries from each day that
        /// reached the alert threshold; null until then.
        /// </summary>
        public List<object[]> OwnershipCollection {  get; private set; }
        /// <summary>
        /// Maps a disk key to the days, formatted yyyy-MMM-dd, on which that disk reached ten
        /// mastership changes; each day appears once.
        /// </summary>
        public SortedList<string, List<string>> Alert { get; private set; }

        public void AddToCollection(string uuid, object[] entry)
        {
            if (_collection.ContainsKey(uuid))
            {
                List<object[]> ownerships = _collection[uuid];
                ownerships.Add(entry);
            }
            else
            {
                List<object[]> firstOwnershipInCollection = new List<object[]> { entry };
                _collection.Add(uuid, firstOwnershipInCollection);
            }
        }
        /// <summary>
        /// Only disks with at least ten collected entries of any code are examined. For those,
        /// mastership-change entries are counted per day, and a day's entries are kept only when
        /// the count reaches ten. The latest ownership-transitioning Reason is copied into each
        /// following mastership-change entry, changing the shared arrays in place; this text
        /// carries across day boundaries within one disk.
        /// </summary>
        public void ProcessCollection(Hashtable controllerList)
        {
            OwnershipCollection = new List<object[]>();
            Alert = new SortedList<string, List<string>>();
            foreach (string uuid in _collection.Keys)
            {
                int implicitCount = 0;
                // Starting from MaxValue means the first entry either starts a new day or finds
                // the counters already at zero, so counting begins fresh either way.
                DateTime lastOwnershipTime = DateTime.MaxValue;
                List<object[]> ownerships = _collection[uuid];
                // Temp list to collect items in this block if Alert later
                List<object[]> collection4OneVdisk = new List<object[]>();
                bool alert = false;
                // Take action only if 10x events in this vdisk
                if (ownerships.Count >= 10)
                {
                    string transType = string.Empty;
                    foreach (object[] item in ownerships) // group by 1st UUID column, order by Date/Time asc will be presorted order
                    {
                        string eventCode = item[(int)VDiskColumns.Description].ToString();
                        eventCode = eventCode.Split(';')[0].Trim();
                        // The stored Date/Time is text, so it is parsed here with the current
                        // culture. The day check below compares only DayOfYear, so two days a year
                        // apart with the same day number count as one day.
                        DateTime currentOwnerTime = Convert.ToDateTime(item[(int)VDiskColumns.DateTime]);
                        // Find and add missing controller of mirrored disk, note we lost one from the SELECT query in the parent routine
                        FindController(item);
                        // Check if different day
                        if (lastOwnershipTime.DayOfYear != currentOwnerTime.DayOfYear)
                        {
                            // On a new day the count restarts. The previous day's block is kept
                            // only if it reached the threshold; otherwise it is dropped.
                            implicitCount = 0;
                            // Finish the Alert block
                            if (alert) {
                                OwnershipCollection.AddRange(collection4OneVdisk);
                                alert = false;
                            }
                            // Flush collection
                            collection4OneVdisk.Clear();
                        }
                        // Save the current value for check
                        lastOwnershipTime = currentOwnerTime;
                        // Codes are compared as exact lowercase text against the first
                        // ';'-separated part of Description.
                        if (eventCode == "4207001b")
                        {
                            transType = item[(int)VDiskColumns.Reason].ToString();
                        }
                        else if (eventCode == "0310001f")
                        {
                            // Save point--Count up then save
                            implicitCount++;
                            // Reason becomes the latest transition text only if it mentions
                            // explicit or implicit, e.g. "implicit transition" is kept. Empty or
                            // other text becomes "Unknown".
                            item[(int)VDiskColumns.Reason] = transType.IndexOf("explicit", StringComparison.CurrentCultureIgnoreCase) != -1 ||
                                transType.IndexOf("implicit", StringComparison.CurrentCultureIgnoreCase) != -1 ? transType : "Unknown";
                            collection4OneVdisk.Add(item);
                        }
                        // Once the count reaches ten, this runs for each later entry that day too,
                        // keeping alert set. The date is added to Alert only the first time.
                        if (implicitCount >= 10)
                        {
                            string date = currentOwnerTime.ToString("yyyy-MMM-dd");
                            if (!Alert.ContainsKey(uuid))
                            {
                                List<string> dates = new List<string> { date };
                                Alert.Add(uuid, dates);
                            }
                            else if (!Alert[uuid].Contains(date))
                                Alert[uuid].Add(date);
                            alert = true;
                        }
                    }
                    // Save the rest of block in collection4OneVdisk
                    if (alert)
                        OwnershipCollection.AddRange(collection4OneVdisk);
                }
            }
        }

        /// <summary>
        /// Overwrites OwningController with the last four characters of the "Current Controller" text, only
        /// when that text is exactly sixteen characters.
        /// </summary>
        private void FindController(object[] currentEntry)
        {
            // UUID, D ate,Event Code,Entity
            string history = currentEntry[(int)VDiskColumns.Extra].ToString();
            // Current Controller: Ctl A (2015-01-29 11:34:25.172);
            Match match = Regex.Match(history, @"Current Controller:\s*(?<currcontroller>.*?);", RegexOptions.IgnoreCase);
            // The lazy group stops at the first ';' after the label, ignoring case. Without a
            // match, OwningController keeps its current value.
            if (match.Success)
            {
                // Should be 16 characters; do the tail trim later
                string currentController = match.Groups["currcontroller"].Value.Trim();
                if (currentController.Length == 16)
                {
                    // Tail trim
                    currentEntry[(int)VDiskColumns.OwningController] = currentController.Substring(currentController.Length-4);
                }
            }
        }
    }

    class VdiskOwnership: AnalysisReportBaseClass
    {
        /// <summary>
        /// Values are the event codes as numbers. Analyze formats each one as eight uppercase hex
        /// digits for the query's IN list, e.g. MastershipChanged gives "0310001F".
        /// </summary>
        enum VDiskEvent
        {
            MastershipChanged = 0x0310001F,
            OwnershipTransitioning = 0x4207001B,
            OwnershipTransitionSucceeded = 0x420B001B,
        }

        public const string routineName = "Virtual Disk Thrashing";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Virtualization;
        public override string RoutineName
        {
            get { return routineName; }
        }
        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.Virtualization; }
        }

        private OwnershipGroup _ownership;

        public override bool Analyze(ref AnalysisParameters args)
        {
            _ownership = new OwnershipGroup();
            StringBuilder sqlQuery = new StringBuilder();
            sqlQuery.AppendFormat("SELECT * from {0} WHERE [{1}] in (",
                 args.eventTable, "Event Code");
            Array vdiskEvents = Enum.GetValues(typeof(VDiskEvent));
            for (int ctr = 0; ctr < vdiskEvents.Length; ctr++)
            {
                string eventCode = ((VDiskEvent)vdiskEvents.GetValue(ctr)).ToString("X");
                sqlQuery.AppendFormat("\"{0}\",", eventCode);
            }
            // Removes the comma after the last code before the IN list is closed.
            sqlQuery.Remove(sqlQuery.Length - 1, 1);
            // Ordering by ticks and then sequence number gives the time order that OwnershipGroup
            // relies on when it walks each disk's entries.
            sqlQuery.AppendFormat(") order by [{0}], [{1}]", 
                "Date/Time Ticks", 
                "Seq #");
            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sqlQuery.ToString());
            if (reader == null)
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            // An empty result still counts as a successful run: a text-only summary is returned
            // and no grid is shown.
            if (!reader.HasRows)
            {
                args.displayAsGrid = false;
                StringBuilder noEvents = new StringBuilder(100);
                noEvents.AppendFormat("{0} Summary:\r\n", routineName);
                noEvents.Append ("  No events found.\r\n");                
                args.status = "Analysis completed successfully.";
                args.results = noEvents.ToString();
                return true;
            }
            // Add col names to a hashtable for checking later
            Hashtable columnNameList = new Hashtable(reader.FieldCount);
            // Duplicate field names are added once, so a lookup by name can tell whether each
            // VDiskColumns field exists in this table.
            for (int ctr = 0; ctr < reader.FieldCount; ctr++)
            {
                if (!columnNameList.ContainsKey(reader.GetName(ctr)))
                    columnNameList.Add(reader.GetName(ctr), null);
            }
            // The array variable is reused to hold VDiskColumns values; from here on its positions
            // are column indices, not event codes.
            vdiskEvents = Enum.GetValues(typeof(VDiskColumns));
            Hashtable ldNameList = new Hashtable();
            // Maps UUIDs to logical disk entries; if this table cannot be built, the analysis
            // stops and returns false.
            if (!VDiskReport.BuildScvdLdTable(ref args, ref ldNameList))
                return false;
            Hashtable controllerList = new Hashtable();
            while (reader.Read())
            {
                // Get value of the current event
                object[] columns = new object[vdiskEvents.Length];
                // Fields not present in the table stay null in the array.
                for (int ctr = 0; ctr < vdiskEvents.Length; ctr++)
                {
                    string headerText = AnalysisHelpers.GetEnumDesc((VDiskColumns)vdiskEvents.GetValue(ctr));
                    if (columnNameList.ContainsKey(headerText))
                    {
                        columns[ctr] = reader[headerText].ToString().Trim();
                    }
                    // Only the first four characters of the Controller text are recorded, once
                    // each, in controllerList, which is passed to ProcessCollection.
                    if (headerText == "Controller")
                    {
                        // save only master controller; eg.[Ctl A (2015-02-10 10:15:17.352); Ctl B (2015-02-10 10:15:17.352)]
                        string controller = reader[headerText].ToString().Trim().Substring(0, 4);
                        if (!controllerList.ContainsKey(controller))
                            controllerList.Add(controller, null);
                    }
                }
                // First col - UUID:
                string logicalDiskName = string.Empty;
                string uuid = string.Empty;
                VDiskReport.FindScvdDisk(reader, ref uuid);
                // A UUID found in ldNameList uses that entry's LogicalDiskEntry. Otherwise a name
                // is looked up from the row, and the UUID is used when both give nothing. The same
                // value fills the UUID column and serves as the grouping key.
                if (ldNameList.Contains(uuid))
                    logicalDiskName = ((ScvdLdTable)ldNameList[uuid]).LogicalDiskEntry;
                else
                    VDiskReport.FindLogicalDisk(reader, ref logicalDiskName);
                columns[(uint)VDiskColumns.UUID] = string.IsNullOrEmpty(logicalDiskName) ? uuid : logicalDiskName;
                // Timeline holds only the date, formatted yyyy-MMM-dd, so the grid can group one
                // day's events together.
                DateTime time = (DateTime)reader["Date/Time"];
                // Second column - need to take off time for grouping
                columns[(uint)VDiskColumns.Timeline] = time.ToString("yyyy-MMM-dd");
                _ownership.AddToCollection(string.IsNullOrEmpty(logicalDiskName) ? uuid : logicalDiskName, columns);
            }
            reader.Close();
            // Processing happens only after every row is grouped, because the per-day counts need
            // each disk's full list.
            _ownership.ProcessCollection(controllerList);
            // The grid is built only when some day crossed the threshold; the summary is written
            // either way.
            if (_ownership.OwnershipCollection.Count > 0)
                DisplayResult(args, _ownership.OwnershipCollection);
            SummaryReport(args, _ownership.Alert);
            return true;
        }

        /// <summary>
        /// Builds a grid grouped by disk and then day, with one column per VDiskColumns member in
        /// enum order, so each row array from Analyze can be added unchanged. Seq #, Controller and
        /// Extra stay in the table but are hidden.
        /// </summary>
        private static void DisplayResult(AnalysisParameters args, IEnumerable<object[]> rows)
        {
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;
            args.columnNamesForGrouping = new string[2];
            args.columnNamesForGrouping[0] = AnalysisHelpers.GetEnumDesc(VDiskColumns.UUID);
            args.columnNamesForGrouping[1] = AnalysisHelpers.GetEnumDesc(VDiskColumns.Timeline);
            args.columnNameForCounting = "Trans Type";
            args.ds.DataSetName = string.Format("Analysis: {0}", routineName);
            DataTable eventDataTable = args.ds.Tables.Add(routineName);
            Array columns = Enum.GetValues(typeof(VDiskColumns));
            for (int ctr = 0; ctr < columns.Length; ctr++)
            {
                // Grid column types follow enum positions: DateTime is a DateTime, SeqNo an int, Reason is renamed
                // "Trans Type", the rest are strings.
                if (ctr == (int)VDiskColumns.Reason)
                    eventDataTable.Columns.Add("Trans Type", typeof(string));
                else
                {
                    Type columnType = ctr == (int)VDiskColumns.DateTime ? typeof(DateTime) : (ctr == (int)VDiskColumns.SeqNo ? typeof(int) : typeof(string));
                    eventDataTable.Columns.Add(AnalysisHelpers.GetEnumDesc((VDiskColumns)ctr), columnType);
                }
            }
            foreach (object[] item in rows)
            {
                eventDataTable.Rows.Add(item);
            }
            // These lookups go by column name, so they depend on GetEnumDesc returning exactly
            // these texts for the matching members.
            eventDataTable.Columns["Seq #"].ColumnMapping = MappingType.Hidden;
            eventDataTable.Columns["Controller"].ColumnMapping = MappingType.Hidden;
            eventDataTable.Columns["Extra"].ColumnMapping = MappingType.Hidden;
        }

        /// <summary>
        /// Writes the number of disks in Alert with the noun and verb matched to it, e.g. 1 gives
        /// "1 virtual disk has" and 3 gives "3 virtual disks have". The dates themselves are not
        /// listed.
        /// </summary>
        private static void SummaryReport(AnalysisParameters args, SortedList<string, List<string>> alerts)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} Analysis Summary:\r\n", routineName);
            if (alerts.Count > 0)
            {
                sb.AppendFormat("    {0} virtual disk{1} repeatedly changed controller ownership 10x or more in a day.\r\n",
                    alerts.Count, alerts.Count>1 ? "s have" : " has" );
            }
            else
            {
                // AppendLine adds its own line break after the text's "\r\n", which leaves a blank
                // line.
                sb.AppendLine("    No virtual disks have repeatedly changed controller ownership in a day (10x or more).\r\n");
            }
            args.results = sb.ToString();
        }
    }
}
