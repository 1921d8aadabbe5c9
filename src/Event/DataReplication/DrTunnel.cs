/*
 * Builds a grid of data-replication path and connection events, grouped by the EVA pair each event
 * links and the controller/port tunnel it used, with a text summary of counts. Analyze resets the
 * shared _summary and _evaCollection. ProcessEvents then reads every event once, keeps
 * replication-path, extra and host-port-error codes, resolves local and peer system ids, and
 * appends rows indexed by TunnelColumns. Host-port-error rows are held back and emitted only when
 * a closure follows within a minute on the same port and controller. DisplayResult loads the rows,
 * and SummaryReport fills results and status where still empty.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Text;

using NavReader;

namespace NavAnalysis.Event.DataReplication {
	public class DRTunnel : AnalysisReportBaseClass {
		public const string routineName = "DR Path/Connection Activities";
		public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Data_Replication;

		/// <summary>
		/// 20-character DR group id prefixes found by GetSystemUuidFromEvent, each mapped to itself
		/// padded to 32 characters with '0'; used as a fallback when a controller can't be matched
		/// to a known system.
		/// </summary>
		private Hashtable _evaCollection;
		private Summary _summary;
		public override string RoutineName { get { return routineName; } }
		public override Analysis.AnalysisCategory RoutineCategory { get { return Analysis.AnalysisCategory.Data_Replication; } }

		#region Analyze
		public override bool Analyze(ref AnalysisParameters args) {
			ArrayList events = new ArrayList();
			_summary = new Summary(0);
			// Both are recreated before ProcessEvents: a default Summary has null hash tables, so
			// AddPair and AddTunnel would fail on it.
			_evaCollection = new Hashtable(53);
			// Runs before ProcessEvents, which reads DrHelpers.GetLogEVAIDInfo to map controllers
			// to systems.
			DrHelpers.GetEventLogEVASystem(args);
			bool rc = ProcessEvents(args, events);
			if (rc) {
				if (events.Count > 0) {
					DisplayResult(args, events);
				} else {
					// Results are set here for the no-match case, so SummaryReport keeps this text
					// instead of printing zero counts.
					StringBuilder sb = new StringBuilder(100);
					sb.AppendFormat("{0} Summary:\r\n", routineName);
					sb.Append("  No events found.\r\n");
					args.status = "Analysis completed successfully.";
					args.results = sb.ToString();
				}
			}
			// Runs even when ProcessEvents failed; status then already holds the database error
			// and is left as it is.
			SummaryReport(args);
			return rc;
		}
		#endregion

		#region DisplayResult
		private static void DisplayResult(AnalysisParameters args, ArrayList events) {
			args.displayAsGrid = true;
			args.displayGridInGroupBy = true;
			args.displayGridGroupExpanded = true;
			args.displayGridGroupExpandLevel = 0;
			// Rows sort by time and then sequence inside each group; tunnels nest under their EVA
			// pair, with the top level expanded.
			args.columnNameForSorting = "Date/Time, Seq #";
			args.columnNamesForGrouping = new string[2];
			args.columnNamesForGrouping[0] = AnalysisHelpers.GetEnumDesc(TunnelColumns.EvaSystem);
			args.columnNamesForGrouping[1] = AnalysisHelpers.GetEnumDesc(TunnelColumns.Tunnel);
			args.ds.DataSetName = "Analysis: DR Path/Connection Activities";
			DataTable dt = args.ds.Tables.Add(routineName);
			foreach (TunnelColumns col in Enum.GetValues(typeof(TunnelColumns))) {
				string colDesc = AnalysisHelpers.GetEnumDesc(col);
				// Date/Time and Seq # get typed columns so they sort by value; the other columns
				// are strings.
				Type type = (colDesc == "Date/Time") ? typeof(DateTime) : ((colDesc == "Seq #") ? typeof(int) : typeof(string));
				dt.Columns.Add(colDesc, type);
			}
			foreach (object[] o in events) {
				dt.Rows.Add(o);
			}
		}
		#endregion

		#region SummaryReport
		private void SummaryReport(AnalysisParameters args) {
			// Fills results only if nothing set them earlier; each line pluralises when its count
			// exceeds one, e.g. a PairCount of 1 gives "1 Unique EVA Pair Analyzed." and 2 gives
			// "2 Unique EVA Pairs Analyzed.".
			if (String.IsNullOrEmpty(args.results)) {
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat("{0} Summary:\r\n", RoutineName);
				sb.AppendFormat("  {0} Unique EVA Pair{1} Analyzed.\r\n", _summary.PairCount, (_summary.PairCount > 1) ? "s" : "");
				sb.AppendFormat("  {0} Unique Path/Connection{1} Found.\r\n", _summary.TunnelCount, (_summary.TunnelCount > 1) ? "s" : "");
				sb.AppendFormat("  {0} Tunnel Opening Event{1}.\r\n", _summary.OpenCount, (_summary.OpenCount > 1) ? "s" : "");
				sb.AppendFormat("  {0} Tunnel Closure Event{1}.\r\n", _summary.CloseCount, (_summary.CloseCount > 1) ? "s" : "");
				sb.AppendFormat("  {0} Peer Poll Event{1}.\r\n", _summary.PollCount, (_summary.PollCount > 1) ? "s" : "");
				sb.AppendFormat("  {0} Path Rejected Event{1}.\r\n", _summary.RejectCount, (_summary.RejectCount > 1) ? "s" : "");
				sb.AppendFormat("  {0} Other Tunnel Related Event{1}.\r\n", _summary.OtherCount, (_summary.OtherCount > 1) ? "s" : "");
				sb.AppendFormat("  {0} Host Port Error Related Event{1}.\r\n", _summary.FpErrorCount, (_summary.FpErrorCount > 1) ? "s" : "");
				args.results = sb.ToString();
			}
			if (String.IsNullOrEmpty(args.status)) {
				args.status = "Analysis completed successfully.";
			}
		}
		#endregion

		#region ProcessEvents
		private bool ProcessEvents(AnalysisParameters args, IList eventList) {
			// pairList keeps each pair in its first-seen orientation for GetPair, uniqueEntryList
			// holds pending host-port-error rows, and bufferList collects the pending rows that
			// qualify when a closure arrives.
			ArrayList pairList = new ArrayList();
			ArrayList uniqueEntryList = new ArrayList();
			ArrayList bufferList = new ArrayList();
			StringBuilder sb = new StringBuilder();

			sb.AppendFormat("SELECT * from {0}", args.eventTable);
			OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sb.ToString());
			if (reader == null) {
				args.status = args.dbHandle.TxtStatus;
				return false;
			}

			// For an empty table a no-events summary is prepared here; the loop below then reads
			// nothing and the method still returns true.
			if (!reader.HasRows) {
				StringBuilder ssb;
				args.displayAsGrid = false;
				ssb = new StringBuilder(100);
				ssb.AppendFormat("{0} Summary:\r\n", routineName);
				ssb.Append("  No events found.\r\n");
				args.status = "Analysis completed successfully.";
				args.results = ssb.ToString();
			}

			// Set of the reader's column names, so the row fill below reads only columns that
			// exist; cells for missing columns stay null.
			Hashtable columnNameCollection = new Hashtable(reader.FieldCount);
			for (int i = 0; i < reader.FieldCount; i++) {
				if (!columnNameCollection.ContainsKey(reader.GetName(i))) {
					columnNameCollection.Add(reader.GetName(i), null);
				}
			}

			// Must run before the loop, which falls back on _evaCollection when a controller
			// matches no known system.
			GetSystemUuidFromEvent(args);

			object[] row;
			Array enumArray = Enum.GetValues(typeof(TunnelColumns));

			sb = new StringBuilder();
			// pollPeerID, lastPeerId and lastLocalSystemId persist across rows: host-port-error
			// rows have no peer of their own and borrow the values left by earlier rows.
			string pollPeerID = string.Empty,
			controllerEva, controllerLocal;
			bool needAddEvent = false,
			isPoll = false;
			Hashtable logEvaIDLookup = DrHelpers.GetLogEVAIDInfo;
			DrHelpers.SystemInfo sysInfo;

			string lastLocalSystemId = string.Empty;
			string lastPeerId = string.Empty;
			string pollPeerController = string.Empty;
			string eventCode;
			string desc;

			while (reader.Read()) {

				desc = (string)reader["Description"];
				eventCode = reader["Event Code"].ToString().Trim();

				// Rows with this code are dropped before any other check.
				if (string.Compare(eventCode, "0c2a000c", true) == 0) {
					continue;
				}
				bool isHostPortError = false;
				isPoll = false;
				// A row is kept if its description mentions Data Replication Path; otherwise it is
				// kept only if its code is a host-port error or one of ExtraEvents.
				if (desc.IndexOf("Data Replication Path", StringComparison.CurrentCultureIgnoreCase) == -1) {
					isHostPortError = IsHostPortError(eventCode);
					if (!isHostPortError && !IsExtraDrEvents(eventCode)) {
						continue;
					}
				}

				row = new object[enumArray.Length];
				// Copies every column whose TunnelColumns description matches a table column; the
				// EvaSystem, Tunnel and Action cells are overwritten further down.
				for (int k = 0; k < row.Length; k++) {
					string colDesc = AnalysisHelpers.GetEnumDesc((TunnelColumns)enumArray.GetValue(k));
					if (columnNameCollection.ContainsKey(colDesc)) {
						TunnelColumns colEnum = (TunnelColumns)enumArray.GetValue(k);
						row[k] = reader[AnalysisHelpers.GetEnumDesc(colEnum)].ToString().Trim();
					}
				}

				controllerLocal = "Unknown";

				controllerEva = reader["Controller"].ToString().Trim();
				// The controller is matched on its first four characters, lowercased, e.g. "ABCD1"
				// becomes "abcd"; names of three characters or fewer are used as they are, without
				// lowercasing.
				string controllerLetter = (controllerEva.Length > 3) ? controllerEva.ToLower().Substring(0, 4) : controllerEva;
				// The first system whose Controller1, Controller2 or Uuid contains that text names
				// the local side: a controller match yields the table key, a Uuid match the Uuid
				// itself. Hashtable order decides which entry wins if several match.
				foreach (DictionaryEntry de in logEvaIDLookup) {
					sysInfo = (DrHelpers.SystemInfo)de.Value;
					if (sysInfo.Controller1 != null && sysInfo.Controller1.IndexOf(controllerLetter) != -1) {
						controllerLocal = de.Key.ToString();
						break;
					} else if (sysInfo.Controller2 != null && sysInfo.Controller2.IndexOf(controllerLetter) != -1) {
						controllerLocal = de.Key.ToString();
						break;
					} else if (sysInfo.Uuid != null && sysInfo.Uuid.IndexOf(controllerLetter) != -1) {
						controllerLocal = sysInfo.Uuid;
						break;
					}
				}

				// Still unmatched: the first padded DR group id containing the controller text is
				// used instead; otherwise the local side stays "Unknown".
				if (controllerLocal == "Unknown") {
					foreach (DictionaryEntry uuid in _evaCollection) {
						string fullUuid = (string)uuid.Value;
						if (fullUuid.IndexOf(controllerLetter) != -1) {
							controllerLocal = fullUuid;
							break;
						}
					}
				}
				if (!isHostPortError) {
					// Time-report rows take the peer from the sender id in Extra. Other rows take
					// WWID, then UUID1 if WWID fails IsStorageSystem, then UUID2 if UUID1 fails
					// too, whether or not UUID2 passes.
					if ((string)reader["Event Code"] == AnalysisHelpers.GetEnumDesc(ExtraEvents.DrmTimeReport)) {
						try {
							// A time report whose sender equals its receiver is dropped.
							if (!GetPollInfo(reader, ref pollPeerID, row)) {
								continue;
							}
							// Characters 12 to 15 of the sender id, uppercased with " M" appended,
							// label the peer controller in the tunnel text.
							pollPeerController = pollPeerID.Substring(12, 4).ToUpper() + " M";
							isPoll = true;
						}
						catch {
							row[(int)TunnelColumns.Extra] = "Exception";
						}
					} else {
						pollPeerID = reader["WWID"].ToString().Trim();
						if (!AnalysisHelpers.IsStorageSystem(pollPeerID)) {
							pollPeerID = reader["UUID1"].ToString().Trim();
						}
						if (!AnalysisHelpers.IsStorageSystem(pollPeerID)) {
							pollPeerID = reader["UUID2"].ToString().Trim();
						}
					}

					// Drops rows whose peer id is contained in the local id, meaning the peer is
					// this system; an empty pollPeerID also matches, since IndexOf of an empty
					// string returns 0.
					if (controllerLocal.IndexOf(pollPeerID) != -1) {
						continue;
					}

					pollPeerID = DrHelpers.GetEvaSystem(pollPeerID);
					if (!isPoll) {
						// When the peer doesn't resolve to a dashed system name, the raw WWID (or
						// UUID2 if that is empty) is used; a 16-character id is reformatted, e.g.
						// "0123456789abcdef" becomes "0123-4567-89AB-CDE0", with the last
						// character replaced by 0.
						if (pollPeerID == "Unknown" || pollPeerID.IndexOf('-') == -1) {
							pollPeerID = reader["WWID"].ToString().Trim();
							if (String.IsNullOrEmpty(pollPeerID)) {
								pollPeerID = reader["UUID2"].ToString().Trim();
							}
							if (pollPeerID.Length == 16) {
								string tmpUuid = pollPeerID.ToUpper();
								StringBuilder tmp = new StringBuilder(17);
								tmp.AppendFormat("{0}-{1}-{2}-{3}0", tmpUuid.Substring(0, 4), tmpUuid.Substring(4, 4), tmpUuid.Substring(8, 4), tmpUuid.Substring(12, 3));
								pollPeerID = tmp.ToString();
							}
							if (String.IsNullOrEmpty(pollPeerID)) {
								pollPeerID = "Unknown";
							}
						}
					}
					lastPeerId = pollPeerID;
				} else {
					// Host-port-error rows borrow the peer of the last non-host-port row.
					pollPeerID = lastPeerId;
				}

				string localSystemId = DrHelpers.GetEvaSystem(controllerLocal);
				if (isHostPortError) {
					// A host-port error with no previous peer is dropped; if the borrowed peer
					// equals the local system, the previous row's local id becomes the peer
					// instead.
					if (String.IsNullOrEmpty(pollPeerID)) {
						continue;
					} else if (localSystemId == pollPeerID) {
						pollPeerID = lastLocalSystemId;
					}
				}

				// GetPair may swap the two ids so that a pair seen in both directions shows under
				// one label; only pairs in first-seen orientation are counted, and host-port rows
				// are never counted.
				bool swapped = GetPair(pairList, ref localSystemId, ref pollPeerID);
				sb.Remove(0, sb.Length);
				sb.AppendFormat("Local ({0}) - Peer ({1})", localSystemId, pollPeerID);
				row[(int)TunnelColumns.EvaSystem] = sb.ToString();
				if (!swapped && !isHostPortError) {
					_summary.AddPair(sb.ToString());
				}

				string port = reader["Port"].ToString().ToUpper().Trim();
				// Ports whose text lacks "FP" are shown as "FP?".
				if (port.IndexOf("FP") == -1) {
					port = "FP?";
				}
				sb.Remove(0, sb.Length);
				string controllerEvaUpper = controllerEva.ToUpper();
				if (isPoll) {
					// A swapped pair flips the Local and Peer labels so the tunnel text matches
					// the orientation of the pair label.
					sb.AppendFormat((!swapped) ? "Local ({0}/{1}) - Peer ({2}/FP?)" : "Peer ({0}/{1}) - Local ({2}/FP?)", controllerEvaUpper, port, pollPeerController);
				} else {
					sb.AppendFormat((!swapped) ? "Local ({0}/{1}) - Peer ({2})" : "Peer ({0}/{1}) - Local ({2})", controllerEvaUpper, port, GetPort(reader["WWID"].ToString().Trim()));
				}
				row[(int)TunnelColumns.Tunnel] = sb.ToString();
				lastLocalSystemId = localSystemId;

				if (!isHostPortError) {
					// EventAction sets the Action cell, bumps one summary counter and returns true
					// only for closures; needAddEvent keeps its last value on host-port rows, but
					// each use below also checks isHostPortError.
					needAddEvent = EventAction(reader["Description"].ToString().ToLower().Trim(), ref row[(int)TunnelColumns.Action]);
				}
				if (needAddEvent && !isHostPortError) {
					DateTime side;
					TimeSpan timespan;
					DateTime main;
					main = (DateTime)reader["Date/Time"];
					// Pending host-port rows within one minute either side of the closure, with
					// the same port and controller, are collected for output.
					foreach (object[] o in uniqueEntryList) {
						side = Convert.ToDateTime(o[(int)TunnelColumns.DateTime]);
						timespan = main - side;
						if (timespan.Duration().TotalMinutes > 1.0) {
							continue;
						} else if (!Equals(o[(int)TunnelColumns.Port], reader["Port"].ToString().Trim()) || !Equals(o[(int)TunnelColumns.Controller], reader["Controller"].ToString().Trim())) {
							continue;
						}
						bufferList.Add(o);
					}
				}

				if (isHostPortError) {
					// Host-port rows are only held here; they reach the grid only through a later
					// closure.
					uniqueEntryList.Add(row);
				} else if (needAddEvent) {
					// A closure row is added, followed by its buffered host-port rows, each
					// counted in FpErrorCount; both pending lists are then emptied, so held rows
					// this closure didn't match are discarded.
					_summary.AddTunnel(localSystemId + pollPeerID + controllerEva + port + GetPort(reader["WWID"].ToString().Trim()));
					eventList.Add(row);
					foreach (object[] o in bufferList) {
						_summary.FpErrorCount++;
						eventList.Add(o);
					}
					bufferList.Clear();
					uniqueEntryList.Clear();
				} else {
					// The tunnel key joins local, peer, controller, port and peer port, so
					// TunnelCount counts distinct combinations of all five.
					_summary.AddTunnel(localSystemId + pollPeerID + controllerEva + port + GetPort(reader["WWID"].ToString().Trim()));
					eventList.Add(row);
				}
			}
			reader.Close();
			return true;
		}
		#endregion

		#region GetPort
		/// <summary>
		/// Reads the 16th character of the peer WWID: '8' to 'b' map to Top FP1 to FP4 and 'c' to
		/// 'f' to Bottom FP1 to FP4; shorter ids or any other character give "Unknown".
		/// </summary>
		private static string GetPort(string peerWwid) {
			string localPort = "Unknown";

			if (peerWwid.Length < 16) {
				return localPort;
			}

			char onePortDigit = peerWwid.ToLower()[15];
			switch (onePortDigit) {
				case '8':
					localPort = "Top/FP1";
					break;
				case 'c':
					localPort = "Bottom/FP1";
					break;
				case '9':
					localPort = "Top/FP2";
					break;
				case 'd':
					localPort = "Bottom/FP2";
					break;
				case 'a':
					localPort = "Top/FP3";
					break;
				case 'e':
					localPort = "Bottom/FP3";
					break;
				case 'b':
					localPort = "Top/FP4";
					break;
				case 'f':
					localPort = "Bottom/FP4";
					break;
			}
			return localPort;
		}
		#endregion

		#region GetPair
		/// <summary>
		/// Returns true and rewrites both ids when the pair was seen before in reverse order;
		/// otherwise leaves them unchanged and records new pairs. E.g. (A,B) is stored and returns
		/// false, a later (B,A) becomes (A,B) and returns true, and (A,B) again returns false.
		/// </summary>
		private static bool GetPair(ArrayList pairList, ref string localUuid, ref string peerUuid) {
			bool swapped = false;

			EvaPair tmpPair;
			tmpPair.Local = localUuid;
			tmpPair.Remote = peerUuid;

			if (pairList.Count == 0) {
				pairList.Add(tmpPair);
			} else {
				foreach (EvaPair pair in pairList) {
					if (localUuid == pair.Local && peerUuid == pair.Remote) {
						return false;
					}
					if (localUuid == pair.Remote && peerUuid == pair.Local) {
						localUuid = pair.Local;
						peerUuid = pair.Remote;
						swapped = true;
						break;
					}
				}
				if (!swapped) {
					pairList.Add(tmpPair);
				}
			}
			return swapped;
		}
		#endregion

		#region IsHostPortEvents
		private static bool IsHostPortError(string eventCodeStr) {
			// The code text is parsed as hexadecimal; text that isn't hex of at most eight digits
			// makes Convert.ToInt32 throw.
			int eventCode = Convert.ToInt32(eventCodeStr, 16);
			return Enum.IsDefined(typeof(HostPortEvents), eventCode);
		}
		#endregion

		#region IsExtraDrEvents
		private static bool IsExtraDrEvents(string eventCodeStr) {
			// Same hexadecimal parse as IsHostPortError, checked against ExtraEvents instead.
			int eventCode = Convert.ToInt32(eventCodeStr, 16);
			return Enum.IsDefined(typeof(ExtraEvents), eventCode);
		}
		#endregion

		#region GetPollInfo
		public struct EvaPair {
			public string Local;
			public string Remote;
		}

		/// <summary>
		/// Takes the 32 characters after "sender:" in the lowercased Extra text as the peer id
		/// returned through uuid, and the 32 after "receiver:" for comparison; equal ids, including
		/// both absent, return false. The Reason times after "sent:" and "received:", each ending
		/// at ';', give the absolute difference written to Extra, e.g. 10:00:00 and 10:00:02 give
		/// 00:00:02.
		/// </summary>
		private static bool GetPollInfo(IDataRecord reader, ref string uuid, object[] row) {
			string extra = reader["Extra"].ToString().ToLower().Trim();
			string uuidStr = string.Empty;
			string peerUuidStr = string.Empty;
			int index = extra.IndexOf("sender:");
			if (index != -1) {
				extra = extra.Substring(index + 7).TrimStart();
				uuidStr = extra.Substring(0, 32);
			}

			uuid = uuidStr;

			// The search runs on the text already cut after "sender:", so the receiver must follow
			// the sender when both are present.
			index = extra.IndexOf("receiver:");
			if (index != -1) {
				extra = extra.Substring(index + 9).TrimStart();
				peerUuidStr = extra.Substring(0, 32);
			}

			if (uuid == peerUuidStr) {
				return false;
			}

			string reason = reader["Reason"].ToString().ToLower().Trim();
			string sentTime = string.Empty;
			string receiveTime = string.Empty;

			index = reason.IndexOf("sent:");
			if (index != -1) {
				reason = reason.Substring(index + 5).TrimStart();
				index = reason.IndexOf(';');
				sentTime = reason.Substring(0, index).TrimStart();
			}
			DateTime sendTimestamp = Convert.ToDateTime(sentTime);
			index = reason.IndexOf("received:");
			if (index != -1) {
				reason = reason.Substring(index + 9).TrimStart();
				index = reason.IndexOf(';');
				receiveTime = reason.Substring(0, index).TrimStart();
			}
			DateTime receiveTimestamp = Convert.ToDateTime(receiveTime);
			TimeSpan diff = receiveTimestamp - sendTimestamp;

			row[(int)TunnelColumns.Extra] = "Send/Recv Timespan (hh/mm/ss): " + diff.Duration();
			return true;
		}
		#endregion

		#region EventAction
		/// <summary>
		/// Checks the lowercased description for open, close, time report message and rejected in
		/// that order; the first match wins, so a text containing both "open" and "close" counts as
		/// Opened.
		/// </summary>
		private bool EventAction(string action, ref object actionCell) {
			bool isClose = false;
			if (action.IndexOf("open") != -1) {
				action = "Opened";
				_summary.OpenCount++;
			} else if (action.IndexOf("close") != -1) {
				action = "Closed";
				_summary.CloseCount++;
				isClose = true;
			} else if (action.IndexOf("time report message") != -1) {
				action = "Polled";
				_summary.PollCount++;
			} else if (action.IndexOf("rejected") != -1) {
				action = "Rejected";
				_summary.RejectCount++;
			} else {
				_summary.OtherCount++;
				action = "Others";
			}
			actionCell = action;
			return isClose;
		}
		#endregion

		#region GetDrSystemUuid
		/// <summary>
		/// Column order sets both the grid layout and the row indexes used elsewhere.
		/// </summary>
		private enum TunnelColumns {
			[System.ComponentModel.Description("EVA Pair")]
			EvaSystem,
			[System.ComponentModel.Description("DR Tunnel Information (Controller/Port)")]
			Tunnel,
			[System.ComponentModel.Description("Date/Time")]
			DateTime,
			[System.ComponentModel.Description("Seq #")]
			Seq,
			Port,
			Controller,
			Action,
			Description,
			Alerts,
			Extra
		}

		/// <summary>
		/// Collects DR group ids from a single event code, taking the first of WWID, UUID2 and
		/// UUID1 that passes IsDrGroup; its first 20 characters become a key mapped to the same
		/// text padded to 32 with '0'. Duplicate prefixes are kept once, and a failed query leaves
		/// _evaCollection unchanged without reporting.
		/// </summary>
		private void GetSystemUuidFromEvent(AnalysisParameters args) {
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("SELECT * from {0} WHERE [{1}] in (\"0946000e\")", args.eventTable, "Event Code");
			OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sb.ToString());
			if (reader == null) {
				return;
			}

			while (reader.HasRows && reader.Read()) {
				string uuidPrefix = reader["WWID"].ToString().Trim();
				if (!AnalysisHelpers.IsDrGroup(uuidPrefix)) {
					uuidPrefix = reader["UUID2"].ToString().Trim();
				}
				if (!AnalysisHelpers.IsDrGroup(uuidPrefix)) {
					uuidPrefix = reader["UUID1"].ToString().Trim();
				}
				if (AnalysisHelpers.IsDrGroup(uuidPrefix)) {
					uuidPrefix = uuidPrefix.Substring(0, 20);
					if (!_evaCollection.Contains(uuidPrefix)) {
						_evaCollection.Add(uuidPrefix, uuidPrefix.PadRight(32, '0'));
					}
				}
			}

			reader.Close();
		}
		#endregion

		/// <summary>
		/// Mutable struct held in a field: AddPair and AddTunnel change it in place through
		/// _summary, and the hash tables serve as sets whose sizes give PairCount and TunnelCount.
		/// </summary>
		public struct Summary {
			public Summary(int count) {
				_evaPair = new Hashtable();
				_tunnel = new Hashtable();
				RejectCount = PollCount = OpenCount = CloseCount = OtherCount = FpErrorCount = count;
			}

			public int OpenCount;
			public int CloseCount;
			public int PollCount;
			public int RejectCount;
			public int OtherCount;
			public int FpErrorCount;
			readonly private Hashtable _evaPair;
			readonly private Hashtable _tunnel;

			public void AddPair(string pairStr) {
				if (!_evaPair.Contains(pairStr)) {
					_evaPair.Add(pairStr, null);
				}
			}

			public void AddTunnel(string tunnelStr) {
				if (!_tunnel.Contains(tunnelStr)) {
					_tunnel.Add(tunnelStr, null);
				}
			}

			public int PairCount { get { return _evaPair.Count; } }
			public int TunnelCount { get { return _tunnel.Count; } }
		}

		/// <summary>
		/// Values are event codes as integers, matched by IsExtraDrEvents after hex parsing;
		/// DrmTimeReport's Description is the code text compared with the Event Code column.
		/// </summary>
		private enum ExtraEvents {
			[Description("0c160016")] DrmTimeReport = 0x0c160016,
			DrmStuckCrossSiteResponse = 0x0c20650c,
			SlowIslResponse = 0x0c23670c
		}

		/// <summary>
		/// Codes that IsHostPortError treats as host-port errors.
		/// </summary>
		private enum HostPortEvents {
			FpLinkDown = 0x42000008,
			FpLinkeFailed = 0x42010008,
			FpExcessiveLinkErrors = 0x42030007,
			FpFailedToRespond = 0x42044a08
		}
	}
}
