/*
 * Finds controller and drive code load operations in an event table and reports them as summary
 * text and, unless only a summary is requested, as a grouped grid. Analyze runs a fixed sequence
 * of steps. OpenDBHandle queries the load-related event codes in tick order. ScanRecords groups
 * the rows per controller into ControllerCodeLoadDetails objects and sets aside leftover boots,
 * shutdowns and failed commands. SecondPassScan rebuilds extra operations from those leftovers,
 * MergeMasterAndSlaveLists folds together matching operations of two controllers that end within
 * four minutes, and BuildAGrid turns each operation into grid rows. Every recorded event is a
 * dictionary keyed by column name, and BuildAGrid rewrites these dictionaries in place.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.OleDb;

namespace NavAnalysis.Event.CodeLoad
{
	public class ControllerCodeLoad : AnalysisReportBaseClass
	{
		#region - Private data -
		/// <summary>
		/// Default log instance; Analyze replaces it with args.Log before any other call, so
		/// messages from the helper methods go to the caller's log.
		/// </summary>
		private LogFile.Log Log = new LogFile.Log();

		/// <summary>
		/// Event codes fetched by the query in OpenDBHandle. They repeat the private constants
		/// below, so a code added here must also be handled in ScanRecords, or its rows are read
		/// and counted but never used.
		/// </summary>
		private readonly string[] loadEventCodes = {
			"0303000a",								// Boot New Code
			"092f0005",								// Load New Code, Failed (Not during boot)
			"0971000f",								// Shutdown Request
			"0972000f",								// Shutdown Complete
			"0b000010",								// Resync image
			"0b0b0024",								// Resync Step
			"0b06001a"								// Code Load
		};

		/// <summary>
		/// Column layout of the result grid. The first two columns are computed here, not read from
		/// the database, so OpenDBHandle and RecordEvent skip them. BuildAGrid leaves Date/Time
		/// Ticks out of the grid; it is kept only for sorting.
		/// </summary>
		private readonly string[] outputColumns = {
			columnCodeLoadResult,
			columnElement,
			"Event Code", "Date/Time", "Date/Time Ticks", "Seq #", "Controller", "Firmware", "Baselevel", "Reason" };
		#endregion - Private data -

		#region - Public data -

		public const string routineName = "Controller Code Load";
		public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Code_Load;

		public override string RoutineName
		{
			get { return routineName; }
		}
		public override Analysis.AnalysisCategory RoutineCategory
		{
			get { return routineCategory; }
		}
		#endregion - Public data -

		#region - Private Constants -
		private const string eventCodeBootStart = "0303000a";
		private const string eventCodeCommandFailed = "092f0005";
		private const string eventCodeShutDownRequest = "0971000f";
		private const string eventCodeShutDownComplete = "0972000f";
		private const string eventCodeResynch = "0b000010";
		private const string eventCodeResynchProgress = "0b0b0024";
		private const string eventCodeCodeLoadAction = "0b06001a";
		private const string columnCodeLoadResult = "Code Load";
		private const string columnElement = "Element/Action";
		#endregion - Private Constants	-

		#region - First Pass Scan Read records, Building Initial Code Load List -

		/// <summary>
		/// Runs the whole routine and fills args.results, args.status and, through BuildAGrid,
		/// args.ds. Returns false only when the query itself fails; an empty table or no operation
		/// found still returns true with a No events found summary.
		/// </summary>
		public override bool Analyze(ref AnalysisParameters args)
		{
			// Must come first so the helpers log to the caller's log.
			Log = args.Log;
			int attentionCount = 0;
			int driveLoadCount = 0;

			OleDbDataReader dbReader = null;
			bool bResultsAvailable = OpenDBHandle(args, out dbReader);

			// A null reader means either a query error or no matching rows; OpenDBHandle has
			// already written the results for both cases.
			if (dbReader != null)
			{
				List<ControllerCodeLoadDetails> codeLoadList;
				List<Dictionary<string, object>> unusedEvents;

				// ScanRecords consumes the whole reader, so it is closed right after.
				int count = ScanRecords(dbReader, out codeLoadList, out unusedEvents);
				dbReader.Close();

				// no code load found, abort
				if (codeLoadList.Count == 0)
				{
					// This early return comes before SecondPassScan, so leftover boots are only
					// examined when the first pass closed at least one operation.
					args.displayAsGrid = false;
					args.results = string.Format("{0} Summary:\r\n  No events found.\r\n", routineName);
					args.status = "Analysis completed successfully.";

					Log.Message("{0}: No events found.", RoutineName);
					bResultsAvailable = true;

					return bResultsAvailable;
				}
				#endregion - First Pass Scan Read records, Building Initial Code Load List -
				#region - Second Pass Scan Scan Dropped Events to possibly build new code load list -
				// Adds operations rebuilt from leftover events; it runs before the merge so those
				// can be merged as well.
				SecondPassScan(codeLoadList, unusedEvents);

				#endregion -Second Pass Scan Scan Dropped Events to possibly build new code load list -

				#region - Merge master and slave code load lists -
				// Shrinks codeLoadList in place, so every count below describes merged operations.
				MergeMasterAndSlaveLists(codeLoadList);
				#endregion - Merge master and slave code loads -
				#region - Build Analysis Table -

				// BuildAGrid computes the same two counts as the else branch while it builds rows.
				// Both check for a drive load first, and count as needing attention any other
				// operation that has no new firmware.
				if (!args.buildSummaryOnly)
				{
					BuildAGrid(args, codeLoadList, out attentionCount, out driveLoadCount);
				}
				else
				{
					args.displayAsGrid = false;
					foreach (ControllerCodeLoadDetails entry in codeLoadList)
					{
						if (entry.DriveCodeLoad)
							driveLoadCount++;
						else if (string.IsNullOrEmpty(entry.NewFirmware))
							attentionCount++;
					}
				}

				StringBuilder sb = new StringBuilder(4096);
				sb.AppendFormat("{0} Summary:\r\n", RoutineName);
				sb.AppendFormat("  {0} event{1} analyzed total.\r\n", count, count == 1 ? "" : "s");
				// Counts the events of every operation, which matches the grid's row count.
				int significantCount = 0;
				foreach (ControllerCodeLoadDetails entry in codeLoadList)
					significantCount += entry.EventList.Count;
				sb.AppendFormat("  {0} significant event{1} identified.\r\n", significantCount, significantCount == 1 ? "" : "s");

				// Drive loads are subtracted so this count covers only controller operations,
				// including incomplete ones.
				int controllerLoadCount = codeLoadList.Count - driveLoadCount;
				sb.AppendFormat("  {0} controller code load operation{1} found.\r\n", controllerLoadCount, controllerLoadCount == 1 ? "" : "s");

				if (driveLoadCount > 0)
					sb.AppendFormat("  {0} drive code load operation{1} found.\r\n", driveLoadCount, driveLoadCount == 1 ? "" : "s");

				// Verb agreement: a count of one gives requires, any other count gives require.
				sb.AppendFormat("  {0} operation{1} found that require{2} attention.\r\n", attentionCount, attentionCount == 1 ? "" : "s", attentionCount == 1 ? "s" : "");

				args.results = sb.ToString();
				Log.Message(args.results);
				args.status = "Analysis completed successfully.";
				bResultsAvailable = true;
				#endregion - Build Analysis Table -
			}

			return bResultsAvailable;
		}

		#region - Private metods -

		/// <summary>
		/// Builds and runs the select query. Returns false only when no reader could be created.
		/// When the table has no matching rows it closes the reader, sets dbReader to null and
		/// still returns true, so Analyze treats both cases as finished with the results written
		/// here.
		/// </summary>
		bool OpenDBHandle(AnalysisParameters args, out OleDbDataReader dbReader)
		{
			#region - Build the query string for database scan -
			StringBuilder sqlColumns = new StringBuilder(500);

			sqlColumns.Append("SELECT ");
			// Selects every output column except the two computed ones, giving the eight database
			// columns in outputColumns order.
			foreach (string columnName in outputColumns)
			{
				if (columnName != columnCodeLoadResult && columnName != columnElement)
				{
					sqlColumns.AppendFormat("[{0}],", columnName);
				}
			}
			// Drops the trailing comma left by the loop.
			sqlColumns.Length -= 1;
			sqlColumns.AppendFormat(" FROM {0} WHERE [{1}] IN (", args.eventTable, "Event Code");
			foreach (string eventCode in loadEventCodes)
			{
				// The codes are lower case; ScanRecords lowercases the column value before
				// comparing it with the constants.
				sqlColumns.AppendFormat("\"{0}\",", eventCode);
			}
			sqlColumns.Length -= 1;
			// Ascending tick order is what ScanRecords relies on for its per-controller state and
			// time gaps, and what lets SecondPassScan treat neighbours in unusedEvents as earlier
			// and later events.
			sqlColumns.AppendFormat(") ORDER BY [{0}] ASC", "Date/Time Ticks");
			#endregion - Build the query string for database scan -

			#region - Database scan -
			dbReader = args.dbHandle.DataReader(args.eventTable, sqlColumns.ToString());

			if (dbReader == null)
			{
				args.results = string.Format("{0} Summary:\r\n  Error collecting data.\r\n", RoutineName);
				args.status = args.dbHandle.TxtStatus;

				Log.Message(args.results);
				Log.Message(args.status);

				return false;
			}

			if (!dbReader.HasRows)
			{
				args.results = string.Format("{0} Summary:\r\n  No events found.\r\n", RoutineName);
				args.status = "Analysis completed successfully.";
				Log.Message("No rows found in the table.");

				dbReader.Close();
				dbReader = null;
			}
			#endregion - Database scan -

			return true;
		}

		/// <summary>
		/// First pass scan of database records checks for Controller Code Load events and
		/// builds a list of those events into one or more code load items.
		/// </summary>
		/// <param name="dbReader"></param>
		/// <param name="codeLoadList"></param>
		/// <returns></returns>
		int ScanRecords(IDataReader dbReader, out List<ControllerCodeLoadDetails> codeLoadList, out List<Dictionary<string, object>> unusedEvents)
		{
			#region - Setup -
			// Returns the number of rows read, including rows that matched no rule. openEvents
			// holds one open operation per controller. elementNumbers is shared by all controllers
			// and cleared whenever any controller starts a new operation, so name lookups only see
			// elements from the most recently started operation onward.
			int reportedEvents = 0;
			var openEvents = new Dictionary<string, ControllerCodeLoadDetails>();
			var elementNumbers = new Dictionary<string, int>();
			codeLoadList = new List<ControllerCodeLoadDetails>();
			unusedEvents = new List<Dictionary<string, object>>();
			#endregion - Setup -

			while (dbReader.Read())
			{
				reportedEvents++;
				#region - Gathering Data from the database record -
				DateTime date = (DateTime)dbReader["Date/Time"];
				string firmware = (string)dbReader["Firmware"];
				string baselevel = (string)dbReader["Baselevel"];
				string eventCode = ((string)dbReader["Event Code"]).ToLower();
				// Controller IDs are upper-cased and a trailing " M" is removed so both forms key
				// the same open operation; recorded events keep the raw column value.
				string controllerID = ((string)dbReader["Controller"]).ToUpper();

				if (controllerID.EndsWith(" M"))                                       // strip logging indication
					controllerID = controllerID.Substring(0, controllerID.Length - 2);
				#endregion - Gathering Data from the database record -

				#region - Select or creat open code load object -
				ControllerCodeLoadDetails ccl;

				if (openEvents.ContainsKey(controllerID))
				{
					ccl = openEvents[controllerID];
				}
				else
				{
					ccl = new ControllerCodeLoadDetails();
					elementNumbers.Clear();
					openEvents.Add(controllerID, ccl);
				}

				// Check for inactive open code load events, close them out
				if (ccl.DriveCodeLoad)
				{
					// A drive load has no closing boot, so it is closed when the next event for
					// that controller comes more than five minutes after its last one. For
					// example, a last event at 10:00 and a new one at 10:06 closes it with DT
					// 10:00, and the new event starts a fresh operation.
					DateTime lastEventDate = (DateTime)ccl.EventList[ccl.EventList.Count - 1]["Date/Time"];
					if ((date - lastEventDate).Duration() > TimeSpan.FromMinutes(5))
					{
						ccl.DT = lastEventDate;
						codeLoadList.Add(ccl);

						openEvents.Remove(controllerID);
						ccl = new ControllerCodeLoadDetails();
						elementNumbers.Clear();
						openEvents.Add(controllerID, ccl);
					}
				}
				#endregion - Select or creat open code load object -

				string elementName;
				#region - Event Code 0b06001a Code Load -
				if (eventCode == eventCodeCodeLoadAction)
				{                   // New Code Load Action
					// The reason text is turned into an element label, such as a name with its
					// number in brackets.
					elementName = DecodeElementNameAndNumber(elementNumbers, (string)dbReader["Reason"], firmware);

					// Element names starting with drv, in any case, mark the operation as a drive
					// load. An info element while a drive load is open ends that load, and this
					// event opens the next operation.
					if (elementName.ToLower().StartsWith("drv"))
					{
						ccl.DriveCodeLoad = true;
					}
					else if (ccl.DriveCodeLoad && elementName.ToLower().StartsWith("info"))
					{
						ccl.DT = (DateTime)ccl.EventList[ccl.EventList.Count - 1]["Date/Time"];
						codeLoadList.Add(ccl);

						openEvents.Remove(controllerID);
						ccl = new ControllerCodeLoadDetails();
						elementNumbers.Clear();
						openEvents.Add(controllerID, ccl);
					}

					// RecordEvent skips reasons containing not loaded, so only a kept event counts
					// as activity. The boot branch uses this flag to close the operation even when
					// the firmware did not change.
					if (RecordEvent(ccl.EventList, dbReader, elementName))            // Record Reason
					{
						ccl.CodeLoadActivityEvent = true;            // Code Load activity if we have a reason
					}
					// The first firmware seen in an operation is taken as the version before the
					// load; later events do not overwrite it.
					if (string.IsNullOrEmpty(ccl.OldFirmware))
					{                               // Most recent boot code id
						ccl.OldFirmware = firmware;
						ccl.OldBaselevel = baselevel;
					}
				}
				#endregion - Event Code 0b06001a Code Load -

				#region - Event Codes 0971000f Shutdown Request & 0972000f Shutdown Complete -
				else if (eventCode == eventCodeShutDownRequest || eventCode == eventCodeShutDownComplete)
				{          // Shut Down Request/Complete
					// Shutdowns are ignored when the firmware starts with 10 or 09.
					if (!firmware.StartsWith("10") && !firmware.StartsWith("09"))
					{
						RecordEvent(ccl.EventList, dbReader, "Shut Down");            // Record shut down
						if (string.IsNullOrEmpty(ccl.OldFirmware))
						{                               // Most recent boot code id
							ccl.OldFirmware = firmware;
							ccl.OldBaselevel = baselevel;
						}
						// RecordEvent builds a new dictionary on each call, so the same row also
						// lands in unusedEvents as a separate record for SecondPassScan.
						RecordEvent(unusedEvents, dbReader, "Shut Down");       // Save event for second pass scan
					}
				}
				#endregion - Event Codes 0971000f Shutdown Request & 0972000f Shutdown Complete -

				#region - Event Code 092f0005 Command Failed/Image Already Loaded Event -
				else if (eventCode == eventCodeCommandFailed)
				{              // New Code Load Command Failed
					string reason = (string)dbReader["Reason"];
					// Only failures with this reason, matched case-sensitively, are kept, and only
					// for the second pass; other failures are dropped.
					if (reason.Contains("Image Already Loaded"))
					{
						RecordEvent(unusedEvents, dbReader, "Command Failed, Image Loaded");
					}
				}
				#endregion - Event Code 092f0005 Command Failed/Image Already Loaded Event -

				#region - Event Code 0b0b0024 Resync -
				else if (eventCode == eventCodeResynchProgress)
				{      // Resync Progress
					// new P2 reporting
					string reason = (string)dbReader["Reason"];
					// Takes the text between preserving resync step: and the next semicolon. For
					// example, step: 3; gives 3 and is recorded, while 255 or above, a non-number
					// or no match records nothing.
					Match m = Regex.Match(reason, @"preserving resync step:\s*(?<step>.*?);", RegexOptions.IgnoreCase);
					if (m.Success)
					{
						int step = 0;
						if (int.TryParse(m.Groups["step"].Value, out step))
						{
							if (step < 255)
							{
								RecordEvent(ccl.EventList, dbReader, "Resync");            // Record resync start
								if (string.IsNullOrEmpty(ccl.OldFirmware))
								{                               // Most recent boot code id
									ccl.OldFirmware = firmware;
									ccl.OldBaselevel = baselevel;
								}
							}
						}
					}
				}
				#endregion - Event Code 0b0b0024 Resync -

				#region - Event Code 0b000010 Resync Start -
				else if (eventCode == eventCodeResynch)
				{      // Resync Start
					// old p1 reporting
					string reason = (string)dbReader["Reason"];
					// Matches Code: followed by whitespace, a 0 and then a dot or whitespace, so
					// Code: 0. counts while Code: 05 does not.
					if (Regex.Match(reason, @"Code:\s+0[\.\s]").Success)
					{
						RecordEvent(ccl.EventList, dbReader, "Resync");            // Record resync start
						if (string.IsNullOrEmpty(ccl.OldFirmware))
						{                               // Most recent boot code id
							ccl.OldFirmware = firmware;
							ccl.OldBaselevel = baselevel;
						}
					}
				}
				#endregion - Event Code 0b000010 Resync Start -

				#region - Event Code 0303000a Start up After Code Load -
				else if (eventCode == eventCodeBootStart)
				{
					// Closes the operation only if it already holds events and either had code
					// load activity or the boot reports a firmware or baselevel different from the
					// one stored at its first event. The boot time becomes DT, and the boot's
					// versions become the new ones.
					if (ccl.EventList.Count > 0 && (ccl.CodeLoadActivityEvent || firmware != ccl.OldFirmware || baselevel != ccl.OldBaselevel))
					{
						ccl.DT = date;
						ccl.NewFirmware = firmware;
						ccl.NewBaselevel = baselevel;
						RecordEvent(ccl.EventList, dbReader, "Boot");                 // Record boot with new id
						codeLoadList.Add(ccl);

						// The next event for this controller starts a new operation.
						openEvents.Remove(controllerID);
					}
					else
					{
						// Boots that close nothing go to the second pass, except when the firmware
						// starts with 10 or 09.
						if (!firmware.StartsWith("10") && !firmware.StartsWith("09"))
							RecordEvent(unusedEvents, dbReader, "Boot");        // Save event for second pass scan
					}
				}
				#endregion - Event Code 0303000a Start up After Code Load -
			}

			// Close out code loads still open at the end of the scan
			foreach (ControllerCodeLoadDetails pending in new List<ControllerCodeLoadDetails>(openEvents.Values))
			{
				// The loop runs over a copy of the values because openEvents is changed inside it.
				// A drive load still open is kept and ends at its last event.
				if (pending.DriveCodeLoad)
				{
					pending.DT = (DateTime)pending.EventList[pending.EventList.Count - 1]["Date/Time"];
					codeLoadList.Add(pending);
					openEvents.Remove((string)pending.EventList[pending.EventList.Count - 1]["Controller"]);
				}
				else
				{
					// Other operations are kept only if they hold an event other than a shutdown.
					// They are then reported without new firmware, which Analyze and BuildAGrid
					// count as needing attention.
					bool hasActivity = false;
					for (int i = 0; i < pending.EventList.Count; i++)
					{
						string pendingEventCode = (string)pending.EventList[i]["Event Code"];
						if (pendingEventCode != eventCodeShutDownRequest && pendingEventCode != eventCodeShutDownComplete)
						{
							hasActivity = true;
							break;
						}
					}

					if (pending.EventList.Count > 0 && hasActivity)
					{
						pending.DT = (DateTime)pending.EventList[pending.EventList.Count - 1]["Date/Time"];
						codeLoadList.Add(pending);
					}
				}
			}

			return reportedEvents;
		}
		/// <summary>
		/// Using the regx method to examine reasons for specific information
		/// </summary>
		/// <param name="reason">The text strng from the "reason:" section of the event record</param>
		/// <returns>"Codeload", an element name, a 4 hex-digit stt card id, or an element with element number</returns>
		string DecodeElementNameAndNumber(Dictionary<string, int> ElementNumbers, string reason, string fw)
		{
			// Returns an empty string when nothing matches and the firmware does not start with 09
			// or 10.
			string elementName = string.Empty;

			// Case-insensitive pattern on the text after State: up to a semicolon, with four forms
			// tried in order: Load followed by Image text, codeload text, use followed by a
			// number, and an action followed by a name with an optional -number or space-number.
			// For example, State: Updating: ctrl-3; gives name ctrl and number 3.
			const string matchPattern = @"(?i)State:\s+((?<Action>Load.+?)(?<Image>Image.*?)|(?<Action>codeload.+?)|(?<Action>use\s+)(?<ElementNum>[0-9]+).*|(?<Action>[a-zA-Z\s]+)(?::\s*|\s)(?<ElementName>[a-zA-Z\*]+)(?:(?:(?:-|\s)(?<ElementNum>[0-9]+).*)|-.+?|,.+?)*);";
			Match m = Regex.Match(reason, matchPattern);

			if (m.Success)
			{
				#region -------------- 
				string action = m.Groups["Action"].Value;
				// Codeload actions are not elements and get the fixed label Codeload.
				if (action.ToLower().StartsWith("codeload"))
				{     // Not an element, save P1 and P2 report for codeload progress
					elementName = "Codeload";
				}
				else
				{
					// int.MinValue marks a missing element number.
					int elementNum = int.MinValue;
					elementName = m.Groups["ElementName"].Value;
					if (!string.IsNullOrEmpty(m.Groups["ElementNum"].Value))
					{
						elementNum = int.Parse(m.Groups["ElementNum"].Value);
					}
					// Fills in whichever of name or number is missing from earlier events, or
					// stores the pair. A number is then shown in brackets, so ctrl and 3 give
					// ctrl(3), and a later State: use 3; in the same scope also resolves to
					// ctrl(3).
					ElementLookup(ElementNumbers, ref elementName, ref elementNum);
					if (elementNum != int.MinValue)
					{
						elementName = string.Format("{0}({1})", elementName, elementNum);
					}

					string image = m.Groups["Image"].Value;
					// A Load/Image match has no element name, so the lookup above logs a failure,
					// and the label falls back to the image text with square brackets turned into
					// round ones.
					if (string.IsNullOrEmpty(elementName) && !string.IsNullOrEmpty(image))
					{
						elementName = image.Replace('[', '(').Replace(']', ')');
					}
				}
				#endregion
			}

			// For firmware starting with 09 or 10, any unparsed reason is labelled Codeload.
			if (fw.StartsWith("09") || fw.StartsWith("10"))
			{
				if (string.IsNullOrEmpty(elementName))
					elementName = "Codeload";
			}

			return elementName;
		}
		/// <summary>
		/// Keeps names and numbers consistent through ElementNumbers. With no name and no number it
		/// logs a failure. A number alone takes the first name stored with that number, and a name
		/// alone takes its stored number. When both are given it stores or overwrites the pair. If
		/// nothing is found, the inputs stay unchanged.
		/// </summary>
		void ElementLookup(Dictionary<string, int> ElementNumbers, ref string name, ref int num)
		{
			if (string.IsNullOrEmpty(name))
			{
				if (num == int.MinValue)
				{
					Log.Message("Failed element lookup.");
					return;
				}
				if (ElementNumbers.ContainsValue(num))
				{
					foreach (string keyName in ElementNumbers.Keys)
					{
						if (ElementNumbers[keyName] == num)
						{
							name = keyName;
							return;
						}
					}
				}
			}
			else
			{
				if (num == int.MinValue)
				{
					if (ElementNumbers.ContainsKey(name))
					{
						num = ElementNumbers[name];
					}
				}
				else
				{
					ElementNumbers[name] = num;
				}
			}
		}

		/// <summary>
		/// Copies the row into a new dictionary holding the element label and every non-null
		/// database column, and adds it to list. Reasons containing not loaded, in any case, are
		/// skipped and false is returned.
		/// </summary>
		bool RecordEvent(ICollection<Dictionary<string, object>> list, IDataRecord dbReader, string elementName)
		{
			bool recorded = false;

			string reason = (string)dbReader["Reason"];
			if (!reason.ToLower().Contains("not loaded"))
			{
				var element = new Dictionary<string, object>() { { columnElement, elementName } };
				foreach (string columnName in outputColumns)
				{
					if (columnName != columnCodeLoadResult && columnName != columnElement && dbReader[columnName] != DBNull.Value)
					{
						element.Add(columnName, dbReader[columnName]);
					}
				}

				list.Add(element);
				recorded = true;
			}

			return recorded;
		}

		#endregion - Private methods -

		#region - Second Pass Processing -

		/// <summary>
		/// Merges Slave Code Load Lists into Master Code Liss
		/// </summary>
		/// <param name="codeLoadList"></param>
		static void MergeMasterAndSlaveLists(IList<ControllerCodeLoadDetails> codeLoadList)
		{
			// Folds two operations together when they end less than four minutes apart, their last
			// events come from different controllers, and old and new firmware and baselevel all
			// match. Operation j goes into i, which keeps the later DT; for example, ends at 10:00
			// and 10:02 give one operation ending at 10:02. Pairs are checked in list order, not
			// sorted by DT.
			for (int i = 0; i < codeLoadList.Count; i++)
			{                 // Merge master and slave code loads
				for (int j = i + 1; j < codeLoadList.Count; j++)
				{
					TimeSpan difference = codeLoadList[i].DT - codeLoadList[j].DT;
					if (difference.Duration() < TimeSpan.FromMinutes(4))
					{     // More than one controller 
						string cidi = (string)codeLoadList[i].EventList[codeLoadList[i].EventList.Count - 1]["Controller"];
						string cidj = (string)codeLoadList[j].EventList[codeLoadList[j].EventList.Count - 1]["Controller"];

						if (cidi != cidj &&
							 codeLoadList[i].NewFirmware == codeLoadList[j].NewFirmware &&
							 codeLoadList[i].NewBaselevel == codeLoadList[j].NewBaselevel &&
							 codeLoadList[i].OldFirmware == codeLoadList[j].OldFirmware &&
							 codeLoadList[i].OldBaselevel == codeLoadList[j].OldBaselevel)
						{
							#region - Move events from one code load list to the other -
							foreach (Dictionary<string, object> eventRecord in codeLoadList[j].EventList)
							{          // Move events to master
								codeLoadList[i].EventList.Add(eventRecord);
							}

							// Sorting by Date/Time Ticks puts the combined list in time order, so
							// its last entry is the newest event.
							codeLoadList[i].EventList.Sort(ElementListSortByDate);          // Sort all events by date
							if (codeLoadList[i].DT < codeLoadList[j].DT)
								codeLoadList[i].DT = codeLoadList[j].DT;

							// After RemoveAt(j), the break below leaves the inner loop, so each i
							// absorbs at most one partner per pass.
							codeLoadList.RemoveAt(j);
							#endregion - Move events from one code load list to the other -

							#region - Remove Startup events in the middle -
							// Events more than 12 hours before the newest one are dropped. For
							// example, with the newest at 20:00, an event at 07:59 is removed and
							// one at 08:00 is kept.
							DateTime reference = (DateTime)codeLoadList[i].EventList[codeLoadList[i].EventList.Count - 1]["Date/Time"];
							// Matches are collected first because removing from EventList inside
							// the loop would shift its indexes.
							List<object> remove = new List<object>();
							for (int k = codeLoadList[i].EventList.Count - 1; k >= 0; k--)
							{
								Dictionary<string, object> eventRecord = codeLoadList[i].EventList[k];
								DateTime date = (DateTime)eventRecord["Date/Time"];
								difference = reference - date;
								if (difference.Duration().TotalHours > 12)
									remove.Add(eventRecord);
							}

							for (int k = 0; k < remove.Count; k++)
							{
								codeLoadList[i].EventList.Remove((Dictionary<string, object>)remove[k]);
							}
							break;
							#endregion - Remove Startup events in the middle -
						}
					}
				}
			}
		}

		/// <summary>
		/// Comparison for List.Sort by the Date/Time Ticks value, which is read as a double; equal
		/// ticks compare as 0 and may come out in either order.
		/// </summary>
		static int ElementListSortByDate(Dictionary<string, object> x, Dictionary<string, object> y)
		{
			if ((double)x["Date/Time Ticks"] > (double)y["Date/Time Ticks"])
				return 1;
			if ((double)x["Date/Time Ticks"] == (double)y["Date/Time Ticks"])
				return 0;
			return -1;
		}

		/// <summary>
		/// Looks for incomplete Code Load events. If there are any, this method builds
		/// them back up.
		/// </summary>
		/// <param name="codeLoadList"></param>
		/// <param name="unusedEvents"></param>
		static void SecondPassScan(ICollection<ControllerCodeLoadDetails> codeLoadList, IList<Dictionary<string, object>> unusedEvents)
		{
			// unusedEvents is in ascending time order. Its first entry only seeds lastFirmware and
			// lastBaselevel, so the loop starts at 1, and these hold the versions of the event
			// just before i, whatever its type.
			string lastFirmware = string.Empty, lastBaselevel = string.Empty;
			if (unusedEvents.Count > 0)
			{
				lastFirmware = (string)unusedEvents[0]["Firmware"];
				lastBaselevel = (string)unusedEvents[0]["Baselevel"];
			}

			for (int i = 1; i < unusedEvents.Count; i++)
			{
				#region - Pull Relevant data out of the record -
				Dictionary<string, object> eventRecord = unusedEvents[i];

				string firmware = (string)eventRecord["Firmware"];
				string baselevel = (string)eventRecord["Baselevel"];
				string eventCode = (string)eventRecord["Event Code"];
				int seqNum = (int)eventRecord["Seq #"];
				#endregion - Pull Relevant data out of the record -

				#region - Event Code 0303000a Start Up After Code Load -
				if (eventCode == eventCodeBootStart)
				{
					// A boot whose firmware or baselevel differs from the previous leftover event
					// is taken as the end of a load the first pass did not close; the previous
					// values become the old versions.
					if (firmware != lastFirmware || baselevel != lastBaselevel)
					{
						var new_ccl = new ControllerCodeLoadDetails()
										  {
											  DT = (DateTime)eventRecord["Date/Time"],
											  NewFirmware = firmware,
											  NewBaselevel = baselevel,
											  OldFirmware = lastFirmware,
											  OldBaselevel = lastBaselevel
										  };

						new_ccl.EventList.Add(eventRecord);

						// Walks back from the boot, stopping at index 1. It collects command
						// failures or resync events less than five minutes from the boot, and
						// shutdowns whose Seq # is less than 10 below the boot's; the first event
						// that fits neither ends the walk. For example, a boot at Seq 120 takes a
						// shutdown at 115 but stops at one at 105.
						for (int j = i - 1; j > 0; j--)
						{
							Dictionary<string, object> prior = unusedEvents[j];
							string priorEventCode = (string)prior["Event Code"];
							DateTime priorDate = (DateTime)prior["Date/Time"];
							int priorSeqNum = (int)prior["Seq #"];

							if ((priorEventCode == eventCodeCommandFailed || priorEventCode == eventCodeResynch) &&
								(new_ccl.DT - priorDate).Duration() < TimeSpan.FromMinutes(5))
							{
								new_ccl.EventList.Add(unusedEvents[j]);
							}
							else
							{
								if ((priorEventCode == eventCodeShutDownRequest ||
									 priorEventCode == eventCodeShutDownComplete) && seqNum - priorSeqNum < 10)
								{
									new_ccl.EventList.Add(unusedEvents[j]);
								}
								else
								{
									break;
								}
							}
						}
						// Events were added newest first, so reversing puts them in time order
						// with the boot last.
						new_ccl.EventList.Reverse();

						// If the very next leftover is a boot of another controller with the same
						// firmware and baselevel within three minutes, it is treated as the
						// partner controller. It joins this operation, moves DT to its time and is
						// skipped by ++i.
						if (i < unusedEvents.Count - 1)
						{
							#region - Code load example handling -
							// check to see if there is a second controller
							// or a code load has occured that needs the start up that follows
							Dictionary<string, object> nextEvent = unusedEvents[i + 1];

							string nFirmware = (string)nextEvent["Firmware"];
							string nBase = (string)nextEvent["Baselevel"];
							string nEventCode = (string)nextEvent["Event Code"];
							DateTime nDT = (DateTime)nextEvent["Date/Time"];

							if (nEventCode == eventCodeBootStart && firmware == nFirmware &&
								baselevel == nBase && (string)eventRecord["Controller"] != (string)nextEvent["Controller"])
							{

								if ((new_ccl.DT - nDT).Duration() < TimeSpan.FromMinutes(3))
								{
									new_ccl.EventList.Add(nextEvent);
									new_ccl.DT = nDT;
									++i;
								}
							}
							#endregion - Code load example handling -
						}
						codeLoadList.Add(new_ccl);
					}
				}
				#endregion - Event Code 0303000a Start Up After Code Load -
				lastFirmware = firmware;
				lastBaselevel = baselevel;
			}
		}

		#endregion - Second Pass Processing -

		#region - BuildAGrid -
		/// <summary>
		/// Fills args.ds with one table named after the routine and returns the drive load and
		/// attention counts. The display flags group rows by the operation summary, then by
		/// element.
		/// </summary>
		void BuildAGrid(AnalysisParameters args, List<ControllerCodeLoadDetails> codeLoadList, out int attentionCount, out int driveLoadCount)
		{
			attentionCount = 0;
			driveLoadCount = 0;

			#region - Build the display table and send it back to Analysis Manager -
			args.displayAsGrid = true;
			args.displayGridInGroupBy = true;
			args.displayGridGroupExpanded = true;
			args.displayGridGroupExpandLevel = -1;

			args.columnNamesForGrouping = new string[2];
			args.columnNamesForGrouping[0] = columnCodeLoadResult;
			args.columnNamesForGrouping[1] = columnElement;

			args.columnNameForIndexing = "Reason";
			args.columnNameForCounting = "Seq #";

			var table = args.ds.Tables.Add();
			table.TableName = routineName;
			// Columns follow outputColumns except Date/Time Ticks: Date/Time is DateTime, Seq # is
			// int and the rest are string, so the values copied in below must convert to those
			// types.
			foreach (string column in outputColumns)
			{
				if (column == "Date/Time")
					table.Columns.Add(column, typeof(DateTime));
				else if (column == "Seq #")
					table.Columns.Add(column, typeof(int));
				else if (column != "Date/Time Ticks")
					table.Columns.Add(column, typeof(string));
			}

			int index = 0;
			foreach (ControllerCodeLoadDetails ccl in codeLoadList)
			{
				index++;
				// Start is the first event's time and end is DT, so each operation needs at least
				// one event.
				var startDT = (DateTime)ccl.EventList[0]["Date/Time"];
				TimeSpan duration = ccl.DT - startDT;

				var sb = new StringBuilder(100);

				// Summary text shared by every row of the operation, which makes it the first
				// grouping key, e.g. 03: old/base --> new/base between start and end; Elapsed
				// time: 1 days 02:05:09; Events: 7;. The day count appears only when at least one
				// whole day has passed.
				sb.AppendFormat("{0:d2}: {1}/{2}", index, ccl.OldFirmware, ccl.OldBaselevel);
				if (ccl.DriveCodeLoad)
				{
					sb.Append("; Drive Code Load");
					driveLoadCount++;
				}
				else
					if (string.IsNullOrEmpty(ccl.NewFirmware))
						sb.Append("; Incomplete Code Load");
					else
					{
						sb.AppendFormat(" --> {0}/{1}", ccl.NewFirmware, ccl.NewBaselevel);
					}

				sb.AppendFormat(" between {0} and {1};  Elapsed time: {2}{3:d2}:{4:d2}:{5:d2}; Events: {6};",
					startDT.ToString("yyyy-MMM-dd HH:mm:ss"), ccl.DT.ToString("yyyy-MMM-dd HH:mm:ss"),
					duration.Days > 0 ? string.Format("{0} days ", duration.Days) : "",
					duration.Hours, duration.Minutes, duration.Seconds, ccl.EventList.Count);


				if (!ccl.DriveCodeLoad && string.IsNullOrEmpty(ccl.NewFirmware))
				{
					sb.Append("   Attention");
					attentionCount++;
				}
				string s = sb.ToString();

				// Numbers element labels by first appearance within the operation, so A, B, A
				// become 01 - A, 02 - B, 01 - A. This rewrites the event dictionaries themselves,
				// so a second call on the same list would prefix them again.
				var elementList = new List<string>();
				foreach (Dictionary<string, object> element in ccl.EventList)
				{
					string name = (string)element[columnElement];
					if (!elementList.Contains(name))
						elementList.Add(name);

					element[columnElement] = string.Format("{0:d2} - {1}", elementList.IndexOf(name) + 1, name);
				}

				foreach (Dictionary<string, object> element in ccl.EventList)
				{
					DataRow row = table.NewRow();
					row[columnCodeLoadResult] = s;
					// Every key except Date/Time Ticks is copied, and each has a matching table
					// column.
					foreach (string key in element.Keys)
					{
						if (key != "Date/Time Ticks")
							row[key] = element[key];
					}
					table.Rows.Add(row);

				}
			}
			#endregion - Build the display table and send it back to Analysis Manager -
		}
		#endregion - BuildAGrid -
	}

}
