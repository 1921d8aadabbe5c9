/*
 * Reads the event table of one log and builds a grid of data replication group events, grouped by
 * the pair of storage systems and by group. `Analyze` first has `DrHelpers.GetEventLogEVASystem`
 * rebuild a static table of storage systems from a few identification events. Then
 * `ProcessDrEvents` reads every event in Seq # and Date/Time order and keeps only those about a
 * replication group. It carries each group's state (local system, remote system, role, paired
 * group and its rows) in `_drTable`, so an event's effect depends on the events read before it.
 * Afterwards `BuildDrPair` labels each group's rows and appends its paired group's rows, and
 * `DisplayResult` and `SummaryReport` write the grid and the text summary into the shared
 * `AnalysisParameters`.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Windows.Forms;

using NavAnalysis;
using NavDbClassLibrary;
using NavAnalysis.Event.Virtualization;

namespace NavAnalysis.Event.DataReplication
{
    /// <summary>
    /// Per-run state lives in `_drTable`, `summary` and `_scvdLdTable`; `Analyze` resets the first
    /// two and `ProcessDrEvents` recreates the last, so one instance can be reused across runs.
    /// </summary>
    public class DRGroup : AnalysisReportBaseClass
    {
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Data_Replication;
        public const string routineName = "DR Group Life Cycle";
        /// <summary>
        /// Marks every field of a group whose value has not been learned yet. `GetMode` and
        /// `GetEvaSystem` return the same text, so results from either compare equal to this
        /// constant.
        /// </summary>
        const string UNKNOWN = "Unknown";
        /// <summary>
        /// The declaration order is the column order: each value's integer is the index into every
        /// row array, and `BuildDrPair` copies from index 2 on, so `LocalSystem` and `DrGrpUUID`
        /// must stay first. The `Description` text, or the name when there is none, is both the
        /// event-table column to copy from and the grid header.
        /// </summary>
        enum DrColumns
        {
            [Description("EVA Pair")]   LocalSystem,
            [Description("DR Group Pair")]DrGrpUUID,
            Mode,
            /// <summary>
            /// Holds text of the form "&lt;routine name&gt; Analysis-&lt;id&gt;" pointing at
            /// another analysis; `DisplayResult` keeps this column and `Alerts` in the data but
            /// hides them.
            /// </summary>
            [Description("Analysis Link")]HiddenLink,
            [Description("Date/Time")]  DateTime,
            [Description("Seq #")]      SeqNum,
            Controller,
            Description,
            Reason,
            Alerts
        };
        /// <summary>
        /// Event codes as integers parsed from the hex "Event Code" text; `IsDrEvents` accepts any
        /// code listed here, and the switch in `ProcessDrEvents` acts on the specific ones.
        /// </summary>
        enum DrEvent
        {
            DrCreated           = 0x0946000e,
            DrDeleted           = 0x0947000e,
            MemberRemoved       = 0x097a000f,
            MemberAdded         = 0x0979000f,
            Failover            = 0x0977000f,
            RoleTransitionDest  = 0x0c11000c,
            RoleTransitionSource = 0x0c12000c,
            FullCopyComplete    = 0x0c1a000c,
            PeerSystemFound     = 0x0c2a000c,
            LogResetMarkCopy    = 0x0c09620c,
            DestinationVdFastResync   = 0x0c70000c,
            ExcessiveVdiskResponseTime = 0x0c60000c,
            PortRoutingChanged  = 0x0322000f,
            PathClosedLoggedOut = 0x0c7e5f0c,
            PortIdExceeded      = 0x0c7f5f0c
        };
        // Usage for tables
        readonly Hashtable _drTable = new Hashtable();

        /// <summary>
        /// A value type, so reading it from `_drTable` yields a copy, and every change to a group
        /// has to be written back with `_drTable[dr] = info`.
        /// </summary>
        public struct DRInfo
        {
            public string localSystem;
            public string remoteSystem;
            public string uuid;
            /// <summary>
            /// Key in `_drTable` of the group on the other side of the pair, set by
            /// `UpdateDrGroup`.
            /// </summary>
            public string remoteDr;
            /// <summary>
            /// Identifier taken from a full-copy-complete event that both sides of a pair report;
            /// `UpdateDrGroup` pairs groups whose values match.
            /// </summary>
            public string commonUUID;
            /// <summary>
            /// "Source", "Destination" or Unknown.
            /// </summary>
            public string mode;
            /// <summary>
            /// Each element is an `object[]` indexed by `DrColumns`. The list is a reference, so
            /// rows added through any copy of the struct land in the stored entry too.
            /// </summary>
            public ArrayList events;
            public DRInfo(ArrayList eventsIn)
            {
                commonUUID = uuid = localSystem = remoteSystem = remoteDr = mode = UNKNOWN;
                events = eventsIn;
            }
        };
        public struct Summary
        {
            /// <summary>
            /// Maps a group's local system text to its formatted remote system. It only gains
            /// entries when an already known group is seen again, and its count gates pairing on
            /// member events and is reported in the summary.
            /// </summary>
            public Hashtable nEVASystem;
            public int nDrGroupCount;
            /// <summary>
            /// Needed because a default `Summary` has a null table.
            /// </summary>
            public void Initialize()
            {
                nEVASystem = new Hashtable();
                nDrGroupCount = 0;
            }
        }
        /// <summary>
        /// Event codes, compared exactly with the trimmed "Event Code" text, whose rows are dropped
        /// even when they match the replication filters.
        /// </summary>
        private readonly List<string> _drExcludeEvents = new List<string>(new[] { "0c03000c" });
        private object _drLogObject;
        /// <summary>
        /// Keyed by virtual disk id and filled by `VDiskReport.BuildScvdLdTable`; member events use
        /// its `LogicalDiskEntry` to link to the virtual disk analysis.
        /// </summary>
        private Hashtable _scvdLdTable;
        private object _vDiskObject;

        public override string RoutineName { get { return DRGroup.routineName; } }

        public override Analysis.AnalysisCategory RoutineCategory { get { return Analysis.AnalysisCategory.Data_Replication; } }

        private Summary summary;

        /// <summary>
        /// Picks out the DR log and virtual disk analyses by comparing each object's `ToString()`
        /// with the full type name. `ProcessDrEvents` reads `RoutineName` from these objects when
        /// building links for created, deleted and member events, so they need to be linked before
        /// `Analyze` runs.
        /// </summary>
        public void LinkAnalyses(Object[] analysisObjects)
        {
            foreach (Object o in analysisObjects)
            {
                if (typeof(DRLog).FullName == o.ToString()) { _drLogObject = o; }
                if (typeof(NavAnalysis.Event.Virtualization.VDiskReport).FullName == o.ToString()) { _vDiskObject = o; }
            }
        }

        /// <summary>
        /// Parses the code as base-16 and checks it against `DrEvent`; for example "0946000e"
        /// becomes `0x0946000e`, which is `DrCreated`, so the result is true. Text that is not hex
        /// makes `Convert.ToInt32` throw.
        /// </summary>
        static bool IsDrEvents(string eventCodeStr)
        {
            int val = Convert.ToInt32(eventCodeStr, 16);
            return Enum.IsDefined(typeof(DrEvent), val);

        }
        //----------------------------------------------------------------------------
        // FUNCTION: ProcessDrEvents
        //
        // DESCRIPTION:
        //   This function produces the report results.
        //
        // PARAMETERS:
        //   args - analysis argument.
        //   rows - Array list of results
        //
        // RETURNS:
        //  TRUE  - Analyzed data.
        //  FALSE - Did not analyzed data.
        //----------------------------------------------------------------------------
        bool ProcessDrEvents(ref AnalysisParameters args, ArrayList rows)
        {
            StringBuilder query = new StringBuilder();
            // The virtual disk table is built first; if that fails the analysis stops with no
            // rows.
            _scvdLdTable = new Hashtable();
            if (!VDiskReport.BuildScvdLdTable(ref args, ref _scvdLdTable))
            {
                return false;
            }

            // Order matters because each group's state is built up event by event: a role or
            // pairing learned from one row is used to fill the rows that follow.
            query.AppendFormat("SELECT * from {0} ORDER BY [{1}] ASC, [{2}] ASC", args.eventTable, AnalysisHelpers.GetEnumDesc(DrColumns.SeqNum),
                                                                            AnalysisHelpers.GetEnumDesc(DrColumns.DateTime));
            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, query.ToString());
            if (reader == null)
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }
            else if (!reader.HasRows)
            {
                // An empty table gets its text result here, but execution goes on: the read loop
                // does nothing, `ProcessDrEvents` returns true with no rows, and `SummaryReport`
                // keeps this text because `args.results` is no longer empty.
                args.displayAsGrid = false;
                StringBuilder txtBuff = new StringBuilder(100);
                txtBuff.AppendFormat("{0} Summary:\r\n", DRGroup.routineName);
                txtBuff.Append("  No events found.\r\n");
                args.status = "Analysis completed successfully.";
                args.results = txtBuff.ToString();
            }
            // Set of the column names the table really has, so only present columns are copied and
            // the others stay null in the row array.
            Hashtable schemaTable = new Hashtable(reader.FieldCount);
            for (int fldLp = 0; fldLp < reader.FieldCount; fldLp++)
            {
                if (!schemaTable.ContainsKey(reader.GetName(fldLp)))
                    schemaTable.Add(reader.GetName(fldLp), null);
            }
            DRInfo info;
            Array columns = Enum.GetValues(typeof(DrColumns));
            uint firmware = 0;
            while (reader.Read())
            {
                String descriptionValue = (String)reader["Description"];
                String eventCode = reader["Event Code"].ToString().Trim();
                // A row qualifies when its description mentions a replication group
                // (case-insensitive) or its code is one of the `DrEvent` values.
                if (descriptionValue.IndexOf("Data Replication Group", StringComparison.CurrentCultureIgnoreCase) != -1
                    || IsDrEvents(eventCode))
                {
                    // `Find` returns null for codes not in the exclusion list, so only listed
                    // codes are skipped.
                    string exclude = _drExcludeEvents.Find(delegate(string str) { return str == eventCode; });
                    if (string.IsNullOrEmpty(exclude))
                    {
                        object[] values = new object[columns.Length];
                        // Parsed as a decimal number, and kept across rows when a row has no
                        // firmware text.
                        if (!String.IsNullOrEmpty(reader["Firmware"] as string))
                            firmware = Convert.ToUInt32((string)reader["Firmware"]);
                        // Fills the row array by header name in column order; `LocalSystem`,
                        // `DrGrpUUID` and `Mode` are overwritten just below from the group state.
                        for (int i = 0; i < values.Length; i++)
                        {
                            string colHeader = AnalysisHelpers.GetEnumDesc((DrColumns)columns.GetValue(i));
                            if (schemaTable.ContainsKey(colHeader))
                                values[i] = reader[colHeader].ToString().Trim();
                        }
                        UInt32 eventType = Convert.ToUInt32(eventCode, 16);
                        // The group id is looked for in WWID, then UUID2, then UUID1; a row with
                        // no valid group id in any of them is dropped.
                        String dr = reader["WWID"].ToString().Trim();
                        if (!AnalysisHelpers.IsDrGroup(dr)) { dr = reader["UUID2"].ToString().Trim(); }
                        if (!AnalysisHelpers.IsDrGroup(dr)) { dr = reader["UUID1"].ToString().Trim(); }
                        if (AnalysisHelpers.IsDrGroup(dr))
                        {
                            // For a group already seen, the summary's system entry is refreshed
                            // from the stored state as it stood before this event. A new group
                            // starts with every field Unknown and an empty row list.
                            if (_drTable.Contains(dr))
                            {
                                info = (DRInfo)_drTable[dr];
                                if (!summary.nEVASystem.ContainsKey(info.localSystem))
                                {
                                    summary.nEVASystem.Add(info.localSystem,
                                                           DrHelpers.FormatRemoteSystem(info.remoteSystem));
                                }
                                else
                                    summary.nEVASystem[info.localSystem] =
                                        DrHelpers.FormatRemoteSystem(info.remoteSystem);
                            }
                            else
                            {
                                info = new DRInfo(new ArrayList());
                            }
                            // These defaults reflect the group before this event; the cases below
                            // override them where the event carries new information.
                            values[(int)DrColumns.DrGrpUUID] = info.uuid = dr;
                            values[(int)DrColumns.LocalSystem] = info.localSystem;
                            values[(int)DrColumns.Mode] = info.mode;
                            switch ((DrEvent)eventType)
                            {
                                // The mode comes from the Reason text, falling back to Extra when
                                // Reason names no role. A group first seen here gets its local
                                // system resolved before it is stored.
                                case DrEvent.DrCreated:
                                    info.mode = DrHelpers.GetMode(((string)reader["Reason"]));
                                    if (info.mode != UNKNOWN) { values[(int)DrColumns.Mode] = info.mode; }
                                    else { info.mode = DrHelpers.GetMode((string)reader["Extra"]); values[(int)DrColumns.Mode] = info.mode; }
                                    if (!_drTable.Contains(dr))
                                    {
                                        info.localSystem = DrHelpers.GetEvaSystem(dr);
                                        values[(int)DrColumns.LocalSystem] = info.localSystem;
                                        _drTable.Add(dr, info);
                                    }
                                    else
                                    {
                                        _drTable[dr] = info;
                                    }
                                    StringBuilder link1 = new StringBuilder();
                                    link1.AppendFormat("{0} Analysis-{1}", ((DRLog)_drLogObject).RoutineName, dr);
                                    values[(int)DrColumns.HiddenLink] = link1.ToString();
                                    break;
                                // Only records the peer storage system (taken from UUID3 when it
                                // is a valid storage system id). `continue` skips adding this
                                // event as a row, so a group seen only through such events is
                                // stored without rows and is left out of the output.
                                case DrEvent.PeerSystemFound:
                                    string peerSystem = reader["UUID3"].ToString().Trim();
                                    if (AnalysisHelpers.IsStorageSystem(peerSystem))
                                        info.remoteSystem = peerSystem;
                                    if (_drTable.Contains(dr))
                                    {
                                        _drTable[dr] = info;
                                    }
                                    else
                                    {
                                        info.localSystem = DrHelpers.GetEvaSystem(dr);
                                        values[(int)DrColumns.LocalSystem] = info.localSystem;
                                        _drTable.Add(dr, info);
                                    }
                                    continue;
                                // Takes the shared group id and the destination system from Extra,
                                // falling back to WWID and then UUID3 for the system. If the
                                // stored group has no partner yet, `UpdateDrGroup` searches for
                                // one with the same shared id before the state is written back.
                                case DrEvent.FullCopyComplete:
                                    String uuid = AnalysisHelpers.GetUUIDFromDataColumn((string)reader["Extra"], "data replication group: ");
                                    info.commonUUID = uuid;
                                    peerSystem =
                                        AnalysisHelpers.GetUUIDFromDataColumn((string)reader["Extra"],
                                                                                "data replication destination storage system: ");
                                    if (!AnalysisHelpers.IsStorageSystem(peerSystem))
                                    {
                                        peerSystem = reader["WWID"].ToString().Trim();
                                        if (!AnalysisHelpers.IsStorageSystem(peerSystem)) { peerSystem = reader["UUID3"].ToString().Trim(); }
                                    }
                                    if (AnalysisHelpers.IsStorageSystem(peerSystem)) info.remoteSystem = peerSystem;
                                    if (_drTable.Contains(dr))
                                    {
                                        if (((DRInfo)_drTable[dr]).remoteDr == UNKNOWN)
                                            UpdateDrGroup(ref info);
                                        _drTable[dr] = info;
                                    }
                                    else
                                    {
                                        info.localSystem = DrHelpers.GetEvaSystem(dr);
                                        values[(int)DrColumns.LocalSystem] = info.localSystem;
                                        _drTable.Add(dr, info);
                                    }
                                    break;
                                // Deleted events only get the link to the DR log analysis.
                                case DrEvent.DrDeleted:
                                    link1 = new StringBuilder();
                                    link1.AppendFormat("{0} Analysis-{1}", ((DRLog)_drLogObject).RoutineName, dr);
                                    values[(int)DrColumns.HiddenLink] = link1.ToString();
                                    break;
                                // Pairing is tried here only once more than one system is in the
                                // summary and the shared id is known. If the virtual disk named in
                                // Extra has a non-null entry in the virtual disk table, the row
                                // links to that analysis.
                                case DrEvent.MemberAdded:
                                case DrEvent.MemberRemoved:
                                    if (summary.nEVASystem.Count > 1 && info.commonUUID != UNKNOWN) { UpdateDrGroup(ref info); }

                                    values[(int)DrColumns.Mode] = info.mode;
                                    if (_drTable.Contains(dr))
                                        _drTable[dr] = info;
                                    String storageSnap = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(),
                                        "storage system virtual disk: ");
                                    if (_scvdLdTable.ContainsKey(storageSnap) && _scvdLdTable[storageSnap] != null)
                                    {
                                        link1 = new StringBuilder();
                                        link1.AppendFormat("{0} Analysis-{1}", ((VDiskReport)_vDiskObject).RoutineName, ((ScvdLdTable)_scvdLdTable[storageSnap]).LogicalDiskEntry);
                                        values[(int)DrColumns.HiddenLink] = link1.ToString();
                                    }
                                    break;
                                // Failover sets the group's role from Reason. For a known group,
                                // earlier rows still marked Unknown get the opposite role; for
                                // example a Reason naming "source" makes them "Destination".
                                case DrEvent.Failover:
                                    String modeStr = info.mode = DrHelpers.GetMode(reader["Reason"].ToString().Trim());
                                    if (_drTable.Contains(dr))
                                    {
                                        values[(int)DrColumns.Mode] = info.mode;
                                        ArrayList array = info.events;
                                        // firmware holds the last non-empty Firmware value read, so the
                                        // firmware check uses whatever row set it most recently,
                                        // not necessarily this group's row.
                                        for (int i = 0; i < array.Count && firmware < 6000; i++)
                                        {
                                            object[] obj = (object[])info.events[i];
                                            if ((string)obj[(int)DrColumns.Mode] == UNKNOWN)
                                            {
                                                obj[(int)DrColumns.Mode] = modeStr == "Source" ? "Destination" : "Source";
                                            }
                                        }
                                        _drTable[dr] = info;
                                    }
                                    else
                                    {
                                        // A group first seen at failover has only this row's mode
                                        // set; the new state, mode included, is stored by the add
                                        // below the switch.
                                        values[(int)DrColumns.Mode] = modeStr;
                                    }
                                    break;
                                // Earlier rows of this group still at Unknown are relabelled with
                                // the opposite of the new role before the group itself takes the
                                // new role. The destination case below mirrors this.
                                case DrEvent.RoleTransitionSource:
                                    UpdateMode(dr, "Destination");
                                    info.mode = "Source";
                                    values[(int)DrColumns.Mode] = info.mode;
                                    if (_drTable.Contains(dr)) _drTable[dr] = info;
                                    break;
                                case DrEvent.RoleTransitionDest:
                                    UpdateMode(dr, "Source");
                                    info.mode = "Destination";
                                    values[(int)DrColumns.Mode] = info.mode;
                                    if (_drTable.Contains(dr)) _drTable[dr] = info;
                                    break;
                                // For any other event the id is searched again in WWID, UUID1,
                                // UUID2 and UUID3, in that order, so the row can end up filed
                                // under a different group than the one chosen above.
                                default:
                                    DrHelpers.FindDrGroup(reader, ref dr);
                                    break;
                            }
                            // Every group not yet stored is added here with its local system
                            // resolved. The row is then appended to the stored entry's list, which
                            // for an existing group is the same list object as `info.events`.
                            if (!_drTable.Contains(dr))
                            {
                                info.localSystem = DrHelpers.GetEvaSystem(dr);
                                values[(int)DrColumns.LocalSystem] = info.localSystem;
                                _drTable.Add(dr, info);
                            }
                            ArrayList events = ((DRInfo)_drTable[dr]).events;
                            events.Add(values);
                        }
                    }
                }
            }
            reader.Close();
            // Only groups with at least one row are counted and output. `Hashtable` enumeration
            // order is unspecified, so groups are not emitted in read order; the grid regroups
            // them by the pair columns anyway.
            foreach (DictionaryEntry de in _drTable)
            {
                info = (DRInfo)de.Value;
                if (info.events.Count != 0)
                {
                    summary.nDrGroupCount += 1;
                    ArrayList temp = BuildDrPair(info);
                    if (temp.Count > 0)
                        rows.AddRange(temp);
                }
            }
            return true;
        }
        //----------------------------------------------------------------------------
        // FUNCTION: DisplayResult
        //
        // DESCRIPTION:
        //   This function displays the parsed results.
        //
        // PARAMETERS:
        //   args - analysis argument.
        //   rowValueList - Array list of rows
        //
        // RETURNS:
        //   None.
        //----------------------------------------------------------------------------
        static void DisplayResult(AnalysisParameters args, ArrayList rowValueList)
        {
            // Groups first by the pair-of-systems text and then by the group text, both written
            // into the rows by `BuildDrPair`.
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;
            args.columnNamesForGrouping = new string[2];
            args.columnNamesForGrouping[0] = AnalysisHelpers.GetEnumDesc(DrColumns.LocalSystem);
            args.columnNamesForGrouping[1] = AnalysisHelpers.GetEnumDesc(DrColumns.DrGrpUUID);

            args.ds.DataSetName = String.Format("Analysis: {0}", DRGroup.routineName);
            DataTable table = args.ds.Tables.Add(DRGroup.routineName);
            Array columns = Enum.GetValues(typeof(DrColumns));
            // Because the `DrColumns` values run from 0 upward with no gaps, the loop index equals
            // both the enum value and the `DataTable` column index, which the hidden-column check
            // relies on.
            for (int i = 0; i < columns.Length; i++)
            {
                DrColumns c = (DrColumns)columns.GetValue(i);
                string key = AnalysisHelpers.GetEnumDesc(c);
                Type type;
                // The row values are strings; `Rows.Add` converts them to the `DateTime` and `int`
                // column types, and null entries become empty cells.
                if (key == "Date/Time")
                    type = typeof(DateTime);
                else if (key == "Seq #")
                    type = typeof(int);
                else
                    type = typeof(string);
                table.Columns.Add(key, type);
                // The analysis link and Alerts columns are present in the data but hidden from
                // the grid.
                if (i == (int)DrColumns.HiddenLink || i == (int)DrColumns.Alerts)
                    table.Columns[i].ColumnMapping = MappingType.Hidden;
            }
            // Each row array has one element per `DrColumns` value, in enum order, matching the
            // columns just added.
            foreach (Object[] temp in rowValueList)
            {
                table.Rows.Add(temp);
            }
        }
        /// <summary>
        /// The order matters: the summary and group table are reset, the static storage system
        /// table is rebuilt before any event is resolved against it, and the summary runs even when
        /// processing failed, so status and results are always filled.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
        {
            ArrayList rows = new ArrayList();
            // Initialize
            summary = new Summary();
            summary.Initialize();
            _drTable.Clear();
            DrHelpers.GetEventLogEVASystem(args);
            bool bReturn = ProcessDrEvents(ref args, rows);
            // Only display grid when there is data.
            if (bReturn && rows.Count > 0)
                DisplayResult(args, rows);

            SummaryReport(args);
            return bReturn;
        }

        /// <summary>
        /// Writes the counts only when no text result exists yet. Plural "s" is added only for
        /// counts above one, so zero reads as singular.
        /// </summary>
        private void SummaryReport(AnalysisParameters args)
        {
            if (string.IsNullOrEmpty(args.results))
            {
                StringBuilder txtBuff = new StringBuilder();
                txtBuff.AppendFormat("{0} Analysis Summary:\r\n", RoutineName);
                txtBuff.AppendFormat("  {0} EVA System{1} evaluated.\r\n", summary.nEVASystem.Count, summary.nEVASystem.Count > 1 ? "s" : "");
                txtBuff.AppendFormat("  {0} Data Replication Group{1} identified.\r\n",summary.nDrGroupCount, summary.nDrGroupCount > 1 ? "s" : "");
                args.results = txtBuff.ToString();
            }
            if (string.IsNullOrEmpty(args.status))
                args.status =  "Analysis completed successfully.";
        }
        /// <summary>
        /// Builds the output block for one group. Every row's first two columns are rewritten in
        /// place to the pair text, e.g. "Local (A) - Remote (B)", and to the group text, e.g. "(X)
        /// -&gt; (Y)" when the group is Source and "(X) &lt;- (Y)" otherwise, with Y the partner id
        /// or Unknown.
        /// </summary>
        private ArrayList BuildDrPair(DRInfo info)
        {
            ArrayList list = new ArrayList();
            StringBuilder local = new StringBuilder();
            StringBuilder remote = new StringBuilder();
            local.AppendFormat("Local ({0}) - Remote ({1})", info.localSystem, info.remoteSystem == UNKNOWN ? info.remoteSystem : DrHelpers.FormatRemoteSystem(info.remoteSystem));
            remote.AppendFormat("({0}) {1} ({2})", info.uuid, info.mode == "Source" ? "->" : "<-", info.remoteDr);
            for (int i = 0; i < info.events.Count; i++)
            {
                ((object[])info.events[i])[(int)DrColumns.LocalSystem] = local.ToString();
                ((object[])info.events[i])[(int)DrColumns.DrGrpUUID] = remote.ToString();
            }
            list.AddRange(info.events);
            // When the partner group is stored, a marker row and copies of the partner's rows
            // follow. The copies keep the partner's columns from index 2 on but take this group's
            // first two columns, so they sort under this group. The partner also produces its own
            // block when it is visited.
            if (_drTable.Contains(info.remoteDr))
            {
                object[] values = new object[Enum.GetValues(typeof(DrColumns)).Length];
                values[(int)DrColumns.LocalSystem] = local.ToString();
                values[(int)DrColumns.DrGrpUUID] = remote.ToString();
                values[(int)DrColumns.Mode] = ">>> Remote events >>>";
                list.Add(values);
                ArrayList array = ((DRInfo)_drTable[info.remoteDr]).events;
                for (int i = 0; i < array.Count; i++)
                {
                    object[] values1 = new object[Enum.GetValues(typeof(DrColumns)).Length];
                    values1[(int)DrColumns.LocalSystem] = local.ToString();
                    values1[(int)DrColumns.DrGrpUUID] = remote.ToString();
                    for (int j = 2; j < values.Length; j++)
                    {
                        values1[j] = ((object[])array[i])[j];
                    }
                    list.Add(values1);
                }
            }

            return list;
        }

        /// <summary>
        /// Sets the mode of the leading run of rows whose mode is Unknown (case-insensitive) and
        /// stops at the first row with any other value. For example, modes Unknown, Unknown,
        /// Source, Unknown become mode, mode, Source, Unknown.
        /// </summary>
        private void UpdateMode(string uuid, string mode)
        {
            if (!_drTable.Contains(uuid)) return;
            ArrayList array = ((DRInfo)_drTable[uuid]).events;
            for (int i = 0; i < array.Count; i++)
            {
                object[] e = (object[])array[i];
                if (string.Compare((string)e[(int)DrColumns.Mode], UNKNOWN, true) != 0)
                    return;
                e[(int)DrColumns.Mode] = mode;
            }
        }

        /// <summary>
        /// Finds the first other group with the same known shared id and links the two both ways.
        /// The partner's missing fields are inferred from this group: its remote system is this
        /// group's local system, its role is the opposite of this group's, and its local system is
        /// this group's remote system, formatted. When anything was filled, every partner row gets
        /// the partner's local system and mode. The caller must store `info` itself.
        /// </summary>
        public void UpdateDrGroup(ref DRInfo info)
        {
            foreach (DictionaryEntry de in _drTable)
            {
                DRInfo temp = (DRInfo)de.Value;
                if (info.commonUUID != UNKNOWN && info.uuid != temp.uuid && info.commonUUID == temp.commonUUID)
                {
                    info.remoteDr = de.Key.ToString();
                    temp.remoteDr = info.uuid;
                    bool update = false;
                    if (temp.remoteSystem == UNKNOWN) { temp.remoteSystem = info.localSystem; update = true; }
                    if (temp.mode == UNKNOWN)
                    {
                        if (string.Compare(info.mode, "source", true) == 0) { temp.mode = "Destination"; update = true; }
                        else if (string.Compare(info.mode, "destination", true) == 0) { temp.mode = "Source"; update = true; }
                    }
                    if (temp.localSystem == UNKNOWN) { temp.localSystem = DrHelpers.FormatRemoteSystem(info.remoteSystem); update = true; }
                    for (int i = 0; i < temp.events.Count && update != false; i++)
                    {
                        object[] temp1 = (object[])temp.events[i];
                        temp1[(int)DrColumns.LocalSystem] = temp.localSystem; temp1[(int)DrColumns.Mode] = temp.mode;
                    }
                    // Writing back the partner copy changes the table being enumerated, so the
                    // loop stops right after it.
                    _drTable[de.Key] = temp;
                    break;
                }
            }
        }
    }
    /// <summary>
    /// The storage system table is static and shared by every caller. `GetEventLogEVASystem` clears
    /// and refills it, so it reflects the last log analysed and must run before `GetEvaSystem` or
    /// `FormatRemoteSystem`.
    /// </summary>
    public static class DrHelpers
    {
        /// <summary>
        /// Length of the prefix of a storage system id used as the key into `m_EVAHt`.
        /// </summary>
        public const int UUID_KEY = 20;
        static readonly Hashtable m_EVAHt = new Hashtable(53);

        /// <summary>
        /// Returns the shared table itself, not a copy.
        /// </summary>
        public static Hashtable GetLogEVAIDInfo { get { return m_EVAHt; } }

        public struct SystemInfo
        {
            public string Uuid;
            public string Wwn;
            public string HsvType;
            public string Controller1;
            public string Controller2;

            /// <summary>
            /// Upper-cases the first 16 characters and splits them into four groups of four, so
            /// `Wwn` must be at least 16 long when set; for example "0123456789abcdef" becomes
            /// "0123-4567-89AB-CDEF".
            /// </summary>
            public string FormatWwn()
            {
                if (string.IsNullOrEmpty(Wwn))
                    return "Unknown";
                else
                {
                    string wwn1 = Wwn.ToUpper();
                    return string.Format("{0}-{1}-{2}-{3}", wwn1.Substring(0, 4), wwn1.Substring(4, 4), wwn1.Substring(8, 4), wwn1.Substring(12, 4));
                }
            }
        }
        /// <summary>
        /// Makes two passes over the event table. The first pass records each system's controller
        /// ids and HSV type. The second pass, in time order, records its full id and WWN, so later
        /// rows overwrite earlier ones.
        /// </summary>
        public static void GetEventLogEVASystem(AnalysisParameters args)
        {
            m_EVAHt.Clear();
            StringBuilder query = new StringBuilder();

            query.AppendFormat("SELECT * from {0} WHERE [{1}] in (\"{2}\", \"{3}\", \"{4}\", \"{5}\")", args.eventTable, "Event Code",
                                "0304000a", "0308000a", "09300005", "0307000a");
            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, query.ToString());
            if (reader == null) return;
            string storage;
            SystemInfo info;
            string hsvtype = string.Empty;
            while (reader.HasRows && reader.Read())
            {
                string hsv = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "controller: ");
                storage = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "storage system: ");
                if (string.IsNullOrEmpty(storage))
                {
                    storage = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "peer storage system: ");
                }
                // Keeps only storage ids of at least 32 characters that do not start with '0' and
                // that come with a controller id.
                if (storage.Length >= 32 && storage[0] != '0' && !string.IsNullOrEmpty(hsv))
                {
                    String key = storage.Substring(0, DrHelpers.UUID_KEY);
                    // The type is the six characters starting at "hsv" in the lowercased
                    // description. Because `hsvtype` is declared outside the loop, a row without
                    // it reuses the last type found.
                    int idx0 = reader["Description"].ToString().ToLower().IndexOf("hsv");
                    if (idx0 != -1)
                        hsvtype = reader["Description"].ToString().ToLower().Substring(idx0, 6);
                    if (!m_EVAHt.Contains(key))
                    {
                        info = new SystemInfo { HsvType = hsvtype };
                        if (!string.IsNullOrEmpty(hsv))
                            info.Controller1 = hsv;
                        m_EVAHt.Add(key, info);
                    }
                    else
                    {
                        info = (SystemInfo)m_EVAHt[key];
                        if (!string.IsNullOrEmpty(hsv))
                        {
                            // The first controller seen goes into `Controller1`. `Controller2` is
                            // filled when it is empty or when the controller differs from
                            // `Controller1`. With controllers A, A, B, A, both are A after the
                            // second row, and `Controller2` becomes B on the third and stays B.
                            if (string.IsNullOrEmpty(info.Controller1))
                            {
                                info.Controller1 = hsv;
                            }
                            if (string.IsNullOrEmpty(info.Controller2) || hsv != info.Controller1)
                            {
                                info.Controller2 = hsv;
                            }
                        }
                        m_EVAHt[key] = info;
                    }
                }
            }
            reader.Close();

            query.Remove(0, query.Length);
            query.AppendFormat("SELECT * from {0} WHERE [{1}] in (\"{2}\",\"{3}\", \"{4}\", \"{5}\") order by [{6}] ASC",
                args.eventTable, "Event Code", "094c000e", "094e000e",
                "0c22000c", "0966000f", "Date/Time");

            reader = args.dbHandle.DataReader(args.eventTable, query.ToString());
            if (reader == null) return;
            String remote;
            // The WWN comes from "remote node: " or "peer port: ". The system id comes from
            // "storage system uuid: ", then "peer storage system: ", then "storage system: ". Rows
            // whose id is empty or starts with '0' are ignored.
            while (reader.HasRows && reader.Read())
            {
                remote = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "remote node: ");
                storage = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "storage system uuid: ");
                if (string.IsNullOrEmpty(remote))
                    remote = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "peer port: ");
                if (string.IsNullOrEmpty(storage))
                {
                    storage = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "peer storage system: ");
                    if (string.IsNullOrEmpty(storage))
                        storage = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "storage system: ");
                }
                if (!string.IsNullOrEmpty(storage) && storage[0] != '0')
                {
                    // A WWN of 16 or more characters is cut to 16 and its last character forced to
                    // '0'; for example "1111222233334447" becomes "1111222233334440".
                    if (remote.Length > 15)
                    {
                        remote = remote.Substring(0, 16);
                        if (remote[15] != '0') remote = remote.Substring(0, 15) + "0";
                    }
                    String key = storage.Substring(0, DrHelpers.UUID_KEY);
                    if (!m_EVAHt.Contains(key))
                    {
                        info = new SystemInfo();
                        if (!string.IsNullOrEmpty(remote))
                            info.Wwn = remote;
                        info.Uuid = storage;
                        m_EVAHt.Add(key, info);
                    }
                    else
                    {
                        info = (SystemInfo)m_EVAHt[key];
                        info.Uuid = storage;
                        if (!string.IsNullOrEmpty(remote))
                            info.Wwn = remote;
                        m_EVAHt[key] = info;
                    }
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Searches the lowercased reason for "source" and "destination". When both occur, the one
        /// appearing later wins: "source to destination" gives "Destination". When neither occurs,
        /// the result is Unknown.
        /// </summary>
        public static string GetMode(string reason)
        {
            string mode;
            string reason1 = reason.ToLower();
            int idx0 = reason1.IndexOf("source");
            int idx1 = reason1.IndexOf("destination");
            if (idx0 != -1 && idx1 != -1)
            {
                mode = idx0 > idx1 ? "Source" : "Destination";
            }
            else if (idx0 != -1 && idx1 == -1) { mode = "Source"; }
            else if (idx0 == -1 && idx1 != -1) { mode = "Destination"; }
            else { mode = "Unknown"; }
            return mode;
        }

        /// <summary>
        /// Ids shorter than 30 characters come back unchanged. Longer ones are looked up by their
        /// first 20 characters, which gives that system's formatted WWN (Unknown if it has none),
        /// or the id unchanged when no system matches.
        /// </summary>
        public static string FormatRemoteSystem(string remote)
        {
            if (remote.Length < 30) { return remote; }
            String remote1 = remote.Substring(0, DrHelpers.UUID_KEY);
            remote1 = m_EVAHt.Contains(remote1) ? ((SystemInfo)m_EVAHt[remote1]).FormatWwn() : remote;

            return remote1;

        }
        /// <summary>
        /// Matches characters 1 to 15 of the group id against each system's controller ids and full
        /// id, stopping at the first match with a known WWN. A match without one falls back to the
        /// entry found through the system's full id, and then to the raw id. Ids shorter than 16
        /// characters give Unknown. Since `Hashtable` order is unspecified, which system wins among
        /// several matches is not fixed.
        /// </summary>
        public static string GetEvaSystem(string uuid)
        {
            const string unknown = "Unknown";

            string eva = unknown;
            if (string.IsNullOrEmpty(uuid) || uuid.Length < 16) { return eva; }
            bool found = false;
            string storage = uuid.Substring(1, 15);
            foreach (DictionaryEntry de in m_EVAHt)
            {
                SystemInfo n = (SystemInfo)de.Value;
                if (n.Controller1 != null && n.Controller1.IndexOf(storage) != -1) { found = true; eva = n.FormatWwn(); if (eva != unknown) { break; } }
                if (n.Controller2 != null && n.Controller2.IndexOf(storage) != -1) { found = true; eva = n.FormatWwn(); if (eva != unknown) { break; } }
                if (n.Uuid != null && n.Uuid.IndexOf(storage) != -1) { found = true; eva = n.FormatWwn(); if (eva != unknown) { break; } }
                if (found && n.Uuid != null)
                {
                    String key = n.Uuid.Substring(0, DrHelpers.UUID_KEY);
                    if (m_EVAHt.Contains(key)) { eva = ((SystemInfo)m_EVAHt[key]).FormatWwn(); }
                    if (eva == unknown) { eva = n.Uuid; break; }
                }
            }
            return eva;
        }

        // DR Group can be found in WWID or UUIDs
        public static void FindDrGroup(OleDbDataReader reader, ref String dr)
        {
            // Unlike the search in `ProcessDrEvents`, this one tries UUID1 before UUID2 and does
            // not trim. The first value that passes `IsDrGroup` is returned through `dr`, and an
            // empty string when none does.
            string[] searchKeys = new[] { "WWID", "UUID1", "UUID2", "UUID3" };
            foreach (var searchKey in searchKeys)
            {
                dr = reader[searchKey].ToString();
                if (AnalysisHelpers.IsDrGroup(dr)) return;
            }
            dr = string.Empty;
        }
    }
}
