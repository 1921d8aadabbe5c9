/*
 * Analyzes an event log table for online disk-drive firmware code loads, grouping each drive's
 * events into load attempts and marking each attempt as a success or a failure. Analyze first
 * calls CollectDiskRevInfo to seed the shared SortedList _deviceHt with model and firmware details
 * keyed by slot position. It then reads the matching events in date and sequence order and passes
 * them to AnalyzeLog, which opens a group at a qualifying maintenance-mode event and appends later
 * rows of the same position. Analyze then runs the revert check and ComputeCodeLoadTime on each
 * group and copies every row into _eventsList, which DisplayResult turns into a grid grouped by
 * the Position label. SummaryReport finally writes the counters that CheckForErrors, the revert
 * check and ComputeCodeLoadTime maintained.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;

#pragma warning disable 1591

namespace NavAnalysis.Event.CodeLoad
{
    #region DiskCodeLoad
    /// <summary>
    /// Its instance fields hold the state of one Analyze run, and Analyze clears them at the start
    /// of every run.
    /// </summary>
    class DiskCodeLoad : AnalysisReportBaseClass
    {
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Code_Load;
        /// <summary>
        /// Used as the routine name, in the summary heading and as the name of the grid's
        /// DataTable.
        /// </summary>
        public const string routineName = "Disk Drives Online Code Load (NMCL)";

        /// <summary>
        /// Event codes fetched by Analyze. The query uses each member's numeric value as formatted
        /// by ToString("X"). The Description text of the two maintenance-mode members is what
        /// AnalyzeLog searches for inside the Description column. Adding a member adds its code to
        /// the query.
        /// </summary>
        enum Events
        {
            [Description("097d000f")]
            MaintenanceMode = 159186959,
            [Description("097b000f")]
            MaintenanceMode3110 = 159055887,
            [Description("06420009")]
            DiskUserCommand = 104988681,
            DiskDiscovered = 154533902,
            VolumeStateChange = 151126021,
            MgmtOperationStarted = 117702677,
            [Description("07050015")]
            MgmtOperationFinished = 117768213,
            WorkSentToDrive = 101009673,
            NonDataExchgeSentToDrive = 101402377,
            [Description("06020009")]
            PsCheckConditionError = 100794377,
            [Description("060a0013")]
            NumerousCheckCondErrors = 101318675,// (060a0013) numerous Check Condition errors, convert drive to failed
        };
        /// <summary>
        /// Layout of every row array. A member's integer value is its index in the object[] rows.
        /// The text GetEnumDesc gives for it is both the reader column that is copied in and the
        /// grid column header. Reordering members changes the index in every row and the grid
        /// column order at once.
        /// </summary>
        enum Columns
        {
            Position = 0,
            [Description("Disk Drive")]
            DiskDrive,
            [Description("Model #")]
            Model, 
            [Description("Current FW")]
            LatestFwRevision,
            [Description("Previous FW")]
            PrevFwRevision,
            [Description("Volume ID")]
            VolumeID,
            [Description("Date/Time")]
            DateTime,
            [Description("Seq #")]
            SeqNo,
            Alerts,
            Description,
            Reason,
        };

        #region Supporting Classes

        /// <summary>
        /// Holds one load attempt of one drive: its event rows, the details found by
        /// CollectDiskRevInfo, and a result. The result starts as "Success" and only CheckForErrors
        /// changes it to "Fail". codeLoadCnt numbers the attempts at one position, starting from 1.
        /// </summary>
        class DeviceInfo
        {
            readonly List<object[]> events;
            public string deviceId;
            public string fwRevisionLatest;
            public string fwRevisionPrev;
            public string modelNo;
            public string result;
            public string volumeId;
            public int codeLoadCnt;
            public string name;

            public DeviceInfo(string devID)
            {
                deviceId = devID;
                volumeId = String.Empty;
                modelNo =  fwRevisionPrev = fwRevisionLatest ="No Info";
                result = "Success";
                codeLoadCnt = 1;
                events = new List<object[]>();
            }

            /// <summary>
            /// Uses the same defaults as the other constructor, with the first row already added.
            /// The group is therefore not empty, so later rows of this position take the
            /// repeating-event path in AnalyzeLog.
            /// </summary>
            public DeviceInfo(string devID, object[] row)
            {
                deviceId = devID;
                volumeId = String.Empty;
                modelNo = fwRevisionPrev = fwRevisionLatest = "No Info";
                result = "Success";
                events = new List<object[]>();
                codeLoadCnt = 1; 
                AddEvents(row);
            }

            /// <summary>
            /// Returns the live list, not a copy. Callers add to it and edit its rows in place, and
            /// Analyze hands the same arrays to _eventsList.
            /// </summary>
            public List<object[]> Events
            {
                get { return events; }
            }

            public void AddEvents(object[] eventsIn)
            {
                events.Add(eventsIn);
            }
        }
        #endregion

        /// <summary>
        /// Event objects.
        /// </summary>
        readonly SortedList _deviceHt = new SortedList();
        /// <summary>
        /// Event codes queried by CollectDiskRevInfo; rows with these codes supply model and
        /// firmware text parsed out of the Reason column.
        /// </summary>
        readonly string[] _diskRevInfoEvents = new string[]
        {
             "06354d04",
             "06364d04",
             "0637c404",
             "0638c404",
             "06404d04",
             "0b040004",
             "0b050004",
        };
        /// <summary>
        /// Holds every row of every non-empty group, in the order Analyze walks _deviceHt;
        /// DisplayResult loads them into the grid.
        /// </summary>
        readonly ArrayList _eventsList = new ArrayList();
        /// <summary>
        /// _deviceCodeLoaded counts groups with codeLoadCnt 1, while the success and failure
        /// counters count attempts.
        /// </summary>
        int _deviceCodeLoaded;
        int _codeLoadSuccess;
        int _codeLoadFailures;

        #region AnalysisReportBaseClass Members

        public override string RoutineName
        {
            get
            {
                return routineName;
            }
        }

        /// <summary>
        /// Returns the same value as the routineCategory constant.
        /// </summary>
        public override Analysis.AnalysisCategory RoutineCategory
        {
            get
            {
                return Analysis.AnalysisCategory.Code_Load;
            }
        }

        /// <summary>
        /// Fills args either with a grid of code load events plus a summary, or with a text summary
        /// only. It returns false only when the event query cannot be opened, and then copies the
        /// database status into args.status.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
        {
            var strElapsedTimeReport = new StringBuilder(128);
            double totalElapseSeconds = 0.0;

            // _deviceHt is keyed by position, and earlier attempts at the same position move to
            // keys of the form "position_count". Because it is a SortedList, the loop below visits
            // groups in key order, not time order, and that order becomes the order of rows in
            // _eventsList.
            _deviceHt.Clear();
            _eventsList.Clear();
            _deviceCodeLoaded = _codeLoadSuccess = _codeLoadFailures = 0;
            // This must run before the event query so that AnalyzeLog can copy model and firmware
            // into each group.
            CollectDiskRevInfo(args);
            var sbQuery = new StringBuilder();
            // Builds an IN list from every Events member. The loop leaves a trailing comma, which
            // the Remove call drops. The date and sequence ordering is what lets AnalyzeLog
            // measure time from a group's first row.
            sbQuery.AppendFormat("SELECT * from {0} WHERE [{1}] in (", args.eventTable, "Event Code");
            Array events = Enum.GetValues(typeof (Events));
            int i;
            for (i = 0; i < events.Length; i++)
            {
                var eventCode = ((Events)events.GetValue(i)).ToString("X");
                sbQuery.AppendFormat("\"{0}\",", eventCode);
            }
            sbQuery.Remove(sbQuery.Length - 1, 1);
            sbQuery.AppendFormat(") ORDER BY [{0}] ASC, [{1}] ASC", "Date/Time", "Seq #");
            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sbQuery.ToString());
            if (reader == null)
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            // Each of the three "No events found" branches sets args.results, which makes
            // SummaryReport leave it untouched.
            if (reader.HasRows == false)
            {
                args.displayAsGrid = false;
                var bldr = new StringBuilder(100);
                bldr.AppendFormat("{0} Summary:\r\n", RoutineName);
                bldr.AppendFormat("  No events found.\r\n");
                args.status = "Analysis completed successfully.";
                args.results = bldr.ToString();
            }
            else
            {
                // After this call each _deviceHt entry holds one attempt. Entries created only by
                // CollectDiskRevInfo have no events and are skipped below.
                AnalyzeLog(reader);

                if (_deviceHt.Count > 0)
                {
                    foreach (DictionaryEntry dictionaryEntry in _deviceHt)
                    {
                        var info = (DeviceInfo)dictionaryEntry.Value;
                        List<object[]> events2 = info.Events;
                        if (events2.Count > 0)
                        {
                            // A device counts once, on its first attempt; entries with codeLoadCnt
                            // 2 or more add attempts but not devices.
                            if (info.codeLoadCnt == 1)
                                _deviceCodeLoaded++;

                            // The last event of a group decides whether the drive ended with
                            // cleared ps_flags.
                            string strReason = events2[events2.Count - 1][(int)Columns.Reason].ToString();
                            // Applies only when the last row's Reason reports cleared ps_flags and
                            // the group has not already failed through CheckForErrors. For
                            // example, in a group of three rows that all carry a volume ID, all
                            // three rows are relabelled Fail with the alert "Reverting not
                            // found.", and one failure is added.
                            if ((strReason.IndexOf("New ps_flags value: 0x00000000", StringComparison.CurrentCultureIgnoreCase) != -1) && info.result != "Fail")
                            {
                                bool codeLoadFailed = true;
                                foreach (object[] row in events2)
                                {
                                    // A row with an empty volume stops the scan and the load is
                                    // not counted as failed. Rows before it have already been
                                    // relabelled Fail.
                                    if (row[(int)Columns.VolumeID].ToString().Length == 0)      // if no revert code load
                                    {
                                        codeLoadFailed = false;
                                        break;
                                    }
                                    // Turns a label such as "pos - Success" into "pos - Fail".
                                    row[(int)Columns.Position] = ((string)row[(int)Columns.Position]).Replace("Success", "Fail");
                                    row[(int)Columns.Alerts] = "Reverting not found.";
                                }

                                if (codeLoadFailed)
                                    _codeLoadFailures++;
                            }

                            // Runs after the relabelling above. A group just marked Fail no longer
                            // has "success" in its label, so it is counted here neither as a
                            // success nor as a time failure.
                            totalElapseSeconds += ComputeCodeLoadTime(events2);
                            _eventsList.AddRange(events2);
                        }
                    }
                    // Still empty when every entry came from CollectDiskRevInfo alone, which gives
                    // the same text result as having no rows.
                    if (_eventsList.Count == 0)
                    {
                        args.displayAsGrid = false;
                        var bldr = new StringBuilder(100);
                        bldr.AppendFormat("{0} Summary:\r\n", RoutineName);
                        bldr.AppendFormat("  No events found.\r\n");
                        args.status = "Analysis completed successfully.";
                        args.results = bldr.ToString();
                    }
                    else
                    {
                        // The average divides the total seconds by all counted attempts. An
                        // attempt failed by CheckForErrors adds its time to the total and is
                        // counted through _codeLoadFailures. The text is handed to SummaryReport,
                        // which appends it after the counters.
                        strElapsedTimeReport.AppendFormat(
                            "  Average Disk Code LoadTime: {0:0.00} secs. Total Disk Code Load Time: {1:0.00} mins.\n",
                            totalElapseSeconds / (_codeLoadSuccess + _codeLoadFailures), totalElapseSeconds / 60);
                        DisplayResult(args);
                    }
                }
                else
                {
                    args.displayAsGrid = false;
                    var bldr = new StringBuilder(100);
                    bldr.AppendFormat("{0} Summary:\r\n", RoutineName);
                    bldr.AppendFormat("  No events found.\r\n");
                    args.status = "Analysis completed successfully.";
                    args.results = bldr.ToString();
                }
            }
            reader.Close();
            // Runs on every path after a successful query, but it only fills args.results when
            // none of the branches above did, that is, when the grid is shown.
            SummaryReport(args, strElapsedTimeReport.ToString());
            return true;
        }

        /// <summary>
        /// Requires a non-empty list whose DateTime cells hold DateTime values. It measures the
        /// span from the first row to the last, classifies the attempt by the last row's label, and
        /// appends the elapsed seconds to every label so all rows still share one grid group.
        /// Example: a first row at 10:00:00 and a last row at 10:06:30 give 390 seconds, or 6.5
        /// minutes. If the label still says Success, the attempt becomes a failure with the alert
        /// "Exceeded codeload time.", and each label ends in "(Elapsed Time: 390 seconds)".
        /// </summary>
        double ComputeCodeLoadTime(List<object[]> events)
        {
            // get timespan between first and last event
            object[] o = events[0];
            var firstEvent = (DateTime)o[(int)Columns.DateTime];

            o = events[events.Count - 1];
            var lastEvent = (DateTime)o[(int)Columns.DateTime];

            TimeSpan timeSpan = lastEvent - firstEvent;
            // Duration keeps the span non-negative even if the rows are out of time order.
            timeSpan = timeSpan.Duration();
            var strElapsedTime = String.Format("(Elapsed Time: {0} seconds)", timeSpan.TotalSeconds);
            var strResult = (string)o[(int)Columns.Position];
            // Only a group still labelled success and lasting over 5 minutes counts as a time
            // failure. Such a group is not counted as a success below.
            bool failure = timeSpan.TotalMinutes > 5.0 &&
                           !(strResult.IndexOf("success", StringComparison.CurrentCultureIgnoreCase) == -1);
            if (failure)
                _codeLoadFailures++;

            else if ((strResult.IndexOf("success", StringComparison.CurrentCultureIgnoreCase) != -1))
                _codeLoadSuccess++;

            foreach (object[] row in events)
            {
                if (failure == true)
                {
                    row[(int)Columns.Position] = ((string)row[(int)Columns.Position]).Replace("Success", "Fail");
                    row[(int)Columns.Alerts] = "Exceeded codeload time.";
                    row[(int)Columns.Position] = String.Format("{0} {1}", row[(int)Columns.Position], strElapsedTime);
                }
                else
                    row[(int)Columns.Position] = String.Format("{0} {1}", row[(int)Columns.Position], strElapsedTime);
            }
            return timeSpan.TotalSeconds;
        }

        /// <summary>
        /// Turns the time-ordered reader rows into groups in _deviceHt. A row for a position with
        /// no events so far starts a group only when it is a maintenance-mode event that passes the
        /// start test. Rows for a position that already has a group are added when they fall within
        /// 10 minutes of the group's first row. A new start event there closes the old attempt and
        /// opens the next one.
        /// </summary>
        void AnalyzeLog(IDataReader reader)
        {
            // These are the hex codes matched inside the Description text.
            string maintenanceMode = AnalysisHelpers.GetEnumDesc(Events.MaintenanceMode);
            string maintenanceMode3110 = AnalysisHelpers.GetEnumDesc(Events.MaintenanceMode3110);
            // printedColumns is a set of the reader's column names, so only Columns members that
            // exist as reader columns are copied. The other cells stay null until they are filled
            // below.
            Array columns = Enum.GetValues(typeof(Columns));
            var printedColumns = new Hashtable(reader.FieldCount);
            int i;
            for (i = 0; i < reader.FieldCount; i++)
            {
                if (!printedColumns.ContainsKey(reader.GetName(i)))
                {
                    printedColumns.Add(reader.GetName(i), null);
                }
            }
            // Shared by all rows of the loop and passed by ref to CheckForErrors. Once true, it
            // stays true until a start event resets it.
            bool isError = false;
            while (reader.Read())
            {
                String strPosition = reader["Position"].ToString().Trim();
                // Strips a trailing question mark and spaces from the position, so "X ?" becomes
                // "X" and matches the trimmed keys used elsewhere.
                if (strPosition.EndsWith("?"))
                {
                    char[] trimEnd = { '?', ' ' };
                    strPosition = strPosition.TrimEnd(trimEnd);
                }
                if (String.IsNullOrEmpty(strPosition)) // FC device in current event record do not have position, check in our collected record
                {
                    var strDevId = reader["WWID"].ToString().Trim();

                    // Falls back to the first _deviceHt entry, in key order, whose deviceId equals
                    // this WWID. Its key becomes the position, and that key can be a
                    // "position_count" key of an earlier attempt.
                    if (AnalysisHelpers.IsDevice(strDevId))
                    {
                        foreach (DictionaryEntry dictionaryEntry in _deviceHt)
                        {
                            var devInfo = (DeviceInfo)dictionaryEntry.Value;
                            if (devInfo.deviceId == strDevId)
                            {
                                strPosition = (string)dictionaryEntry.Key;
                                break;
                            }
                        }
                    }

                    if (String.IsNullOrEmpty(strPosition)) // if position not available skip this event
                        continue;
                }

                var strDeviceId = reader["WWID"].ToString().Trim();
                var strVolumeId = reader["UUID1"].ToString().Trim();

                // A non-empty UUID1 that IsVolume rejects is treated as no volume.
                if (!AnalysisHelpers.IsVolume(strVolumeId) && !String.IsNullOrEmpty(strVolumeId))
                    strVolumeId = String.Empty;

                //add the columns to the row to look up the diskinformation
                //the status is added before adding it to the grid
                var row = new object[columns.Length];
                // String values are trimmed; values of other types, such as Date/Time and Seq #,
                // are stored as read.
                for (i = 0; i < columns.Length; i++)
                {
                    string strColName = AnalysisHelpers.GetEnumDesc((Columns)columns.GetValue(i));
                    if (printedColumns.ContainsKey(strColName))
                    {
                        if (reader[strColName].GetType() == typeof(string))
                            row[i] = reader[strColName].ToString().Trim();
                        else
                            row[i] = reader[strColName];
                    }
                }

                // get the disk information        
                DeviceInfo info = null;
                if (_deviceHt.Contains(strPosition))
                    info = (DeviceInfo)_deviceHt[strPosition];

                // Repeating path: the position already has a group with rows.
                if (info != null && info.Events.Count > 0)       // device repeating event, handle multiple codeload
                {
                    // The first row's alert is kept so that later rows of a failed attempt show
                    // the same text.
                    object errorMessage = info.Events[0][(int)Columns.Alerts];
                    object[] firstDeviceRow = info.Events[0];
                    // Time from the group's first row to this one, used for the 10-minute window
                    // below.
                    TimeSpan elapsedTime = Convert.ToDateTime(row[(int)Columns.DateTime]) -
                                           Convert.ToDateTime(firstDeviceRow[(int)Columns.DateTime]);
                    string strDescription = reader["Description"].ToString();

                    // Start test: Reason must split on ';' into at least two parts, with "00" in
                    // the first part and "08" in the second. On a repeat start, the current
                    // attempt is relabelled "position (count) - result" and filed under
                    // "position_count". A new DeviceInfo with count + 1 then takes the plain
                    // position key; it keeps only the WWID, so model and firmware fall back to "No
                    // Info". Example: the second start at position P files attempt 1 as "P_1" and
                    // names the new attempt "P (2)".
                    if ((strDescription.IndexOf(maintenanceMode) != -1) || (strDescription.IndexOf(maintenanceMode3110) != -1))
                    {
                        string strReason = reader["Reason"].ToString();
                        string[] res1 = strReason.Split(';');
                        if (res1.Length > 1)
                        {
                            strReason = res1[0];

                            if ((strReason.IndexOf("00") != -1) && (res1[1].IndexOf("08") != -1))
                            {
                                int count = info.codeLoadCnt;
                                UpdateEarlierEvents(info, String.Format("{0} ({1}) - {2}", strPosition, count, info.result), String.Empty);
                                // SortedList.Add throws on a duplicate key. Each count is used
                                // once per position because the new entry carries count + 1.
                                _deviceHt.Add(String.Format("{0}_{1}", strPosition, count), info);
                                info = new DeviceInfo(strDeviceId) { codeLoadCnt = count + 1 };
                                info.name = String.Format("{0} ({1})", strPosition, info.codeLoadCnt);
                                _deviceHt[strPosition] = info;
                                isError = false;
                                // Effectively zero, so the start row passes the 10-minute check
                                // and becomes the first row of the new attempt.
                                elapsedTime = DateTime.Now - DateTime.Now;
                            }
                        }
                    }

                   // Rows more than 10 minutes from the group's first row are dropped. For
                   // example, a first row at 10:00 and this row at 10:12 give 12 minutes, so this
                   // row is ignored.
                   if (elapsedTime.Duration().TotalMinutes <= 10)
                   {
                        // The first volume ID seen is adopted and copied back into earlier rows
                        // that had none.
                        if (String.IsNullOrEmpty(info.volumeId) && !String.IsNullOrEmpty(strVolumeId))
                        {
                            info.volumeId = strVolumeId;
                            UpdateEarlierEvents(info, info.name + " - " + info.result, String.Empty);
                        }

                        // Every row takes its drive, volume, model and firmware from the group,
                        // not from the reader row.
                        row[(int)Columns.Position] = String.Format("{0} - {1}", String.IsNullOrEmpty(info.name) ? strPosition : info.name, info.result);
                        row[(int)Columns.VolumeID] = info.volumeId;
                        row[(int)Columns.DiskDrive] = info.deviceId;
                        row[(int)Columns.Model] = info.modelNo;
                        row[(int)Columns.PrevFwRevision] = info.fwRevisionPrev;
                        row[(int)Columns.LatestFwRevision] = info.fwRevisionLatest;

                        if (info.result == "Fail")
                            row[(int)Columns.Alerts] = errorMessage;

                        // Add event to _hashtable per device
                        info.AddEvents(row);
                        // Called after the row is stored, so a failure found on this row also
                        // relabels it through UpdateEarlierEvents.
                        CheckForErrors(reader, strPosition, ref info, ref isError);
                    }
                }
                else
                {

                    // New-group path: the position has no entry, or has an entry without rows,
                    // such as one from CollectDiskRevInfo. Only a start event with a device WWID
                    // opens a group; any other row is dropped.
                    string strDescription = reader["Description"].ToString();
                    if (strDescription.IndexOf(maintenanceMode) != -1 || strDescription.IndexOf(maintenanceMode3110) != -1)
                    {
                        var res = reader["Reason"].ToString();
                        string[] res1 = res.Split(';');
                        if (res1.Length >= 2)           //added to remove maintenance mode duplicate event
                        {
                            res = res1[1];
                            if ((res1[0].IndexOf("00") != -1) && (res.IndexOf("08") != -1) && AnalysisHelpers.IsDevice(strDeviceId))
                            {
                                row[(int)Columns.Position] = strPosition + " - Success";
                                row[(int)Columns.DiskDrive] = strDeviceId;
                                // Falls back to a volume ID found by CollectDiskRevInfo.
                                if (String.IsNullOrEmpty(strVolumeId) && info != null)
                                    strVolumeId = info.volumeId;

                                row[(int)Columns.VolumeID] = strVolumeId;
                                row[(int)Columns.Model] = "No Info";
                                row[(int)Columns.PrevFwRevision] = "No Info";
                                row[(int)Columns.LatestFwRevision] = "No Info";

                                if (!_deviceHt.ContainsKey(strPosition))
                                {
                                    info = new DeviceInfo(strDeviceId, row) { volumeId = strVolumeId, name = strPosition };
                                    _deviceHt.Add(strPosition, info);
                                }
                                else
                                {
                                    // An existing entry without rows supplies its collected model
                                    // and firmware, which replace the "No Info" values set just
                                    // above, and it takes this row's WWID.
                                    if (info != null)
                                    {
                                        if (String.IsNullOrEmpty(info.name))
                                        {
                                            info.name = strPosition;
                                        }
                                        
                                        row[(int)Columns.Model] = info.modelNo;
                                        row[(int)Columns.PrevFwRevision] = info.fwRevisionPrev;
                                        row[(int)Columns.LatestFwRevision] = info.fwRevisionLatest;
                                        info.deviceId = strDeviceId;
                                        info.AddEvents(row);
                                    }
                                }
                                // A start event always begins with no error set.
                                isError = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Relabels every row of the attempt with positionName and fills empty volume cells from
        /// the attempt's volume ID. When the attempt has failed, a non-empty failstr replaces each
        /// row's alert, while an empty failstr leaves the alerts unchanged. Rows are edited in
        /// place, so the change reaches any list that holds the same arrays.
        /// </summary>
        void UpdateEarlierEvents(DeviceInfo info, string positionName, string failstr)
        {
            List<object[]> events = info.Events;
            foreach (object[] events1 in events)
            {
                events1[(int)Columns.Position] = positionName;
                if (String.IsNullOrEmpty(events1[(int)Columns.VolumeID].ToString()) &&
                    !String.IsNullOrEmpty(info.volumeId))
                    events1[(int)Columns.VolumeID] = info.volumeId;
                if (info.result == "Fail")
                    events1[(int)Columns.Alerts] = String.IsNullOrEmpty(failstr) ? events1[(int)Columns.Alerts] : failstr;
            }
        }

        /// <summary>
        /// Seeds _deviceHt from a separate query with model, previous firmware and latest firmware
        /// per position, so AnalyzeLog can copy them into rows. A null reader or an empty result
        /// simply returns and leaves the table unchanged.
        /// </summary>
        void CollectDiskRevInfo(AnalysisParameters args)
        {
            var sbQuery = new StringBuilder();
            sbQuery.AppendFormat("SELECT * from {0} WHERE [{1}] in (", args.eventTable, "Event Code");
            foreach (string eventCode in _diskRevInfoEvents)
            {
                sbQuery.AppendFormat("\"{0}\",", eventCode);
            }
            sbQuery.Remove(sbQuery.Length - 1, 1);
            sbQuery.AppendFormat(") order by [{0}], [{1}]", "Date/Time", "Seq #");

            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sbQuery.ToString());
            if (reader == null)
                return;

            if (reader.HasRows == false)
                return;

            while (reader.Read())
            {
                var strPosition = reader["Position"].ToString().Trim();
                if (strPosition.IndexOf('?') != -1)
                {
                    char[] trimEnd = { '?', ' ' };
                    strPosition = strPosition.TrimEnd(trimEnd);
                }
                if (String.IsNullOrEmpty(strPosition))
                    continue;

                var strVolumeId = reader["UUID1"].ToString().Trim();
                DeviceInfo deviceInfo;

                // Rows with this code only add a volume ID. It goes to an existing entry that has
                // none, when IsVolume accepts it, or to a new entry keyed by position.
                if (reader["Event Code"].ToString() == "0906bf05")
                {
                    if (_deviceHt.ContainsKey(strPosition))
                    {
                        deviceInfo = (DeviceInfo)_deviceHt[strPosition];

                        if (String.IsNullOrEmpty(deviceInfo.volumeId) && AnalysisHelpers.IsVolume(strVolumeId))
                            deviceInfo.volumeId = strVolumeId;
                    }
                    else
                    {
                        deviceInfo = new DeviceInfo(reader["WWID"].ToString().Trim()) { volumeId = strVolumeId };
                        _deviceHt.Add(strPosition, deviceInfo);
                    }
                }
                else
                {
                    string strModel = String.Empty, strRevPrev = strModel, strRevCurr = strModel;

                    string strReason = reader["Reason"].ToString().Trim();
                    string[] reasonSplit = strReason.Split(';');
                    // Each ';'-separated segment is checked for three labels, ignoring case. The
                    // text after the colon is taken only when the segment holds exactly one colon.
                    // Example: "SCSI Product ID: M1" gives the model "M1", while a value that
                    // contains a further colon is ignored.
                    foreach (string strBit in reasonSplit)
                    {
                        if (String.IsNullOrEmpty(strBit)) continue;
                        String lowerDataStr = strBit.ToLower();
                        if (lowerDataStr.IndexOf("scsi product id:") != -1)
                        {
                            var parts = strBit.Split(':');
                            if (parts.Length == 2)
                            {
                                strModel = parts[1].Trim();
                                continue;
                            }
                        }
                        if (lowerDataStr.IndexOf("current firmware revision:") != -1)
                        {
                            var parts = strBit.Split(':');
                            if (parts.Length == 2)
                            {
                                strRevPrev = parts[1].Trim();
                                continue;
                            }
                        }
                        if (lowerDataStr.IndexOf("latest known revision:") != -1)
                        {
                            var parts = strBit.Split(':');
                            if (parts.Length == 2)
                                strRevCurr = parts[1].Trim();
                        }
                    }
                    // The three fields are stored once every segment has been read.
                    if (String.IsNullOrEmpty(strModel) == false &&
                        String.IsNullOrEmpty(strRevPrev) == false && String.IsNullOrEmpty(strRevCurr) == false)
                    {
                        // All three values must come from one row. Later complete rows for the
                        // same position overwrite the earlier values, so the last one wins.
                        if (!_deviceHt.ContainsKey(strPosition))
                        {
                            deviceInfo = new DeviceInfo(reader["WWID"].ToString().Trim()) { modelNo = strModel, fwRevisionPrev = strRevPrev, fwRevisionLatest = strRevCurr };
                            _deviceHt.Add(strPosition, deviceInfo);
                        }
                        else
                        {
                            deviceInfo = (DeviceInfo)_deviceHt[strPosition];
                            deviceInfo.modelNo = strModel;
                            deviceInfo.fwRevisionPrev = strRevPrev;
                            deviceInfo.fwRevisionLatest = strRevCurr;
                        }
                    }
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Configures a grid that is grouped by the Position column, fully expanded and sorted by
        /// date and sequence number. Because grouping uses the label text, every row of an attempt
        /// must carry the same label, which UpdateEarlierEvents and ComputeCodeLoadTime keep true.
        /// </summary>
        void DisplayResult(AnalysisParameters args)
        {
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = -1;
            args.columnNamesForGrouping = new string[1];
            args.columnNamesForGrouping[0] = AnalysisHelpers.GetEnumDesc(Columns.Position);

            args.columnNameForSorting = "Date/Time, Seq #";
            args.columnNameForCounting = AnalysisHelpers.GetEnumDesc(Columns.PrevFwRevision);

            args.ds.DataSetName = "Analysis: Disk Drives Online Code Load (NMCL)";
            // Tables.Add with a name throws if args.ds already has a table of that name, so this
            // expects a data set without one.
            DataTable tblDetails = args.ds.Tables.Add(routineName);

            Array columns = Enum.GetValues(typeof(Columns));
            // Column i is built from Columns value i, matching the row array layout. Date/Time is
            // typed DateTime and Seq # is typed int, so those cells must convert to these types
            // when rows are added.
            for (int i = 0; i < columns.Length; i++)
            {
                Type colType;
                if (i == (int)Columns.DateTime)
                    colType = typeof(DateTime);
                else if (i == (int)Columns.SeqNo)
                    colType = typeof(int);
                else
                    colType = typeof(string);

                tblDetails.Columns.Add(AnalysisHelpers.GetEnumDesc((Columns)i), colType);
            }
            foreach (object[] arr in _eventsList)
                tblDetails.Rows.Add(arr);
        }

        /// <summary>
        /// Writes the counters only when args.results is still empty, which keeps the "No events
        /// found" text set by Analyze. When no device reached a first attempt, only the heading is
        /// written.
        /// </summary>
        void SummaryReport(AnalysisParameters args, string elapsedTimeSummary)
        {
            if (String.IsNullOrEmpty(args.results))
            {
                var strResult = new StringBuilder();
                strResult.AppendFormat("{0} Summary:\r\n", RoutineName);

                if (_deviceCodeLoaded > 0)
                {
                    strResult.AppendFormat("  {0} devices attempted code load.\r\n", _deviceCodeLoaded);
                    strResult.AppendFormat("  {0} code load succeeded.\r\n", _codeLoadSuccess);
                    strResult.AppendFormat("  {0} code load failures.\r\n", _codeLoadFailures);
                    if (!string.IsNullOrEmpty(elapsedTimeSummary))
                    {
                        strResult.Append(elapsedTimeSummary);
                    }
                }
                args.status = "Analysis completed successfully.";
                args.results = strResult.ToString();
            }
        }

        /// <summary>
        /// Marks the attempt failed when this row has event code "060a0013", or when no error is
        /// set yet and the row has "06020009" with "Illegal Request" in its Extra column. A failure
        /// is counted once per attempt, because the result only changes from Success. Earlier rows
        /// are then relabelled with the alert "Check Conditions.".
        /// </summary>
        void CheckForErrors(IDataRecord reader, string position, ref DeviceInfo devInfo, ref bool isError)
        {
            if (reader["Event Code"].ToString() == "060a0013")
                isError = true;

            if (!isError)
            {
                if (reader["Event Code"].ToString() == "06020009")
                {
                    var status = reader["Extra"].ToString();
                    if (status.IndexOf("Illegal Request", StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        isError = true;
                    }
                }
            }
            if (isError)
            {
                if (devInfo.result == "Success")
                {
                    _codeLoadFailures++;
                    devInfo.result = "Fail"; // only if we have codeload success, ignore otherwise to avoid double counting codeload failure
                    UpdateEarlierEvents(devInfo, devInfo.name + " - " + devInfo.result, "Check Conditions.");
                }
            }
        }
        #endregion
    }
    #endregion
}
#pragma warning restore 1591
