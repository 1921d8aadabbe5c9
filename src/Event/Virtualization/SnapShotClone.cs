using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Data;
using System.Text;
using static NavAnalysis.Analysis;

namespace NavAnalysis.Event.Virtualization
{
    /// <summary>
    /// This class display the snapshot/snapclone analysis results.
    /// </summary>
    public class SnapShotClone : AnalysisReportBaseClass
    {
        #region Private Members

        private const string NonSuccess = "092f0005";

        #region successor success events

        /// <summary>
        /// Values are the hex event codes read from the Event Code column. Firmware 6100 logs the
        /// same operations under different codes, and both forms are handled alike.
        /// </summary>
        private enum SuccessorEvent
        {
            LogicalDiskCreate = 0x0934000E,    // 154402830
            LogicalDiskDelete = 0x093C000E,    // 154927118
            LunPresentation = 0x0937000E,      // 154599438
            RegularSnapCloneCreate = 0x0949000E,    // 155779086
            RegularSnapShotCreate = 0x0948000E,     // 155713550
            SnapCloneUnshare = 0x090C0005,     // 151781381
            LunUnpresentation = 0x093F000E,    // 155123726
            ScvdDeletion = 0x0941000E,         // 155254798
            DuDeletion = 0x093B000E,           // 154861582
            MirrorCloneDetach = 0x09DF0005,    // 165609477
            MirrorCloneFracture = 0x09E00005,  // 165675013
            MirrorCloneSync = 0x09E10005,      // 165740549
            EmptyContainerAttach = 0x09030005, // 151191557
            ScvdCachePolicyChange = 0x096B000F, //158007311
            ScvdAddedToDr = 0x0979000F,     // 158924815

            //firmware 6.100
            SnapCloneUnshare6100 = 0x03130021,      // 051576865
            MirrorCloneDetach6100 = 0x03140021,     // 051642401
            MirrorCloneFracture6100 = 0x03150021,   // 051707937
            MirrorCloneSync6100 = 0x03160021,       // 051773473
            EmptyContainerAttach6100 = 0x03120021,  // 051511329
            InstantRestore = 0x03170021,            // 051839009

            SnapshotOverCommit = 0x09CB5005,		// 164319237

            LDOperationCompleted = 0x03600021, 	// 056623137
            ScvdStateHasChanged = 0x09E30005,  // 165871621
        }

        #endregion

        #region object types

        private enum ObjectType
        {
            UnknownType = 0,
            SnapShot = 1,
            SnapClone = 2,
            MirrorClone = 3,
        }
        
        #endregion

        #region var for command set
        public const AnalysisCategory routineCategory = AnalysisCategory.Virtualization;
        public const string routineName = "Snapshot/Snapclone/MirrorClone";
        Hashtable _snapshotTable = new Hashtable();
        private readonly Hashtable _parentLdTable = new Hashtable();
        private Hashtable _scvdLdTable = new Hashtable();
        private readonly Hashtable _unknownSuccessor = new Hashtable();
        private readonly Hashtable _successorTable = new Hashtable();
        private const string Unknown = "Unknown";
        private static Hashtable _parentVdTable;
        private static AnalysisParameters _tempArgs;
        private int _currentDsIndex;
        private DataSet _ds;
        private object[] _lastStoredRow;

        /// <summary>
        ///  This structure is used to store information for creating the summary report.
        /// </summary>
        private struct Summary
        {
            public int DeletionCount;
            public int DetachCount;
            public int FractureCount;
            public int IncompleteDeletionCount;
            public int MirrorCloneCount;
            public int PresentationCount;
            public int ResynchCount;
            public int SnapCloneCount;
            public int SnapShotCount;
            public int UnpresentationCount;
            public int UnshareCount;

            public void Increment(string eventCodeStr)
            {
                //convert hex string to event number
                uint eventNumber = Convert.ToUInt32(eventCodeStr, 16);

                switch (eventNumber)
                {
                    // Codes not listed here are ignored, and both firmware forms of an operation
                    // add to the same counter.
                    case (uint)SuccessorEvent.DuDeletion:
                        DeletionCount++;
                        break;
                    case (uint)SuccessorEvent.LunPresentation:
                        PresentationCount++;
                        break;
                    case (uint)SuccessorEvent.LunUnpresentation:
                        UnpresentationCount++;
                        break;
                    case (uint)SuccessorEvent.SnapCloneUnshare6100:
                    case (uint)SuccessorEvent.SnapCloneUnshare:
                        UnshareCount++;
                        break;
                    case (uint)SuccessorEvent.MirrorCloneDetach6100:
                    case (uint)SuccessorEvent.MirrorCloneDetach:
                        DetachCount++;
                        break;
                    case (uint)SuccessorEvent.MirrorCloneSync6100:
                    case (uint)SuccessorEvent.MirrorCloneSync:
                        ResynchCount++;
                        break;
                    case (uint)SuccessorEvent.MirrorCloneFracture6100:
                    case (uint)SuccessorEvent.MirrorCloneFracture:
                        FractureCount++;
                        break;
                }
            }

            /// <summary>
            /// UnknownType is counted as a snapshot.
            /// </summary>
            public void Increment(ObjectType objType)
            {
                if (objType == ObjectType.MirrorClone)
                {
                    MirrorCloneCount++;
                }
                else if (objType == ObjectType.SnapClone)
                {
                    SnapCloneCount++;
                }
                else
                {
                    SnapShotCount++;
                }
            }
        }

        private Summary _summary;

        /// <summary>
        /// This structures stores snapshot and snapclone clone infomation. One of the criteria for a
        /// snapshot/snapclone event is its time.  Events when iop is turned off are disregarded.
        /// This is an input to a function that finds is the creation is proper after taking the 
        /// difference between dates.
        /// </summary>
        private struct CloneInfo
        {
            public readonly DateTime DateTime;
            public readonly string Uuid;

            public CloneInfo(string strIn, DateTime dateTimeIn)
            {
                Uuid = strIn;
                DateTime = dateTimeIn;
            }
        }

        private struct SourceVDInfo
        {
            public string DiskGroup;
            public string UUID;

            public SourceVDInfo(string defaultValue)
            {
                UUID = DiskGroup = defaultValue;
            }
        }

        /// <summary>
        /// Rows for one parent, grouped per successor uuid, which is the UUID column.
        /// </summary>
        private class ParentLDInfo
        {
            private readonly SortedList<string, ArrayList> _successorEvents;

            public string DiskGroup { get; set; }

            public bool IsDeleted { get; set; }

            public ParentLDInfo()
            {
                _successorEvents = new SortedList<string, ArrayList>();
            }

            public void AddEvent(object eventItem)
            {
                string uuid;

                if (eventItem is object[])
                {
                    object[] eventInfo = (object[])eventItem;
                    uuid = (string)eventInfo[(int)SnapColumns.UUID];
                    if (_successorEvents.ContainsKey(uuid))
                    {
                        _successorEvents[uuid].Add(eventItem);
                    }
                    else
                    {
                        var value = new ArrayList { eventItem };
                        _successorEvents.Add(uuid, value);
                    }
                }
                else if (eventItem is ArrayList)
                {
                    ArrayList eventList = (ArrayList)eventItem;
                    if (eventList.Count == 0)
                    {
                        return;
                    }

                    object[] eventInfo = (object[])eventList[0];
                    uuid = (string)eventInfo[(int)SnapColumns.UUID];

                    if (_successorEvents.ContainsKey(uuid))
                    {
                        _successorEvents[uuid].AddRange((ArrayList)eventItem);
                    }
                    else
                    {
                        _successorEvents.Add(uuid, (ArrayList)eventItem);
                    }
                }
            }

            public IEnumerable<string> GetSuccessors()
            {
                return _successorEvents.Keys;
            }

            public ArrayList GetEvents(string uuid)
            {
                if (_successorEvents.ContainsKey(uuid))
                {
                    return _successorEvents[uuid];
                }
                return new ArrayList();
            }

            /// <summary>
            /// The key is kept with an empty list so that GetSuccessors still returns it. Analyze
            /// skips empty lists.
            /// </summary>
            public void Clear(string uuid)
            {
                if (_successorEvents.ContainsKey(uuid))
                {
                    _successorEvents[uuid].Clear();
                }
            }
        }

        /// <summary>
        /// Successor information structure
        /// </summary>
        private struct SuccessorInfo
        {
            public readonly string CreationDate;
            public readonly string DiskGroup;
            public readonly ObjectType Type;
            public string ParentVdisk;
            public string ParentVdiskDg;

            public SuccessorInfo(string vdIn, string vdDgIn, ObjectType typeIn, string dgIn, string dateIn)
            {
                ParentVdisk = vdIn;
                ParentVdiskDg = vdDgIn;
                Type = typeIn;
                DiskGroup = dgIn;
                CreationDate = dateIn;
            }
        }

        #endregion


        #region Columns Enumeration

        /// <summary>
        /// Row arrays are indexed by this order.
        /// </summary>
        private enum SnapColumns
        {
            [Description("Source Disk Group")]
            ParentDg = 0,
            [Description("Source Vdisk")]
            ParentVd,
            Type,
            UUID,
            [Description("Source Vdisk Category")]
            ParentVdCategory,
            [Description("Creation Date")]
            CreationDateTime,
            [Description("Event Code")]
            EventCode,
            [Description("Date/Time")]
            DateTime,
            [Description("Disk Group")]
            SuccessorDg,
            [Description("Seq #")]
            SequenceNum,
            Action,
            Alerts,
            Description,
            Reason,
            Extra,
        }
        #endregion

        #endregion

        #region Public Methods

        public override string RoutineName
        {
            get { return routineName; }
        }

        public override AnalysisCategory RoutineCategory
        {
            get { return AnalysisCategory.Virtualization; }
        }

        /// <summary>
        /// This routine is the entry point to snapshot/snapclone information.  The information
        /// is read from an EVA event table.  There is an array that is used to determine what
        /// events are significant.
        /// 
        ///     If successful the argument variable getS some meaningful information.
        ///     If the routine does not find any information a message is put into args variable
        ///     that tells the user.  An error message in the appropriate argument variables is
        ///     filed if an error is found.
        /// </summary>
        /// <param name="args">Information required to read event log.
        ///     args.Log must have a fully qualified path name to a valid file.
        /// </param>
        public override bool Analyze(ref AnalysisParameters args)
        {
            //clear out the hashtables to avoid duplicate results
            _parentLdTable.Clear();
            _scvdLdTable.Clear();
            _unknownSuccessor.Clear();
            _successorTable.Clear();
            _snapshotTable.Clear();


            var selectCmd = new StringBuilder();
            
            // The scvd to logical disk map must be loaded before the scan, since most cases
            // resolve scvds through it. ScvdCachePolicyChange rows can add to it.
            if (!VDiskReport.BuildScvdLdTable(ref args, ref _scvdLdTable))
            {
                return false;
            }

            //build event command
            selectCmd.Remove(0, selectCmd.Length);
            selectCmd.AppendFormat("SELECT * from {0} order by [{1}], [{2}]", args.eventTable, "Date/Time", "Seq #");

            // Create summary struct.
            _summary = new Summary();


            // Create array list to store output/display information.
            var rowValueList = new ArrayList();

            _ds = new DataSet();

            // Fill database and return if succesfull, else status has error message.
            if (!args.dbHandle.DatasetFill(_ds, args.eventTable, selectCmd.ToString()))
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            // get a flag if ds has no items then we won't have any
            // NA or N columns to display.
            bool dsRowsAvail = _ds.Tables[0].Rows.Count > 0;
            _currentDsIndex = 0;


            while (_currentDsIndex < _ds.Tables[0].Rows.Count)
            {
                DataRow reader = _ds.Tables[0].Rows[_currentDsIndex];

                bool wasIncremented = ProcessEvents(reader, rowValueList);
                if (wasIncremented)
                {
                    // Counters are keyed on the row's original event code, not on any code
                    // remapped during processing.
                    _summary.Increment(((string)(reader["Event Code"])));
                }

                _currentDsIndex++;

            }

            var displayList = new ArrayList();

            // Each parent yields its successors in the SortedList key order. Lists emptied by
            // Clear are skipped.
            foreach (DictionaryEntry entry in _parentLdTable)
            {
                var entryKeyValue = (ParentLDInfo)entry.Value;
                foreach (string successorUuid in entryKeyValue.GetSuccessors())
                {

                    ArrayList items = entryKeyValue.GetEvents(successorUuid);
                    if (items.Count == 0)
                    {
                        continue;
                    }
                    CheckIncompleteDeletion(items);

                    VDiskReport.VdiskType parentType = GetParentType((string)entry.Key, args);


                    //get the event list for the successor disk.
                    // display uuid, dg & vdisk on grid.
                    // parent vd type.
                    // parent action.
                    foreach (object[] eventItem in items)
                    {
                        var uuid = (string)eventItem[(int)SnapColumns.ParentVd];
                        // Known parents are marked "(Active)" in the parent vdisk column.
                        // Placeholder parents containing "Unknown" are left as they are.
                        if (uuid.IndexOf(Unknown) == -1)
                        {
                            uuid += " (Active)";
                            eventItem[(int)SnapColumns.ParentVd] = uuid;
                        }

                        eventItem[(int)SnapColumns.ParentVdCategory] = parentType.GetEnumDesc();
                        displayList.Add(eventItem);
                    }
                }
            }

            // Check if returned data has rows
            if ((dsRowsAvail == false) || (displayList.Count == 0))
            {
                // Stop displayng grid if event log does not have
                // snapshot/snapclone events.
                args.displayAsGrid = false;
            }
            else
            {
                // Display event that occurred fine.
                DisplayResult(args, displayList);
            }

            SummaryReport(args);

            return true;
        }

        /// <summary>
        /// Updates parent vdisk type
        /// </summary>
        /// <param name="uuid">parent lun uuid</param>
        /// <param name="args"> analysis parameters </param>
        /// <returns> virtual disk type </returns>
        private static VDiskReport.VdiskType GetParentType(string uuid, AnalysisParameters args)
        {
            VDiskReport.VdiskType parentType = VDiskReport.VdiskType.Unknown;

            //get parent vdisk type.
            if (_tempArgs == null || _tempArgs.eventTable != args.eventTable)
            {
                _tempArgs = new AnalysisParameters
                {
                    eventTable = args.eventTable,
                    Log = args.Log,
                    dbHandle = args.dbHandle,
                };

                var vdiskObj = new VDiskReport();

                bool ret = vdiskObj.Analyze(ref _tempArgs);
                if (!ret)
                {
                    _tempArgs = null;
                    return parentType;
                }

                _parentVdTable = vdiskObj.VdTable;
            }

            if ((_parentVdTable != null) && (_parentVdTable.ContainsKey(uuid)))
            {
                parentType = ((VDiskReport.VdiskInfo)_parentVdTable[uuid]).Type;
            }

            return parentType;
        }

        /// <summary>
        /// This routine gets just the colums we need in a new array. It does this to save
        /// times when we get the information for output.
        /// </summary>
        /// <param name="reader">Current row data values</param>
        /// <param name="values">Array with "no events" for return columns.  This will get updated with
        /// information from the reader's columns.</param>
        private static void GetColumns(DataRow reader, IList<object> values)
        {
            // Get the enums for each previously defined index index
            Array snapColumns = Enum.GetValues(typeof(SnapColumns));

            for (int i = 0; i < snapColumns.Length; i++)
            {
                // Only columns present in the event table are copied. The others stay null, and
                // the Type column being null is what later marks a row as untyped.
                string str = ((SnapColumns)snapColumns.GetValue(i)).GetEnumDesc();
                // For DB version 2, not all colums might be exist

                if (reader.Table.Columns.Contains(str))
                {
                    values[i] = reader[str].ToString().Trim();

                    // Change the analysis description
                    if (str == "Description")
                    {
                        values[i] = AnalysisHelpers.NoEventDescription(reader[str].ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Gets incomplete data for deleted snapshots. if a snapshot is deleted and there
        /// is no successful event for it then this function fills in incomplete values
        /// </summary>
        /// <param name="items">event list for ceratin uuid containing snapshot deletion event</param>
        private void CheckIncompleteDeletion(IList items)
        {
            if (items.Count < 1)
            {
                return;
            }

            var eventInfo = (object[])items[items.Count-1];
            string uuid = (string)eventInfo[(int)SnapColumns.UUID];

            //find uuid in the hashtable.
            if (!(_snapshotTable.ContainsKey(uuid)))
            {
                return;
            }

            //if it's false means snapshot deletion not successful and the deletion
            // event has no success log entry. Fill missing values
            if (!(bool)_snapshotTable[uuid])
            {
                eventInfo[(int)SnapColumns.Alerts] = "Incomplete deletion";
                _summary.IncompleteDeletionCount++;
            }
        }

        /// <summary>
        /// Scan the event log for snapshot/snapclone readouts.  This routine loops through
        /// all db entries and calls a routine to process each one.  A list of items to be displayed
        /// and requried summary data are updated.
        /// </summary>
        /// <param name="reader">Current datarow</param>
        /// <param name="cloneList">Hashlist that should be appended if a snapshot/snapclone
        /// is created by the event.</param>
        /// <returns> if row successfully processed </returns>
        private bool ProcessEvents(DataRow reader, IList cloneList)
        {
            //create a return list
            Array snapColumns = Enum.GetValues(typeof(SnapColumns));
            var rowValues = new object[snapColumns.Length];
            string parentUuid = string.Empty;
            string uuid = string.Empty;
            bool isClone = false;
            bool isMirrorDetached = false;
            string wwid;
            string zero32 = new string('0', 32);
            bool isIncrCountNeeded = true;

            // Get all values from the record/row.  Comments for other routines will give more info.
            GetColumns(reader, rowValues);

            var eventCodeStr = reader["Event Code"].ToString().Trim();
            // Check if it's old firmware
            var is6100 = reader["Firmware"].ToString().Trim() == "6100";

            // Convert event code to hex
            uint eventCode = Convert.ToUInt32(eventCodeStr, 16);
            
            // Big case statement to run the proper code for the event.
            switch (eventCode)
            {
                #region
                case (uint)SuccessorEvent.ScvdStateHasChanged:
                    #region get uuid from reason column

                    wwid = reader["WWID"].ToString().Trim();

                    // Only an scvd already mapped to a logical disk, and not yet a known
                    // successor, is recorded. Its rows are held in _unknownSuccessor until
                    // UpdateLdHashTable files them under a parent.
                    if (wwid.IsScvd() && _scvdLdTable.Contains(wwid))
                    {
                        // if True means this scvd is already in the table, so get mapped ld.
                        var tableInfo = (ScvdLdTable)_scvdLdTable[wwid];

                        // check that successor logical disk entry is not already in the hashtable
                        if (!_successorTable.Contains(tableInfo.LogicalDiskEntry))
                        {
                            uuid = tableInfo.LogicalDiskEntry;


                            rowValues[(int)SnapColumns.Type] = GetObjectType(reader["Reason"].ToString());

                            // break if object type is snapshot or clone for scvd removed or detected cases
                            if ((ObjectType)rowValues[(int)SnapColumns.Type] == ObjectType.UnknownType)
                            {
                                break;
                            }

                            rowValues[(int)SnapColumns.Action] = "State Change";
                            rowValues[(int)SnapColumns.UUID] = uuid;
                            rowValues[(int)SnapColumns.SuccessorDg] = rowValues[(int)SnapColumns.ParentDg] = rowValues[(int)SnapColumns.ParentVd] = Unknown;
                            rowValues[(int)SnapColumns.CreationDateTime] = reader["Date/Time"];


                            // if we do not have an entry in the hashtable for a parent volume then 
                            // this may be a scvd that gets removed or detected.
                            // create a hashtable for unknown successors
                            if (!_unknownSuccessor.Contains(uuid))
                            {
                                var events = new ArrayList { rowValues };
                                _unknownSuccessor.Add(uuid, events);
                            }
                            else
                            {
                                var events = (ArrayList)_unknownSuccessor[uuid];
                                events.Add(rowValues);
                            }
                        }
                    }
                    #endregion

                    break;

                case (uint)SuccessorEvent.LDOperationCompleted:

                    // FindLogicalDisk never leaves uuid empty. When nothing resolves, it falls
                    // back to an "Unknown - " key.
                    FindLogicalDisk(reader, string.Empty, ref uuid);

                    if (!string.IsNullOrEmpty(uuid))
                    {
                        string str = reader["Reason"].ToString();

                        // Clone restore
                        if (str.IndexOf("restore", StringComparison.CurrentCultureIgnoreCase) != -1)
                        {
                            eventCode = (uint)SuccessorEvent.InstantRestore;

                            uuid = MirrorCloneFunctions(reader, eventCode, ref isMirrorDetached, ref rowValues);
                        }
                        else if (str.IndexOf("mc detach", StringComparison.CurrentCultureIgnoreCase) != -1)
                        {
                            eventCode = (uint)SuccessorEvent.MirrorCloneDetach6100;

                            uuid = MirrorCloneFunctions(reader, eventCode, ref isMirrorDetached, ref rowValues);
                            // Reset so that a detach reported through this row does not start a
                            // clone window.
                            isMirrorDetached = false;
                        }
                        else if (str.IndexOf("mc resync", StringComparison.CurrentCultureIgnoreCase) != -1)
                        {
                            eventCode = (uint)SuccessorEvent.MirrorCloneSync6100;

                            uuid = MirrorCloneFunctions(reader, eventCode, ref isMirrorDetached, ref rowValues);

                        }
                        else if (str.IndexOf("mc fracture", StringComparison.CurrentCultureIgnoreCase) != -1)
                        {
                            eventCode = (uint)SuccessorEvent.MirrorCloneFracture6100;

                            uuid = MirrorCloneFunctions(reader, eventCode, ref isMirrorDetached, ref rowValues);

                        }
                        else if (str.IndexOf("snap delete", StringComparison.CurrentCultureIgnoreCase) != -1)
                        {
                            rowValues[(int)SnapColumns.Type] = ObjectType.SnapShot;
                        }
                        else if (str.IndexOf("operation: delete", StringComparison.CurrentCultureIgnoreCase) != -1)
                        {
                            rowValues[(int)SnapColumns.Action] = "Deleted";
                        }
                        else
                        {
                            rowValues[(int)SnapColumns.Action] = "Operation Completed";
                        }
                    }
                    break;

                case (uint)SuccessorEvent.LogicalDiskCreate:
                    #region successor 
                    // The parent uuid comes from UUID1, then UUID3, then the reason text. The disk
                    // group comes from UUID2, then Extra, then Reason, and is Unknown if none of
                    // these holds a disk group.
                    uuid = reader["UUID1"].ToString().Trim();
                    //check logical disk
                    if (!uuid.IsLogicalDisk())
                    {
                        uuid = reader["UUID3"].ToString().Trim();
                        if (!uuid.IsLogicalDisk())
                        {
                            uuid = reader["Reason"].ToString().GetUUIDFromDataColumn("Associated Virtual Disk: ");
                        }
                    }

                    if (!(_parentLdTable.ContainsKey(uuid)))
                    {
                        var disk = new ParentLDInfo();
                        disk.DiskGroup = reader["UUID2"].ToString().Trim();
                        if (!disk.DiskGroup.IsDiskGroup())
                        {
                            // Try to find DG from extra column
                            disk.DiskGroup = reader["Extra"].ToString().GetUUIDFromDataColumn("Disk Group: ");
                            if (!disk.DiskGroup.IsDiskGroup())
                            {
                                disk.DiskGroup = reader["Reason"].ToString().GetUUIDFromDataColumn("Disk Group: ");
                            }
                        }
                        if (!disk.DiskGroup.IsDiskGroup())
                        {
                            disk.DiskGroup = Unknown;
                        }
                        _parentLdTable.Add(uuid, disk);
                    }
                    else //if the uuid in hashtable is a scvd, this needs to be replaced with ld.
                    {
                        var disk = (ParentLDInfo)_parentLdTable[uuid];
                        // if scvd then update its hashtable item to its 
                        // corresponding logical disk information
                        if (reader["WWID"] != null)
                        {
                            string wwidTemp = reader["WWID"].ToString().Trim();
                            if (wwidTemp.IsDiskGroup())
                            {
                                // found a corresponding logical disk for scvd
                                disk.DiskGroup = wwidTemp;
                                _parentLdTable[uuid] = disk;
                            }
                        }
                    }
                    break;
                #endregion

                case (uint)SuccessorEvent.LogicalDiskDelete:
                case (uint)SuccessorEvent.ScvdDeletion:
                    #region get uuid from reason column

                    uuid = reader["WWID"].ToString().Trim();
                    if (uuid.IsScvd() && _scvdLdTable.Contains(uuid))
                    {
                        var scvdEntry = (ScvdLdTable)_scvdLdTable[uuid];
                        uuid = scvdEntry.LogicalDiskEntry;
                    }
                    if (uuid.IsLogicalDisk())
                    {
                        //for ld deletion check to see if it is a mirrorclone
                        //if that's the case update snapshot table
                        if (eventCode == (uint)SuccessorEvent.LogicalDiskDelete && _snapshotTable.ContainsKey(uuid))
                        {
                            _snapshotTable[uuid] = true;
                        }
                        if (_parentLdTable.ContainsKey(uuid))
                        {
                            var tableInfo = (ParentLDInfo)_parentLdTable[uuid];
                            // A deleted parent is skipped when GetParentVdisk matches parents by
                            // their last four hex digits, so a later disk reusing the number is
                            // not merged into it.
                            tableInfo.IsDeleted = true;
                            _parentLdTable[uuid] = tableInfo;
                        }
                    }
                    break;
                #endregion

                case (uint)SuccessorEvent.MirrorCloneSync:
                    #region mirrorclone sync

                    uuid = reader["UUID1"].ToString().Trim();
                    rowValues[(int)SnapColumns.Action] = "Synchronized";
                    SourceVDInfo sourceVd = GetParentVdisk(reader);
                    // UUID1--> Child logical disk UUID, UUID2--> Encapsulated disk UUID
                    // UUID3--> Parent logical disk UUID

                    // this is to fix a parent as being shown as scvd instead of ld
                    if (!(_parentLdTable.ContainsKey(sourceVd.UUID)) || !(_successorTable.ContainsKey(uuid)) || ((SuccessorInfo)_successorTable[uuid]).ParentVdisk != sourceVd.UUID)
                    {
                        // The repair runs only once some successor exists and only when the source
                        // is not itself a successor. Otherwise this row passes through with the
                        // Synchronized action only.
                        if (_successorTable.Count > 0)
                        {
                            if (!(_successorTable.ContainsKey(sourceVd.UUID)))
                            {
                                //Means in the event log there was no creation event for the mirror clone,
                                // we'll have to fill up all the information
                                if (!(_parentLdTable.ContainsKey(uuid)))
                                {
                                    //if parent uuid exists, then add the entry for the mirrorclone successor
                                    if (_parentLdTable.ContainsKey(sourceVd.UUID) &&
                                        !_successorTable.ContainsKey(uuid))
                                    {
                                        //Add child logical disk
                                        AddSuccessor(uuid, ObjectType.MirrorClone, sourceVd.UUID, sourceVd.DiskGroup, sourceVd.DiskGroup,
                                            reader["Date/Time"].ToString());
                                    }
                                }
                                else //if the uuid in hashtable is a scvd, this needs to be replaced with ld.
                                {
                                    // need to replace the existing event with proper values
                                    ArrayList eventsDone = ((ParentLDInfo)_parentLdTable[uuid]).GetEvents(uuid);
                                    foreach (object[] events1 in eventsDone)
                                    {
                                        events1[(int)SnapColumns.ParentDg] = sourceVd.DiskGroup;
                                        events1[(int)SnapColumns.ParentVd] = sourceVd.UUID;
                                    }

                                    if (sourceVd.UUID != uuid &&
                                        _parentLdTable.Contains(sourceVd.UUID))
                                    {
                                        // update parent with its add it to existing parent events

                                        var tempList = (ParentLDInfo)_parentLdTable[sourceVd.UUID];

                                        for (int i = 0; i < eventsDone.Count; i++)
                                        {
                                            tempList.AddEvent(eventsDone[i]);
                                        }

                                        _parentLdTable[sourceVd.UUID] = tempList;

                                        //remove old hashtable entry as it was a scvd before with no clone events recorded

                                        ((ParentLDInfo)_parentLdTable[uuid]).Clear(uuid);

                                        //replace successor table entry as well
                                        if (_successorTable.ContainsKey(uuid))
                                        {
                                            var tableInfo = (SuccessorInfo)_successorTable[uuid];
                                            tableInfo.ParentVdisk = sourceVd.UUID;
                                            tableInfo.ParentVdiskDg = sourceVd.DiskGroup;
                                            _successorTable[uuid] = tableInfo;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    break;
                #endregion

                case (uint)SuccessorEvent.RegularSnapCloneCreate:
                    #region regular snapclone create
                    uuid = reader["UUID1"].ToString().Trim();
                    //check logical disk
                    if (!uuid.IsLogicalDisk())
                    {
                        if (uuid.IsScvd())
                        {
                            if (_scvdLdTable.ContainsKey(uuid))
                            {
                                var ld = (ScvdLdTable)_scvdLdTable[uuid];
                                uuid = ld.LogicalDiskEntry;
                            }
                            else
                            {
                                uuid = Unknown;
                            }
                        }
                        else
                        {
                            uuid = reader["UUID3"].ToString().Trim();
                            if (!uuid.IsLogicalDisk())
                            {
                                uuid = reader["Reason"].ToString().GetUUIDFromDataColumn("associated virtual disk copy: ");
                            }
                        }
                    }

                    rowValues[(int)SnapColumns.Type] = ObjectType.SnapClone;
                    rowValues[(int)SnapColumns.Action] = "Created";

                    //UUID1 is Dg
                    string dg = reader["UUID1"].ToString().Trim();
                    if (!dg.IsDiskGroup())
                    {
                        dg = reader["Reason"].ToString().GetUUIDFromDataColumn("Disk Group: ");
                        if (!dg.IsDiskGroup())
                        {
                            // Try to find DG from extra column
                            dg = reader["Extra"].ToString().GetUUIDFromDataColumn("Disk Group: ");
                        }
                    }
                    rowValues[(int)SnapColumns.SuccessorDg] = dg;

                    sourceVd = GetParentVdisk(reader);
                    if (!string.IsNullOrEmpty(sourceVd.UUID))
                    {
                        AddSuccessor(uuid, ObjectType.SnapClone, sourceVd.UUID, sourceVd.DiskGroup, (string)rowValues[(int)SnapColumns.SuccessorDg],
                            reader["Date/Time"].ToString());
                    }


                    break;
                #endregion

                case (uint)SuccessorEvent.RegularSnapShotCreate:
                    #region snapshot create
                    sourceVd = GetParentVdisk(reader);
                    // Both a parent uuid and a disk group are required. FindLogicalDisk skips the
                    // parent's own uuid so that it picks up the snapshot's.
                    if (!string.IsNullOrEmpty(sourceVd.UUID) && !string.IsNullOrEmpty(sourceVd.DiskGroup))
                    {
                        FindLogicalDisk(reader, sourceVd.UUID, ref uuid);

                        rowValues[(int)SnapColumns.Type] = ObjectType.SnapShot;
                        rowValues[(int)SnapColumns.Action] = "Created";

                        //UUID1 is Dg
                        // old firmware has different fileds for snapshot
                        if (is6100)
                        {
                            wwid = reader["WWID"].ToString();
                        }
                        else
                        {
                            wwid = reader["UUID2"].ToString();
                            if (!wwid.IsDiskGroup())
                            {
                                wwid = reader["UUID1"].ToString();
                            }
                        }

                        rowValues[(int)SnapColumns.ParentDg] = wwid.IsDiskGroup() ? wwid : Unknown;

                        // A parent whose disk group is still Unknown takes the snapshot's disk
                        // group.
                        if ((wwid != sourceVd.DiskGroup) && (sourceVd.DiskGroup == Unknown))
                        {
                            sourceVd.DiskGroup = wwid.IsDiskGroup() ? wwid : Unknown;
                        }

                        rowValues[(int)SnapColumns.SuccessorDg] = rowValues[(int)SnapColumns.ParentDg];

                        AddSuccessor(uuid, ObjectType.SnapShot, sourceVd.UUID, sourceVd.DiskGroup, (string)reader["UUID2"],
                            reader["Date/Time"].ToString());
                    }

                    break;
                #endregion

                case (uint)SuccessorEvent.SnapCloneUnshare6100:
                    #region src-vd, vd

                    parentUuid = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "parent logical disk: ");

                    // 5.200 chars change "logical disk" to "virtual disk"
                    if (!parentUuid.IsLogicalDisk())
                    {
                        parentUuid = reader["Extra"].ToString().GetUUIDFromDataColumn("parent storage system virtual disk: ");

                        if (_scvdLdTable.ContainsKey(parentUuid))
                        {
                            ScvdLdTable tempInfo = (ScvdLdTable)_scvdLdTable[parentUuid];
                            parentUuid = tempInfo.LogicalDiskEntry;
                        }
                        else
                        {
                            parentUuid = Unknown + "-" + parentUuid;
                        }
                    }

                    if (!(_parentLdTable.Contains(parentUuid)))
                    {
                        var disk = new ParentLDInfo();
                        if (_parentLdTable.ContainsKey(parentUuid))
                        {
                            var parentLd = (ParentLDInfo)_parentLdTable[parentUuid];
                            disk.DiskGroup = parentLd.DiskGroup;
                        }
                        else
                        {
                            disk.DiskGroup = Unknown;
                        }
                        _parentLdTable.Add(parentUuid, disk);
                    }
                    FindLogicalDisk(reader, parentUuid, ref uuid);
                    rowValues[(int)SnapColumns.UUID] = uuid;
                    // The successor is already filed under another parent, so its rows are
                    // rewritten to the new parent and re-filed there, and cleared from the old
                    // parent entry.
                    if (_successorTable.Contains(uuid))
                    {
                        var successorEntry = (SuccessorInfo)_successorTable[uuid];
                        string parent = successorEntry.ParentVdisk;

                        if (parent != parentUuid)
                        {
                            // SuccessorInfo is a struct, so the modified copy must be stored back
                            // or the change is lost.
                            successorEntry.ParentVdisk = parentUuid;
                            successorEntry.ParentVdiskDg = ((ParentLDInfo)_parentLdTable[parentUuid]).DiskGroup;
                            _successorTable[uuid] = successorEntry;

                            ArrayList events = ((ParentLDInfo)_parentLdTable[parent]).GetEvents(uuid);

                            for (int i = 0; i < events.Count; i++)
                            {
                                var events2 = (object[])events[i];
                                events2[(int)SnapColumns.SuccessorDg] = successorEntry.DiskGroup;
                                events2[(int)SnapColumns.ParentDg] = successorEntry.DiskGroup;
                                events2[(int)SnapColumns.ParentVd] = parentUuid;
                                UpdateLdHashTable(parentUuid, events2, reader["Date/Time"].ToString());
                            }
                            ((ParentLDInfo)_parentLdTable[parent]).Clear(uuid);
                        }
                    }
                    // The unshared clone becomes a parent in its own right and inherits the
                    // source's disk group. If it already is one, only the parent columns of this
                    // row are filled.
                    if (!_parentLdTable.Contains(uuid))
                    {
                        var disk = new ParentLDInfo();
                        if (_parentLdTable.ContainsKey(parentUuid))
                        {
                            var parentLd = (ParentLDInfo)_parentLdTable[parentUuid];
                            disk.DiskGroup = parentLd.DiskGroup;
                        }
                        else
                        {
                            disk.DiskGroup = Unknown;
                        }
                        _parentLdTable.Add(uuid, disk);
                    }
                    else
                    {
                        rowValues[(int)SnapColumns.ParentVd] = parentUuid;
                        rowValues[(int)SnapColumns.ParentDg] = ((ParentLDInfo)_parentLdTable[parentUuid]).DiskGroup;
                    }
                    rowValues[(int)SnapColumns.Type] = ObjectType.SnapClone;
                    rowValues[(int)SnapColumns.Action] = "Unshared";
                    isClone = true;

                    // Check is the recipe generate "Complete" event, it will have two entries with the same
                    // uuid. So filter only one. 
                    if (_lastStoredRow != null && _lastStoredRow[(int)SnapColumns.Action] != null && _lastStoredRow[(int)SnapColumns.UUID] != null &&
                        (string)_lastStoredRow[(int)SnapColumns.Action] == "Unshared" && (string)_lastStoredRow[(int)SnapColumns.UUID] == uuid)
                    {
                        isIncrCountNeeded = false;
                    }
                    break;
                #endregion

                case (uint)SuccessorEvent.SnapCloneUnshare:
                    #region global renamed -> uuid, parent Uuid
                    uuid = reader["WWID"].ToString().Trim();
                    if (uuid.IsScvd())
                    {
                        if (_scvdLdTable.ContainsKey(uuid))
                        {
                            var ld = (ScvdLdTable)_scvdLdTable[uuid];
                            uuid = ld.LogicalDiskEntry;
                        }
                    }

                    // A known successor that is not yet a parent is added as a parent with its own
                    // disk group, so that later copies of it can be grouped under it.
                    if (!(_parentLdTable.ContainsKey(uuid)))
                    {
                        var disk = new ParentLDInfo();
                        if (_successorTable.ContainsKey(uuid))
                        {
                            disk.DiskGroup = ((SuccessorInfo)_successorTable[uuid]).DiskGroup;
                            _parentLdTable.Add(uuid, disk);
                        }
                    }
                    else
                    {
                        // When a uuid is both a parent key and a successor, its rows are moved
                        // under the parent found from this row. They are then cleared from the old
                        // entry, and the successor is re-pointed, so that it is grouped once under
                        // the real source.
                        if (_successorTable.ContainsKey(uuid))
                        {
                            sourceVd = GetParentVdisk(reader);
                            if (!string.IsNullOrEmpty(sourceVd.UUID))
                            {
                                if (uuid != sourceVd.UUID)
                                {
                                    if (_parentLdTable.ContainsKey(uuid))
                                    {
                                        ArrayList events = ((ParentLDInfo)_parentLdTable[uuid]).GetEvents(uuid);
                                        for (int i = 0; i < events.Count; i++)
                                        {
                                            var events2 = (object[])events[i];
                                            events2[(int)SnapColumns.SuccessorDg] = sourceVd.DiskGroup;
                                            events2[(int)SnapColumns.ParentDg] = sourceVd.DiskGroup;
                                            events2[(int)SnapColumns.ParentVd] = sourceVd.UUID;
                                            UpdateLdHashTable(sourceVd.UUID, events2, reader["Date/Time"].ToString());
                                        }
                                        ((ParentLDInfo)_parentLdTable[uuid]).Clear(uuid);
                                    }
                                }
                                //replace successor table entry as well
                                if (_successorTable.ContainsKey(uuid))
                                {
                                    var tableInfo = (SuccessorInfo)_successorTable[uuid];
                                    tableInfo.ParentVdisk = sourceVd.UUID;
                                    tableInfo.ParentVdiskDg = sourceVd.DiskGroup;
                                    _successorTable[uuid] = tableInfo;
                                }
                            }
                        }
                    }


                    // A snapclone first seen at unshare is registered now, with its own disk group
                    // recorded as Unknown.
                    if (!(_successorTable.Contains(uuid)))
                    {
                        sourceVd = GetParentVdisk(reader);
                        AddSuccessor(uuid, ObjectType.SnapClone, sourceVd.UUID, sourceVd.DiskGroup, Unknown,
                            reader["Date/Time"].ToString());
                    }

                    // Type is not set here. It is filled from the successor entry after the
                    // switch, and the code above guarantees that entry exists.
                    rowValues[(int)SnapColumns.Action] = "Unshared";
                    isClone = true;

                    // Check is the recipe generate "Complete" event, it will have two entries with the same
                    // uuid. So filter only one. 
                    if (_lastStoredRow != null && _lastStoredRow[(int)SnapColumns.Action] != null && _lastStoredRow[(int)SnapColumns.UUID] != null &&
                        (string)_lastStoredRow[(int)SnapColumns.Action] == "Unshared" && (string)_lastStoredRow[(int)SnapColumns.UUID] == uuid)
                    {
                        isIncrCountNeeded = false;
                    }

                    break;
                #endregion

                case (uint)SuccessorEvent.MirrorCloneDetach:
                    #region get uuid from reason column
                    uuid = reader["WWID"].ToString().Trim();
                    rowValues[(int)SnapColumns.UUID] = uuid;
                    rowValues[(int)SnapColumns.Action] = "Detached/Broken";
                    rowValues[(int)SnapColumns.Type] = ObjectType.MirrorClone;

                    string reasonStr = reader["Reason"].ToString().Trim();

                    // Detach rows whose reason contains "undefined" are rejected outright and are
                    // not counted.
                    if (reasonStr.ToLower().IndexOf("undefined") != -1)
                    {
                        return false;
                    }

                    // Marks the row for the clone list so that following rows for this mirror
                    // clone fall under the 15-minute window.
                    isMirrorDetached = true;   //this is just done so that successor entry does not get overwritten

                    sourceVd = GetParentVdisk(reader);

                    if (!(_parentLdTable.Contains(sourceVd.UUID)))
                    {
                        var disk = new ParentLDInfo { DiskGroup = Unknown };

                        if (_successorTable.ContainsKey(uuid) &&
                            ((SuccessorInfo)_successorTable[uuid]).ParentVdisk != parentUuid)
                        {
                            SuccessorInfo vd = (SuccessorInfo)_successorTable[uuid];

                            vd.ParentVdisk = parentUuid;
                            disk.DiskGroup = vd.ParentVdiskDg;
                            _successorTable[uuid] = vd;
                        }
                        _parentLdTable.Add(parentUuid, disk);
                    }
                    else
                    {
                        // The mirror clone's rows may be filed under the clone itself, under its
                        // recorded parent, or under the source. They are rewritten to point at the
                        // source vdisk and appended to its entry.
                        string parParentUuid = uuid;
                        var disk1 = new ParentLDInfo();
                        // clone wwid
                        if (!(_parentLdTable.Contains(uuid)))
                        {
                            var isSuccessorFound = false;
                            if (_successorTable.ContainsKey(uuid))
                            {
                                var successorInfo = (SuccessorInfo)_successorTable[uuid];
                                if (_parentLdTable.ContainsKey(successorInfo.ParentVdisk))
                                {
                                    disk1 = (ParentLDInfo)_parentLdTable[successorInfo.ParentVdisk];
                                    isSuccessorFound = true;
                                }
                            }

                            if (!isSuccessorFound)
                            {
                                disk1 = (ParentLDInfo)_parentLdTable[sourceVd.UUID];
                                parParentUuid = sourceVd.UUID;
                            }
                        }
                        //if parent uuid exists then add the entry for the mirrorclone successor
                        else
                        {
                            disk1 = (ParentLDInfo)_parentLdTable[uuid];
                        }

                        // GetEvents returns the stored list itself, so the rewrites in the loop
                        // below change the stored rows. A missing key yields a fresh empty list.
                        ArrayList parentMirrors = disk1.GetEvents(parParentUuid);
                        foreach (object[] item in parentMirrors)
                        {
                            item[(int)SnapColumns.ParentDg] = sourceVd.DiskGroup;
                            item[(int)SnapColumns.ParentVd] = sourceVd.UUID;
                        }

                        //update parent with its add it to existing parent events
                        var temp = (ParentLDInfo)_parentLdTable[sourceVd.UUID];
                        // Rows already filed under the source stay where they are.
                        if (temp != disk1)
                            foreach (var item in parentMirrors)
                                temp.AddEvent(item);

                        _parentLdTable[sourceVd.UUID] = temp;

                        //remove old hashtable entry
                        if (temp != disk1)
                            disk1.Clear(parParentUuid);

                        //replace successor table entry as well
                        if (_successorTable.ContainsKey(uuid))
                        {
                            var tableInfo = (SuccessorInfo)_successorTable[uuid];
                            tableInfo.ParentVdisk = sourceVd.UUID;
                            tableInfo.ParentVdiskDg = sourceVd.DiskGroup;
                            _successorTable[uuid] = tableInfo;
                        }
                    }
                    break;
                #endregion

                case (uint)SuccessorEvent.LunPresentation:
                    // The longer "Associated Virtual Disk: " label is tried before "virtual disk:
                    // ", first in Extra and then in Reason. Only after all four fail is the mapped
                    // scvd tried.
                    uuid = is6100 ? reader["WWID"].ToString().Trim() : reader["UUID3"].ToString().Trim();
                    if (!uuid.IsLogicalDisk())
                    {
                        uuid = reader["Extra"].ToString().Trim().GetUUIDFromDataColumn("Associated Virtual Disk: ");
                        if (!uuid.IsLogicalDisk())
                        {
                            uuid = reader["Extra"].ToString().Trim().GetUUIDFromDataColumn("virtual disk: ");
                            if (!uuid.IsLogicalDisk())
                            {
                                uuid = reader["Reason"].ToString().Trim().GetUUIDFromDataColumn("Associated Virtual Disk: ");
                                if (!uuid.IsLogicalDisk())
                                {
                                    uuid = reader["Reason"].ToString().Trim().GetUUIDFromDataColumn("virtual disk: ");
                                }
                            }
                        }
                    }

                    // fall back to the logical disk mapped to the scvd
                    if (!uuid.IsLogicalDisk())
                    {
                        wwid = reader["UUID2"].ToString().Trim();
                        if (wwid.IsScvd() && _scvdLdTable.ContainsKey(wwid))
                        {
                            var scvdInfo = (ScvdLdTable)_scvdLdTable[wwid];
                            uuid = scvdInfo.LogicalDiskEntry;
                        }
                    }
                    rowValues[(int)SnapColumns.Action] = "LUN Presentation";
                    break;

                case (uint)SuccessorEvent.LunUnpresentation:
                    uuid = reader["WWID"].ToString().Trim();
                    rowValues[(int)SnapColumns.Action] = "Unpresented to host";
                    break;

                case (uint)SuccessorEvent.DuDeletion:
                    uuid = reader["WWID"].ToString().Trim();
                    if (string.IsNullOrEmpty(uuid))
                    {
                        uuid = reader["UUID2"].ToString().Trim();
                    }
                    rowValues[(int)SnapColumns.Action] = "Deleted";

                    // deletion is incomplete until a logical disk deletion follows
                    if (_successorTable.ContainsKey(uuid))
                    {
                        _snapshotTable[uuid] = false;
                    }
                    break;

                case (uint)SuccessorEvent.MirrorCloneFracture:
                    #region get uuid from reason column
                    uuid = reader["WWID"].ToString().Trim();
                    rowValues[(int)SnapColumns.UUID] = uuid;
                    rowValues[(int)SnapColumns.Action] = "Fractured";
                    rowValues[(int)SnapColumns.Type] = ObjectType.MirrorClone;
                    sourceVd = GetParentVdisk(reader);
                    if (!(_parentLdTable.Contains(sourceVd.UUID)))
                    {
                        var disk = new ParentLDInfo { DiskGroup = Unknown };

                        if (_successorTable.ContainsKey(uuid) &&
                        ((SuccessorInfo)_successorTable[uuid]).ParentVdisk != parentUuid)
                        {
                            SuccessorInfo vd = (SuccessorInfo)_successorTable[uuid];

                            vd.ParentVdisk = parentUuid;
                            disk.DiskGroup = vd.ParentVdiskDg;
                            _successorTable[uuid] = vd;
                        }
                        _parentLdTable.Add(parentUuid, disk);
                    }

                    rowValues[(int)SnapColumns.ParentVd] = sourceVd.UUID;
                    rowValues[(int)SnapColumns.SuccessorDg] = rowValues[(int)SnapColumns.ParentDg] = sourceVd.DiskGroup;
                    #endregion

                    break;

                case (uint)SuccessorEvent.MirrorCloneDetach6100:
                case (uint)SuccessorEvent.MirrorCloneFracture6100:
                case (uint)SuccessorEvent.MirrorCloneSync6100:
                    uuid = MirrorCloneFunctions(reader, eventCode, ref isMirrorDetached, ref rowValues);
                    break;
                case (uint)SuccessorEvent.EmptyContainerAttach:
                    // ProcessLdChangeEvent may look ahead up to three rows from _currentDsIndex,
                    // which still points at this row.
                    if (is6100 == false)
                    {
                        ProcessLdChangeEvent(reader, ref uuid, rowValues, reader["Date/Time"].ToString());
                    }
                    break;

                case (uint)SuccessorEvent.EmptyContainerAttach6100:
                    // need to look for parent-vd, snapclone uuid and the dg
                    uuid = ContainerAttach(reader, ref rowValues);
                    break;

                case (uint)SuccessorEvent.ScvdCachePolicyChange:
                    wwid = (string)reader["UUID1"];
                    if (!(wwid.IsScvd()))
                    {
                        wwid = reader["Extra"].ToString().GetUUIDFromDataColumn("Storage System Virtual Disk: ");

                        if (!(wwid.IsScvd()))
                        {
                            wwid = reader["Reason"].ToString().GetUUIDFromDataColumn("Storage System Virtual Disk: ");
                        }
                    }

                    string logicalDisk = (string)reader["UUID2"];
                    if (!(logicalDisk.IsLogicalDisk()))
                    {
                        logicalDisk = (string)reader["UUID3"];
                        if (!(logicalDisk.IsLogicalDisk()))
                        {
                            logicalDisk = reader["Extra"].ToString().GetUUIDFromDataColumn("Associated Virtual Disk: ");
                            if (!(logicalDisk.IsLogicalDisk()))
                            {
                                logicalDisk = reader["Reason"].ToString().GetUUIDFromDataColumn("Associated Virtual Disk: ");
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(logicalDisk) && (logicalDisk != zero32))
                    {
                        // Mappings learned during the scan are added only for new scvds. An
                        // existing mapping is never overwritten.
                        if (!_scvdLdTable.Contains(wwid))
                        {
                            _scvdLdTable.Add(wwid, new ScvdLdTable(wwid, logicalDisk.IsLogicalDisk() ? logicalDisk : string.Empty, Unknown));
                        }
                    }
                    break;
                case (uint)SuccessorEvent.ScvdAddedToDr:
                    parentUuid = (string)reader["UUID2"];

                    if (!(parentUuid.IsScvd()))
                    {
                        parentUuid = reader["Extra"].ToString().GetUUIDFromDataColumn("Storage System Virtual Disk: ");
                    }

                    if (_scvdLdTable.Contains(parentUuid))
                    {
                        var tableInfo = (ScvdLdTable)_scvdLdTable[parentUuid];
                        string ldUuid = tableInfo.LogicalDiskEntry;
                        // A logical disk added to disaster recovery is registered as a parent with
                        // an Unknown disk group, so that later successors can attach to it.
                        if (!(_parentLdTable.ContainsKey(ldUuid)))
                        {
                            var disk = new ParentLDInfo { DiskGroup = Unknown };
                            _parentLdTable.Add(ldUuid, disk);
                        }
                    }
                    break;
                case (uint)SuccessorEvent.InstantRestore:
                    uuid = reader["UUID2"].ToString().Trim();
                    rowValues[(int)SnapColumns.Action] = "Instant Restore";
                    break;
                case (uint)SuccessorEvent.SnapshotOverCommit:
                    uuid = reader["UUID1"].ToString().Trim();
                    rowValues[(int)SnapColumns.Action] = "State Change - Overcommit";
                    break;
                default:

                    FindLogicalDisk(reader, string.Empty, ref uuid);
                    if (string.IsNullOrEmpty(uuid) ||
                        (reader["Event Code"].ToString() == NonSuccess))
                    {
                        return false;
                    }

                    break;
                #endregion
            }

            // If it's not clone, then check the max timeout and compare with the
            // previous clone events
            if (isClone == false)
            {
                // The cast needs the Date/Time column to hold a DateTime. A DBNull value would
                // throw InvalidCastException.
                var eventDateTime = (DateTime) reader["Date/Time"];
                if (!ProcessCloneEvents(eventDateTime, uuid, eventCodeStr, cloneList))
                {
                    return false;
                }
            }

            // Rows that carry no type of their own, such as presentation, unpresentation, restore
            // and overcommit, take type, parent and creation date from the successor entry.
            // Without that entry they stay untyped and are dropped below.
            if (_successorTable.Count > 0 && !string.IsNullOrEmpty(uuid) && _successorTable.ContainsKey(uuid))
            {
                rowValues[(int)SnapColumns.UUID] = uuid;
                rowValues[(int)SnapColumns.SuccessorDg] = ((SuccessorInfo)_successorTable[uuid]).DiskGroup;
                rowValues[(int)SnapColumns.Type] = ((SuccessorInfo)_successorTable[uuid]).Type;
                rowValues[(int)SnapColumns.ParentDg] = ((SuccessorInfo)_successorTable[uuid]).ParentVdiskDg;
                rowValues[(int)SnapColumns.ParentVd] = ((SuccessorInfo)_successorTable[uuid]).ParentVdisk;
                rowValues[(int)SnapColumns.CreationDateTime] = ((SuccessorInfo)_successorTable[uuid]).CreationDate;

                // A deletion row for a snapclone or mirror clone successor has its type cleared,
                // so only snapshot deletions reach the display.
                if (eventCode == (uint)SuccessorEvent.DuDeletion)
                {
                    if (((SuccessorInfo)_successorTable[uuid]).Type != ObjectType.SnapShot)
                    {
                        rowValues[(int)SnapColumns.Type] = null;
                    }
                    //do not increment deleted event count from here because we don't want to include
                    //failed logical disk deletion events
                    else if (_parentLdTable.ContainsKey(rowValues[(int)SnapColumns.ParentVd]))
                    {
                        var parentInfo = (ParentLDInfo)_parentLdTable[rowValues[(int)SnapColumns.ParentVd]];
                        _parentLdTable[rowValues[(int)SnapColumns.ParentVd]] = parentInfo;
                    }
                }
            }
            // A row whose type was never set, either by its case or from the successor entry
            // above, is not displayed. Any pending deletion state for that uuid is also discarded.
            if (rowValues[(int)SnapColumns.Type] == null)
            {
                //check if it's in snapshotTable
                if (_snapshotTable.ContainsKey(uuid))
                {
                    _snapshotTable.Remove(uuid);
                }
                return false;
            }

            // The row is stored only if the ParentVd column names a parent already in _parentLdTable.
            // UpdateLdHashTable ignores unknown or empty keys.
            UpdateLdHashTable((string)rowValues[(int)SnapColumns.ParentVd], rowValues, reader["Date/Time"].ToString());

            // Detach and unshare rows start a 15-minute window for their uuid, which
            // ProcessCloneEvents applies to the rows that follow.
            if (isClone == true || isMirrorDetached == true)
            {
                var info = new CloneInfo(uuid, (DateTime)reader["Date/Time"]);
                cloneList.Add(info);
            }

            // Remembers the last stored row so that the next unshare can tell whether it repeats
            // the same uuid. Rejected rows never update it.
            _lastStoredRow = rowValues;

            // False keeps the row's event code out of the summary counters, even though the row
            // may still have been stored above.
            return isIncrCountNeeded;
        }

        // If this is clone event, check if there is incorrect duration time between
        // previous events. It should be less or equal 15 min.
        private bool ProcessCloneEvents(DateTime eventDateTime, string uuid, string eventCode, IList cloneList)
        {
            var ret = true;

            // Check for all created snapshots and remove snapshot if maximum timeout has reached.
            for (int i = 0; i < cloneList.Count; i++)
            {
                var info = (CloneInfo)cloneList[i];
                if (info.Uuid == uuid)
                {
                    // Timeout longer than 15 min?
                    if ((eventDateTime - info.DateTime).TotalMinutes > 15)
                    {
                        //Remove events from successors table
                        _successorTable.Remove(uuid);
                        cloneList.RemoveAt(i);
                        ret = false;
                    }
                    // If event ===  LUNPresentation event, after Clone event, than proccess
                    // further and do not decrement count;
                    else if (string.Compare(eventCode, SuccessorEvent.LunPresentation.ToString("X"), true) == 0)
                    {
                        // Break caus we should decrement count.
                        break;
                    }
                    else
                    {
                        //... otherwise ignore the event
                        ret = false;
                    }
                    break;
                }
            }

            // Return true if not need increment event count.
            return ret;
        }

        /// <summary>
        /// Inits the grid. Adds a data table called "Snap/Clone Table" for analysis results and stats
        /// </summary>
        /// <param name="args">Information required to read event log.
        ///     args.Log must have a fully qualified path name to a valid file.
        /// </param>
        /// <param name="rowValueList">displayable ata</param>
        private void DisplayResult(AnalysisParameters args, ArrayList rowValueList)
        {

            // Display as grid.
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            // Rows are grouped four levels deep: source DG, source vdisk, type, successor uuid.
            args.displayGridGroupExpandLevel = -2;
            args.columnNameForSorting = "Date/Time, Seq #";

            args.columnNamesForGrouping = new string[4];
            args.columnNamesForGrouping[0] = SnapColumns.ParentDg.GetEnumDesc();
            args.columnNamesForGrouping[1] = SnapColumns.ParentVd.GetEnumDesc();
            args.columnNamesForGrouping[2] = SnapColumns.Type.GetEnumDesc();
            args.columnNamesForGrouping[3] = SnapColumns.UUID.GetEnumDesc();


            args.ds.DataSetName = "Analysis: Snapshot/Snapclone/MirrorClone";
            DataTable dt = args.ds.Tables.Add(routineName);
            Array snapColumns = Enum.GetValues(typeof(SnapColumns));
            var dataTypeArray = new Type[snapColumns.Length];
            //assume start at row 1, thus rows start at 0, first row is heading.
            for (int i = 0; i < dataTypeArray.Length; i++)
            {
                var descString = ((SnapColumns)snapColumns.GetValue(i)).GetEnumDesc();

                // check the event log column data type
                bool isColNameFound = false;
                foreach (DataColumn col in _ds.Tables[0].Columns)
                {
                    if (col.ColumnName == descString)
                    {
                        dataTypeArray[i] = col.DataType;
                        isColNameFound = true;
                        break;
                    }
                }

                // All columns will be string if ds.Tables[0].Columns.Contains(descString)==false;
                if (isColNameFound == false)
                {
                    // Columns missing from the event table are typed as string, except "Creation
                    // Date", which becomes DateTime.
                    dataTypeArray[i] = string.Compare(descString, "creation date", true) == 0 ?
                        typeof(DateTime) : typeof(string);
                }
                dt.Columns.Add(descString, dataTypeArray[i]);
            }

            // Add output data to data table
            foreach (object[] rowValue in rowValueList)
            {
                dt.Rows.Add(rowValue);
            }
        }

        /// <summary>
        /// Summary reporting.  Creates a string to display result information in grouped and
        /// detail tables.
        /// </summary>
        /// <param name="args">Analysis parameters track setup information, text output,
        ///     datatable information, etc.
        /// </param>
        private void SummaryReport(AnalysisParameters args)
        {
            var summary = new StringBuilder(1024);
            summary.AppendFormat("{0} Summary:\r\n", RoutineName);

            int len = summary.Length;

            // Snapshots
            if (_summary.SnapShotCount > 0)
            {
                summary.AppendFormat("  {0} snapshot{1}.\r\n", _summary.SnapShotCount,
                    (_summary.SnapShotCount > 1) ? "s" : "");
            }

            if (_summary.DeletionCount > 0)
            {
                // The total adds incomplete deletions to completed ones. Example: 3 deletions and
                // 1 incomplete prints "4 total ... events. 1 incomplete deletion." The line is
                // printed only when DeletionCount is above zero.
                summary.AppendFormat("    {0} total snapshot deletion event{1}. {2} incomplete deletion{3}.\r\n",
                    _summary.DeletionCount + _summary.IncompleteDeletionCount,
                    ((_summary.DeletionCount + _summary.IncompleteDeletionCount) > 1) ? "s" : "",
                    _summary.IncompleteDeletionCount, (_summary.IncompleteDeletionCount > 1) ? "s" : "");
            }

            // Snapclones
            if (_summary.SnapCloneCount > 0)
            {
                summary.AppendFormat("  {0} snapclone{1}\r\n", _summary.SnapCloneCount, (_summary.SnapCloneCount > 1) ? "s" : "");
            }

            if (_summary.UnshareCount > 0)
            {
                summary.AppendFormat("    {0} snapclone unshare event{1}.\r\n", _summary.UnshareCount,
                    (_summary.UnshareCount > 1) ? "s" : "");
            }

            // Mirrorclones
            if (_summary.MirrorCloneCount > 0)
            {
                summary.AppendFormat("  {0} mirrorclone{1}.\r\n", _summary.MirrorCloneCount, (_summary.MirrorCloneCount > 1) ? "s" : "");
            }
            if (_summary.FractureCount > 0)
            {
                summary.AppendFormat("    {0} mirrorclone fracture event{1}.\r\n", _summary.FractureCount,
                    (_summary.FractureCount > 1) ? "s" : "");
            }
            if (_summary.ResynchCount > 0)
            {
                summary.AppendFormat("    {0} mirrorclone resync event{1}.\r\n", _summary.ResynchCount,
                    (_summary.ResynchCount > 1) ? "s" : "");
            }
            if (_summary.DetachCount > 0)
            {
                summary.AppendFormat("    {0} mirrorclone detach event{1}.\r\n", _summary.DetachCount, (_summary.DetachCount > 1) ? "s" : "");
            }

            // Presentation summary
            if (_summary.PresentationCount > 0)
            {
                summary.AppendFormat("  {0} presentation event{1}.\r\n", _summary.PresentationCount, (_summary.PresentationCount > 1) ? "s" : "");
            }
            if (_summary.UnpresentationCount > 0)
            {
                summary.AppendFormat("  {0} unpresentation event{1}.\r\n", _summary.UnpresentationCount, (_summary.UnpresentationCount > 1) ? "s" : "");
            }

            // Nothing was appended after the heading, so every counter was zero.
            if (summary.Length == len)
            {
                summary.AppendFormat("  No events found.\r\n");
            }

            args.status = "Analysis completed successfully.";
            args.results = summary.ToString();
        }

        /// <summary>
        /// This routine finds the virtual disk that is the parent of the snapshot or snap clone.
        /// The parent can be a VD, SCVD or a pending VD that does not have the world wide ID set
        /// yet (eg. exists in an EL but is not presented to the controller yet so no WWID is
        /// avilable
        /// 
        /// Logic:
        /// 
        ///     Get the hex string for the.
        ///     if(in the host present group hashtable)
        ///     else
        ///         look for just the VD number and check all valid host present entries.
        /// </summary>
        /// <param name="reader">Row in event table</param>
        /// <returns>SourceVDInfo with uuid and diskgroup name</returns>
        private SourceVDInfo GetParentVdisk(DataRow reader)
        {
            string reasonStr = reader["Reason"].ToString().Trim();


            var sourceVd = new SourceVDInfo(string.Empty);
            //UUID1 is VD ID

            Match v2VdId = Regex.Match(reasonStr, "internal logical disk: ",
                                       RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);

            //get the VD id number 
            if (!string.IsNullOrEmpty(v2VdId.Value))
            {
                reasonStr = reasonStr.Substring(v2VdId.Index);
                Match hexPos = Regex.Match(reasonStr, "0x", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
                string parentVdStr;
                // Worked example: "internal logical disk: 0x001c" gives "001c". "internal logical
                // disk: 0028" is read as decimal 28 and formatted as "001c". Fewer than four
                // characters after the label, or non-digits in the decimal form, make Substring or
                // Convert throw.
                if (!string.IsNullOrEmpty(hexPos.Value))
                {
                    parentVdStr = reasonStr.Substring(hexPos.Index + 2, 4);
                }
                else
                {
                    parentVdStr = reasonStr.Substring(v2VdId.Length, 4);
                    int num = Convert.ToInt32(parentVdStr, 10);
                    parentVdStr = string.Format("{0:x4}", num);

                }

                //now find a matching UUID where VD is the last four digits.
                bool isParentFound = false;
                // Matching is an exact, case-sensitive comparison against the last four characters
                // of each non-deleted parent key. The first match in Hashtable order wins.
                foreach (DictionaryEntry parentEntry in _parentLdTable)
                {
                    string tempString = (string)parentEntry.Key;
                    if (string.IsNullOrEmpty(tempString))
                    {
                        continue;
                    }

                    string hexPart = tempString.Substring(tempString.Length - 4);
                    var parInfo = (ParentLDInfo)(parentEntry.Value);

                    if (parentVdStr == hexPart && !parInfo.IsDeleted)
                    {
                        sourceVd.UUID = (string)parentEntry.Key;
                        sourceVd.DiskGroup = parInfo.DiskGroup;
                        isParentFound = true;
                        break;
                    }
                }
                // With no match, a fresh placeholder parent "Unknown<n>-<hex>" is created. n is
                // the lowest number not yet used for that hex, so the same number seen twice
                // yields "Unknown0-001c" and then "Unknown1-001c".
                if (!isParentFound)
                {
                    var tempVd = new StringBuilder();
                    int keyCount = 0;
                    const string tempPrefix = Unknown;
                    tempVd.AppendFormat("{0}{1}-{2}", tempPrefix, keyCount++, parentVdStr);
                    string key = tempVd.ToString();
                    var disk = new ParentLDInfo { DiskGroup = Unknown };
                    while (_parentLdTable.ContainsKey(key))
                    {
                        tempVd.Remove(0, tempVd.Length);
                        tempVd.AppendFormat("{0}{1}-{2}", tempPrefix, keyCount++, parentVdStr);
                        key = tempVd.ToString();
                    }

                    _parentLdTable.Add(key, disk);
                    sourceVd.UUID = key;
                    sourceVd.DiskGroup = disk.DiskGroup;

                }
            }
            else
            {
                sourceVd.UUID = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString().Trim(), "parent logical disk: ");
                if (string.IsNullOrEmpty(sourceVd.UUID))
                {
                    string wwid = reader["WWID"].ToString().Trim();
                    if (!(wwid.IsScvd()))
                    {
                        wwid = reader["UUID3"].ToString().Trim();
                    }

                    if (_scvdLdTable.Contains(wwid))
                    {
                        sourceVd.UUID = ((ScvdLdTable)_scvdLdTable[wwid]).LogicalDiskEntry;
                        sourceVd.DiskGroup = ((ScvdLdTable)_scvdLdTable[wwid]).DiskGroupEntry;
                    }
                    // An unresolved parent is keyed "Unknown-<wwid>" so that rows naming the same
                    // wwid group together.
                    if (string.IsNullOrEmpty(sourceVd.UUID))
                    {
                        sourceVd.UUID = Unknown + "-" + wwid;
                    }
                }

                bool hasFoundDg = false;
                if (_parentLdTable.Contains(sourceVd.UUID))
                {
                    hasFoundDg = true;
                    var info = (ParentLDInfo)_parentLdTable[sourceVd.UUID];
                    sourceVd.DiskGroup = info.DiskGroup;
                }

                // Every parent returned is also present in _parentLdTable, with Unknown as the
                // disk group when it was new.
                if (!hasFoundDg && !string.IsNullOrEmpty(sourceVd.UUID))
                {
                    var disk = new ParentLDInfo();
                    sourceVd.DiskGroup = disk.DiskGroup = Unknown;
                    _parentLdTable.Add(sourceVd.UUID, disk);
                }
            }

            return sourceVd;
        }

        /// <summary>
        /// Post processes snapshot and template snapshot creation events that are still in
        /// progress as this may affect the parent information
        /// </summary>
        /// <returns>number of rows to be skipped</returns>
        private int ProcessLdChangeEvent(DataRow row, ref string uuid, object[] rowValues, string creationDateTime)
        {
            //    row 1 = 0 --> creation in progress
            //    row 2 = 1 --> Normal 
            //  to detect Snapshot creation in progress
            int noOfRowsToAdvance = 0;
            // The reason is lower-cased once, so the phrase matches below ignore case.
            var reason = ((string)(row["Reason"])).ToLower();

            if (reason.IndexOf("creation in progress --> normal") != -1)
            {
                uuid = row["WWID"].ToString();

                // Doing this as old firmware does not have "virtual disk created event"
                if (!(_parentLdTable.ContainsKey(uuid)))
                {
                    var disk = new ParentLDInfo { DiskGroup = Unknown };
                    _parentLdTable.Add(uuid, disk);
                }
            }
            else if (reason.IndexOf("attaching empty container as snapclone in progress --> normal") != -1)
            {
                uuid = row["WWID"].ToString();
                rowValues[(int)SnapColumns.Action] = "Created/Attached to container";
                SuccessorInfo successor;
                if (_parentLdTable.ContainsKey(uuid))
                {
                    var disk = (ParentLDInfo)_parentLdTable[uuid];
                    successor = new SuccessorInfo(uuid, disk.DiskGroup, ObjectType.SnapClone, disk.DiskGroup, creationDateTime);
                }
                else
                {
                    var disk = new ParentLDInfo { DiskGroup = Unknown };
                    if (!(_parentLdTable.ContainsKey(uuid)))
                    {
                        _parentLdTable.Add(uuid, disk);
                    }
                    successor = new SuccessorInfo(uuid, Unknown, ObjectType.SnapClone, Unknown, creationDateTime);
                }

                // For a snapclone attached to an empty container, the successor is likewise its
                // own parent.
                AddSuccessor(uuid, ObjectType.SnapClone, successor.ParentVdisk, successor.ParentVdiskDg, successor.DiskGroup, creationDateTime);
            }
            else if (reason.IndexOf("attaching empty container as mirror clone in progress") != -1)
            {
                // check the following rows till fracture complete/resync complete/
                // or break mirror clone complete for a failure event
                // so that mirrorclone creation is succesful.
                // If there are fewer rows the process is only midway: skip it.
                for (int i = 1; i < 4; i++)
                {
                    if (_currentDsIndex + i >= _ds.Tables[0].Rows.Count)
                    {
                        return noOfRowsToAdvance;
                    }

                    DataRow data = _ds.Tables[0].Rows[_currentDsIndex + i];

                    if (data["Event Code"].ToString() == NonSuccess)
                    {
                        return noOfRowsToAdvance;
                    }
                }

                uuid = row["WWID"].ToString();
                if (_parentLdTable.ContainsKey(uuid))
                {
                    var disk = (ParentLDInfo)_parentLdTable[uuid];
                    rowValues[(int)SnapColumns.Action] = "Created/Attached to container";
                    // The mirror clone is recorded with itself as parent, using its own disk
                    // group.
                    AddSuccessor(uuid, ObjectType.MirrorClone, uuid, disk.DiskGroup, disk.DiskGroup,
                        creationDateTime);
                    noOfRowsToAdvance = 1;
                }
                else
                {
                    uuid = string.Empty;
                }   
            } 
            return noOfRowsToAdvance;
        }

        /// <summary>
        /// Updates a parent hastable entry if we get new information
        /// </summary>
        /// <param name="key">parent uuid/key</param>
        /// <param name="eventInfo">new information</param>
        /// <param name="dateTime">created date</param>
        private void UpdateLdHashTable(string key, object[] eventInfo, string dateTime)
        {
            if ((string.IsNullOrEmpty(key)) || (!_parentLdTable.ContainsKey(key)))
            {
                return;
            }

            string uuid = eventInfo[(int)SnapColumns.UUID].ToString();
            ObjectType type;
            // The first stored row for a successor registers it. The type is recovered from the
            // string form of the Type column, and any type other than MirrorClone or SnapClone becomes
            // SnapShot.
            if (!_successorTable.ContainsKey(uuid))
            {
                if (eventInfo[(int)SnapColumns.Type].ToString() == ObjectType.MirrorClone.ToString())
                {
                    type = ObjectType.MirrorClone;
                }
                else
                {
                    type = eventInfo[(int)SnapColumns.Type].ToString() == ObjectType.SnapClone.ToString() ?
                        ObjectType.SnapClone : ObjectType.SnapShot;
                }
                eventInfo[(int)SnapColumns.CreationDateTime] = dateTime;

                AddSuccessor(uuid, type, key, (string)eventInfo[(int)SnapColumns.ParentDg], (string)eventInfo[(int)SnapColumns.SuccessorDg], dateTime);
            }

            // If there are unknown success events then appended it to this parent.
            string wwid = eventInfo[(int)SnapColumns.UUID].ToString();
            // Rows queued while the parent was unknown are appended ahead of this row, and the
            // queue entry is removed so that they are filed once.
            if (_unknownSuccessor.Contains(wwid))
            {
                var unknownEvents = (ArrayList)_unknownSuccessor[wwid];
                ((ParentLDInfo)_parentLdTable[key]).AddEvent(unknownEvents);
                _unknownSuccessor.Remove(wwid);
            }
            ((ParentLDInfo)_parentLdTable[key]).AddEvent(eventInfo);
        }

        /// <summary>
        /// From the event "Reason' colum text string, identify the object/successor type. "reasonColumnStr"
        /// could contain multiple reasons, so we match against a radical (the second term in the if
        /// statement -- snapclone) instead of the exact expected text (the first term -- snap clone).
        /// </summary>
        private static object GetObjectType(string reasonColumnStr)
        {
            // Order matters: "snapshot" is tested first, so a reason naming both a snapshot and a
            // snapclone yields SnapShot. The boxed result is stored directly into row arrays.
            Match matchWord = Regex.Match(reasonColumnStr, "snapshot", RegexOptions.IgnoreCase);
            if (!string.IsNullOrEmpty(matchWord.Value))
            {
                return ObjectType.SnapShot;
            }
            matchWord = Regex.Match(reasonColumnStr, "snapclone", RegexOptions.IgnoreCase);
            if (!string.IsNullOrEmpty(matchWord.Value))
            {
                return ObjectType.SnapClone;
            }
            matchWord = Regex.Match(reasonColumnStr, "mirror clone", RegexOptions.IgnoreCase);
            if (!string.IsNullOrEmpty(matchWord.Value))
            {
                return ObjectType.MirrorClone;
            }

            return ObjectType.UnknownType;
        }

        /// <summary>
        /// Adds the target info to the successor list in the analysis parameter.
        /// </summary>
        /// <param name="uuid">Project successor uuid from Event data.</param>
        /// <param name="type">snapshot/snapclone type</param>
        /// <param name="predecessor">Project disk uuid/lun from Event data.</param>
        /// <param name="predDg"> parent's disk group</param>
        /// <param name="dg"> disk group of parent</param>
        /// <param name="dateTime">created date</param>
        private void AddSuccessor(string uuid, ObjectType type, string predecessor, string predDg, string dg, string dateTime)
        {
            // The first registration of a successor wins, and the summary counts each successor
            // once.
            if (_successorTable.Contains(uuid))
            {
                return;
            }
            _successorTable.Add(uuid, new SuccessorInfo(predecessor, predDg, type, dg, dateTime));

            _summary.Increment(type);

            if (type == ObjectType.SnapShot && _parentLdTable.ContainsKey(predecessor))
            {
                var parentInfo = (ParentLDInfo)_parentLdTable[predecessor];
                _parentLdTable[predecessor] = parentInfo;
            }

            if (type == ObjectType.MirrorClone && _parentLdTable.ContainsKey(predecessor))
            {
                var parentInfo = (ParentLDInfo)_parentLdTable[predecessor];
                _parentLdTable[predecessor] = parentInfo;
            }
        }

        /// <summary>
        /// Common code to Mirrorclone fracture/resynchronize/breakmirrorclone operations for both the firmware 6100 and others
        /// </summary>
        /// <param name="reader">current row data</param>
        /// <param name="eventNum">event code</param>
        /// <param name="isDetachDone">  is the recipe replaces detach successful or not</param>
        /// <param name="values"> row values </param>
        /// <returns>uuid</returns>
        private string MirrorCloneFunctions(DataRow reader, uint eventNum, ref bool isDetachDone, ref object[] values)
        {
            bool isFailover = false;
            string uuid = reader["UUID1"].ToString().Trim();
            // A logical disk in UUID1 is used as is. A mapped scvd is converted. An unmapped scvd
            // falls back to the "mirror clone logical disk: " value in Extra.
            if (!(uuid.IsLogicalDisk()))
            {
                if (uuid.IsScvd())
                {
                    if (_scvdLdTable.ContainsKey(uuid))
                    {
                        uuid = ((ScvdLdTable)_scvdLdTable[uuid]).LogicalDiskEntry;
                    }
                    else
                    {
                        uuid = reader["Extra"].ToString().GetUUIDFromDataColumn("mirror clone logical disk: ");
                    }
                }
            }
            values[(int)SnapColumns.UUID] = uuid;

            string parentUuid;
            string uuidTemp = reader["UUID2"].ToString().Trim();
            // 5.200 chars change "logical disk" to "virtual disk"
            if (!(uuidTemp.IsLogicalDisk()))
            {
                parentUuid = (reader["Extra"].ToString()).GetUUIDFromDataColumn("parent logical disk: ");


                // EVA4000/6000/8000 path-A failovered
                if (parentUuid.IsLogicalDisk() == false &&
                    uuidTemp.IsScvd() && _scvdLdTable.Contains(uuidTemp) &&
                    reader["Extra"].ToString().IndexOf("parent", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    isFailover = true;
                    uuidTemp = ((ScvdLdTable)_scvdLdTable[uuidTemp]).LogicalDiskEntry;

                    parentUuid = _successorTable.Contains(uuidTemp) ?
                            ((SuccessorInfo)_successorTable[uuidTemp]).ParentVdisk : uuidTemp;
                }
            }
            else
            {
                parentUuid = uuidTemp;
            }

            if (string.IsNullOrEmpty(parentUuid))
            {
                parentUuid = Unknown;
            }

            values[(int)SnapColumns.ParentVd] = parentUuid;
            if (eventNum == (uint)SuccessorEvent.MirrorCloneFracture6100)
            {
                values[(int)SnapColumns.Action] = "Fractured";
            }
            else if (eventNum == (uint)SuccessorEvent.MirrorCloneSync6100)
            {
                values[(int)SnapColumns.Action] = "Synchronized";
            }
            else if ((eventNum == (uint)SuccessorEvent.MirrorCloneDetach6100))
            {
                isDetachDone = true;
                values[(int)SnapColumns.Action] = "Detached/Broken";
            }
            else if (eventNum == (uint)SuccessorEvent.InstantRestore)
            {
                values[(int)SnapColumns.Action] = "Instant restore";
            }
            values[(int)SnapColumns.Type] = ObjectType.MirrorClone;
            values[(int)SnapColumns.SuccessorDg] = values[(int)SnapColumns.ParentDg] = Unknown;
            values[(int)SnapColumns.CreationDateTime] = reader["Date/Time"];

            if (_parentLdTable.Contains(parentUuid))
            {
                values[(int)SnapColumns.ParentDg] = values[(int)SnapColumns.SuccessorDg] = ((ParentLDInfo)_parentLdTable[parentUuid]).DiskGroup;
            }
            else
            {
                // If it is failover OR parent vdisk unknown store this event as unknown & successor event
                if (isFailover || parentUuid == Unknown)
                {
                    if (_unknownSuccessor.Contains(uuid))
                    {
                        ArrayList events = (ArrayList)_unknownSuccessor[uuid];
                        foreach (object[] events1 in events)
                        {
                            events1[(int)SnapColumns.ParentVd] = parentUuid;
                        }
                        if (parentUuid == Unknown)
                        {
                            values[(int)SnapColumns.CreationDateTime] = ((object[])events[0])[(int)SnapColumns.CreationDateTime];
                            events.Add(values);
                        }
                    }
                    else
                    {
                        var events = new ArrayList { values };
                        _unknownSuccessor.Add(uuid, events);
                    }
                }
                var disk = new ParentLDInfo { DiskGroup = Unknown };

                // When the successor moves to a different parent, the new parent entry takes the
                // successor's previously stored parent disk group.
                if (_successorTable.ContainsKey(uuid) && parentUuid != Unknown &&
                    ((SuccessorInfo)_successorTable[uuid]).ParentVdisk != parentUuid)
                {
                    SuccessorInfo vd = (SuccessorInfo)_successorTable[uuid];

                    vd.ParentVdisk = parentUuid;
                    disk.DiskGroup = vd.ParentVdiskDg;
                    _successorTable[uuid] = vd;
                }

                // Just for not add the unknown one in Parent LD table.
                if (parentUuid != Unknown && !string.IsNullOrEmpty(parentUuid))
                {
                    _parentLdTable.Add(parentUuid, disk);
                }
            }

            return uuid;
        }

        private string ContainerAttach(DataRow reader, ref object[] values)
        {
            // there could be multiple event rows to append the entry
            var successorEventsList = new ArrayList();
            bool getEntry = false;
            string scvdDiskGroup = Unknown;
            // The uuid comes from Extra, else from a mapped scvd in UUID1. Only the mapped path
            // collects rows queued earlier for that disk, together with the scvd's disk group.
            string uuidStr = reader["Extra"].ToString().GetUUIDFromDataColumn("logical disk: ");
            if (!(uuidStr.IsLogicalDisk()))
            {
                //    or from wwid
                uuidStr = reader["UUID1"].ToString();
                if (uuidStr.IsScvd() && _scvdLdTable.ContainsKey(uuidStr))
                {
                    scvdDiskGroup = ((ScvdLdTable)_scvdLdTable[uuidStr]).DiskGroupEntry;
                    uuidStr = ((ScvdLdTable)_scvdLdTable[uuidStr]).LogicalDiskEntry;
                    if (_unknownSuccessor.Contains(uuidStr))
                    {
                        getEntry = true;
                        successorEventsList = (ArrayList)_unknownSuccessor[uuidStr];
                    }
                }
            }
            values[(int)SnapColumns.UUID] = uuidStr;

            SourceVDInfo sourceVd = GetParentVdisk(reader);
            values[(int)SnapColumns.ParentVd] = sourceVd.UUID;
            values[(int)SnapColumns.ParentDg] = sourceVd.DiskGroup;

            values[(int)SnapColumns.Action] = "Created/Attached to container";

            var objType = (ObjectType)GetObjectType(reader["Reason"].ToString());
            values[(int)SnapColumns.Type] = objType;
            values[(int)SnapColumns.SuccessorDg] = scvdDiskGroup;

            string creationDateTime = string.Empty;
            if (getEntry)
            {

                // Queued rows are re-pointed at the found parent, and the first queued creation
                // date becomes the successor's creation date.
                foreach (object[] v in successorEventsList)
                {
                    if (string.IsNullOrEmpty(creationDateTime))
                    {
                        creationDateTime = v[(int)SnapColumns.CreationDateTime].ToString();
                    }

                    v[(int)SnapColumns.ParentVd] = sourceVd.UUID;
                    v[(int)SnapColumns.ParentDg] = sourceVd.DiskGroup;
                    v[(int)SnapColumns.SuccessorDg] = scvdDiskGroup;
                }
            }

            if (string.IsNullOrEmpty(creationDateTime))
            {
                creationDateTime = reader["Date/Time"].ToString();
            }

            // An UnknownType from the reason is registered as is and counted as a snapshot.
            AddSuccessor(uuidStr, objType, sourceVd.UUID, sourceVd.DiskGroup, (string)values[(int)SnapColumns.SuccessorDg], creationDateTime);

            return uuidStr;
        }

        /// <summary>
        /// This routine will get the first valid three uuid's it finds in event log reader.
        /// If the uuid is an scvd it is passed to this routine to check the scvd ld hash.  concatenates scvd ld list.
        /// if the conversion has not been made, the uuid is converted to the unknown 
        /// scvd flag is checked in the system.  If scvd fill out below.
        /// </summary>
        /// <param name="reader">Event row</param>
        /// <param name="parentuuid">parent logical disk uuid</param>
        /// <param name="uuid">Uuid</param>
        private void FindLogicalDisk(DataRow reader, string parentuuid, ref string uuid)
        {
            string wwidStr = string.Empty;

            string[] columns = new[] { "UUID1", "UUID2", "UUID3", "WWID" };
            
            // Columns are tried in order UUID1, UUID2, UUID3, WWID. Scvds are mapped to their
            // logical disk. The first logical disk that differs from parentuuid, ignoring case,
            // wins. Values are not trimmed.
            foreach (var column in columns)
            {
                uuid = reader[column].ToString();

                if (uuid.IsScvd())
                {
                    wwidStr = uuid;
                    if ((_scvdLdTable.Contains(uuid)))
                    {
                        var info = (ScvdLdTable)_scvdLdTable[uuid];
                        uuid = info.LogicalDiskEntry;
                    }
                }

                if ((uuid.IsLogicalDisk()) && string.Compare(parentuuid, uuid, true) != 0)
                {
                    return;
                }
            }
            
            // With no match, the key is "Unknown - " followed by the last scvd seen, or by nothing
            // if none was seen. This spacing differs from the "Unknown-" keys used elsewhere.
            uuid = Unknown + " - " + wwidStr;
        }

        #endregion
    }
}
