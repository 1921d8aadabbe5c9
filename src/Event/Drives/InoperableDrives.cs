/*
 * Finds drives reported as inoperable, degraded or failed in the event table, then builds a
 * grouped grid of the events tied to those drives and a text summary. Analyze reads every event
 * and gives each affected drive's 16-character WWID a group number. It then copies that drive's
 * events, and other events sharing a UUID1 with them, into an output table through
 * CopyRowToOutputTable. Across calls, seenEventKeys drops repeats of the same event, and
 * checkConditions folds repeated check conditions with the same sense data on a drive into one
 * row, which is written at the end. InitializeOutputDataSet must run before any copying, because
 * it creates the Group, Reason and Extra columns that the copies fill.
 */
using System;
using System.Text;
using System.Data;
using System.Collections;
using NavReader;

namespace NavAnalysis.Event.Drives
{
	public class InoperableDrives : AnalysisReportBaseClass
	{
		public const string routineName = "Inoperable Drives";
		public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Drives;
		/// <summary>
		/// Drives are compared on the first 16 characters of their WWID; the same length is the
		/// fallback prefix when matching UUID1 values in the third pass.
		/// </summary>
		private const int WWID_Length = 16;
		private const string hashKeyCheckCondCount = "CkCondCount";
		private const string outputColumnGroup = "Group";
		private const string eventCodeInoperableDrive = "0301400B";
		private const string eventCodeDegradedDrive = "09314205";
		private const string eventCodeFailedDrive = "09324005";
		private const string eventCodeCheckCondition = "06020009";
		private const string eventCodeManyCheckConditions = "060A0013";
		/// <summary>
		/// Input columns left out of the output table; Reason and Extra are also dropped where they
		/// appear in the input and re-added right after Description.
		/// </summary>
		private readonly string[] dontCopyColumns = { "CAC", "ID", "MilliSec", "Analysis", "Event Code", "Notes" };
		/// <summary>
		/// Only these three codes mark a drive as affected; the check-condition codes only change
		/// how rows are copied.
		/// </summary>
		private readonly string[] EventsAll = { eventCodeInoperableDrive, eventCodeDegradedDrive, eventCodeFailedDrive };

		public override string RoutineName {
			get { return InoperableDrives.routineName; }
		}
		public override Analysis.AnalysisCategory RoutineCategory {
			get { return Analysis.AnalysisCategory.Drives; }
		}

		public override bool Analyze(ref AnalysisParameters args)
		{
			DataSet eventDataSet = new DataSet();
			DataTable dt = null;
			StringBuilder sb = new StringBuilder(4096);
			StringBuilder summaryMessage = new StringBuilder(4096);

			// drivesInoperative maps a 16-character WWID to its group number, uuidHash maps a
			// trimmed UUID1 to the WWIDs seen with it, checkConditions maps "wwid;sense" to stored
			// column values plus a count, and seenEventKeys holds GenerateKey strings.
			Hashtable drivesInoperative = new Hashtable();
			Hashtable uuidHash = new Hashtable();
			Hashtable checkConditions = new Hashtable();
			ArrayList seenEventKeys = new ArrayList();

			sb.AppendFormat("SELECT * FROM {0}", args.eventTable);

			if(!args.dbHandle.DatasetFill(eventDataSet, args.eventTable, sb.ToString()))
			{
				args.status = args.dbHandle.TxtStatus;
				return false;
			}

			if(eventDataSet.Tables[0].Rows.Count == 0)
			{
				summaryMessage.AppendFormat("{0} Summary:\r\n  No events found.\r\n", routineName);
				args.results = summaryMessage.ToString();
				args.status = "Analysis completed successfully.";
				args.displayAsGrid = false;
				return true;
			}

			// This starts as the total row count and is reset to zero and recounted only when the
			// grid is built.
			int eventsFound = eventDataSet.Tables[0].Rows.Count;
			int group = 1;
			// Group numbers follow first appearance: if the first matching WWID is A and the next
			// distinct one is B, A gets 1 and B gets 2, and later events for A keep 1.
			foreach (DataRow r in eventDataSet.Tables[0].Rows)
			{
				try
				{
					string aCode = (string)r["Event Code"];
					for (int i = 0; i < EventsAll.GetLength(0); i++)
					{
						if (string.Compare(aCode, EventsAll[i], true) == 0)
						{
							// Substring throws when the WWID is shorter than 16 characters; the
							// empty catch then skips that row, as it does for a cell that is not a
							// string.
							string wwid = ((string)r["WWID"]).Substring(0, InoperableDrives.WWID_Length);

							if(!string.IsNullOrEmpty(wwid) && !drivesInoperative.ContainsKey(wwid))
							{
								drivesInoperative.Add(wwid, group++);
							}
						}
					}
				}
				catch
				{
				}
			}

			if(args.buildSummaryOnly)
				args.displayAsGrid = false;
			else
			{
				args.displayAsGrid = true;
				args.displayGridInGroupBy = true;
				args.displayGridGroupExpanded = true;
				args.displayGridGroupExpandLevel = 0;
				// Output rows are grouped by the Group text and then by Position, and sorted by
				// ticks and then by sequence number.
				args.columnNamesForGrouping = new string[2];
				args.columnNamesForGrouping[0] = InoperableDrives.outputColumnGroup;
				args.columnNamesForGrouping[1] = "Position";
				args.columnNameForIndexing		= "Seq #";
				args.columnNameForSorting		= "Date/Time Ticks, Seq #";


				// Setup a new output DataTable with same columns as input
				dt = InitializeOutputDataSet(args, eventDataSet.Tables[0].Columns);

				// Copy only events of interest to output DataTable
				eventsFound = 0;
				foreach(DataRow r in eventDataSet.Tables[0].Rows)
				{
					string wwid = (string)r["WWID"];
					string uuid = (string)r["UUID1"];
					if(wwid.Length > InoperableDrives.WWID_Length)
						wwid = wwid.Substring(0, InoperableDrives.WWID_Length);

					if(drivesInoperative.ContainsKey(wwid))
					{
						if(InoperableDrives.CopyRowToOutputTable(dt, r, (int)drivesInoperative[wwid], wwid,
								checkConditions, seenEventKeys)) 
							eventsFound++;

						// UUID1 values on an affected drive's rows are recorded so the next pass
						// can pull in other rows with the same UUID1; a 32-character value is
						// stored without its last 4 characters, and values starting with '5' are
						// not recorded.
						if(!string.IsNullOrEmpty(wwid) && !string.IsNullOrEmpty(uuid) && drivesInoperative.ContainsKey(wwid))
						{
							if(uuid[0] != '5')
							{
								if(uuid.Length == 32)
								{
									uuid = uuid.Substring(0, uuid.Length - 4);
								}

								if (uuidHash.ContainsKey(uuid))
								{
									// The Contains check keeps each WWID once per UUID1, so the
									// next pass copies a row at most once per drive.
									ArrayList a = (ArrayList) uuidHash[uuid];
									if(!a.Contains(wwid))
										a.Add(wwid);
								}
								else
								{
									ArrayList a = new ArrayList();
									a.Add(wwid);
									uuidHash.Add(uuid, a);
								}
							}
						}
					}
				}

				// Each UUID1 is trimmed as above so it matches the stored keys, e.g. 32 characters
				// become 28. If the result is longer than 16 characters and not stored, its first
				// 16 characters are tried, which matches a UUID1 stored at 16 characters. Rows
				// already copied have their key in seenEventKeys, so they are neither added again
				// nor, for check conditions, counted again.
				foreach(DataRow r in eventDataSet.Tables[0].Rows)
				{
					string uuid = (string)r["UUID1"];

					if (uuid.Length == 32)
						uuid = uuid.Substring(0, uuid.Length - 4);
					if (uuid.Length > InoperableDrives.WWID_Length && !uuidHash.ContainsKey(uuid))
						uuid = uuid.Substring(0, InoperableDrives.WWID_Length);

					// Copy additional events of interest to output DataTable, only if inoperable drive was logged
					if (uuidHash.ContainsKey(uuid)) 
					{
						ArrayList wwidList = (ArrayList) uuidHash[uuid];
						if (wwidList.Count > 0) 
						{
							// seenEventKeys is keyed by the event, not by the WWID, so a row
							// linked to several drives is copied only under the first WWID in the
							// list.
							foreach(string eachWWID in wwidList)
							{
								if(InoperableDrives.CopyRowToOutputTable(dt, r, (int)drivesInoperative[eachWWID], eachWWID,
									checkConditions, seenEventKeys)) 
									eventsFound++;
							}
						}
					}
				}

				// Copy MANY check condition events to output DataTable
				if(checkConditions.Keys.Count > 0)
				{
					foreach (Hashtable h in checkConditions.Values)
					{
						DataRow r = dt.NewRow();
						foreach (string s in h.Keys)
						{
							if (s == "Extra")
							{
								// For example, a count of 3 gives "(First Check Condition of 3); "
								// before the stored Extra text. Only keys present in h are
								// written, so Extra is set only when the input had an Extra
								// column.
								int num = (int)h[hashKeyCheckCondCount];
								string n = num > 1 ? string.Format("(First Check Condition of {0}); ", num) : "(Only Check Condition); ";
								r[s] = n + h[s];
							}
							else if (s == "Position")
							{
							    string p = (string)h[s];
							    //ignore substring start location and end location flag
							    if (p.EndsWith(" ?"))
							    {
							        // For example, "12 ?" becomes "12".
							        p = p.Substring(0, p.Length - 2);
							    }

								r[s] = p;
							}
							else if(s != hashKeyCheckCondCount)
								r[s] = h[s];
						}
						dt.Rows.Add(r);
					}
				}
			}

			// dt is null only in summary-only mode; an empty grid is switched off and its grouping
			// settings are cleared.
			if (dt != null && dt.Rows.Count == 0)
			{
				args.displayAsGrid = args.displayGridInGroupBy = false;
				args.displayGridGroupExpanded = false;
				args.displayGridGroupExpandLevel = -1;
				args.columnNamesForGrouping = null;
				args.columnNameForIndexing = args.columnNameForSorting = null;
			}

			summaryMessage.AppendFormat("{0} Summary:\r\n", InoperableDrives.routineName);
			// This counts every row read, not just rows of affected drives.
			summaryMessage.AppendFormat("   {0} events analyzed.\r\n", eventDataSet.Tables[0].Rows.Count);
			summaryMessage.AppendFormat("   {0} significant events found.\r\n", eventsFound);
			summaryMessage.AppendFormat("   {0} inoperative or degraded drives found.\r\n",
				drivesInoperative.Keys.Count);

			args.results = summaryMessage.ToString();

			args.status = "Analysis completed successfully.";
			return true;
		}

		/// <summary>
		/// Returns true when the row is a new significant event, whether it was added to the table
		/// or recorded or merged in checkConditions. Callers add this to eventsFound, so a merged
		/// check condition still counts once for each distinct event.
		/// </summary>
		private static bool CopyRowToOutputTable(DataTable table, DataRow row, int group, string wwid,
			Hashtable checkConditions, IList seenEventKeys)
		{
			bool result = false;

			if (wwid.Length > InoperableDrives.WWID_Length)
				wwid = wwid.Substring(0, InoperableDrives.WWID_Length);

			// Events reporting many check conditions are not copied.
			String eventCode = (String) row["Event Code"];
			// Many-check-condition events are dropped and are not recorded in seenEventKeys.
			if (String.Compare(eventCode, InoperableDrives.eventCodeManyCheckConditions, true) == 0)
			{
				return result;
			}
			else if (String.Compare(eventCode, InoperableDrives.eventCodeCheckCondition, true) == 0)
			{
				string checkConditionKeyForEvent = GenerateKey(row);
				if (!seenEventKeys.Contains(checkConditionKeyForEvent))
				{
					//Duplicate event not found, add row and update hash
					seenEventKeys.Add(checkConditionKeyForEvent);
					result = true;


					// The sense data is part of the key, so the same sense data on two drives
					// stays in two entries, while a repeat on one drive only raises the count.
					string wwidWithSense = wwid + ";" + (string) row["Sk/Asc/Ascq"];
					// This is the first occurrence of the check condition with the sense data;  copy it
					if (!checkConditions.ContainsKey(wwidWithSense))
					{
						// Keep only the first of repeated check conditions; the copies are counted.
						Hashtable newCheckCondition = new Hashtable();
						foreach (DataColumn c in row.Table.Columns)
						{
							if (table.Columns.Contains(c.Caption))
								newCheckCondition.Add(c.Caption, row[c.Caption]);
						}

						// For example, group 7 gives "007; " followed by the WWID; the three-digit
						// padding keeps text order the same as number order up to 999 groups.
						newCheckCondition.Add(InoperableDrives.outputColumnGroup,
						                      string.Format("{0:d3}; {1}", group, wwid));

						newCheckCondition.Add(hashKeyCheckCondCount, 1);

						checkConditions.Add(wwidWithSense, newCheckCondition);
					}
					else
					{
						//This is another (extra) occurrence of the check condition with the same sense data;  count it
						Hashtable h;
						h = (Hashtable)checkConditions[wwidWithSense];
						int newCountOfCheckCondition = (int)h[hashKeyCheckCondCount] + 1;

						h.Remove(hashKeyCheckCondCount); //no default behavior for replacing, so remove and add
						h.Add(hashKeyCheckCondCount, newCountOfCheckCondition);
					}
				}
			}
			else
			{
				String hashKeyCurrentRow = GenerateKey(row);
				if (!seenEventKeys.Contains(hashKeyCurrentRow))
				{
					seenEventKeys.Add(hashKeyCurrentRow);

					DataRow newRow = table.NewRow();
					foreach (DataColumn c in row.Table.Columns)
					{
						if (table.Columns.Contains(c.Caption))
						{
						    //ignore substring start location and end location flag
						    if (c.Caption == "Position" && ((string)row[c.Caption]).EndsWith(" ?"))
						    {
						        string position = (string)row[c.Caption];
						        position = position.Substring(0, position.Length-2);
                                newRow[c.Caption] = position;
						    }
                            else
						        newRow[c.Caption] = row[c.Caption];
						}
					}

					newRow[InoperableDrives.outputColumnGroup] = string.Format("{0:d3}; {1}", group, wwid);

					table.Rows.Add(newRow);
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// Two rows with the same code, ticks and sequence number give the same key, e.g.
		/// "06020009;&lt;ticks&gt;;&lt;seq&gt;;". The cast needs Seq # to hold an Int32 and throws
		/// otherwise.
		/// </summary>
		static String GenerateKey (DataRow r)
		{
			//Used to find duplicates; events with same type, timecode, and sequence are considered the same
			return (string) r["Event Code"] + ";" + r["Date/Time Ticks"] + ";"
			       + (int) r["Seq #"] + ";";
		}

		// Intializes a new output data set and uses the input columns to set up its columns
		private DataTable InitializeOutputDataSet(AnalysisParameters args, DataColumnCollection columns)
		{
			// The output table is added to args.ds under the routine name, with Group as its first
			// column. Columns from the ignore list are skipped. Reason and Extra are inserted
			// right after Description, so an input without a Description column gives an output
			// with neither of them.
			args.ds.DataSetName = "Analysis: Inoperable Drives";
			DataTable dt = args.ds.Tables.Add(InoperableDrives.routineName);
			dt.Columns.Add(InoperableDrives.outputColumnGroup, typeof(String));

			//Columns of the input dataset that are not copied
			ArrayList ignoredColumns = new ArrayList();
			for (int i = 0; i < dontCopyColumns.GetLength(0); i++)
			{
				ignoredColumns.Add(dontCopyColumns[i]);
			}
			ignoredColumns.Add("Reason");
			ignoredColumns.Add("Extra");

			foreach (DataColumn c in columns)
			{
				//Verify that the column does not match any of the ignored columns
				if (!ignoredColumns.Contains(c.Caption))
				{
					dt.Columns.Add(c.Caption, c.DataType);
					if (c.Caption == "Description")
					{
						dt.Columns.Add("Reason", typeof(String));
						dt.Columns.Add("Extra", typeof(String));
					}
				}
			}

			return dt;
		}

	}
}
