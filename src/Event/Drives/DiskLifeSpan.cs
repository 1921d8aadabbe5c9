/*
 * Queries the event table for a fixed list of drive-related event codes in time order, sorts the
 * rows that look like physical-disk events into per-drive records, and writes them to a grouped
 * grid plus a short text summary. Each row's drive identity comes from DetermineDriveWWID, which
 * reads the WWID from the row or else asks an event map built from the same file what the WWID,
 * volume or position was at the event's time; values found this way carry a " ?" suffix. The map
 * must exist before any deduction runs, so Analyze creates it after the query and before the first
 * pass. Pass 1 stores only row indexes in LifeSpanData lists, and pass 2 replays them per drive:
 * plain events, then paired SPOF detect/clear events, then unpaired starts, then counted
 * check-condition and missing-data groups.
 */
using System;
using System.Data;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

using NavReader.ParseFiles;

namespace NavAnalysis.Event.Drives
{
	/// <summary>
	/// Analysis routine that tracks, per drive, the events recorded against it over the log, using
	/// the event map to fill in identity fields the events lack.
	/// </summary>
	public class DiskLifeSpan : AnalysisReportBaseClass
	{
		/// <summary>
		/// Used as the summary heading, in the output DataSet name and as the output table name.
		/// </summary>
		public const string routineName = "Disk Life Cycle";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Drives;

        /// <summary>
        /// Column list for the SELECT. Every output column other than the two custom ones must
        /// appear here, because InitializeOutputDataSet copies its data type from the query result
        /// by name.
        /// </summary>
        private readonly string[] inputColumns = new string[]
        {
            "Event Code", "Extra", "WWID", "Seq #", "Date/Time", "Position", "Port", "AL-PA", "Sk/Asc/Ascq", "Description", "Reason",
        };

        /// <summary>
        /// The first two entries are the grid's grouping columns, Position then WWID / Volume, so
        /// their order matters.
        /// </summary>
        private readonly string[] outputColumns = new string[]
        {
            "Position", outputColumnWWIDAndVolume, "Seq #", "Date/Time", "Description", "Port", "AL-PA", "Sk/Asc/Ascq", outputColumnAdditional, "Reason",
        };

        /// <summary>
        /// Quoted into the SQL IN list. A code missing here is never fetched, so the special
        /// handling in pass 1 for check-condition, missing-data and SPOF codes only works while
        /// those codes stay in this list.
        /// </summary>
        private readonly string[] targetEvents = new string[]
        {
            eventCodeDriveInoperable, eventCodeTooManyDrives, eventCodeFailedDuringRealization,
            eventCodeExceededFailurePredictionThreshold, eventCodeCheckCondition, eventCodeExchangeTimeOut, eventCodeWorkTimeOut,
            eventCodeDiscoveryExchangeTimeOut, eventCodeFailurePredictionThreshold, eventCodeNumerousCheckConditions,
            eventCodeNondataExhangeTimeOut, eventCodeDriveLocationKnown, eventCodeFCCommFailure, eventCodeDriveSoftErrThreshold,
            eventCodeOutboundFrameTimeout, eventCodeExchangeMissingData, eventCodeSPOFDetected, eventCodeSPOFCleared, eventCodeHardAddrFailed, eventCodeAddrFailed,
            eventCodeAddrFailedSoftAddr, eventCodeLinkServicesCmdAbort, eventCodeDriveBypassed, eventCodeDriveMediaDefects,
            eventCodeDirectedLIP, eventCodeIllegalFirmware, eventCodeUnsupportedFirmware, eventCodeNewerDriveFirmware,
            eventCodeOldDriveFirmware, eventCodeEIESIProtocolError, eventCodeNewDriveCapabilities, eventCodeUserCommandSent, eventCodeDriveOnDSL, eventCodeDriveBypass,
            eventCodeVDiskAllocationStalled, eventCodeManagementOpStarted, eventCodeManagementOpFinished,
            eventCodeUnexpectedMetaData, eventCodeManagementOpStalled, eventCodeSPOFCleared2, eventCodeVolumeStateChanged,
            eventCodeVolumeMissing, eventCodeVolumeSufficient, eventCodeQuorumStateChanged, eventCodeVolumeFailed,
            eventCodeVolumeInsufficient, eventCodeDriveDegraded, eventCodeDriveFailed, eventCodeDriveDiscovered,
            eventCodeVolumeCreated, eventCodeDriveDisappeared, eventCodeVolumeRemovedFromLDAD, eventCodeVolumeUsageChanged,
            eventCodeDriveCommErrors, eventCodeMaintenanceModeChange, eventCodeDriveNotPresent, eventCodeSPOFDetected2, eventCodeDriveCodeLoadStarted,
            eventCodeDriveCodeLoadFinished, eventCodeImproperlyInstalled, eventCodeDegradedLinkRate, eventCodeNotEVADiskDrive,
            eventCodeFailedConfigUnusable,
        };

        /// <summary>
        /// Marks a value inferred from the event map rather than read from the event. It is
        /// stripped before map lookups and from the Position column on output.
        /// </summary>
        private const string QUESTION_MARK_SUFFIX = " ?";

        /// <summary>
        /// Created once per Analyze call. The Deduce* helpers all dereference it, so they can only
        /// run after Analyze has assigned it.
        /// </summary>
        private NavReader.ParseFiles.EventMap mEventMap;

        /// <summary>
        /// Key under which all exchange-missing-data rows of one drive are counted in
        /// countEventHash, alongside the Sk/Asc/Ascq keys used for check conditions. Pass 2 uses it
        /// to choose the count-only status text.
        /// </summary>
        private const string missingDataHashKey = "MD";

        // Event codes
        public const string eventCodeDriveInoperable = "0301400b";
        public const string eventCodeTooManyDrives = "03024f0b";
        public const string eventCodeFailedDuringRealization = "030b4f0b";
        public const string eventCodeExceededFailurePredictionThreshold = "06000009";
        public const string eventCodeCheckCondition = "06020009";
        public const string eventCodeExchangeTimeOut = "06034713";
        public const string eventCodeWorkTimeOut = "06054909";
		public const string eventCodeDiscoveryExchangeTimeOut = "06074709";
        public const string eventCodeFailurePredictionThreshold = "06090013";
        public const string eventCodeNumerousCheckConditions = "060a0013";
        public const string eventCodeNondataExhangeTimeOut = "060b4709";
        public const string eventCodeDriveLocationKnown = "060d0013";
        public const string eventCodeFCCommFailure = "060f4013";
        public const string eventCodeDriveSoftErrThreshold = "061a0009";
        public const string eventCodeOutboundFrameTimeout = "061c4709";
        public const string eventCodeExchangeMissingData = "061d4709";
        public const string eventCodeSPOFDetected = "061e4c13";
        public const string eventCodeSPOFCleared = "061f0013";
        public const string eventCodeHardAddrFailed = "06254313";
        public const string eventCodeAddrFailed = "06268913";
        public const string eventCodeAddrFailedSoftAddr = "06270113";
        public const string eventCodeLinkServicesCmdAbort = "06290009";
        public const string eventCodeDriveBypassed = "062b4004";
        public const string eventCodeDriveMediaDefects = "062c0012";
        public const string eventCodeDirectedLIP = "062d0012";
        public const string eventCodeIllegalFirmware = "06354d04";
        public const string eventCodeUnsupportedFirmware = "06364d04";
        public const string eventCodeNewerDriveFirmware = "0637c404";
        public const string eventCodeOldDriveFirmware = "0638c404";
        public const string eventCodeEIESIProtocolError = "063f9c13";
        public const string eventCodeNewDriveCapabilities = "06404d04";
        public const string eventCodeUserCommandSent = "06420009";
        public const string eventCodeDriveOnDSL = "064c0004";
        public const string eventCodeDriveBypass = "06510006";
        public const string eventCodeVDiskAllocationStalled = "0700b515";
        public const string eventCodeManagementOpStarted = "07040015";
        public const string eventCodeManagementOpFinished = "07050015";
        public const string eventCodeUnexpectedMetaData = "070b0015";
        public const string eventCodeManagementOpStalled = "0709b515";
        public const string eventCodeSPOFCleared2 = "09010005";
        public const string eventCodeVolumeStateChanged = "09020005";
        public const string eventCodeVolumeMissing = "0906bf05";
        public const string eventCodeVolumeSufficient = "09090005";
        public const string eventCodeQuorumStateChanged = "090d0005";
        public const string eventCodeVolumeFailed = "0914bf05";
        public const string eventCodeVolumeInsufficient = "092dbf05";
        public const string eventCodeDriveDegraded = "09314205";
        public const string eventCodeDriveFailed = "09324005";
        public const string eventCodeDriveDiscovered = "0936000e";
        public const string eventCodeVolumeCreated = "093a000e";
        public const string eventCodeDriveDisappeared = "093e420e";
        public const string eventCodeVolumeRemovedFromLDAD = "094b000e";
        public const string eventCodeVolumeUsageChanged = "096c000f";
        public const string eventCodeDriveCommErrors = "0970460f";
        public const string eventCodeMaintenanceModeChange = "097d000f";
        public const string eventCodeDriveNotPresent = "09cf4105";
        public const string eventCodeSPOFDetected2 = "09d50005";
        public const string eventCodeDriveCodeLoadStarted = "0b040004";
        public const string eventCodeDriveCodeLoadFinished = "0b050004";
        public const string eventCodeImproperlyInstalled = "0d024106";
        public const string eventCodeDegradedLinkRate = "0679002d";
        public const string eventCodeNotEVADiskDrive = "067d402d";
        public const string eventCodeFailedConfigUnusable = "0680002d";

        // Custom output columns
        private const string outputColumnWWIDAndVolume = "WWID / Volume";
        private const string outputColumnAdditional = "Status";

        /// <summary>
        /// Returns false only when the query fails, with the database handle's status text.
        /// Otherwise it fills args.results with a summary and, when any drive event was kept, a
        /// grid table in args.ds, and returns true.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
		{
			DataSet ds = new DataSet();
            StringBuilder sb = new StringBuilder(4096);
            // Maps "wwid:volume" keys to LifeSpanData records.
            Hashtable hashtable = new Hashtable();

            // Build query
			StringBuilder sbQuery = new StringBuilder();
			sbQuery.Append("SELECT ");
			foreach (String col in inputColumns)
				sbQuery.Append(String.Format("[{0}],", col));
			// Drops the trailing comma left by the loop, e.g. "[Event Code],[Extra]," becomes
			// "[Event Code],[Extra]".
			sbQuery.Length -= 1;
			sbQuery.Append(String.Format(" FROM {0} WHERE [{1}] IN (", args.eventTable, "Event Code"));
			foreach (String evt in targetEvents)
				sbQuery.Append(String.Format("\"{0}\",", evt));
			// targetEvents is never empty, so there is always a trailing comma here to remove.
			sbQuery.Length -= 1;
			// Time order is needed later: the first row seen for a key supplies earliestDT, and
			// SPOF pairing in pass 2 assumes detect events come before their clear events.
			sbQuery.Append(String.Format(") ORDER BY [{0}] ASC", "Date/Time"));

            // Run query
			if (!args.dbHandle.DatasetFill(ds, args.eventTable, sbQuery.ToString()))
            {
				// Failure is reported through args.status only; results and grid settings are left
				// untouched.
				args.status = args.dbHandle.TxtStatus;
				return false;
			}

            // If there's no data, bail out
            if (ds.Tables[0].Rows.Count == 0)
            {
                // With no matching rows, only plain text is returned and the event map is never
                // built.
                sb.AppendFormat("{0} Summary:\r\n  No events found.\r\n", routineName);
                args.results = sb.ToString();
                args.status = "Analysis completed successfully.";
                args.displayAsGrid = false;
                return true;
            }

            // Stays false unless pass 2 creates the output table, so a log whose matching events
            // are all filtered out still shows text only.
            args.displayAsGrid = false;
            // Built from the same file and event table, so deductions are looked up around each
            // event's own time.
            mEventMap = new NavReader.ParseFiles.EventMap(args.dbHandle.FileSpec, args.eventTable);

            // Pass 1: organize events by disk and type
            int wwidIndex = 0;
            // Row index i is what gets stored, so every later lookup goes back into ds.Tables[0].
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow row = ds.Tables[0].Rows[i];
                string volume;
                // Also returns the volume through the out parameter, possibly empty or with a " ?"
                // suffix.
                string wwid = DetermineDriveWWID(row, out volume);
                string sEventCode = (string)row["Event Code"];

                // Only track physical disk events, as indicated by position or lack thereof
                string position = (string)row["Position"];
                // A row is kept when its Position is non-empty and lacks "-00", or when Position
                // is empty but a WWID or volume was found. A row whose Position contains "-00" is
                // dropped even if its WWID is known.
                bool isPhysicalDiskEvent = (!String.IsNullOrEmpty(position) && (position.IndexOf("-00") == -1)) ||
                    (String.IsNullOrEmpty(position) && (!String.IsNullOrEmpty(wwid) || !String.IsNullOrEmpty(volume)));

                if (isPhysicalDiskEvent)
                {
                    // If we didn't find a WWID or volume, use "unknown"
                    if (String.IsNullOrEmpty(wwid) && String.IsNullOrEmpty(volume))
                    {
                        // Only reachable through the non-empty Position branch. All such rows
                        // share the key "Unknown:".
                        wwid = "Unknown";
                    }

                    // Find or initialize disk data
                    string hashKey = String.Format("{0}:{1}", wwid, volume);
                    LifeSpanData data;
                    // The suffix is part of the key, so a WWID read from the event ("abc") and one
                    // deduced for it ("abc ?") form two separate records, as do the same WWID with
                    // different volumes.
                    if (!hashtable.ContainsKey(hashKey))
                    {
                        data = new LifeSpanData();
                        var dt = (DateTime)row["Date/Time"];
                        // Because rows arrive in time order, this is the earliest event for the
                        // key. Pass 2 uses it for clear events that have no matching start.
                        data.earliestDT = dt;
                        data.wwid = wwid;
                        data.volume = volume;
                        // Sequence number of the key in order of first appearance.
                        data.wwidIndex = wwidIndex;
                        wwidIndex += 1;
                        // Deduced once, at the time of the key's first event. CopyRowToTable uses
                        // it for rows whose own Position is empty, and it keeps its " ?" suffix.
                        data.defaultPosition = DeducePosition(wwid, dt.Ticks);
                        data.countEventHash = new Hashtable();
                        data.eventIndexes = new ArrayList();
                        data.spofEventIndexes = new ArrayList();
                        hashtable.Add(hashKey, data);
                    }
                    else
                    {
                        data = (LifeSpanData)hashtable[hashKey];
                    }

                    // Organize events by type
                    if ((sEventCode == eventCodeCheckCondition) || (sEventCode == eventCodeExchangeMissingData))
                    {
                        string key;
                        // Check conditions are grouped by their Sk/Asc/Ascq value and missing-data
                        // rows under one fixed key, so pass 2 emits one row per group instead of
                        // one per event.
                        if (sEventCode == eventCodeCheckCondition)
                        {
                            key = (string)row["Sk/Asc/Ascq"];
                        }
                        else
                        {
                            key = missingDataHashKey;
                        }

                        Hashtable events = data.countEventHash;
                        ArrayList arrayList;
                        if (!events.ContainsKey(key))
                        {
                            arrayList = new ArrayList();
                            events.Add(key, arrayList);
                        }
                        else
                        {
                            arrayList = (ArrayList)events[key];
                        }

                        // The first index in each list is the earliest row of the group, and pass
                        // 2 shows that row as the group's representative.
                        arrayList.Add(i);
                    }
                    else if ((sEventCode == eventCodeSPOFDetected) || (sEventCode == eventCodeSPOFCleared) || (sEventCode == eventCodeSPOFDetected2) || (sEventCode == eventCodeSPOFCleared2))
                    {
                        // Detect and clear events of both code pairs go into one time-ordered
                        // list; pairing happens in pass 2.
                        data.spofEventIndexes.Add(i);
                    }
                    else
                    {
                        data.eventIndexes.Add(i);
                    }
                }
            }

            // Pass 2: Output events
            if (hashtable.Count > 0)
            {
                // Called at most once per Analyze, which matters because it adds a table named
                // routineName to args.ds.
                DataTable table = InitializeOutputDataSet(args, ds.Tables[0].Columns);
                // Hashtable enumeration order is not defined, so records are not visited in order
                // of first appearance. The grid's Date/Time, Seq # sort still orders the rows.
                foreach (LifeSpanData data in hashtable.Values)
                {
                    // Add single instance events
                    foreach (int rowPos in data.eventIndexes)
                    {
                        DataRow row = ds.Tables[0].Rows[rowPos];
                        CopyRowToTable(table, row, data, String.Empty);
                    }

                    // Add multiple instance events
                    Stack stack = new Stack();
                    // Any clear event closes the most recent open detect event. Example: detect at
                    // t1, detect at t2, clear at t3 pops t2, so t2's row gets "Ended at t3" and
                    // t3's row gets "Started at t2", and t1 is left on the stack.
                    foreach (int rowPos in data.spofEventIndexes)
                    {
                        DataRow row = ds.Tables[0].Rows[rowPos];
                        string evt = (string)row["Event Code"];
                        if ((evt == eventCodeSPOFDetected) || (evt == eventCodeSPOFDetected2))
                        {
                            stack.Push(rowPos);
                        }
                        else if (stack.Count == 0)
                        {
                            // A clear event with no open detect event is labelled relative to the
                            // drive's earliest event in this log.
                            CopyRowToTable(table, row, data, String.Format("Started before {0}", data.earliestDT));
                        }
                        else
                        {
                            int startRowPos = (int)stack.Pop();
                            DataRow startRow = ds.Tables[0].Rows[startRowPos];
                            CopyRowToTable(table, startRow, data, String.Format("Ended at {0}", (DateTime)row["Date/Time"]));
                            CopyRowToTable(table, row, data, String.Format("Started at {0}", (DateTime)startRow["Date/Time"]));
                        }
                    }

                    // Add unended events last
                    while (stack.Count > 0)
                    {
                        // Detect events never cleared are popped latest first and marked without
                        // an end time.
                        int startRowPos = (int)stack.Pop();
                        DataRow startRow = ds.Tables[0].Rows[startRowPos];
                        CopyRowToTable(table, startRow, data, "No End Found");
                    }

                    // Add events with count; must be last due to table formatting rules
                    foreach (string key in data.countEventHash.Keys)
                    {
                        // Emits one row per group. The count shows how many events of that kind
                        // the drive logged.
                        ArrayList arrayList = (ArrayList)data.countEventHash[key];
                        // The earliest row of the group supplies the shown Date/Time, Seq # and
                        // other fields.
                        DataRow row = ds.Tables[0].Rows[(int)arrayList[0]];
                        if (key == missingDataHashKey)
                        {
                            CopyRowToTable(table, row, data, String.Format("Count: {0};", arrayList.Count));
                        }
                        else
                        {
                            // The key itself is the Sk/Asc/Ascq value, so it is passed straight to
                            // the description lookup.
                            CopyRowToTable(table, row, data, String.Format("Count: {0}; Description: {1};",
                                arrayList.Count, SkAscAscqCodes.SkAscAscqDescription(key)));
                        }
                    }
                }
            }

            sb.AppendFormat("{0} Summary:\r\n", routineName);
            // Counts every queried row, including those dropped as non-physical. The drive figure
            // is the number of wwid:volume keys, so one WWID seen with two volumes counts twice.
            sb.AppendFormat("  {0} event{1} analyzed.\r\n", ds.Tables[0].Rows.Count,
                (ds.Tables[0].Rows.Count > 1) ? "s" : "");
            sb.AppendFormat("  {0} unique disk WWID{1} found.\r\n", hashtable.Count,
                (hashtable.Count > 1) ? "s" : "");

            args.results = sb.ToString();
            args.status = "Analysis completed successfully.";
            return true;
        }

        /// <summary>
        /// Parse event to find WWID. Event may list invalid/missing WWID; in that
        /// case, try to deduce it from volume, position or AL-PA and port.
        /// Return WWID up to 16 characters.
        /// </summary>
		private string DetermineDriveWWID(DataRow r, out string volume)
		{
            // Also reads the event time, because every map lookup below is made at that moment.
            string wwid = (string)r["WWID"];
            var datetime = (DateTime)r["Date/Time"];
            volume = String.Empty;

            // Ignore garbage WWIDs that don't start in the ASCII code range for
            // starting digits
            if ((wwid == null) || ((wwid.Length > 0) && (wwid[0] >= '5')))
            {
                // A null WWID, or one whose first character sorts at or after '5' (including any
                // letter), is treated as absent. Example: "2000ab..." is kept, "5000ab..." is
                // cleared.
                wwid = String.Empty;
            }

            // If event doesn't have a WWID, try to extract it from Extra or Reason columns
            if (wwid.Length == 0)
            {
                // Matches "Volume:" case-insensitively, then hex digits up to a semicolon, with
                // optional spaces around them. Extra is searched first and Reason only if Extra
                // has no match.
                string volumePattern = "(?i)Volume:\\s*(?<VolumeId>[0-9a-fA-F]+)\\s*;";
                Match m = Regex.Match((string)r["Extra"], volumePattern);
                if (!m.Success)
                {
                    m = Regex.Match((string)r["Reason"], volumePattern);
                }

                // If it has a volume, see if we can figure out the disk from that
                if (m.Success)
                {
                    volume = m.Groups["VolumeId"].Value;
                    // "[^0]" succeeds when the ID has at least one character other than '0'.
                    // Otherwise the volume is cleared and a "Physical Disk Drive:" ID is looked
                    // for instead.
                    if (Regex.Match(volume, "[^0]").Success)
                    {
                        // May return empty, in which case the Position and AL-PA/Port fallbacks
                        // below still run while the volume is kept.
                        wwid = DeduceDisk(volume, datetime.Ticks);
                    }
                    else
                    {
                        volume = string.Empty;
                        string drivePattern = "(?i)Physical Disk Drive:\\s*(?<DriveId>[0-9a-fA-F]+)\\s*;";
                        m = Regex.Match((string)r["Extra"], drivePattern);
                        if (!m.Success)
                        {
                            m = Regex.Match((string)r["Reason"], drivePattern);
                        }
                        if (m.Success)
                        {
                            // Read directly from the event text, so this WWID gets no " ?" suffix.
                            wwid = m.Groups["DriveId"].Value;
                        }
                    }
                }

                // If not, deduce it from Position or from AL-PA and Port
                if (String.IsNullOrEmpty(wwid))
                {
                    // Fallbacks run in order, Position then AL-PA with Port, each only while no
                    // WWID has been found.
                    wwid = DeduceDiskFromPosition((string)r["Position"], datetime.Ticks);
                }
                if (String.IsNullOrEmpty(wwid))
                {
                    wwid = DeduceAlpasDisk((string)r["AL-PA"], (string)r["Port"], datetime.Ticks);
                }
            }

            // Truncate WWID to 16 bytes, to ignore various extra formatting
            // the src formatting may include
            if (wwid.EndsWith(QUESTION_MARK_SUFFIX))
            {
                // Keeps the suffix while trimming the ID to 16 characters. Example: a 20-character
                // ID plus " ?" (22 characters) becomes its first 16 characters plus " ?" (18
                // characters); without the suffix a 20-character ID becomes 16 characters.
                if (wwid.Length > 16 + QUESTION_MARK_SUFFIX.Length)
                {
                    wwid = wwid.Substring(0, 16) + QUESTION_MARK_SUFFIX;
                }
            }
            else if (wwid.Length > 16)
            {
                wwid = wwid.Substring(0, 16);
            }

            // Figure out volume based on disk as a last-ditch effort
            if (!String.IsNullOrEmpty(wwid) && String.IsNullOrEmpty(volume))
            {
                // Only runs when no volume came from the event text, so a volume read from the
                // text is never replaced.
                volume = DeduceVolume(wwid, datetime.Ticks);
            }

            return wwid;
		}

        public override string RoutineName => routineName;

        public override Analysis.AnalysisCategory RoutineCategory => Analysis.AnalysisCategory.Drives;

        #region Disk deduction

        /// <summary>
        /// Strips the suffix, asks the map for the drive's position at the given time, and re-marks
        /// a non-empty answer as inferred. An empty answer is returned unmarked.
        /// </summary>
        private string DeducePosition(string sDiskOrVolumeId, long lTicks)
        {
            string sNoQMark = RemoveQuestionMarkSuffix(sDiskOrVolumeId);

            string sPosition = mEventMap.FindPosition(sNoQMark, lTicks);
            if (!String.IsNullOrEmpty(sPosition))
            {
                sPosition += QUESTION_MARK_SUFFIX;
            }

            return sPosition;
        }

        /// <summary>
        /// Deduce disk WWID from the volume ID, using the event map around
        /// the time of the event in question.
        /// </summary>
        private string DeduceDisk(string sVolumeId, long lTicks)
        {
            // Same pattern as DeducePosition, but maps a volume ID to a disk WWID.
            string sNoQMark = RemoveQuestionMarkSuffix(sVolumeId);

            string sDeducedWWID = mEventMap.FindDisk(sNoQMark, lTicks);
            if (!String.IsNullOrEmpty(sDeducedWWID))
            {
                sDeducedWWID += QUESTION_MARK_SUFFIX;
            }
            return sDeducedWWID;
        }

        private string DeduceDiskFromPosition(string sPosition, long lTicks)
        {
            string sNoQMark = RemoveQuestionMarkSuffix(sPosition);

            // Looks up which disk occupied the given position at the event's time.
            string sWWID = mEventMap.FindDiskFromPosition(sNoQMark, lTicks);
            if (!String.IsNullOrEmpty(sWWID))
            {
                sWWID += QUESTION_MARK_SUFFIX;
            }
            return sWWID;
        }

        /// <summary>
        /// Deduce disk WWID using AL-PA and Port values, using the event map
        /// around the time of the event in question.
        /// </summary>
        private string DeduceAlpasDisk(string sAlpa, string sPort, long lEventTicks)
        {
            string sNoQMarkAlpa = RemoveQuestionMarkSuffix(sAlpa);
            string sNoQMarkPort = RemoveQuestionMarkSuffix(sPort);

            string sWWID = String.Empty;
            // Success is signalled by the return value rather than by an empty string, so the
            // suffix is added only when the map reports a match; otherwise sWWID is whatever the
            // map returned through the out parameter.
            bool bFound = mEventMap.FindAlpasDisk(sNoQMarkAlpa, sNoQMarkPort, lEventTicks, out sWWID);
            if (bFound)
            {
                sWWID += QUESTION_MARK_SUFFIX;
            }

            return sWWID;
        }

        private string DeduceVolume(string sDiskId, long lTicks)
        {
            string sNoQMark = RemoveQuestionMarkSuffix(sDiskId);
            // Used last in DetermineDriveWWID, to attach a volume to a WWID that has none.
            string sVolume = mEventMap.FindVolume(sNoQMark, lTicks);
            if (!String.IsNullOrEmpty(sVolume))
            {
                sVolume += QUESTION_MARK_SUFFIX;
            }
            return sVolume;
        }

        private string RemoveQuestionMarkSuffix(string sIn)
        {
            // Cuts at the first occurrence anywhere in the string, not only at the end. Example:
            // "ab ?cd" becomes "ab".
            int iQmarkPosition = sIn.IndexOf(QUESTION_MARK_SUFFIX);
            if (iQmarkPosition != -1)
            {
                return sIn.Substring(0, iQmarkPosition);
            }
            else
            {
                return sIn;
            }
        }

        #endregion

        #region Dataset initialization

        /// <summary>
        /// Sets the grid display options, grouping by Position then WWID / Volume and sorting by
        /// Date/Time then Seq #, and adds the output table to args.ds.
        /// </summary>
        DataTable InitializeOutputDataSet(AnalysisParameters args, DataColumnCollection columns)
        {
            // Initialize output
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;
            args.columnNamesForGrouping = new string[]
            {
                outputColumns[0], // Position
                outputColumns[1], // WWID/Volume
            };
            args.columnNameForSorting = "Date/Time, Seq #";

            // Initialize dataset
            args.ds.DataSetName = "Analysis: " + DiskLifeSpan.routineName;
            DataTable table = args.ds.Tables.Add(routineName);
            foreach (string col in outputColumns)
            {
                if ((col == outputColumnWWIDAndVolume) || (col == outputColumnAdditional))
                {
                    // These two columns hold composed text that no source column provides, so they
                    // are always typed string.
                    table.Columns.Add(col, typeof(string)); // allow long strings
                }
                else
                {
                    // Reuses the source column's type by name, which requires the column to be in
                    // inputColumns.
                    table.Columns.Add(col, columns[col].DataType);
                }
            }
            return table;
        }

        #endregion

        #region Output

        /// <summary>
        /// Builds one output row from a source row and the drive's record. additional becomes the
        /// Status text.
        /// </summary>
        static void CopyRowToTable(DataTable table, DataRow r, LifeSpanData data, string additional)
        {
            DataRow newRow = table.NewRow();
            foreach (DataColumn col in table.Columns)
            {
                if (col.Caption == "Position")
                {
                    string p = (string)r[col.Caption];
                    if (p.EndsWith(QUESTION_MARK_SUFFIX))
                    {
                        // Only a trailing " ?" is removed here. The fallback defaultPosition below
                        // keeps its suffix, so deduced positions remain marked in the grid.
                        p = p.Substring(0, p.Length - QUESTION_MARK_SUFFIX.Length);
                    }
                    if (String.IsNullOrEmpty(p))
                    {
                        p = data.defaultPosition;
                    }
                    newRow[col.Caption] = p;
                }
                else if (col.Caption == outputColumnWWIDAndVolume)
                {
                    // Example: a deduced WWID with no volume shows as "abc ? / ".
                    newRow[col.Caption] = data.wwid + " / " + data.volume;
                }
                else if (col.Caption == outputColumnAdditional)
                {
                    newRow[col.Caption] = additional;
                }
                else
                {
                    newRow[col.Caption] = r[col.Caption];
                }
            }
            table.Rows.Add(newRow);
        }

        #endregion

    }

    #region Helper class

    /// <summary>
    /// Per-drive record built in pass 1 and read in pass 2. Its index lists point into the query's
    /// DataSet, so they are meaningful only for that Analyze call.
    /// </summary>
    public class LifeSpanData
    {
        public string wwid;
        public string volume;
        public string defaultPosition;
        public int wwidIndex;
        public DateTime earliestDT;
        /// <summary>
        /// Maps an Sk/Asc/Ascq value, or missingDataHashKey, to an ArrayList of row indexes in time
        /// order.
        /// </summary>
        public Hashtable countEventHash;
        public ArrayList eventIndexes;
        /// <summary>
        /// Holds detect and clear events of both SPOF code pairs together, in time order, so the
        /// stack pairing in pass 2 can run over them.
        /// </summary>
        public ArrayList spofEventIndexes;
    }

    #endregion

}
