/*
 * Collects Data Replication Log events from the event table, read in date/time and sequence order,
 * and files each kept event as an object[] row under the DR group it belongs to. An event is kept
 * when its description mentions Data Replication Log or its hex event code matches a
 * DrLogRelatedEvents value. A shared uuid variable carries a candidate log disk UUID from logical
 * disk and log creation events to the next DR group creation, which accepts it only when the two
 * UUIDs line up. Analyze then joins the event lists of groups that have events into one grid, and
 * SummaryReport writes a text summary. LinkAnalyses must hand over the DRGroup analysis before a
 * DR group creation event is handled, since that case casts _drGroupObject.
 */
namespace NavAnalysis.Event.DataReplication
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Data.OleDb;
    using System.Text;


    internal class DRLog : AnalysisReportBaseClass
    {
        /// <summary>
        /// Per-group state kept in _drGroupCollection. Being a struct, a value read from the
        /// Hashtable is a copy, so changes to Mode or LogUuid must be stored back; EventList is a
        /// reference, so rows added through a copy reach the stored entry.
        /// </summary>
        public struct LogInfo
        {
            public string LogUuid;
            public string Mode;
            public string EvaWwn;
            public List<object[]> EventList;

            /// <summary>
            /// Must run before use, since a new struct leaves EventList and the strings null.
            /// </summary>
            public void InitializeLogInfo()
            {
                this.EventList = new List<object[]>();
                this.EvaWwn = this.LogUuid = this.Mode = string.Empty;
            }
        }

        #region Fields

        public const string routineName = "DR Log State/Activities";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Data_Replication;
        /// <summary>
        /// Maps DR group UUID to its LogInfo; rebuilt on each AnalyzeDrLogEvents call.
        /// </summary>
        private Hashtable _drGroupCollection;
        /// <summary>
        /// Number of groups with at least one event, counted in Analyze and reported by
        /// SummaryReport.
        /// </summary>
        private int _drGroupCount;
        private object _drGroupObject;
        #endregion Fields

        #region Constructor
        public DRLog()
        {
        }
        #endregion Constructor

        #region Properties
        public override string RoutineName
        {
            get { return routineName; }
        }

        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.Data_Replication; }
        }
        #endregion Properties

        #region Methods

        public override bool Analyze(ref AnalysisParameters args)
        {
            // Reset so a repeated run does not add to the previous count.
            this._drGroupCount = 0;            
            if (this.AnalyzeDrLogEvents(args))
            {
                List<object[]> finalEvents = new List<object[]>();
                foreach (DictionaryEntry drLog in this._drGroupCollection)
                {
                    LogInfo logInfo = (LogInfo) drLog.Value;

                    // Groups created without any kept events are left out of both the grid and the
                    // count.
                    if (logInfo.EventList.Count > 0)
                    {
                        this._drGroupCount++;
                        finalEvents.AddRange(logInfo.EventList);
                    }
                }

                if (finalEvents.Count > 0)
                {
                    DisplayResult(args, finalEvents);
                }
            }

            // Runs even when reading failed, so summary text is written in every case while any
            // status set earlier is kept.
            this.SummaryReport(args);

            return true;
        }

        /// <summary>
        /// Keeps the object whose ToString equals DRGroup's full type name, which is what
        /// object.ToString returns when not overridden; if several match, the last one wins.
        /// </summary>
        public void LinkAnalyses(Object[] analysisObjects)
        {
            foreach (Object analysisObject in analysisObjects)
            {
                if (typeof(DRGroup).FullName == analysisObject.ToString())
                {
                    this._drGroupObject = analysisObject;
                }
            }
        }

        // Analyze Data Replication Log events and return the result
        private bool AnalyzeDrLogEvents(AnalysisParameters args)
        {
            this._drGroupCollection = new Hashtable();
            StringBuilder sqlQuery = new StringBuilder();
            sqlQuery.AppendFormat("SELECT * from {0} ORDER BY [{1}] ASC, [{2}] ASC",                                      // Format
                                  args.eventTable,                                                                        // {0}
                                  "Date/Time",                                                                            // {1}
                                  "Seq #");                                                                               // {2}
            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sqlQuery.ToString());

            if (reader == null)
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            if (!reader.HasRows)
            {
                args.displayAsGrid = false;
                
                StringBuilder sbuilder = new StringBuilder(100);
                sbuilder.AppendFormat("{0} Summary:\r\n", routineName);
                sbuilder.Append("  No events found.\r\n");
                
                args.status = "Analysis completed successfully.";
                args.results = sbuilder.ToString();
            }

            // Get all the EVA system
            DrHelpers.GetEventLogEVASystem(args);

            object[] data;

            Array drEnumColumnValues = Enum.GetValues(typeof(LogColumns));

            string uuid = string.Empty;

            // Set of the reader's column names, so LogColumns entries with no matching field, such
            // as the derived group columns, are skipped and stay null in each row.
            Hashtable readerColumns = new Hashtable(reader.FieldCount);
            for (int fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
            {
                if (!readerColumns.ContainsKey(reader.GetName(fieldIndex)))
                {
                    readerColumns.Add(reader.GetName(fieldIndex), null);
                }
            }

            while (reader.Read())
            {
                // Each kept event gets one slot per LogColumns member, filled in enum order.
                data = new object[drEnumColumnValues.Length];
                string eventCodeStr = reader["Event Code"].ToString().Trim();
                string eventDescription = (string)reader["Description"];

                if (eventDescription.IndexOf("Data Replication Log", StringComparison.CurrentCultureIgnoreCase) != -1 || DRLog.IsDrLogEvents(eventCodeStr))
                {
                    for (long i = 0; i < data.Length; i++)
                    {
                        LogColumns logColumn = (LogColumns)drEnumColumnValues.GetValue(i);
                        string columnName = AnalysisHelpers.GetEnumDesc(logColumn);

                        if (readerColumns.ContainsKey(columnName))
                        {
                            // Description text goes through NoEventDescription; every other
                            // matching field is stored as trimmed text.
                            data[i] = logColumn == LogColumns.Description ? AnalysisHelpers.NoEventDescription(reader[columnName].ToString().Trim()) : reader[columnName].ToString().Trim();
                        }
                    }

                    // Event codes arrive as hexadecimal text and are compared with the enum values
                    // after parsing.
                    uint eventCode = Convert.ToUInt32(eventCodeStr, 16);
                    string drGroupUuid = string.Empty;

                    switch(eventCode)
                    {
                        // A logical disk operation only records its UUID1 as the candidate log
                        // UUID; continue moves to the next reader row, so the event itself is
                        // never added to a group. A UUID that is not a logical disk clears the
                        // candidate.
                        case (uint)DrLogRelatedEvents.LdOperationComplete:
                            {
                                uuid = (string)reader["UUID1"];
                                if (AnalysisHelpers.IsLogicalDisk(uuid))
                                {
                                    continue;
                                }

                                uuid = string.Empty;
                            }

                            continue;

                        // Only transitions between normal and creation in progress set a
                        // candidate: the WWID when it is a logical disk, otherwise the UUID found
                        // after "Virtual Disk: " in Extra. Any other reason clears it, and either
                        // way the event itself is skipped.
                        case (uint)DrLogRelatedEvents.DrLogCreated:
                            {
                                string reason = (string)reader["Reason"];

                                if (reason.ToLower().IndexOf("normal --> creation in progress") != -1 ||
                                    reason.ToLower().IndexOf("creation in progress --> normal") != -1)
                                {
                                    uuid = (string)reader["WWID"];
                                    if (AnalysisHelpers.IsLogicalDisk(uuid))
                                    {
                                        continue;
                                    }

                                    uuid = AnalysisHelpers.GetUUIDFromDataColumn(
                                                            reader["Extra"].ToString(),
                                                            "Virtual Disk: ");
                                }
                                else
                                {
                                    uuid = string.Empty;
                                    continue;
                                }
                            }
                            
                            continue;

                        case (uint)DrLogRelatedEvents.DrGroupCreated:
                            DrHelpers.FindDrGroup(reader, ref drGroupUuid);

                            string evaSystem = DrHelpers.GetEvaSystem(drGroupUuid);

                            // The candidate is accepted only when both UUIDs are 32 characters,
                            // share the first 24, and the next four hex digits are exactly 2
                            // higher in the candidate. Example: group digits 0010 with candidate
                            // digits 0012 pass, while 0011 clears the candidate.
                            if (!string.IsNullOrEmpty(uuid) && uuid.Length == 32 && drGroupUuid.Length == 32)
                            {
                                if (uuid.Substring(0, 24) == drGroupUuid.Substring(0, 24))
                                {
                                    string drGroupUuidGreaterSubstring = uuid.Substring(24, 4);
                                    int drGroupUuidGreaterCorrespond = Convert.ToInt32(drGroupUuidGreaterSubstring, 16);

                                    string drGroupUuidLowerSubstring = drGroupUuid.Substring(24, 4);
                                    int drGroupUuidLowerCorrespond = Convert.ToInt32(drGroupUuidLowerSubstring, 16);

                                    if ((drGroupUuidLowerCorrespond + 2) != drGroupUuidGreaterCorrespond)
                                    {
                                        uuid = string.Empty;
                                    }
                                }
                                else
                                {
                                    uuid = string.Empty;
                                }
                            }
                            else
                            {
                                uuid = string.Empty;
                            }
    
                            // The first creation of a group fixes its log UUID, mode and EVA
                            // system; a later creation event for the same group keeps the stored
                            // entry.
                            if (!_drGroupCollection.ContainsKey(drGroupUuid))
                            {
                                LogInfo logInfo = new LogInfo();
                                logInfo.InitializeLogInfo();
                                logInfo.LogUuid = string.IsNullOrEmpty(uuid) ? "Unknown" : uuid;
                                logInfo.Mode = "Synchronous";
                                logInfo.EvaWwn = evaSystem;
                                this._drGroupCollection.Add(drGroupUuid, logInfo);
                            }

                            this.PopulateLogFields(drGroupUuid, "Off", uuid, data);

                            StringBuilder linkBuilder = new StringBuilder();
                            // Requires LinkAnalyses to have stored a DRGroup object, or this cast
                            // fails.
                            linkBuilder.AppendFormat("{0} Analysis-{1}", ((DRGroup)this._drGroupObject).RoutineName, drGroupUuid);
                            // The hidden analysis link names the DRGroup analysis and this group.
                            data[(int)LogColumns.HiddenDrGroup] = linkBuilder.ToString();
                            // Clears the candidate so it is attached to one group only.
                            uuid = string.Empty;

                            break;

                        case (uint)DrLogRelatedEvents.DrGroupOperationChange:
                            DrHelpers.FindDrGroup(reader, ref drGroupUuid);

                            // Events for a group not seen before are dropped: no group fields are
                            // filled and the check after the switch finds no entry.
                            if (this._drGroupCollection.ContainsKey(drGroupUuid))
                            {
                                // logInfo is a copy of the stored struct, so the parsed mode is
                                // written back before PopulateLogFields reads the entry.
                                LogInfo logInfo = (LogInfo)this._drGroupCollection[drGroupUuid];
                                logInfo.Mode = string.Empty;

                                string rundown = string.Empty;
                                string reason = reader["Reason"].ToString().Trim();
                                GetLogInfo(reason, ref logInfo.Mode, ref rundown);

                                this._drGroupCollection[drGroupUuid] = logInfo;
                                this.PopulateLogFields(drGroupUuid, rundown, uuid, data);
                            }

                            break;

                        // Other kept events fill their group columns; PopulateLogFields creates an
                        // entry for an unseen non-empty group and takes any pending candidate as
                        // its log UUID.
                        default:
                            {
                                DrHelpers.FindDrGroup(reader, ref drGroupUuid);
                                this.PopulateLogFields(drGroupUuid, "Off", uuid, data);
                                break;
                            }
                    }

                    // Rows reach the grid only through a group's EventList, so an event whose
                    // group UUID is empty or unknown is dropped.
                    if (this._drGroupCollection.ContainsKey(drGroupUuid))
                    {
                        List<object[]> events = ((LogInfo)this._drGroupCollection[drGroupUuid]).EventList;
                        events.Add(data);
                    }
                }
            }
            reader.Close();
            
            return true;
        }
        #endregion Methods

        #region Private Methods
        // Enumerate DR Log related events
        private enum DrLogRelatedEvents
        {
            LdOperationComplete = 56623137,
            DrLogCreated = 151191557,
            DrGroupCreated = 155582478,
            DrGroupOperationChange = 158662671
        }

        /// <summary>
        /// Member order sets both the slot order of each event array and the grid column order.
        /// </summary>
        private enum LogColumns
        {
            [Description("EVA System")]
            DrEvaSystem = 0,
            [Description("DR Group")]
            DrGroup,
            [Description("DR Log UUID")]
            DrLogUuid,
            [Description("Analysis Link")]
            HiddenDrGroup,
            [Description("Event Code")]
            EventCode,
            [Description("Date/Time")]
            DateTime,
            [Description("Seq #")]
            Seq,
            [Description("Operational Mode")]
            Mode,
            Rundown,
            Description,
            Alerts
        }

        /// <summary>
        /// Builds the grid table grouped by EVA system, DR group and log UUID and adds each event
        /// array as a row; columns are added in LogColumns order, so array slot i lands in column
        /// i.
        /// </summary>
        private static void DisplayResult(AnalysisParameters args, IEnumerable<object[]> events)
        {
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;
            args.columnNameForSorting = String.Format("{0}, {1}", "Date/Time", "Seq #");
            args.columnNamesForGrouping = new string[3];
            args.columnNamesForGrouping[0] = AnalysisHelpers.GetEnumDesc(LogColumns.DrEvaSystem);
            args.columnNamesForGrouping[1] = AnalysisHelpers.GetEnumDesc(LogColumns.DrGroup);
            args.columnNamesForGrouping[2] = AnalysisHelpers.GetEnumDesc(LogColumns.DrLogUuid);
            args.ds.DataSetName = "Analysis: " + routineName;

            DataTable analysis = args.ds.Tables.Add(routineName);
            Array enumColValues = Enum.GetValues(typeof(LogColumns));
            for (int i = 0; i < enumColValues.Length; i++)
            {
                var logColumn = (LogColumns)enumColValues.GetValue(i);
                string columnName = AnalysisHelpers.GetEnumDesc(logColumn);
                Type columnDataType;

                switch (columnName)
                {
                    case "Date/Time":
                        columnDataType = typeof(DateTime);
                        break;

                    case "Seq #":
                        columnDataType = typeof(int);
                        break;

                    default:
                        columnDataType = typeof(string);
                        break;
                }

                // The Analysis Link column is hidden so the link is kept with the row but not shown.
                if (i == (int)LogColumns.HiddenDrGroup)
                {
                    analysis.Columns.Add(columnName, columnDataType);
                    // Columns[i] is the column just added, since columns are added in index order.
                    analysis.Columns[i].ColumnMapping = MappingType.Hidden;
                }
                else
                {
                    analysis.Columns.Add(columnName, columnDataType);
                }
            }

            foreach (object[] dataObjects in events)
            {
                analysis.Rows.Add(dataObjects);
            }
        }

        /// <summary>
        /// Keeps results and status set earlier, such as the no-events text or a reader error
        /// status; otherwise writes the count of groups with events.
        /// </summary>
        private void SummaryReport(AnalysisParameters args)
        {
            // if args.results is not empty, we shouldn't change it here
            if (string.IsNullOrEmpty(args.results))
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("{0} Analysis Summary:\r\n", this.RoutineName);

                if (this._drGroupCount > 0)
                {
                    builder.AppendFormat("  {0} Data Replication Log Disk analyzed.\r\n", this._drGroupCount);
                }
                else
                {
                    builder.AppendFormat("  No events found.\r\n");
                }

                args.results = builder.ToString();
            }

            // if args.status is not empty, we shouldn't change it here
            if (string.IsNullOrEmpty(args.status))
            {
                args.status = "Analysis completed successfully.";
            }
        }

        /// <summary>
        /// Parses the hex code text and checks it against the DrLogRelatedEvents values.
        /// </summary>
        private static bool IsDrLogEvents(string eventCodeStr)
        {
            return Enum.IsDefined(typeof(DrLogRelatedEvents), Convert.ToInt32(eventCodeStr, 16));
        }

        /// <summary>
        /// Splits the reason on ';': a part naming actual state sets the mode from the text after
        /// "--&gt;", and a part naming async rundown sets Off or On the same way, both matched
        /// without regard to case. Parts without "--&gt;" leave the defaults. Example: "Actual
        /// State: Synchronous --&gt; Asynchronous; Async Rundown: On --&gt; Off" gives Asynchronous
        /// and Off.
        /// </summary>
        private static void GetLogInfo(string reason, ref string actualMode, ref string rundown)
        {
            actualMode = "Synchronous";
            rundown = "Info unavailable";

            string[] reasons = reason.Split(';');
            
            foreach (string r in reasons)
            {
                string curReason = r.ToLower();
                if (curReason.IndexOf("actual state:") != -1)
                {
                    int toIndex = r.IndexOf("-->");

                    if (toIndex != -1)
                    {
                        string toStr = r.Substring(toIndex);
                        actualMode = toStr.ToLower().IndexOf("asynchronous") != -1 ? "Asynchronous" : "Synchronous";
                    }
                }

                if (curReason.IndexOf("async rundown") != -1)
                {
                    int toIndex = r.IndexOf("-->");

                    if (toIndex != -1)
                    {
                        string toStr = r.Substring(toIndex);
                        rundown = toStr.ToLower().IndexOf("off") != -1 ? "Off" : "On";
                    }
                }
            }

        }

        /// <summary>
        /// Fills the group columns of row from the stored LogInfo for uuid; for an unseen non-empty
        /// uuid it first creates an entry with Synchronous mode, the EVA system for that group, and
        /// log_uuid or Unknown. An empty uuid leaves the row unchanged.
        /// </summary>
        private void PopulateLogFields(string uuid, string rundown, string log_uuid, object[] row)
        {
            if (this._drGroupCollection.ContainsKey(uuid))
            {
                LogInfo logInfo = (LogInfo)this._drGroupCollection[uuid];
                
                row[(int)LogColumns.DrGroup] = uuid;
                row[(int)LogColumns.DrLogUuid] = logInfo.LogUuid;
                row[(int)LogColumns.DrEvaSystem] = logInfo.EvaWwn;
                row[(int)LogColumns.Mode] = logInfo.Mode;
                row[(int)LogColumns.Rundown] = rundown;
            }
            else
            {
                if (!string.IsNullOrEmpty(uuid))
                {
                    LogInfo logInfo = new LogInfo();
                    logInfo.InitializeLogInfo();
                    logInfo.LogUuid = string.IsNullOrEmpty(log_uuid) ? "Unknown" : log_uuid;
                    logInfo.Mode = "Synchronous";
                    logInfo.EvaWwn = DrHelpers.GetEvaSystem(uuid);

                    row[(int)LogColumns.DrGroup] = string.IsNullOrEmpty(uuid) ? "Unknown" : uuid;
                    row[(int)LogColumns.DrLogUuid] = logInfo.LogUuid;
                    row[(int)LogColumns.DrEvaSystem] = logInfo.EvaWwn;
                    row[(int)LogColumns.Mode] = logInfo.Mode;
                    row[(int)LogColumns.Rundown] = rundown;

                    this._drGroupCollection.Add(uuid, logInfo);
                }
            }
        }
        #endregion Private Methods
    }
}
