namespace NavAnalysis.Event.Virtualization
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Data;
    using System.Data.OleDb;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Class displays all "Virtualization Disk Group" events in a chronological order
    /// </summary>
    public class DiskGroupEvents : AnalysisReportBaseClass
    {
        #region "Constants"
        /// <summary>
        /// String to identify this analysis procedure
        /// </summary>
        public const string routineName = "Disk Group Events";

        /// <summary>
        /// The analysis event category
        /// </summary>
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Virtualization;

        // These are expected to be exact matches on the event code column in the database
        private const string EventCodeMmosNoSpace = "0709b515";
        /// <summary>
        /// Event codes are compared after Trim and ToLower, so each constant must stay lower case
        /// or it will never match.
        /// </summary>
        private const string EventCodeQuorumChange = "090d0005";
        private const string EventCodeMdcsNoSpace = "0b01b515";
        private const string EventCodeDrlrNoSpace = "0c09620c";

        // The column name in the in-memory table
        private const string ColumnDiskGroup = "Disk Group";
        // The value to use when the event cannot be associated with a disk group
        private const string UNKNOWN_DISK_GROUP = "Unknown";
        #endregion
        #region "Class fields"
        /// <summary>
        /// The three counters are recomputed by DisplayDiskGroupEvents on each run, and the summary
        /// reads them right after that call.
        /// </summary>
        private int cvDiskGroupCnt;
        private int cvDgEventsCnt;
        private int cvAlertEventsCnt;

        // Columns read from the database; The database can have more columns, but
        // we choose not to display everything here.
        private readonly string[] dbColumns =
        {
            "Event Code",
            "Date/Time",
            "Seq #",
            "Description",
            "WWID",
            "Position",
            "Reason",
            "Extra",
            "Alerts",
        };

        /// <summary>
        /// This holds only the codes whose events are kept when no disk group uuid is found in
        /// them; other unmatched events are dropped.
        /// </summary>
        private readonly StringCollection cvEventCodes = new StringCollection();
        #endregion
        #region "Class constructors"
        /// <summary>
        /// Class constructor
        /// </summary>
        public DiskGroupEvents()
            : base()
        {
            // Create list of event codes for which we want to output events that
            // cannot be associated with a disk group.
            cvEventCodes.Add(EventCodeMmosNoSpace);
            // StringCollection.Contains is case sensitive, so these entries must match the
            // lower-cased event code exactly.
            cvEventCodes.Add(EventCodeQuorumChange);
            cvEventCodes.Add(EventCodeMdcsNoSpace);
            cvEventCodes.Add(EventCodeDrlrNoSpace);
        }
        #endregion
        #region "Class properties"
        /// <summary>
        /// Name of routine
        /// </summary>
        public override string RoutineName
        {
            // Returns the same text that prefixes every summary line.
            get { return routineName; }
        }

        /// <summary>
        /// Analysis category.
        /// </summary>
        public override Analysis.AnalysisCategory RoutineCategory
        {
            // This must stay equal to routineCategory; the two are kept separately.
            get { return Analysis.AnalysisCategory.Virtualization; }
        }
        #endregion
        #region "Class methods"
        /// <summary>
        /// Analysis routine instance to analyze logged events
        /// </summary>
        /// <param name="args">AnalysisParameters object reference</param>
        /// <returns>Status of the analysis procedure</returns>
        public override bool Analyze(ref AnalysisParameters args)
        {
            // Initialize default values
            args.results = string.Empty;
            // Results and status are cleared first, so an early return never shows output from an
            // earlier run.
            args.status = string.Empty;
            args.displayAsGrid = false;

            // Get the desired columns for the SELECT statement
            StringBuilder sb = new StringBuilder("SELECT ");
            // The columns are bracketed because names such as "Seq #" and "Date/Time" hold spaces
            // and symbols.
            foreach (string columnName in dbColumns)
            {
                // A comma goes in only when something is already bracketed, so the first column
                // gets none and "SELECT [Event Code],[Date/Time]" results.
                if (sb.ToString().EndsWith("]"))
                    sb.Append(',');

                sb.AppendFormat("[{0}]", columnName);
            }

            // Specify the event table from main screen
            sb.AppendFormat(" FROM {0}", args.eventTable);

            // Get a reader for the table
            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sb.ToString());
            // A null reader is the data layer's failure signal; its status text is passed on to
            // the caller.
            if (reader is null)
            {
                // Most likely cause is memory allocation
                args.results = string.Format("{0} Summary:\r\n  Error collecting data.\r\n", routineName);
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            // The local reader will not get populated unless there is any valid data
            if (!reader.HasRows)
            {
                // An empty table counts as a successful analysis, not as an error.
                args.results = string.Format("{0} Summary:\r\n  No events found.\r\n", routineName);
                args.status = AnalysisReportBaseClass.analysisSuccess;
                return true;
            }

            // Create tables to hold event data. First we'll put everything in attachedEvents.
            // At the end, we'll check for any disk group events that could not be associcated
            // with a disk group and handle them separately.
            DgEventsList attachedEvents = new DgEventsList();
            // Events with no disk group are held here until every row is read, because the uuid
            // that links them may show up in a later row.
            DgEventsList unattachedEvents = new DgEventsList();
            // This maps a non-disk-group uuid to the first disk group uuid seen with it in one
            // event, and a later event overwrites an earlier mapping.
            Hashtable knownDgUuids = new Hashtable();

            // Go thru all entries
            while (reader.Read())
            {
                // Get the important data that we need
                string eventCode = ((string)reader["Event Code"]).Trim().ToLower();
                // The casts assume these columns are never DBNull; only Alerts is checked for
                // null.
                DateTime eventTime = (DateTime)reader["Date/Time"];
                int seqNum = (int)reader["Seq #"];
                string desc = (string)reader["Description"];
                string wwid = (string)reader["WWID"];
                string position = (string)reader["Position"];
                string reason = (string)reader["Reason"];
                string extra = (string)reader["Extra"];
                // A null alert becomes an empty string, so the alert count can use IsNullOrEmpty.
                string alert = (reader["Alerts"] == DBNull.Value) ? string.Empty : (string)reader["Alerts"];

                // Identify uuids found in this event. Each event can have multiple uuids.
                IdentifyUuids(
                    wwid, extra,
                    out StringCollection diskGroupUuidList,
                    out StringCollection othersUuidList);

                // Identify known disk group uuids and store them in the hashtable so
                // that we can associate unknown uuids found in disk group events with
                // a known disk group.
                if (diskGroupUuidList.Count > 0 && othersUuidList.Count > 0)
                {
                    // Each other uuid is tied only to the first disk group, even when one event
                    // names several.
                    foreach (string uuid in othersUuidList)
                        knownDgUuids[uuid] = diskGroupUuidList[0];  // One uuid, per disk group
                }

                // Add all the disk group uuids into the list of disk group events.
                if (diskGroupUuidList.Count > 0)
                {
                    // An event that names two disk groups is added once for each, so it is listed
                    // under both groups.
                    foreach (string diskGroupUuid in diskGroupUuidList)
                        attachedEvents.Add(diskGroupUuid, eventCode, eventTime, seqNum, desc, position, reason, extra, alert);
                }

                // If the event cannot be associated with a disk group, add it to the
                // list a disk group events that cannot be associated with a disk group.
                // We need to check for disk group association at the end, after we've
                // collected all the event data.
                if (diskGroupUuidList.Count == 0 && cvEventCodes.Contains(eventCode))
                    unattachedEvents.Add(UNKNOWN_DISK_GROUP, eventCode, eventTime, seqNum, desc, position, reason, extra, alert);

            }

            // Close the database reader
            reader.Close();

            // Go thru the unattached events one at a time, associate it with a disk group and add it to attachedEvents
            // If we cannot associate an event with a disk group it is added with the unknown disk group
            for (int index = 0; index < unattachedEvents.Count; ++index)
            {
                // Retrieve the values from the unattached event
                unattachedEvents.Retrieve(index,
                    out string diskGroupUuid,
                    out string eventCode,
                    out DateTime eventTime,
                    out int seqNum,
                    out string desc,
                    out string position,
                    out string reason,
                    out string extra,
                    out string alert);

                // Identify other uuids found in this unattached event's extra data field.
                IdentifyUuids(string.Empty, extra,
                    out StringCollection diskGroupUuidList,
                    out StringCollection othersUuidList);

                // Go thru all uuids found in the event, see if it matches one of the known disk group uuids
                // from attachedEvents. Use the disk group name from attachedEvents
                diskGroupUuid = null;
                // The first other uuid with a known disk group wins, and the remaining uuids are
                // not checked.
                foreach (string uuid in othersUuidList)
                {
                    // A Hashtable returns null for a missing key, and that null is what marks "not
                    // found" here.
                    diskGroupUuid = (string)knownDgUuids[uuid];
                    if (diskGroupUuid != null)
                    {
                        // Add it to the attached events
                        attachedEvents.Add(
                            diskGroupUuid,
                            eventCode,
                            eventTime,
                            seqNum,
                            desc,
                            position,
                            reason,
                            extra,
                            alert);

                        // No need to check the rest
                        break;
                    }
                }

                // diskGroupUuid is still null here only when no uuid matched, including when the
                // event has no other uuids.
                if (diskGroupUuid is null)
                {
                    // We didn't find a corresponding disk group.  Add it with the unknown disk group.
                    attachedEvents.Add(
                        UNKNOWN_DISK_GROUP,
                        eventCode,
                        eventTime,
                        seqNum,
                        desc,
                        position,
                        reason,
                        extra,
                        alert);
                }
            }

            // Sorting makes it easier to display the rows in the chronological order
            attachedEvents.Sort();

            // Now display the table
            if (attachedEvents.Count == 0)
            {
                // It is possible to end up with an empty list here. Typically when
                // filters are enabled during table creation.
                args.results = string.Format("{0} Summary:\r\n  No events found.\r\n", routineName);
                // This is reached when every row was read but none of them was a disk group event
                // or one of the listed codes.
                args.status = AnalysisReportBaseClass.analysisSuccess;
                return true;
            }
            // The counters in the summary below are set only by this call, so it must run before
            // the summary is built.
            DisplayDiskGroupEvents(args, attachedEvents);

            // Generate analysis summary to be displayed in the UI
            args.results = string.Format("{0} Summary:\r\n", routineName);
            // An "s" is added for every count except 1, so 0 reads as "0 unique disk groups".
            args.results += string.Format("  {0} unique disk group{1} found.\r\n", cvDiskGroupCnt, (cvDiskGroupCnt != 1) ? "s" : "");
            args.results += string.Format("  {0} 'disk group' event{1} found.\r\n", cvDgEventsCnt, (cvDgEventsCnt != 1) ? "s" : "");
            args.results += string.Format("  {0} 'alert' event{1} found.\r\n", cvAlertEventsCnt, (cvAlertEventsCnt != 1) ? "s" : "");
            args.status = AnalysisReportBaseClass.analysisSuccess;
            return true;
        }

        /// <summary>
        /// Method handles displaying data from "events" array in the UI.
        /// </summary>
        /// <param name="args">AnalysisParameters object reference</param>
        /// <param name="eventsList">The table containing the disk group events</param>
        private void DisplayDiskGroupEvents(AnalysisParameters args, DgEventsList eventsList)
        {
            // Inform the caller, analysis module has output in table format
            args.displayAsGrid = true;

            // This indicates whether the UI should default to grouping rows
            args.displayGridInGroupBy = true;

            // This indicates whether the UI should default to expanding rows by Group
            args.displayGridGroupExpanded = false;

            // This indicates the number of levels to expand by default when grouping rows
            args.displayGridGroupExpandLevel = -1;

            // Initialize the name of the grouping key (Name of the grouping column to create).
            // This is the name presented to the user in the GroupBy dropdown.
            // This can also support grouping by multiple keys at once.
            args.columnNamesForGrouping = new string[1];
            // The grouping column must match the column name used in the table below.
            args.columnNamesForGrouping[0] = ColumnDiskGroup;

            // Initialize column name to be sorted by default
            // This can also support sorting by multiple columns at once
            // Note: We have already sorted the response after it was added (but doesn't hurt to enable this by default)
            args.columnNameForSorting = "Date/Time, Seq #";

            // Initialize column name to be indexed by default
            args.columnNameForIndexing = string.Empty;

            // Initialize column name to be used in footer status row if needed (Count Column)
            args.columnNameForCounting = "Seq #";

            // Add a new table to AnalysisResult.ds. This is used to display table data on the UI in Analyze Data Mode
            args.ds.DataSetName = $"Analysis: {routineName}";

            // Declare a new datatable
            DataTable table = args.ds.Tables.Add(routineName);

            // Add columns
            table.Columns.Add(ColumnDiskGroup, typeof(string));
            // The WWID column is read from the database but not shown; it is used only to find
            // uuids.
            table.Columns.Add("Event Code", typeof(string));
            table.Columns.Add("Date/Time", typeof(DateTime));
            table.Columns.Add("Seq #", typeof(Int32));
            table.Columns.Add("Description", typeof(string));
            table.Columns.Add("Position", typeof(string));
            table.Columns.Add("Reason", typeof(string));
            table.Columns.Add("Extra", typeof(string));
            table.Columns.Add("Alerts", typeof(string));

            // The counters are reset on each call, so running the instance again does not add to
            // old totals.
            cvDiskGroupCnt = 0;
            cvAlertEventsCnt = 0;
            cvDgEventsCnt = 0;
            // The "Unknown" group is counted as one of the unique disk groups whenever it has
            // events.
            StringCollection dgUuids = new StringCollection();

            // The list is already sorted by disk group, time and sequence number, so rows go in
            // that order.
            for (int index = 0; index < eventsList.Count; ++index)
            {
                // Retrieve data, using the current index
                eventsList.Retrieve(index,
                    out string sDiskGroup,
                    out string sEventCode,
                    out DateTime dtEventTime,
                    out int iSequenceNum,
                    out string sDescription,
                    out string sPosition,
                    out string sReason,
                    out string sExtra,
                    out string sAlert);

                // Fill sqlTable datatable with the new values
                DataRow dRow = table.NewRow();
                // This holds a disk group uuid or "Unknown", not a readable name.
                dRow[ColumnDiskGroup] = sDiskGroup;
                dRow["Event Code"] = sEventCode;
                dRow["Date/Time"] = dtEventTime;
                dRow["Seq #"] = iSequenceNum;
                dRow["Description"] = sDescription;
                dRow["Position"] = sPosition;
                dRow["Reason"] = sReason;
                dRow["Extra"] = sExtra;
                dRow["Alerts"] = sAlert;
                table.Rows.Add(dRow);

                // StringCollection.Contains is a linear search, so the cost grows with events
                // times groups.
                if (!dgUuids.Contains(sDiskGroup))
                    dgUuids.Add(sDiskGroup);

                // This counts rows, so an event filed under two disk groups is counted twice.
                cvDgEventsCnt++;
                // Only alerts that are neither null nor empty are counted.
                if (!string.IsNullOrEmpty(sAlert))
                    cvAlertEventsCnt++;
            }

            // This is the number of distinct disk group values, including "Unknown".
            cvDiskGroupCnt = dgUuids.Count;
        }

        /// <summary>
        /// Identify the uuids that we know correspond to virtualization disk groups and
        /// collect any other uuids that we find. Each event line can have multiple uuids
        /// because we need to look at both the wwid field and the extra field.
        /// 
        /// Virtualization disk group uuids can easily be identified in the data because
        /// they follow the keyword "disk group:". Even if this keyword is not in the text
        /// and we find a message that contains a uuid, we can identify these because the
        /// last 4 hex digits represent the virtual bay number with 0x0100 as the base
        /// address (i.e. 0x0100 to 0x01ff)
        /// 
        /// Uuids that cannot be identified as a virtualization disk group are returned
        /// separately so that the caller can correlate them with known disk groups.
        /// </summary>
        /// <param name="sWwid">The event's wwid field</param>
        /// <param name="sExtra">The event's extra field</param>
        /// <param name="scDiskGroupList">Output string containing all the disk group uuids. This is expected to contain only one disk group uuid but returns a collection just in case.</param>
        /// <param name="scOthersList">Output string containing all other uuids</param>
        private static void IdentifyUuids(string sWwid, string sExtra, out StringCollection scDiskGroupList, out StringCollection scOthersList)
        {
            // The input is lower-cased before the search, so this keyword must stay lower case.
            const string KEYWORD_DISK_GROUP = "disk group:";

            // Both lists are created even when the input holds no uuids, so callers can read Count
            // without a null check.
            scDiskGroupList = new StringCollection(); // list of all "disk group" uuids
            // A uuid that matches the keyword and the bay rule is added only once, because both
            // paths check Contains.
            scOthersList = new StringCollection(); // list of other uuids

            // Combine the wwid and extra fields
            string input = $"wwid: {sWwid.Trim()};{sExtra}".ToLower();

            // The wwid field will show up like this: "wwid: 500000e1f4e3cd00"
            // The extra field could have lots of stuff but a typical example is:
            // " [ event code:0x09, wwid:02060000312f9286, rep wwid:2002007011731007, Local rep wwid: 5000c5002633f076, user data length:0x00000058, local controller nickname:0xd137, remote controller nickname:0xe136, event modifier:0x0001, error count:0x0001, error handling options:0x02, error id:0x0302, fru primary location info:0:0-6f-c0:0x, fru additional location info:00020000 00000000 00000000 00000000 00000000 00000000, description string:QUIESCE_STATE_CHANGE, state:0x72  ------ PEND_QUIESCE Normal State, p1 virtual disk group:0x24b9cc755ea35abc0c9741ae0000a12d, Client UUID:b95ccca61f8f8f1c000000000cb141ae, p1 value:0x00000004, p2 virtual disk group:0x24b9cc755ea35abc0c9741ae0000a12d, p2 value:0x00000004, p3 virtual disk group:0x24b9cc755ea35abc0c9741ae0000a12d, p3 value:0x00000004 ]"

            // Split the input using the ; separator
            string[] parts = input.Split(';');

            // First identify uuids with known texts
            foreach (string part in parts)
            {
                // Does it contain the expected text?
                int index = part.IndexOf(KEYWORD_DISK_GROUP);
                // Any text after the keyword up to the next ';' counts as the uuid, with no length
                // or hex check.
                if (index == -1)
                    continue;

                // Retreive the uuid from this text
                string uuid = part.Substring(index + KEYWORD_DISK_GROUP.Length).Trim();

                // Add this to the disk group list
                if (!scDiskGroupList.Contains(uuid))
                    scDiskGroupList.Add(uuid);
            }

            // Now identify uuids in events logged on versions prior to 4.x

            // This matches 16 or more lower case hex digits following a colon and optional white space
            Regex reRaw = new Regex(@":\s*(?<uuid>[0-9a-f]{16,})");

            // Look for exact match
            for (Match match = reRaw.Match(input); match.Success; match = match.NextMatch())
            {
                // In the unattached pass the wwid is empty, so "wwid: " has no value after it and
                // only the extra field yields matches.
                string uuid = match.Groups["uuid"].ToString();

                // Only 32-char uuids are considered here; the disk group nick name is 32 chars.
                if (uuid.Length == 32)
                {
                    // Extract the last 4 hex digits from the uuid
                    string bayDigits = uuid.Substring(uuid.Length - 4);
                    // The last 4 hex digits are read as the bay, so a uuid ending "0000a12d" gives
                    // 0xa12d and is not a disk group.
                    UInt32 vbayNumber = Convert.ToUInt32(bayDigits, 16);

                    // Virtual bay 0 will show up as 0x0100; 
                    // Virtual bay 255 will end as 0x01FF
                    if ((vbayNumber >= 0x100) && (vbayNumber <= 0x1ff))
                    {
                        // This is a disk group uuid. Add this to the disk group list
                        if (!scDiskGroupList.Contains(uuid))
                            scDiskGroupList.Add(uuid);
                    }
                    else
                    {
                        // Unknown bay number. This is any other thing we don't know how to interpret
                        // This could be a drive serial number or any other random string
                        if (!scOthersList.Contains(uuid))
                            scOthersList.Add(uuid);
                    }
                }
            }
        }
        #endregion
        #region "Internal class definitions"
        /// <summary>
        /// Define a class to hold a disk group event.
        /// No other restriction - public read access to its properties.
        /// </summary>
        internal class DgEvent
        {
            // All instances are assigned to read only fields at time of creation
            private readonly string cvDiskGroup;
            /// <summary>
            /// Each event is immutable once built, so sorting reorders references and changes no
            /// values.
            /// </summary>
            private readonly string cvEventCode;
            private readonly DateTime cvEventTime;
            private readonly int cvSequenceNum;
            private readonly string cvDescription;
            private readonly string cvPosition;
            private readonly string cvReason;
            private readonly string cvExtra;
            private readonly string cvAlert;

            /// <summary>
            /// Class constructor
            /// </summary>
            /// <param name="sDiskGroup">Disk Group</param>
            /// <param name="sEventCode">Event Code</param>
            /// <param name="dtEventTime">Event Time</param>
            /// <param name="iSequenceNum">Sequence Number</param>
            /// <param name="sDescription">Description</param>
            /// <param name="sPosition">Position</param>
            /// <param name="sReason">Reason</param>
            /// <param name="sExtra">Extra</param>
            /// <param name="sAlert">Alert</param>
            public DgEvent(string sDiskGroup, string sEventCode, DateTime dtEventTime, int iSequenceNum, string sDescription, string sPosition, string sReason, string sExtra, string sAlert)
            {
                // Null values are stored as given; the comparer is the only place that reads
                // DiskGroup for order.
                this.cvDiskGroup = sDiskGroup;
                this.cvEventCode = sEventCode;
                this.cvEventTime = dtEventTime;
                this.cvSequenceNum = iSequenceNum;
                this.cvDescription = sDescription;
                this.cvPosition = sPosition;
                this.cvReason = sReason;
                this.cvExtra = sExtra;
                this.cvAlert = sAlert;
            }

            /// <summary>
            /// Get the Disk Group uuid
            /// </summary>
            public string DiskGroup { get { return cvDiskGroup; } }

            /// <summary>
            /// Get the event code
            /// </summary>
            public string EventCode { get { return cvEventCode; } }

            /// <summary>
            /// Get the event time
            /// </summary>
            public DateTime EventTime { get { return cvEventTime; } }

            /// <summary>
            /// Get the sequence number
            /// </summary>
            public int SequenceNum { get { return cvSequenceNum; } }

            /// <summary>
            /// Get the description text
            /// </summary>
            public string Description { get { return cvDescription; } }

            /// <summary>
            /// Get the position text
            /// </summary>
            public string Position { get { return cvPosition; } }

            /// <summary>
            /// Get the reason text
            /// </summary>
            public string Reason { get { return cvReason; } }

            /// <summary>
            /// Get the extra text
            /// </summary>
            public string Extra { get { return cvExtra; } }

            /// <summary>
            /// Get the alert text
            /// </summary>
            public string Alert { get { return cvAlert; } }
        }

        /// <summary>
        /// Define a class that implements Compare method to be used with sort()
        /// </summary>
        internal class DgEventComparer : IComparer<DgEvent>
        {
            /// <summary>
            /// Implement the Compare() from IComparer<>.
            /// </summary>
            /// <param name="dgA">Disk Group Event A</param>
            /// <param name="dgB">Disk Group Event B</param>
            /// <returns>1 if A should sort after B, -1 if A should sort before B, 0 if equal</returns>
            public int Compare(DgEvent dgA, DgEvent dgB)
            {
                // string.Compare here depends on culture, so the order of disk groups can vary
                // between cultures.
                int result = string.Compare(dgA.DiskGroup, dgB.DiskGroup);
                if (result == 0)
                {
                    // Events with the same time are ordered by sequence number next.
                    result = DateTime.Compare(dgA.EventTime, dgB.EventTime);
                    if (result == 0)
                    {
                        // Subtraction works for typical sequence numbers but can overflow for
                        // values far apart at the limits of int.
                        result = (dgA.SequenceNum - dgB.SequenceNum);
                    }
                }
                // A zero result means the events tie, and List.Sort does not keep ties in their
                // original order.
                return result;
            }
        }

        /// <summary>
        /// Define a class to hold a list of DgEvent objects.
        /// Only clients access is add(), retrieve(), and sort().
        /// In addition, there is a count property.
        /// </summary>
        internal class DgEventsList
        {
            /// <summary>
            /// Events are accessed only by index through Retrieve, so any reordering comes from
            /// Sort.
            /// </summary>
            private readonly List<DgEvent> cvDgEvents;

            /// <summary>
            /// Class constructor
            /// </summary>
            public DgEventsList()
            {
                // Initial capacity - ok even if we need more
                this.cvDgEvents = new List<DgEvent>(64);
            }

            /// <summary>
            /// Add a new event to the list
            /// </summary>
            /// <param name="sDiskGroup">Disk Group</param>
            /// <param name="sEventCode">Event Code</param>
            /// <param name="dtEventTime">Event Time</param>
            /// <param name="iSequenceNum">Sequence Number</param>
            /// <param name="sDescription">Description</param>
            /// <param name="sPosition">Position</param>
            /// <param name="sReason">Reason</param>
            /// <param name="sExtra">Extra</param>
            /// <param name="sAlert">Alert</param>
            public void Add(string sDiskGroup, string sEventCode, DateTime dtEventTime, int iSequenceNum, string sDescription, string sPosition, string sReason, string sExtra, string sAlert)
            {
                // Instanciate a DgEvent object and add it to our list
                DgEvent dgEvent = new DgEvent(sDiskGroup, sEventCode, dtEventTime, iSequenceNum, sDescription, sPosition, sReason, sExtra, sAlert);
                // Duplicate events are not rejected; the same event can be stored more than once.
                cvDgEvents.Add(dgEvent);
            }

            /// <summary>
            /// Get the current count of items in the list
            /// </summary>
            public int Count { get { return cvDgEvents.Count; } }

            /// <summary>
            /// Retrieve the values at the specified index. We can use this in conjunction with the Count property
            /// to process all the items in the list. If index does not exist in the list, the method will return false.
            /// </summary>
            /// <param name="index">The index of the desired item in the list</param>
            /// <param name="sDiskGroup">Disk Group</param>
            /// <param name="sEventCode">Event Code</param>
            /// <param name="dtEventTime">Event Time</param>
            /// <param name="iSequenceNum">Sequence Number</param>
            /// <param name="sDescription">Description</param>
            /// <param name="sPosition">Position</param>
            /// <param name="sReason">Reason</param>
            /// <param name="sExtra">Extra</param>
            /// <param name="sAlert">Alert</param>
            /// <returns>False if the index is invalid. Out fields will be default (empty) values</returns>
            public bool Retrieve(
                int index,
                out string sDiskGroup,
                out string sEventCode,
                out DateTime dtEventTime,
                out int iSequenceNum,
                out string sDescription,
                out string sPosition,
                out string sReason,
                out string sExtra,
                out string sAlert)
            {
                // Callers loop from 0 to Count - 1, so the invalid branch is not reached in this
                // file.
                if ((index >= 0) && (index < cvDgEvents.Count))
                {
                    // Initialize the out fields
                    sDiskGroup = cvDgEvents[index].DiskGroup;
                    // Every field comes from the same event, so a caller gets one consistent row.
                    sEventCode = cvDgEvents[index].EventCode;
                    dtEventTime = cvDgEvents[index].EventTime;
                    iSequenceNum = cvDgEvents[index].SequenceNum;
                    sDescription = cvDgEvents[index].Description;
                    sPosition = cvDgEvents[index].Position;
                    sReason = cvDgEvents[index].Reason;
                    sExtra = cvDgEvents[index].Extra;
                    sAlert = cvDgEvents[index].Alert;

                    // True means every out field holds a stored value.
                    return true;
                }
                else // index is pointing outside valid range
                {
                    // Initialize the out fields
                    sDiskGroup = string.Empty;
                    sEventCode = string.Empty;
                    dtEventTime = DateTime.MinValue;
                    // Zero is a valid sequence number, so the return value alone tells a bad index
                    // apart.
                    iSequenceNum = 0; // no invalid value for this - next best thing
                    sDescription = string.Empty;
                    sPosition = string.Empty;
                    sReason = string.Empty;
                    sExtra = string.Empty;
                    sAlert = string.Empty;

                    // Callers here ignore the result.
                    return false;
                }
            }

            /// <summary>
            /// Sort the current items in the list. DgEvent sorts by Disk Group
            /// and then by DateTime. The Sequence Number does not always create
            /// a chronological order by itself.
            /// </summary>
            public void Sort()
            {
                // The sort orders by disk group first, then time, then sequence number.
                DgEventComparer dgEventComparer = new DgEventComparer();
                this.cvDgEvents.Sort(dgEventComparer);
            }
        }
        #endregion
    }
}
