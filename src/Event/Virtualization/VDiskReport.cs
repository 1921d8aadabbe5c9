/*
 * Turns a database table of controller events into a per-virtual-disk history, shown as a grouped
 * grid plus a text summary. Analyze first calls BuildScvdLdTable to map storage-system virtual
 * disk (SCVD) UUIDs to logical disk UUIDs. It then calls ProcessVDiskEvents, which reads the
 * selected events in Date/Time and Seq # order, resolves each row to one disk UUID and files it
 * into VdTable through AddToVdiskCollection or UpdateVdiskHt. VdTable, _snapshotTable,
 * _scvdLdTable and _summary are shared by these methods and are reset at the start of every
 * Analyze. Analyze then filters, checks and counts each disk's rows and hands them to
 * DisplayResult and SummaryReport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using NavDbClassLibrary;
using NavReader;
using NavAnalysis.Event.DataReplication;

namespace NavAnalysis.Event.Virtualization
{
	/// <summary>
	/// An analysis routine that keeps its working state in instance fields between the calls
	/// Analyze makes. It is meant to be driven through Analyze, with LinkAnalyses called beforehand
	/// when links to the DR group analysis are wanted.
	/// </summary>
	public class VDiskReport : AnalysisReportBaseClass
	{
		public const string routineName = "Virtual Disk Report";
		/// <summary>
		/// Category constant for the routine. The RoutineCategory getter returns the same enum
		/// member directly rather than reading this constant.
		/// </summary>
		public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Virtualization;

		/// <summary>
		/// Keyed by disk UUID string, with boxed VdiskInfo values. Unboxing gives a copy, so
		/// changes to Type, Dg or the data-lost fields must be stored back with VdTable[key] =
		/// value. EventList is a reference, so rows added to it or edited in it change the stored
		/// entry at once.
		/// </summary>
		public Hashtable VdTable { get; private set; }
		/// <summary>
		/// Disk-group placeholder that the two map builders store when a row carries no valid disk
		/// group.
		/// </summary>
		public static string UnknownSourceDg = "Unknown Source Disk Group";
		/// <summary>
		/// Placeholder Dg for disks whose group is not yet known. UpdateVdiskHt replaces it, on
		/// every row of the disk, the first time a row brings a valid disk group.
		/// </summary>
		private const string UnknownDg = "Unknown Disk Group";
		/// <summary>
		/// Written as the Action text of unshare rows. Analyze also searches for it, so an
		/// UnsharedSnapClone disk survives the filter only if some row carries this text.
		/// </summary>
		private const string Unshared = "Unshared";
		/// <summary>
		/// Same pairing as Unshared: it is written as the Action text of detach rows, and Analyze
		/// requires it before keeping a DetachedMirrorClone disk.
		/// </summary>
		private const string Detached = "Detached";

		/// <summary>
		/// Set by LinkAnalyses. When it is non-null, DR membership and SSD-assignment rows get a
		/// link text in the hidden Analysis Link column.
		/// </summary>
		private object _drGroupObject = null;
		/// <summary>
		/// Used as a set, with null values, of UUIDs judged to be snapshots. Any UUID in it is
		/// removed from VdTable, and UpdateVdiskHt drops every later row for it.
		/// </summary>
		private Hashtable _snapshotTable = null;
		/// <summary>
		/// Built by BuildScvdLdTable and keyed by SCVD UUID. Event cases use it to turn an SCVD
		/// UUID into the logical disk UUID that rows are grouped under.
		/// </summary>
		private Hashtable _scvdLdTable = null;

		/// <summary>
		/// Per-disk record: the current disk group, every row filed for the disk, the disk's type,
		/// and the state of its inoperative (data lost) tracking.
		/// </summary>
		public struct VdiskInfo
		{
			public string Dg;
			public ArrayList EventList;
			public VdiskType Type;
			public bool IsDataLost { get; set; }
			public DateTime DataLostDateTime { get; set; }
			public int DataLostCount { get; set; }

			public VdiskInfo(string dgIn, ArrayList list, VdiskType vdType)
			{
				// Assigning a fresh default to this first clears all backing fields. Under the
				// struct rules of older C# versions, the auto-properties below cannot be set until
				// every field is assigned.
				this = new VdiskInfo();
				Dg = dgIn;
				EventList = list;
				Type = vdType;
				IsDataLost = false;
				DataLostDateTime = DateTime.MinValue;
				DataLostCount = 0;
			}

			/// <summary>
			/// Returns the time from DataLostDateTime to the given end as hh:mm:ss. Only the Hours,
			/// Minutes and Seconds parts are printed, so a gap of 1 day 2 h 3 min 4 s prints as
			/// "02:03:04".
			/// </summary>
			public string TotalDataLostTime(DateTime endDataLost)
			{
				TimeSpan data = endDataLost - DataLostDateTime;
				return string.Format("{0:00}:{1:00}:{2:00}", data.Hours, data.Minutes, data.Seconds);
			}
		};

		/// <summary>
		/// Counters filled by Analyze and CheckForIncompleteVdiskOperation during one run and
		/// printed by SummaryReport.
		/// </summary>
		public struct Summary
		{
			public int DataLostCount;
			public int DataLostRecoverCount;
			public int UnfinishedCreation;
			public int UnfinishedDeletion;
			public int IncompleteSequence;
			public int TotalVdisk;
			public int RegularVdisk;
			public int DrMemberVdisk;
			public int UnsharedSnapclone;
			public int DetachedMirrorclone;
			public int DrLogDisk;
			public int UndeterminedVdisk;
		}
		/// <summary>
		/// Replaced by a zeroed instance at the start of each Analyze, so counts never carry over
		/// between runs.
		/// </summary>
		private Summary _summary;

		/// <summary>
		/// The declaration order sets each column's index in a row object[] and the column order in
		/// the grid. A Description attribute gives the database column name used when reading and
		/// the grid header.
		/// </summary>
		private enum VDiskColumns : int
		{
			[Description("Disk Group")]
			DiskGroup,
			UUID,
			Type,
			[Description("Event Code")]
			EventCode,
			[Description("Date/Time")]
			DateTime,
			[Description("Seq #")]
			SeqNo,
			Firmware,
			Action,
			Description,
			Reason,
			Alerts,
			Extra,
			/// <summary>
			/// Holds the text that links a row to the DR group analysis. DisplayResult hides this
			/// column. It stays null unless a DR membership or SSD row fills it, or the event table
			/// has a column of that name.
			/// </summary>
			[Description("Analysis Link")]
			HiddenUuid
		}

		/// <summary>
		/// The Description text of each member is what is written into the Type column of every
		/// row. Unknown is 0, which is also the value a default VdiskInfo carries.
		/// </summary>
		public enum VdiskType : int
		{
			[Description("Undetermined")]
			Unknown,
			[Description("Regular/Original")]
			Original,
			[Description("Unshared Snapclone")]
			UnsharedSnapClone,
			[Description("Detached Mirrorclone")]
			DetachedMirrorClone,
			[Description("DR Group Member")]
			DrMemberVdisk,
			[Description("System-created DR Member")]
			DrCreatedVdisk,
			[Description("DR Log Disk")]
			DrLogDisk
		}

		/// <summary>
		/// Every member is queried: ProcessVDiskEvents puts each value's hex text into the SQL IN
		/// list, so adding a member here adds its events to the report. Where a member has a
		/// Description, that text is the fallback Action shown for rows no case labelled.
		/// </summary>
		private enum VDiskEvent : int
		{
			RegularVdiskCreate = 0x0934000E,
			ScvdCreate = 0x0939000E,
			DuCreate = 0x0933000E,
			DuDelete = 0x093B000E,
			ScvdDeletion = 0x0941000E,
			LogicalDiskDelete = 0x093C000E,
			LunPresentation = 0x0937000E,
			LunUnpresentation = 0x093F000E,
			[Description("Snapshot Created")]
			RegularSnapShotCreate = 0x0948000E,
			RegularSnapCloneCreate = 0x0949000E,
			SnapCloneUnshare = 0x090C0005,
			SnapCloneUnshare6100 = 0x03130021,
			LdStateChange = 0x09030005,
			MemberVdiskAdded = 0x0979000F,
			MemberVdiskRemoved = 0x097A000F,
			[Description("Stalled")]
			StalledTooLong = 0x4206001B,
			[Description("Unstalled")]
			UnstalledAndResumed = 0x420A001B,
			[Description("Expansion Stalled")]
			ExpansionStalled = 0x0701B515,
			[Description("Allocation Stalled")]
			AllocationStalled = 0x0700B515,
			[Description("Deallocation Failed")]
			DeallocationFailed = 0x07080015,
			[Description("State Change")]
			VdDataLost = 0x09C85105,
			[Description("State Change")]
			LdDataLost = 0x09CC5105,
			[Description("State Change")]
			LdFailed = 0x09CA5105,
			[Description("State Change")]
			LdInvalidated = 0x09DE5205,
			LdNormalized = 0x090A0005,
			MirrorCloneDetach = 0x09DF0005,
			MirrorCloneDetach6100 = 0x03140021,
			[Description("Instant Restore")]
			InstantRestore = 0x03170021,
			[Description("Mastership Changed")]
			MastershipChanged = 0x0310001F,
			[Description("Ownership Changed")]
			OwnershipTransitionFailed = 0x420B001B,
			[Description("Ownership Failed")]
			OwnershipTransitionSucceeded = 0x420C001B,
			[Description("Ownership Timeout")]
			OwnershipTransitionTimedOut = 0x420D001B,
			[Description("Transitioning Ownership")]
			OwnershipTransitioning = 0x4207001B,
			DestVdAssignedToSsd = 0x0C7C000C,
			SourceVdAssignedToSsd = 0x0C7D000C,
			LdOperationCompleted = 0x03600021,
			[Description("State Change")]
			ScvdTpHighwater = 0x09E90005,
			[Description("State Change")]
			ScvdTpHighwaterNormal = 0x09EA0005,
			[Description("Metadata Check")]
			MetaDataCheck = 0x07130715,
			[Description("State Change")]
			VDiskHasChanged = 0x09E30005,
			[Description("Operation Completed")]
			ReserveCapacityOpCompleted = 0x03440021,
			[Description("Sharing Removed")]
			ScvdSharingRemoved = 0x03420021,
			[Description("SCVD Creation Started")]
			ScvdCreationHasStarted = 0x03460021,
			[Description("PLDMC Created")]
			PldmcCreateFinished = 0x07180015,
			[Description("Cache Flush Complete")]
			CacheFlushComplete = 0x03450021,
			[Description("State Change")]
			ScvdDataAvailLost = 0x09E45105,
			[Description("State Change")]
			ScvdDataAvailNormal = 0x09E50005,
			[Description("Overcommit")]
			ThinProvisionOvercommit =	0x09ECB505,
		}

		public override string RoutineName
		{
			get { return routineName; }
		}

		public override Analysis.AnalysisCategory RoutineCategory
		{
			get { return Analysis.AnalysisCategory.Virtualization; }
		}

		/// <summary>
		/// Keeps any object whose ToString() text equals DRGroup's full type name; if several
		/// match, the last one wins. The stored object is later cast to DRGroup to read its
		/// RoutineName.
		/// </summary>
		public void LinkAnalyses(object[] analysisObjects)
		{
			foreach (object obj in analysisObjects)
			{
				if (typeof(DRGroup).FullName == obj.ToString())
				{
					_drGroupObject = obj;
				}
			}
		}

		/// <summary>
		/// Adds a disk under its UUID only if it is not already present, with the row
		/// as its first event. Empty UUIDs and duplicates are dropped without notice. The Type
		/// column is overwritten with the description of the given type.
		/// </summary>
		private void AddToVdiskCollection(object[] values, VdiskType type)
		{
			string uuid = values[(int)VDiskColumns.UUID].ToString();
			if (string.IsNullOrEmpty(uuid)) { return; }

			// do not add again if data already stored
			if (VdTable.Contains(uuid)) { return; }

			values[(int)VDiskColumns.UUID] = uuid;
			values[(int)VDiskColumns.Type] = AnalysisHelpers.GetEnumDesc(type);
			// The list holds the same array, not a copy. Later edits made by the caller to values
			// still show in the stored row, for example the Action fallback at the end of each
			// read loop pass.
			ArrayList list = new ArrayList { values };

			// The DiskGroup column becomes the disk's initial Dg.
			VdiskInfo vdiskInfo = new VdiskInfo(values[(int)VDiskColumns.DiskGroup].ToString(), list, type);
			VdTable.Add(uuid, vdiskInfo);
		}

		// --------------------------------------------------------------------------

		public override bool Analyze(ref AnalysisParameters args)
		{
			ArrayList unfinishedCreationList = new ArrayList();
			ArrayList unfinishedDeletionList = new ArrayList();

			_summary = new Summary();
			VdTable = new Hashtable();
			_snapshotTable = new Hashtable();
			_scvdLdTable = new Hashtable();

			// build relation table(s)
			if (!BuildScvdLdTable(ref args, ref _scvdLdTable) || !ProcessVDiskEvents(args))
			{
				return false;
			}

			ArrayList resultList = new ArrayList();
			// Hashtable enumeration order is not defined, so resultList is in no particular order.
			// DisplayResult therefore asks the grid to sort by Date/Time and Seq #.
			foreach (DictionaryEntry node in VdTable)
			{
				bool bUnfinishedCreation = false;
				bool bUnfinishedDeletion = false;
				VdiskInfo tmp = (VdiskInfo)node.Value;
				// Disks typed DrLogDisk are skipped here. They appear neither in the grid nor in
				// any count, including TotalVdisk.
				if (tmp.EventList.Count != 0 && tmp.Type != VdiskType.DrLogDisk)
				{
					// A disk typed as a snapclone or mirrorclone counts only if one of its Action
					// texts names the unshare or detach. Otherwise the whole disk is
					// dropped from both the grid and the counts.
					if (tmp.Type == VdiskType.UnsharedSnapClone)
					{
						// ignore if we don't found the 'unshared' string in event string
						bool bFound = false;
						foreach (object[] obj in tmp.EventList)
						{
							string val = (string) obj[(int)VDiskColumns.Action];
							if (val.IndexOf(Unshared, StringComparison.CurrentCultureIgnoreCase) != -1)
							{
								bFound = true;
								break;
							}
						}

						if (!bFound)
						{
							// skipping this snapclone - couldn't find '****** unshared' string
							continue;
						}
					}
					else if (tmp.Type == VdiskType.DetachedMirrorClone)
					{
						// ignore if we don't found the 'detached' string in event string
						var bFound = false;
						foreach (object[] obj in tmp.EventList)
						{
							var val = (string)obj[(int)VDiskColumns.Action];
							if (val.IndexOf(Detached, StringComparison.CurrentCultureIgnoreCase) != -1)
							{
								bFound = true;
								break;
							}
						}

						if (!bFound)
						{
							// skipping this mirrorclone - couldn't find '****** detached' string
							continue;
						}
					}

					// check for data lost condition
					if (tmp.IsDataLost)
					{
						foreach (object[] obj in tmp.EventList)
						{
							obj[(int)VDiskColumns.UUID] = string.Format("{0} (Inoperative)", obj[(int)VDiskColumns.UUID]);
						}
						_summary.DataLostCount += 1;
					}
					else if (tmp.DataLostCount > 0)
					{
						// Data Lost is recovered...
						_summary.DataLostRecoverCount += 1;
					}

					// check for unfinished operation
					CheckForIncompleteVdiskOperation(tmp.Type, tmp.EventList, ref bUnfinishedCreation, ref bUnfinishedDeletion);

					resultList.AddRange(tmp.EventList);

					if (tmp.Type == VdiskType.Original)
					{
						_summary.RegularVdisk += 1;
					}
					else if (tmp.Type == VdiskType.DrMemberVdisk)
					{
						_summary.DrMemberVdisk += 1;
					}
					else if (tmp.Type == VdiskType.DrCreatedVdisk)
					{
						_summary.DrMemberVdisk += 1;
					}
					else if (tmp.Type == VdiskType.UnsharedSnapClone)
					{
						_summary.UnsharedSnapclone += 1;
					}
					else if (tmp.Type == VdiskType.DetachedMirrorClone)
					{
						_summary.DetachedMirrorclone += 1;
					}
					else
					{
						_summary.UndeterminedVdisk += 1;
					}
					_summary.TotalVdisk += 1;

					if (bUnfinishedCreation)
					{
						// EventList[0] is the first row filed for the disk.
						unfinishedCreationList.Add(tmp.EventList[0]);
						_summary.UnfinishedCreation += 1;
					}

					if (bUnfinishedDeletion)
					{
						unfinishedDeletionList.Add(tmp.EventList[0]);
						_summary.UnfinishedDeletion += 1;
					}
				}
			}

			// With no disks kept, no grid table is built and only the text summary is produced.
			if (_summary.TotalVdisk > 0)
			{
				// ----------------------------------------
				// display the result in grid
				DisplayResult(args, resultList);
			}

			// ----------------------------------------
			// build summary result
			SummaryReport(args);

			return true;
		}

		/// <summary>
		/// Checks only regular disks. For each disk it looks at the last "Created*" and the last
		/// "Deleted*" Action, scanning in event order. If the last one lacks "Complete", the disk
		/// is flagged as unfinished. If it is complete but was the only one of its kind, the row is
		/// marked "Incomplete sequence". The note goes into the Alerts column.
		/// </summary>
		private void CheckForIncompleteVdiskOperation(VdiskType type, IList eventList, ref bool bUnfinishedCreation, ref bool bUnfinishedDeletion)
		{
			if (type != VdiskType.Original) { return; }

			int total = eventList.Count;
			if (total == 0) { return; }

			// Hold the indexes of matching rows in event order. Peek then gives the last create or
			// delete row, and Count gives how many there were.
			Stack<int> createStack = new Stack<int>();
			Stack<int> deleteStack = new Stack<int>();

			object[] vals;
			for (int i = 0; i < total; i++)
			{
				vals = (object[]) eventList[i];
				if (vals[(int)VDiskColumns.Action] != null)
				{
					string action = (string) vals[(int)VDiskColumns.Action];
					if (action.StartsWith("Created")) { createStack.Push(i); }
					else if (action.StartsWith("Deleted")) { deleteStack.Push(i); }
				}
			}

			// Example: Actions "Created (Start)" then "Created (Complete)" leave the top at the
			// Complete row with a count of 2, so there is no alert. Only "Created (Start)" gives
			// "Unfinished creation". Only "Created (Complete)" gives "Incomplete sequence".
			if (createStack.Count > 0)
			{
				vals = (object[]) eventList[createStack.Peek()];
				string tmp = (string) vals[(int)VDiskColumns.Action];
				if (tmp.IndexOf("Complete", StringComparison.CurrentCultureIgnoreCase) == -1)
				{
					vals[(int)VDiskColumns.Alerts] = "Unfinished creation";
					bUnfinishedCreation = true;
				}
				else if (createStack.Count < 2 && !vals[(int)VDiskColumns.Firmware].ToString().StartsWith("095"))
				{
					vals[(int)VDiskColumns.Alerts] = "Incomplete sequence";
					_summary.IncompleteSequence += 1;
				}
			}

			if (deleteStack.Count > 0)
			{
				vals = (object[]) eventList[deleteStack.Peek()];
				string tmp = (string) vals[(int)VDiskColumns.Action];
				// For example "Deleted (in-progress)", which ScvdDeletion writes, has no
				// "Complete". If it is the last delete row, the disk is flagged as unfinished.
				if (tmp.IndexOf("Complete", StringComparison.CurrentCultureIgnoreCase) == -1)
				{
					// The unfinished-deletion note goes on the disk's final row, not on the delete
					// row itself.
					vals = (object[]) eventList[total - 1];
					vals[(int)VDiskColumns.Alerts] = "Unfinished deletion";
					bUnfinishedDeletion = true;
				}
				else if (deleteStack.Count < 2)
				{
					// Here vals is still the delete row, so the note lands on it.
					vals[(int)VDiskColumns.Alerts] = "Incomplete sequence";
					_summary.IncompleteSequence += 1;
				}
			}

			createStack.Clear();
			deleteStack.Clear();
		}

		/// <summary>
		/// Returns false only when the reader cannot be opened. With no matching rows it writes a
		/// plain-text result and returns true, so Analyze goes on with an empty VdTable.
		/// </summary>
		private bool ProcessVDiskEvents(AnalysisParameters args)
		{
			StringBuilder sqlStr = new StringBuilder();
			sqlStr.AppendFormat("SELECT * from {0} WHERE [{1}] in (", args.eventTable, "Event Code");

			// quick sort data by Date/Time is not needed as we are displaying data sorted by UUID and Date/Time.
			Array evtList = Enum.GetValues(typeof(VDiskEvent));
			for (int i = 0; i < evtList.Length; i++)
			{
				// The enum's "X" format gives eight uppercase hex digits without a prefix; for
				// example RegularVdiskCreate gives "0934000E".
				string inputVal = ((VDiskEvent)evtList.GetValue(i)).ToString("X");
				sqlStr.AppendFormat("\"{0}\",", inputVal);
			}
			// Drops the comma left after the last code before the closing parenthesis is added.
			sqlStr.Remove(sqlStr.Length - 1, 1);
			sqlStr.AppendFormat(") order by [{0}], [{1}]", "Date/Time", "Seq #");

			OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sqlStr.ToString());
			if (reader == null)
			{
				args.status = args.dbHandle.TxtStatus;
				return false;
			}

			if (!reader.HasRows)
			{
				args.displayAsGrid = false;
				StringBuilder resBuilder = new StringBuilder(100);
				resBuilder.AppendFormat("{0} Summary:\r\n", routineName);
				resBuilder.Append("  No events found.\r\n");

				args.status = "Analysis completed successfully.";
				args.results = resBuilder.ToString();
				return true;
			}

			//allocate the hashtable
			Hashtable colNameTable = new Hashtable(reader.FieldCount);
			for (int i = 0; i < reader.FieldCount; i++)
			{
				if (!colNameTable.ContainsKey(reader.GetName(i)))
				{
					colNameTable.Add(reader.GetName(i), null);
				}
			}

			evtList = Enum.GetValues(typeof(VDiskColumns));
			// Holds the last ScvdCreate row that could not be filed under a logical disk, for a
			// later DuCreate to attach. It starts with all nulls and is not reset after use, so
			// each later DuCreate that qualifies attaches its own copy.
			object[] pendingScvdRow = new object[evtList.Length];
			while (reader.Read())
			{
				// A new array for each event, because arrays that have been filed stay referenced
				// from VdTable.
				object[] rowObject = new object[evtList.Length];
				for (int i = 0; i < evtList.Length; i++)
				{
					string colStr = AnalysisHelpers.GetEnumDesc((VDiskColumns)evtList.GetValue(i));
					if (colNameTable.ContainsKey(colStr))
					{
						rowObject[i] = reader[colStr].ToString().Trim();
						if (i == (int)VDiskColumns.Description)
						{
							rowObject[i] = AnalysisHelpers.NoEventDescription(rowObject[i].ToString());
						}
					}
				}

				string eventDword = reader["Event Code"].ToString().Trim();
				// The event code text is read as hex, so "0934000E" becomes the value of
				// RegularVdiskCreate that the switch below compares against.
				UInt32 evtCode = Convert.ToUInt32(eventDword, 16);

				string uuidStr;
				// Reset for every row, so no UUID carries over from the previous event.
				string ldStr = string.Empty;
				string scvdStr = string.Empty;

				switch (evtCode)
				{
					// UUID1 may be an SCVD; it is mapped to its logical disk, or kept when the map
					// has no logical disk for it. The row is filed only if the result is a logical
					// disk. ScvdSharingRemoved keeps a null Action, which the loop's fallback
					// fills with "Sharing Removed".
					case (uint)VDiskEvent.ScvdSharingRemoved:
					case (uint)VDiskEvent.ScvdCreationHasStarted:
					case (uint)VDiskEvent.PldmcCreateFinished:
						ldStr = reader["UUID1"].ToString().Trim();
						if (AnalysisHelpers.IsScvd(ldStr))
						{
							scvdStr = ldStr;
							if (_scvdLdTable.Contains(scvdStr))
							{
								ldStr = ((ScvdLdTable)_scvdLdTable[scvdStr]).LogicalDiskEntry;
								if (string.IsNullOrEmpty(ldStr))
								{
									ldStr = scvdStr;
								}
							}
						}

						// Regular VDisk
						if (AnalysisHelpers.IsLogicalDisk(ldStr))
						{
							if (evtCode == (uint) VDiskEvent.ScvdCreationHasStarted)
							{
								rowObject[(int)VDiskColumns.Action] = "Created (Start)";
							}
							else if (evtCode == (uint) VDiskEvent.PldmcCreateFinished)
							{
								rowObject[(int)VDiskColumns.Action] = "Created (in-progress)";
							}

							rowObject[(int)VDiskColumns.DiskGroup] = UnknownDg;
							rowObject[(int)VDiskColumns.UUID] = ldStr;
							if (VdTable.ContainsKey(ldStr))
							{
								UpdateVdiskHt(ldStr, rowObject);
							}
							else
							{
								AddToVdiskCollection(rowObject, VdiskType.Original);
							}
						}

						break;

					// The Reason text after the first colon decides what the row means. For
					// example "Operation: create;" splits into "Operation" and " create;", which
					// becomes "create". Only the second piece is used, so in "a:b:c" only "b"
					// counts.
					case (uint)VDiskEvent.LdOperationCompleted:
						FindLogicalDisk(reader, ref ldStr);
						if (AnalysisHelpers.IsLogicalDisk(ldStr))
						{
							bool bSnapShotFound = false;
							VdiskType vdType = VdiskType.Unknown;
							string reason = reader["Reason"].ToString();
							string[] strValues = reason.Split(':');
							if (strValues.Length > 1)
							{
								reason = strValues[1].Replace(';', ' ').Trim();
							}
							if (string.Compare(reason, "create", true) == 0)
							{
								rowObject[(int)VDiskColumns.Action] = "Created (Complete)";
								vdType = VdiskType.Original;
							}
							else if (string.Compare(reason, "delete", true) == 0)
							{
								rowObject[(int)VDiskColumns.Action] = "Deleted (Start)";
								vdType = VdiskType.Original;
							}
							else if (reason.IndexOf("snap", StringComparison.CurrentCultureIgnoreCase) != -1)
							{
								bSnapShotFound = true;
							}
							else
							{
								rowObject[(int)VDiskColumns.Action] = reason;
							}

							if (VdTable.ContainsKey(ldStr))
							{
								if (bSnapShotFound)
								{
									VdTable.Remove(ldStr);
									if (!_snapshotTable.Contains(ldStr))
									{
										_snapshotTable.Add(ldStr, null);
									}
								}
								else
								{
									UpdateVdiskHt(ldStr, rowObject);
								}
							}
							else
							{
								// A UUID already known as a snapshot gets no entry, and this row
								// is discarded.
								if (!_snapshotTable.ContainsKey(ldStr))
								{
									if (bSnapShotFound)
									{
										_snapshotTable.Add(ldStr, null);
									}
									else
									{
										rowObject[(int)VDiskColumns.DiskGroup] = UnknownDg;
										rowObject[(int)VDiskColumns.UUID] = ldStr;
										AddToVdiskCollection(rowObject, vdType);
									}
								}
							}
						}
						break;

					// The disk group is tried from WWID, then UUID2, then the "Disk Group: " text
					// in Extra. The disk is filed through AddToVdiskCollection directly, so a UUID
					// already in VdTable loses this row and _snapshotTable is not consulted.
					case (uint)VDiskEvent.RegularVdiskCreate:
						uuidStr = reader["WWID"].ToString().Trim();
						if (!AnalysisHelpers.IsDiskGroup(uuidStr))
						{
							uuidStr = reader["UUID2"].ToString().Trim();
							if (!AnalysisHelpers.IsDiskGroup(uuidStr))
							{
								uuidStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Disk Group: ");
							}
						}
						rowObject[(int)VDiskColumns.DiskGroup] = uuidStr;

						FindLogicalDisk(reader, ref ldStr);
						if (!AnalysisHelpers.IsLogicalDisk(ldStr))
						{
							ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Associated Virtual Disk: ");
						}
						rowObject[(int)VDiskColumns.UUID] = ldStr;
						rowObject[(int)VDiskColumns.Action] = "Created (Start)";

					    // A Reason that mentions "Empty Container" (case-insensitive) types the
					    // new disk as an unshared snapclone; any other Reason types it as regular.
					    VdiskType spaceType = string.IsNullOrEmpty(Regex.Match(reader["Reason"].ToString(), "Empty Container", RegexOptions.IgnoreCase).Value) ? VdiskType.Original : VdiskType.UnsharedSnapClone;
					    AddToVdiskCollection(rowObject, spaceType);
						break;

					case (uint)VDiskEvent.ScvdCreate:
						rowObject[(int)VDiskColumns.DiskGroup] = UnknownDg;
						uuidStr = reader["WWID"].ToString().Trim();
						if (AnalysisHelpers.IsDiskGroup(uuidStr))
						{
							rowObject[(int)VDiskColumns.DiskGroup] = uuidStr;
						}

						FindScvdDisk(reader, ref scvdStr);
						if (!AnalysisHelpers.IsScvd(scvdStr))
						{
					        scvdStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Storage System Virtual Disk: ");
						}
						rowObject[(int)VDiskColumns.UUID] = scvdStr;
					    // A Firmware text that does not parse leaves 0, which gives "Created
					    // (in-progress)". Example: "9500000" gives "Created (Start)", while
					    // "10000000" is outside the range and gives "Created (in-progress)".
					    int dwFirmware;
						int.TryParse(rowObject[(int) VDiskColumns.Firmware].ToString(), out dwFirmware);
						if (dwFirmware > 9000000 && dwFirmware < 10000000)
						{
							rowObject[(int) VDiskColumns.Action] = "Created (Start)";
						}
						else
						{
							rowObject[(int)VDiskColumns.Action] = "Created (in-progress)";
						}

						// When the SCVD maps to a disk, the row is filed under it. A map entry
						// with an empty logical disk falls back to the SCVD UUID itself.
						if (_scvdLdTable.ContainsKey(scvdStr))
						{
							ldStr = ((ScvdLdTable)_scvdLdTable[scvdStr]).LogicalDiskEntry;
							if (string.IsNullOrEmpty(ldStr))
							{
								ldStr = scvdStr;
							}

							if (AnalysisHelpers.IsLogicalDisk(ldStr) || AnalysisHelpers.IsScvd(ldStr))
							{
								rowObject[(int)VDiskColumns.UUID] = ldStr;
								if (VdTable.ContainsKey(ldStr))
								{
									UpdateVdiskHt(ldStr, rowObject);
								}
								else
								{
									AddToVdiskCollection(rowObject, VdiskType.Original);
								}
								// Leaves the switch once the row is filed under its logical disk.
								// Otherwise the row is kept in pendingScvdRow for a later DuCreate to
								// pick up.
								break;
							}
						}

						// The row array itself is kept, with its Action already set, so the loop's
						// fallback does not change it.
						if (!string.IsNullOrEmpty(scvdStr))
						{
							pendingScvdRow = rowObject;
						}
						break;

					// The Created (Complete) row is filed under the logical disk at the end of the
					// case. If the SCVD is in the map, the held ScvdCreate row is first attached
					// as a copy, either added to the existing disk or used to start a new disk of
					// type Unknown.
					case (uint)VDiskEvent.DuCreate:
						FindLogicalDisk(reader, ref ldStr);
						if (!AnalysisHelpers.IsLogicalDisk(ldStr))
						{
							ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString().Trim(), "Associated Virtual Disk: ");
						}
						rowObject[(int)VDiskColumns.UUID] = ldStr;
						rowObject[(int)VDiskColumns.Action] = "Created (Complete)";

						FindScvdDisk(reader, ref scvdStr);
						if (!AnalysisHelpers.IsScvd(scvdStr))
						{
							scvdStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString().Trim(), "Storage System Virtual Disk: ");
							if (string.IsNullOrEmpty(scvdStr))
							{
								scvdStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString().Trim(), "associated storage system virtual disk: ");
							}
						}

						if (_scvdLdTable.Contains(scvdStr))
						{
							if (VdTable.ContainsKey(ldStr))
							{
								// Attaches the held SCVD creation row only if it was filled in.
								// Before any ScvdCreate row, pendingScvdRow holds only nulls.
								if (pendingScvdRow[(int)VDiskColumns.Action] != null)
								{
									VdiskInfo orgListUpdate = (VdiskInfo)VdTable[ldStr];
									pendingScvdRow[(int)VDiskColumns.DiskGroup] = orgListUpdate.Dg;
									pendingScvdRow[(int)VDiskColumns.UUID] = ldStr;
									pendingScvdRow[(int)VDiskColumns.Type] = AnalysisHelpers.GetEnumDesc(orgListUpdate.Type);
									((VdiskInfo)VdTable[ldStr]).EventList.Add(pendingScvdRow.Clone());
								}
							}
							else
							{
								// With no disk yet, the held row becomes the first event of a new
								// Unknown disk. UpdateVdiskHt below then appends the Created
								// (Complete) row to it.
								if (pendingScvdRow[(int)VDiskColumns.UUID] != null)
								{
									pendingScvdRow[(int)VDiskColumns.UUID] = ldStr;
									AddToVdiskCollection((object[])pendingScvdRow.Clone(), VdiskType.Unknown);
								}
							}
						}
						else
						{
							rowObject[(int)VDiskColumns.UUID] = ldStr;
							rowObject[(int)VDiskColumns.DiskGroup] = UnknownDg;
						}

						UpdateVdiskHt(ldStr, rowObject);
						break;

					// The delete start is filed as "Deleted (Start)". UpdateVdiskHt adds a new
					// Unknown disk if the UUID has not been seen.
					case (uint)VDiskEvent.DuDelete:
						FindLogicalDisk(reader, ref ldStr);
						if (!AnalysisHelpers.IsLogicalDisk(ldStr))
						{
							ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString().Trim(), "Associated Virtual Disk: ");
						}
						rowObject[(int)VDiskColumns.UUID] = ldStr;
						rowObject[(int)VDiskColumns.Action] = "Deleted (Start)";

						UpdateVdiskHt(ldStr, rowObject);
						break;

					case (uint)VDiskEvent.ScvdDeletion:
						FindLogicalDisk(reader, ref ldStr);
						if (!AnalysisHelpers.IsLogicalDisk(ldStr))
						{
							ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Associated Virtual Disk: ");
						}

						// With no logical disk found, the UUID taken from the Extra text's SCVD
						// label is used for the lookup in the SCVD map, and the result replaces
						// the column search result.
						if (string.IsNullOrEmpty(ldStr))
						{
							FindScvdDisk(reader, ref scvdStr);
							scvdStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Storage System Virtual Disk: ");
							if (_scvdLdTable.Contains(scvdStr))
							{
								ldStr = ((ScvdLdTable)_scvdLdTable[scvdStr]).LogicalDiskEntry;
								if (string.IsNullOrEmpty(ldStr))
								{
									ldStr = scvdStr;
								}
							}
						}
						rowObject[(int)VDiskColumns.UUID] = ldStr;

					    // A Firmware value above 9000000 gives "Deleted (Complete)". Anything
					    // else, including text that does not parse, gives "Deleted (in-progress)",
					    // which CheckForIncompleteVdiskOperation treats as unfinished when it is
					    // the last delete row.
					    int.TryParse(rowObject[(int) VDiskColumns.Firmware].ToString(), out dwFirmware);
						if (dwFirmware > 9000000)
						{
							rowObject[(int)VDiskColumns.Action] = "Deleted (Complete)";
						}
						else
						{
							rowObject[(int)VDiskColumns.Action] = "Deleted (in-progress)";
						}

						UpdateVdiskHt(ldStr, rowObject);
						break;

					case (uint)VDiskEvent.LogicalDiskDelete:
						FindLogicalDisk(reader, ref ldStr);
						// The disk UUID always comes from the Extra text here, replacing whatever
						// the column search found.
						ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Associated Virtual Disk: ");
						rowObject[(int)VDiskColumns.UUID] = ldStr;
						rowObject[(int)VDiskColumns.Action] = "Deleted (Complete)";

						UpdateVdiskHt(ldStr, rowObject);
						break;

					// Resolution order: UUID columns, then the Extra text, then the SCVD columns
					// mapped to a logical disk. The SCVD UUID itself is used when no logical disk
					// is found.
					case (uint)VDiskEvent.LunPresentation:
						FindLogicalDisk(reader, ref ldStr);
						if (!AnalysisHelpers.IsLogicalDisk(ldStr))
						{
							ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Associated Virtual Disk: ");
							if (!AnalysisHelpers.IsLogicalDisk(ldStr))
							{
								FindScvdDisk(reader, ref scvdStr);
								if (_scvdLdTable.ContainsKey(scvdStr))
								{
									ldStr = ((ScvdLdTable)_scvdLdTable[scvdStr]).LogicalDiskEntry;
								}
								if (string.IsNullOrEmpty(ldStr))
								{
									ldStr = scvdStr;
								}
							}
						}
						rowObject[(int)VDiskColumns.UUID] = ldStr;
						rowObject[(int)VDiskColumns.Action] = "LUN Presentation";

						UpdateVdiskHt(ldStr, rowObject);
						break;

					// Same resolution as presentation, except that the SCVD route is tried only
					// when a column actually holds an SCVD.
					case (uint)VDiskEvent.LunUnpresentation:
						FindLogicalDisk(reader, ref ldStr);
						if (!AnalysisHelpers.IsLogicalDisk(ldStr))
						{
							ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Associated Virtual Disk: ");
							if (!AnalysisHelpers.IsLogicalDisk(ldStr))
							{
								FindScvdDisk(reader, ref scvdStr);
								if (AnalysisHelpers.IsScvd(scvdStr))
								{
									if (_scvdLdTable.Contains(scvdStr))
									{
										ldStr = ((ScvdLdTable)_scvdLdTable[scvdStr]).LogicalDiskEntry;
									}
									if (string.IsNullOrEmpty(ldStr))
									{
										ldStr = scvdStr;
									}
								}
							}
						}
						rowObject[(int)VDiskColumns.UUID] = ldStr;
						rowObject[(int)VDiskColumns.Action] = "Unpresentated to host";

						UpdateVdiskHt(ldStr, rowObject);
						break;

					// The snapclone's UUID is resolved through the SCVD map, then the "Associated
					// Virtual Disk Copy: " and "Virtual disk copy: " labels in Extra and then in
					// Reason. If nothing is found, the SCVD UUID is stored instead.
					case (uint)VDiskEvent.RegularSnapCloneCreate:
						uuidStr = (string)reader["UUID1"];
						if (AnalysisHelpers.IsScvd(uuidStr))
						{
							scvdStr = uuidStr;
							if (_scvdLdTable.Contains(scvdStr))
							{
								uuidStr = ((ScvdLdTable)_scvdLdTable[uuidStr]).LogicalDiskEntry;
							}
						}

						if (!AnalysisHelpers.IsLogicalDisk(uuidStr))
						{
							if (!string.IsNullOrEmpty(reader["Extra"].ToString()))
							{
								uuidStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Associated Virtual Disk Copy: ");
								if (!AnalysisHelpers.IsLogicalDisk(uuidStr))
								{
									uuidStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Virtual disk copy: ");
								}
							}

							if (!AnalysisHelpers.IsLogicalDisk(uuidStr))
							{
								uuidStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Reason"].ToString(), "Associated Virtual Disk Copy: ");
								if (!AnalysisHelpers.IsLogicalDisk(uuidStr))
								{
									uuidStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Reason"].ToString(), "Virtual disk copy: ");
								}
							}
						}
						rowObject[(int)VDiskColumns.UUID] = string.IsNullOrEmpty(uuidStr) ? scvdStr : uuidStr;

						// The disk group is tried from WWID, then the "Disk Group: " label in
						// Extra, then the same label in Reason.
						uuidStr = (string)reader["WWID"];
						if (!AnalysisHelpers.IsDiskGroup(uuidStr))
						{
							uuidStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Disk Group: ");
							if (!AnalysisHelpers.IsDiskGroup(uuidStr))
							{
								uuidStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Reason"].ToString(), "Disk Group: ");
							}
						}
						rowObject[(int)VDiskColumns.DiskGroup] = uuidStr;
						int.TryParse(rowObject[(int)VDiskColumns.Firmware].ToString(), out dwFirmware);
						if (dwFirmware > 9000000)
						{
							rowObject[(int)VDiskColumns.Action] = "Created (Complete)";
						}
						else
						{
							rowObject[(int)VDiskColumns.Action] = "Created (Start)";
						}


						// Filed as an unshared snapclone only if the UUID is new. Analyze keeps
						// the disk only if a later unshare row gives one of its rows the Action
						// "Unshared".
						AddToVdiskCollection(rowObject, VdiskType.UnsharedSnapClone);

						break;

					// The row's UUID and the "Unshared" Action are set only when a logical disk or
					// SCVD is resolved. UpdateVdiskHt then types a new disk, or an Unknown one, by
					// comparing the Extra text's parent logical disk with the disk's own UUID.
					case (uint)VDiskEvent.SnapCloneUnshare:
					case (uint)VDiskEvent.SnapCloneUnshare6100:
						FindLogicalDisk(reader, ref ldStr);
						if (!AnalysisHelpers.IsLogicalDisk(ldStr))
						{
							if (AnalysisHelpers.IsScvd(ldStr))
							{
								scvdStr = ldStr;
								if (_scvdLdTable.Contains(scvdStr))
								{
									ldStr = ((ScvdLdTable)_scvdLdTable[ldStr]).LogicalDiskEntry;
									if (string.IsNullOrEmpty(ldStr))
									{
										ldStr = scvdStr;
									}
								}
							}
							else
							{
								ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "snapclone logical disk: ");
							}
						}

						if (AnalysisHelpers.IsLogicalDisk(ldStr) || AnalysisHelpers.IsScvd(ldStr))
						{
							rowObject[(int)VDiskColumns.UUID] = ldStr;
							rowObject[(int)VDiskColumns.Action] = Unshared;
						}

						UpdateVdiskHt(ldStr, rowObject);
						break;

					// The new snapshot's UUID goes into _snapshotTable, so none of its own rows
					// are reported. The row is filed under the parent disk only when the parent is
					// a logical disk that differs from the snapshot (case-insensitive), and then
					// it shows as "Snapshot Created".
					case (uint)VDiskEvent.RegularSnapShotCreate:
						uuidStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), new[] { "Virtual Disk: ", "Snapshot Storage System Virtual Disk: ", "Associated Snapshot Virtual Disk: ", "Snapshot Virtual Disk: " });
						if (!AnalysisHelpers.IsLogicalDisk(uuidStr))
						{
							if (AnalysisHelpers.IsScvd(uuidStr) && _scvdLdTable.Contains(uuidStr))
							{
								uuidStr = ((ScvdLdTable)_scvdLdTable[uuidStr]).LogicalDiskEntry;
							}
							if (!AnalysisHelpers.IsLogicalDisk(uuidStr))
							{
								uuidStr = reader["UUID2"].ToString();
							}
						}

						if (AnalysisHelpers.IsLogicalDisk(uuidStr) || AnalysisHelpers.IsScvd(uuidStr))
						{
							if (!_snapshotTable.Contains(uuidStr))
							{
								_snapshotTable.Add(uuidStr, null);
							}
						}

						string ldStrTmp = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), new[] { "Parent Logical Disk: ", "Parent Storage System Virtual Disk: " });
						if (AnalysisHelpers.IsScvd(ldStrTmp) && _scvdLdTable.Contains(ldStrTmp))
						{
							ldStrTmp = ((ScvdLdTable)_scvdLdTable[ldStrTmp]).LogicalDiskEntry;
						}

						if (AnalysisHelpers.IsLogicalDisk(ldStrTmp) && string.Compare(uuidStr, ldStrTmp, true) != 0)
						{
							rowObject[(int)VDiskColumns.UUID] = ldStrTmp;
							uuidStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Disk Group: ");
							if (AnalysisHelpers.IsDiskGroup(uuidStr))
							{
								rowObject[(int)VDiskColumns.DiskGroup] = uuidStr;
							}

							UpdateVdiskHt(ldStrTmp, rowObject);
						}
						break;

					// The DR group UUID comes from WWID, or UUID1 when WWID is not a DR group. A
					// row without a resolvable SCVD is skipped entirely by continue, before the
					// Action fallback is applied.
					case (uint)VDiskEvent.MemberVdiskAdded:
					case (uint)VDiskEvent.MemberVdiskRemoved:
						uuidStr = (string)reader["WWID"];
						if (!AnalysisHelpers.IsDrGroup(uuidStr))
						{
							uuidStr = (string)reader["UUID1"];
						}

						FindScvdDisk(reader, ref scvdStr);
						if (!AnalysisHelpers.IsScvd(scvdStr))
						{
							scvdStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Storage System Virtual Disk: ");
							if (!AnalysisHelpers.IsScvd(scvdStr))
							{
								continue;
							}
						}

						if (_scvdLdTable.Contains(scvdStr))
						{
							if (_drGroupObject != null && AnalysisHelpers.IsDrGroup(uuidStr))
							{
								// this will be most likely created more than one time since
								// we could have many data replication events...
								var uuidBuilder = new StringBuilder();
								// Link text made of the linked DRGroup's RoutineName, " Analysis-"
								// and the DR group UUID. It is stored in the hidden column.
								uuidBuilder.AppendFormat("{0} Analysis-{1}", ((DRGroup)_drGroupObject).RoutineName, uuidStr);
								rowObject[(int)VDiskColumns.HiddenUuid] = uuidBuilder.ToString();
							}

							// A null map entry gives "Unknown UUID". An empty entry stays empty,
							// so AddToVdiskCollection returns at once and the row is not filed.
							ldStr = ((ScvdLdTable)_scvdLdTable[scvdStr]).LogicalDiskEntry ?? "Unknown UUID";
							rowObject[(int)VDiskColumns.UUID] = ldStr;
							rowObject[(int)VDiskColumns.Action] = evtCode == (uint)VDiskEvent.MemberVdiskAdded ? "Added to DR Group" : "Removed from DR Group";

							// vdisk doesn't existing in the list, so we add it to the vdiskTable
							if (!VdTable.ContainsKey(ldStr))
							{
								rowObject[(int)VDiskColumns.DiskGroup] = UnknownDg;
								// A disk first seen through a membership row, whether added or
								// removed, becomes a system-created DR member. For a known disk,
								// UpdateVdiskHt retypes it from the event code.
								AddToVdiskCollection(rowObject, VdiskType.DrCreatedVdisk);
							}
							else
							{
								rowObject[(int)VDiskColumns.DiskGroup] = ((VdiskInfo) VdTable[ldStr]).Dg;
								UpdateVdiskHt(ldStr, rowObject);
							}
						}
						break;

					case (uint)VDiskEvent.DestVdAssignedToSsd:
					case (uint)VDiskEvent.SourceVdAssignedToSsd:
						// An exception while the row's columns are read or resolved is caught, so
						// the row is simply not filed.
						try
						{
							uuidStr = (string)reader["WWID"];
							if (!AnalysisHelpers.IsDrGroup(uuidStr))
							{
								uuidStr = (string)reader["UUID1"];
							}

							FindScvdDisk(reader, ref scvdStr);
							if (!AnalysisHelpers.IsScvd(scvdStr))
							{
								scvdStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Storage System Virtual Disk: ");
								if (!AnalysisHelpers.IsScvd(scvdStr))
								{
									continue;
								}
							}

							if (_scvdLdTable.Contains(scvdStr))
							{
								if (_drGroupObject != null && AnalysisHelpers.IsDrGroup(uuidStr))
								{
									// this will be most likely created more than one time since
									// we could have many data replication events...
									var uuidBuilder = new StringBuilder();
									uuidBuilder.AppendFormat("{0} Analysis-{1}", ((DRGroup)_drGroupObject).RoutineName, uuidStr);
									rowObject[(int)VDiskColumns.HiddenUuid] = uuidBuilder.ToString();
								}

								ldStr = ((ScvdLdTable)_scvdLdTable[scvdStr]).LogicalDiskEntry ?? "Unknown UUID";
								rowObject[(int)VDiskColumns.UUID] = ldStr;
								rowObject[(int)VDiskColumns.Action] = "Assigned to SSD Disk Group";

								// vdisk doesn't existing in the list, so we add it to the vdiskTable
								if (!VdTable.ContainsKey(ldStr))
								{
									rowObject[(int)VDiskColumns.DiskGroup] = UnknownDg;
									AddToVdiskCollection(rowObject, VdiskType.DrCreatedVdisk);
								}
								else
								{
									rowObject[(int)VDiskColumns.DiskGroup] = ((VdiskInfo)VdTable[ldStr]).Dg;
									UpdateVdiskHt(ldStr, rowObject);
								}
							}
						}
						catch
						{
						}
						break;

					case (uint)VDiskEvent.LdStateChange:
					case (uint)VDiskEvent.LdNormalized:
						FindLogicalDisk(reader, ref ldStr);
						// A change from Normal to "Creation in progress" marks a DR log disk.
						// Analyze later excludes such disks from the grid and the counts.
						if (((string)reader["Reason"]).IndexOf("Normal --> Creation in progress", StringComparison.CurrentCultureIgnoreCase) != -1)
						{
							if (!AnalysisHelpers.IsLogicalDisk(ldStr))
							{
								ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Virtual Disk: ");
							}

							rowObject[(int)VDiskColumns.UUID] = ldStr;
							rowObject[(int)VDiskColumns.DiskGroup] = UnknownDg;
							rowObject[(int)VDiskColumns.Action] = "DR Log Disk created";

							AddToVdiskCollection(rowObject, VdiskType.DrLogDisk);
						}
						else
						{
							if (!AnalysisHelpers.IsLogicalDisk(ldStr))
							{
								ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Virtual Disk: ");
							}
							var reason = (string) reader["Reason"];
							if (!string.IsNullOrEmpty(reason))
							{
								reason = reason.ToLower();
								// A Reason containing "snap" but not "snapclone" turns the disk
								// into a snapshot. The inner breaks leave the switch, so the row
								// is not filed.
								if (reason.IndexOf("snap") >= 0 && reason.IndexOf("snapclone") == -1)
								{
									if (_snapshotTable.Contains(ldStr))
									{
										break;
									}
									if (VdTable.Contains(ldStr))
									{
										VdTable.Remove(ldStr);
									}
									_snapshotTable.Add(ldStr, null);
									break;
								}
							}
							// Other state changes are recorded only for disks that are already
							// known. UpdateVdiskHt uses these rows to detect a return to normal
							// after an inoperative period.
							if (VdTable.ContainsKey(ldStr))
							{
								rowObject[(int)VDiskColumns.UUID] = ldStr;
								rowObject[(int)VDiskColumns.Action] = "State change";

								UpdateVdiskHt(ldStr, rowObject);
							}
						}
						break;

					case (uint)VDiskEvent.StalledTooLong:
					case (uint)VDiskEvent.UnstalledAndResumed:
						FindLogicalDisk(reader, ref ldStr);

						if (!AnalysisHelpers.IsLogicalDisk(ldStr))
						{
							ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Virtual Disk: ");
						}

						// Rows whose UUID is 32 '0' characters are not filed.
						var zeroUuid = new string('0', 32);
						if (ldStr != zeroUuid)
						{
							rowObject[(int)VDiskColumns.UUID] = ldStr;

							UpdateVdiskHt(ldStr, rowObject);
						}
						break;

					case (uint)VDiskEvent.MirrorCloneDetach6100:
					case (uint)VDiskEvent.MirrorCloneDetach:
						FindLogicalDisk(reader, ref ldStr);
						if (!AnalysisHelpers.IsLogicalDisk(ldStr))
						{
							ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Virtual Disk: ");
						}
						var reasonStr = reader["Reason"].ToString().Trim();
						// The row is filed as a detach unless its Reason contains "undefined"; an
						// empty Reason still counts. UpdateVdiskHt then retypes the disk as a
						// detached mirrorclone.
						if (string.IsNullOrEmpty(reasonStr) || reasonStr.IndexOf("undefined", StringComparison.CurrentCultureIgnoreCase) == -1)
						{
							rowObject[(int) VDiskColumns.UUID] = ldStr;
							rowObject[(int)VDiskColumns.Action] = Detached;

							UpdateVdiskHt(ldStr, rowObject);
						}
						break;

					// Used for all other events, including inoperative and stall events. The row
					// is filed only under a resolved logical disk or SCVD, and its Action is left
					// for the fallback below.
					default:
						FindLogicalDisk(reader, ref ldStr);
						if (string.IsNullOrEmpty(ldStr))
						{
							FindScvdDisk(reader, ref scvdStr);
							if (AnalysisHelpers.IsScvd(scvdStr) && _scvdLdTable.Contains(scvdStr))
							{
								ldStr = ((ScvdLdTable)_scvdLdTable[scvdStr]).LogicalDiskEntry;
							}
							if (string.IsNullOrEmpty(ldStr) && AnalysisHelpers.IsScvd(scvdStr))
							{
								ldStr = scvdStr;
							}
						}
						if (AnalysisHelpers.IsLogicalDisk(ldStr) || AnalysisHelpers.IsScvd(ldStr))
						{
							rowObject[(int)VDiskColumns.UUID] = ldStr;

							UpdateVdiskHt(ldStr, rowObject);
						}
						break;
				}

				// Rows no case labelled get the event's description. This also changes rows
				// already filed, because VdTable holds the same array.
				if (rowObject[(int)VDiskColumns.Action] == null)
				{
					rowObject[(int) VDiskColumns.Action] = AnalysisHelpers.GetEnumDesc((VDiskEvent)evtCode);
				}
			}
			reader.Close();
			return true;
		}

		/// <summary>
		/// Files one row under uuid, which drives type changes, inoperative tracking and disk-group
		/// updates from the row's EventCode, DiskGroup, Reason and DateTime columns. Empty UUIDs
		/// and known snapshots are dropped; a known snapshot also loses any entry it still has.
		/// </summary>
		private void UpdateVdiskHt(string uuid, object[] objectList)
		{
			string ldStr = uuid;
			uint evCode = Convert.ToUInt32(((string)objectList[(int)VDiskColumns.EventCode]), 16);
			// Read before the new-entry branch below overwrites the row's DiskGroup column.
			string diskGroup = (string)objectList[(int)VDiskColumns.DiskGroup];
			if (string.IsNullOrEmpty(ldStr))
			{
				return;
			}

			if (_snapshotTable.Contains(ldStr))
			{
				if (VdTable.Contains(ldStr))
				{
					VdTable.Remove(ldStr);
				}
				return;
			}

			bool bTypeFound = false;

			// insert new UUID to vdiskInfo and snapclone hashtables
			if (!VdTable.ContainsKey(ldStr))
			{
				objectList[(int)VDiskColumns.DiskGroup] = AnalysisHelpers.IsDiskGroup(diskGroup) ? diskGroup : UnknownDg;
				if ((evCode == (uint) VDiskEvent.MirrorCloneDetach) ||
					(evCode == (uint) VDiskEvent.MirrorCloneDetach6100))
				{
					AddToVdiskCollection(objectList, VdiskType.DetachedMirrorClone);
				}
				else if ((evCode == (uint)VDiskEvent.SnapCloneUnshare) ||
					(evCode == (uint)VDiskEvent.SnapCloneUnshare6100))
				{
					string uuidFromColumn = AnalysisHelpers.GetUUIDFromDataColumn((string)objectList[(int)VDiskColumns.Extra], "parent logical disk: ");
					// If the parent logical disk named in Extra is the disk itself (ordinal
					// comparison), the type is left Unknown; otherwise the disk is an unshared
					// snapclone.
					AddToVdiskCollection(objectList, uuidFromColumn == ldStr ? VdiskType.Unknown : VdiskType.UnsharedSnapClone);
				}
				else
				{
					// A snapshot-create row names the parent disk, which is therefore typed as
					// regular.
					AddToVdiskCollection(objectList,
						evCode == (uint)VDiskEvent.RegularSnapShotCreate ? VdiskType.Original : VdiskType.Unknown);
				}

				bTypeFound = true;
			}

			// A copy of the boxed struct. Type, Dg and the data-lost fields set on it take effect
			// only when it is stored back at the end.
			VdiskInfo tmp = (VdiskInfo)VdTable[ldStr];

			// check for mirrorclone detach events
			if ((evCode == (uint)VDiskEvent.MirrorCloneDetach) ||
				(evCode == (uint)VDiskEvent.MirrorCloneDetach6100))
			{
				if (tmp.Type != VdiskType.DetachedMirrorClone)
				{
					// replace the item in 'vdiskInfo' hashTable
					tmp.Type = VdiskType.DetachedMirrorClone;
					for (int i = 0; i < tmp.EventList.Count; i++)
					{
						((object[])tmp.EventList[i])[(int)VDiskColumns.Type] = AnalysisHelpers.GetEnumDesc(tmp.Type);
					}
				}
			}
			// check for snapclone unshare events
			if ((evCode == (uint)VDiskEvent.SnapCloneUnshare) ||
				(evCode == (uint)VDiskEvent.SnapCloneUnshare6100))
			{
				// Only an Unknown disk is retyped here, so an unshare row never overrides a type
				// already set.
				if (tmp.Type == VdiskType.Unknown)
				{
					string uuidFromColumn = AnalysisHelpers.GetUUIDFromDataColumn((string)objectList[(int)VDiskColumns.Extra], "parent logical disk: ");
					tmp.Type = uuidFromColumn == ldStr ? VdiskType.Original : VdiskType.UnsharedSnapClone;

					// replace the items in the 'vdiskInfo' ArrayList
					for (int i = 0; i < tmp.EventList.Count; i++)
					{
						((object[]) tmp.EventList[i])[(int) VDiskColumns.Type] = AnalysisHelpers.GetEnumDesc(tmp.Type);
					}
				}
			}

			// DR Member VDisk
			if (evCode == (uint)VDiskEvent.MemberVdiskAdded)
			{
				// Joining a DR group always sets DrMemberVdisk, replacing any earlier type, and
				// every stored row is relabelled.
				tmp.Type = VdiskType.DrMemberVdisk;
				// replace the items in the 'vdiskInfo' ArrayList
				for (int i = 0; i < tmp.EventList.Count; i++)
				{
					((object[])tmp.EventList[i])[(int)VDiskColumns.Type] = AnalysisHelpers.GetEnumDesc(tmp.Type);
				}
			}

			// Member VDisk Removed
			if (evCode == (uint)VDiskEvent.MemberVdiskRemoved)
			{
				// Leaving a DR group reverts the type to Original, or to UnsharedSnapClone if any
				// earlier row's Action mentions "unshared". The current row is not in the list
				// yet, so it is not checked.
				tmp.Type = VdiskType.Original;
				for (int i = 0; i < tmp.EventList.Count; i++)
				{
					string action = ((object[])tmp.EventList[i])[(int)VDiskColumns.Action].ToString().Trim();
					if (action.IndexOf("unshared", StringComparison.CurrentCultureIgnoreCase) != -1)
					{
						tmp.Type = VdiskType.UnsharedSnapClone;
						break;
					}
				}
				for (int i = 0; i < tmp.EventList.Count; i++)
				{
					((object[])tmp.EventList[i])[(int)VDiskColumns.Type] = AnalysisHelpers.GetEnumDesc(tmp.Type);
				}
			}

			// check for data lost event
			if ((evCode == (uint)VDiskEvent.VdDataLost) ||
				(evCode == (uint)VDiskEvent.ScvdDataAvailLost) ||
				(evCode == (uint)VDiskEvent.LdFailed))
			{
				// Only the first loss event of an outage counts. Further loss events while the
				// disk is inoperative change neither the start time nor DataLostCount.
				if (!tmp.IsDataLost)
				{
					objectList[(int)VDiskColumns.Action] = "Inoperative (start)";
					tmp.IsDataLost = true;
					tmp.DataLostCount += 1;
					tmp.DataLostDateTime = Convert.ToDateTime(objectList[(int)VDiskColumns.DateTime]);
				}
			}
			// check data lost recovery event
			else if (evCode == (uint)VDiskEvent.LdStateChange ||
					evCode == (uint)VDiskEvent.VDiskHasChanged)
			{
				// Example: lost at 10:00:00, and a "--> Normal" row at 11:30:15 gives "Inoperative
				// (end: 01:30:15)". DataLostCount stays above zero, so Analyze counts the disk as
				// recovered.
				if (tmp.IsDataLost && ((string)objectList[(int)VDiskColumns.Reason]).IndexOf("--> Normal", StringComparison.CurrentCultureIgnoreCase) != -1)
				{
					tmp.IsDataLost = false;
					var totalDataLost = tmp.TotalDataLostTime(Convert.ToDateTime(objectList[(int)VDiskColumns.DateTime]));
					objectList[(int)VDiskColumns.Action] = string.Format("Inoperative (end: {0})", totalDataLost);
				}
			}

			// replace the DiskGroup entry since it's unknown before...
			if (string.Compare(tmp.Dg, UnknownDg, true) == 0 && AnalysisHelpers.IsDiskGroup(diskGroup))
			{
				// update the original list of events
				tmp.Dg = diskGroup;
				for (int i = 0; i < tmp.EventList.Count; i++)
				{
					((object[])tmp.EventList[i])[(int)VDiskColumns.DiskGroup] = diskGroup;
				}
			}

			// set the latest information before adding...
			objectList[(int)VDiskColumns.DiskGroup] = tmp.Dg;
			objectList[(int)VDiskColumns.UUID] = ldStr;
			objectList[(int)VDiskColumns.Type] = AnalysisHelpers.GetEnumDesc(tmp.Type);

			if (bTypeFound)
			{
				tmp.EventList[0] = objectList;
			}
			else
			{
				tmp.EventList.Add(objectList);
			}

			// Stores the edited struct copy back so that the type, group and data-lost changes
			// persist.
			VdTable[ldStr] = tmp;
		}

		/// <summary>
		/// Configures a grid grouped by Disk Group, then UUID, then Type, with the first level
		/// expanded. It adds one table to args.ds with a column for each VDiskColumns member and
		/// one row for each object[] in the list.
		/// </summary>
		private static void DisplayResult(AnalysisParameters args, ArrayList rowValueList)
		{
			args.displayAsGrid = true;
			args.displayGridInGroupBy = true;
			args.displayGridGroupExpanded = true;
			args.displayGridGroupExpandLevel = 1;
			args.columnNamesForGrouping = new string[3];
			args.columnNamesForGrouping[0] = AnalysisHelpers.GetEnumDesc(VDiskColumns.DiskGroup);
			args.columnNamesForGrouping[1] = AnalysisHelpers.GetEnumDesc(VDiskColumns.UUID);
			args.columnNamesForGrouping[2] = AnalysisHelpers.GetEnumDesc(VDiskColumns.Type);

			// must sort by datetime and seq number so we can spot unfinished operation easily
			args.columnNameForSorting = "Date/Time, Seq #";

			args.ds.DataSetName = "Analysis: Virtual Disk Report";
			var dataTbl = args.ds.Tables.Add(routineName);

			Array columns = Enum.GetValues(typeof(VDiskColumns));
			// Columns are added in enum order, so each row array's indexes line up with the
			// columns, and (int)col is also the column index.
			foreach (VDiskColumns col in columns)
			{
				Type dataType;
				if (col == VDiskColumns.DateTime)
				{
					dataType = typeof(DateTime);
				}
				else if (col == VDiskColumns.SeqNo)
				{
					dataType = typeof(int);
				}
				else
				{
					dataType = typeof(string);
				}

				if (col == VDiskColumns.HiddenUuid)
				{
					dataTbl.Columns.Add(AnalysisHelpers.GetEnumDesc(col), dataType);
					dataTbl.Columns[(int)col].ColumnMapping = MappingType.Hidden;
				}
				else
				{
					dataTbl.Columns.Add(AnalysisHelpers.GetEnumDesc(col), dataType);
				}
			}

			foreach (var list in rowValueList)
			{
				dataTbl.Rows.Add((object[])list);
			}
		}

		/// <summary>
		/// Writes the text summary only when args.results is still empty, and sets a success status
		/// only when none is set. Plurals add "s" only for counts above one, so zero prints for
		/// example "0 unique virtual disk found."
		/// </summary>
		private void SummaryReport(AnalysisParameters args)
		{
			if (string.IsNullOrEmpty(args.results))
			{
				var resBuilder = new StringBuilder(1024);
				resBuilder.AppendFormat("{0} Analysis Summary:\r\n", RoutineName);

				resBuilder.AppendFormat("    {0} unique virtual disk{1} found.\r\n",
						_summary.TotalVdisk, _summary.TotalVdisk > 1 ? "s" : "");
				if (_summary.RegularVdisk > 0)
				{
					resBuilder.AppendFormat("      {0} regular vdisk{1}.\r\n",
							_summary.RegularVdisk, _summary.RegularVdisk > 1 ? "s" : "");
				}
				if (_summary.DrMemberVdisk > 0)
				{
					// This count includes system-created DR members, which Analyze adds to the
					// same counter.
					resBuilder.AppendFormat("      {0} data replication member.\r\n", _summary.DrMemberVdisk);
				}
				if (_summary.UnsharedSnapclone > 0)
				{
					resBuilder.AppendFormat("      {0} unshared snapclone{1}.\r\n",
							_summary.UnsharedSnapclone, _summary.UnsharedSnapclone > 1 ? "s" : "");
				}
				if (_summary.DetachedMirrorclone > 0)
				{
					resBuilder.AppendFormat("      {0} detached mirrorclone{1}.\r\n",
							_summary.DetachedMirrorclone, _summary.DetachedMirrorclone > 1 ? "s" : "");
				}
				if (_summary.DrLogDisk > 0)
				{
					resBuilder.AppendFormat("      {0} data replication Log Disk.\r\n", _summary.DrLogDisk);
				}
				if (_summary.UndeterminedVdisk > 0)
				{
					resBuilder.AppendFormat("      {0} undetermined.\r\n", _summary.UndeterminedVdisk);
				}

				resBuilder.AppendFormat("    {0} Incomplete sequence operation{1}.\r\n",
						_summary.IncompleteSequence, _summary.IncompleteSequence > 1 ? "s" : "");
				resBuilder.AppendFormat("    {0} Not completed Vdisk creation{1}.\r\n",
						_summary.UnfinishedCreation, _summary.UnfinishedCreation > 1 ? "s" : "");
				resBuilder.AppendFormat("    {0} Not completed Vdisk deletion{1}.\r\n",
						_summary.UnfinishedDeletion, _summary.UnfinishedDeletion > 1 ? "s" : "");
				if (_summary.DataLostRecoverCount > 0)
				{
					resBuilder.AppendFormat("    {0} Vdisks that went inoperative and recovered.\r\n", _summary.DataLostRecoverCount);
				}
				resBuilder.AppendFormat("    {0} Inoperative Vdisks.\r\n", _summary.DataLostCount);

				args.results = resBuilder.ToString();
			}

			if (string.IsNullOrEmpty(args.status))
			{
				args.status = "Analysis completed successfully.";
			}
		}

		/// <summary>
		/// Checks WWID, UUID1, UUID2 and UUID3 in that order and returns the first that passes
		/// IsLogicalDisk. If none passes, it returns an empty string. The incoming value of ld is
		/// ignored.
		/// </summary>
		public static void FindLogicalDisk(OleDbDataReader reader, ref string ld)
		{
			var ldStrs = new[] { "WWID", "UUID1", "UUID2", "UUID3" };
			foreach (string str in ldStrs)
			{
				ld = reader[str].ToString();
				if (AnalysisHelpers.IsLogicalDisk(ld))
				{
					return;
				}
			}
			ld = string.Empty;
		}

		/// <summary>
		/// Same search as FindLogicalDisk, but the test is IsScvd.
		/// </summary>
		public static void FindScvdDisk(OleDbDataReader reader, ref string scvd)
		{
			var scvdStrs = new[] { "WWID", "UUID1", "UUID2", "UUID3" };
			foreach (string str in scvdStrs)
			{
				scvd = reader[str].ToString();
				if (AnalysisHelpers.IsScvd(scvd))
				{
					return;
				}
			}
			scvd = string.Empty;
		}

		/// <summary>
		/// Fills scvdLdTable from a fixed list of creation, deletion and related event codes. Each
		/// row's Extra labels and then its UUID columns give a logical disk, an SCVD and a disk
		/// group. Returns false only when the reader cannot be opened; no rows leaves the table
		/// empty and returns true.
		/// </summary>
		public static bool BuildScvdLdTable(ref AnalysisParameters args, ref Hashtable scvdLdTable)
		{
			StringBuilder sqlStr = new StringBuilder();
			sqlStr.AppendFormat("SELECT * from {0} WHERE [{1}] in (\"07180015\", \"03460021\", \"0934000e\", \"0939000e\", " +
				"\"0933000e\", \"093b000e\", \"0941000e\", \"093c000e\", \"096a000f\", \"096b000f\", \"0310001f\", \"03600021\")", args.eventTable, "Event Code");
			sqlStr.AppendFormat(" order by [{0}], [{1}]", "Date/Time", "Seq #");
			OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sqlStr.ToString());
			if (reader == null)
			{
				args.status = args.dbHandle.TxtStatus;
				return false;
			}

			if (!reader.HasRows)
			{
				return true;
			}

			while (reader.Read())
			{
				string ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Associated Virtual Disk: ");
				string scvdStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Storage System Virtual Disk: ");
				string dgStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Disk Group: ");

				if (!AnalysisHelpers.IsLogicalDisk(ldStr))
				{
					ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), new[] {"Virtual Disk: ", "logical disk: "});
					if (!AnalysisHelpers.IsLogicalDisk(ldStr) && !AnalysisHelpers.IsLogicalDisk(ldStr))
					{
						FindLogicalDisk(reader, ref ldStr);
					}
				}

				if (!AnalysisHelpers.IsScvd(scvdStr))
				{
					// An SCVD that is not under its main label is looked for under other Extra
					// labels, then in the UUID columns.
					scvdStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString().Trim(), new[] {"Virtual Disk: ", "associated storage system virtual disk: "});
					if (!AnalysisHelpers.IsScvd(scvdStr))
					{
						FindScvdDisk(reader, ref scvdStr);
					}
				}

				if (AnalysisHelpers.IsScvd(scvdStr))
				{
					if (!scvdLdTable.Contains(scvdStr))
					{
						// The first sighting of an SCVD stores its logical disk, or an empty
						// string, and its disk group, or UnknownSourceDg.
						var newScvdLd = new ScvdLdTable(scvdStr,
							AnalysisHelpers.IsLogicalDisk(ldStr) ? ldStr : string.Empty,
							AnalysisHelpers.IsDiskGroup(dgStr) ? dgStr : UnknownSourceDg);
						scvdLdTable.Add(scvdStr, newScvdLd);
					}
					else
					{
						// Later rows overwrite the logical disk and group only with valid values,
						// so the last valid value seen in date order wins. The edited entry is
						// stored back under the same key.
						var tmp = (ScvdLdTable)scvdLdTable[scvdStr];
						if (AnalysisHelpers.IsLogicalDisk(ldStr))
						{
							tmp.LogicalDiskEntry = ldStr;
						}
						if (AnalysisHelpers.IsDiskGroup(dgStr))
						{
							tmp.DiskGroupEntry = dgStr;
						}
						scvdLdTable[scvdStr] = tmp;
					}
				}
			}

			reader.Close();
			return true;
		}

		/// <summary>
		/// Builds the same kind of map from the same query, but keyed by logical disk UUID, with
		/// the SCVD and group filled from the latest valid values. Rows without a valid logical
		/// disk are skipped.
		/// </summary>
		public static bool BuildLdScvdTable(ref AnalysisParameters args, ref Hashtable ldScvdTable)
		{
			StringBuilder sqlStr = new StringBuilder();
			sqlStr.AppendFormat("SELECT * from {0} WHERE [{1}] in (\"07180015\", \"03460021\", \"0934000e\", \"0939000e\", " +
				"\"0933000e\", \"093b000e\", \"0941000e\", \"093c000e\", \"096a000f\", \"096b000f\", \"0310001f\", \"03600021\")", args.eventTable, "Event Code");
			sqlStr.AppendFormat(" order by [{0}], [{1}]", "Date/Time", "Seq #");
			OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sqlStr.ToString());
			if (reader == null)
			{
				args.status = args.dbHandle.TxtStatus;
				return false;
			}

			if (!reader.HasRows)
			{
				return true;
			}

			while (reader.Read())
			{
				string ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Associated Virtual Disk: ");
				string scvdStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Storage System Virtual Disk: ");
				string dgStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), "Disk Group: ");

				if (!AnalysisHelpers.IsLogicalDisk(ldStr))
				{
					ldStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString(), new[] { "Virtual Disk: ", "logical disk: " });
					if (!AnalysisHelpers.IsLogicalDisk(ldStr) && !AnalysisHelpers.IsLogicalDisk(ldStr))
					{
						FindLogicalDisk(reader, ref ldStr);
					}
				}

				if (!AnalysisHelpers.IsScvd(scvdStr))
				{
					// Unlike BuildScvdLdTable, the "associated storage system virtual disk: "
					// label is tried before "Virtual Disk: " here.
					scvdStr = AnalysisHelpers.GetUUIDFromDataColumn(reader["Extra"].ToString().Trim(), new[] { "associated storage system virtual disk: ", "Virtual Disk: " });
					if (!AnalysisHelpers.IsScvd(scvdStr))
					{
						FindScvdDisk(reader, ref scvdStr);
					}
				}

				if (AnalysisHelpers.IsLogicalDisk(ldStr))
				{
					if (!ldScvdTable.Contains(ldStr))
					{
						var newScvdLd = new ScvdLdTable(AnalysisHelpers.IsScvd(scvdStr) ? scvdStr : string.Empty,
							ldStr,
							AnalysisHelpers.IsDiskGroup(dgStr) ? dgStr : UnknownSourceDg);
						ldScvdTable.Add(ldStr, newScvdLd);
					}
					else
					{
						var tmp = (ScvdLdTable)ldScvdTable[ldStr];
						if (AnalysisHelpers.IsScvd(scvdStr))
						{
							tmp.ScvdEntry = scvdStr;
						}
						if (AnalysisHelpers.IsDiskGroup(dgStr))
						{
							tmp.DiskGroupEntry = dgStr;
						}
						ldScvdTable[ldStr] = tmp;
					}
				}
			}

			reader.Close();
			return true;
		}
	}
}
