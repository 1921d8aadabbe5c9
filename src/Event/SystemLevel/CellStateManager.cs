/*
 * Finds CSM reset, last-gasp and CSM-related termination events in an event table, groups them by
 * time, and reports them as a grouped grid with a per-controller text summary. Analyze queries
 * rows with the listed event codes and walks them from the last row to the first. It builds
 * _gaspCollection, a Hashtable of LastGaspInfo groups keyed by timestamp: CSM resets within ten
 * minutes of a group join it, and termination rows wait in a list until CheckTermEvents attaches
 * them to a CSM-related last gasp of the same controller at or before their time. Each CSM-related
 * last gasp then gains the rows from 65 to 50 minutes before it. SetLastGaspTitle drops non-CSM
 * gasps and titles every row, and DisplayResult and SummaryReport fill args. _controllerList,
 * _gaspCollection and _columnNames are instance state, cleared or rebuilt at the start of each
 * Analyze call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NavAnalysis.Event.SystemLevel
{
    public class CellStateManager : AnalysisReportBaseClass
    {
        public override String RoutineName
        {
            get { return routineName; }
        }

        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.System_Level; }
        }

        /// <summary>
        /// 3xxxx "Cleared Last_gasp" - Link Aggregate Controller reset by CSM.
        /// 5xxxx "Cleared Last_gasp due to agg controller RESET" - A specific port reset by CSM.
        /// 51183646, 185139230 "CSM is resetting Monitored Process( %s ) due to other process. Reason: %s;" - CSM reset group.
        /// </summary>
        private enum Event
        {
            /// <summary>
            /// LastGasp3xxx and LastGasp5xxx are handled by the same switch branch in Analyze, as
            /// are CSMReset and CSMResetLE.
            /// </summary>
            LastGasp3xxx = 0x04010300, //67175168
            LastGasp5xxx = 0x0401031c, //67175196
            CSMReset = 0x030d001e,     //51183646
            CSMResetLE = 0x0b09001e,    //185139230
        }

        /// <summary>
        /// One group of related rows, stored in _gaspCollection under its DateTime. Because this is
        /// a struct, reading it from the Hashtable gives a copy, so changes to Title or Controller
        /// must be written back; Events is an ArrayList reference, so rows added to it are seen
        /// through the stored copy.
        /// </summary>
        private struct LastGaspInfo
        {
            public LastGaspInfo(DateTime dateTime, ArrayList events, String title, String controller, GaspType type)
            {
                Events = events;
                Title = title;
                DateTime = dateTime;
                Controller = controller;
                Type = type;
            }

            public DateTime DateTime;
            public String Title;
            public readonly ArrayList Events;
            public String Controller;
            public readonly GaspType Type;
        }

        /// <summary>
        /// Returns false only when the first query fails. Every other path returns true with
        /// args.results set, either to a "No events found" summary or to the grid and summary.
        /// </summary>
        public override Boolean Analyze(ref AnalysisParameters args)
        {
            // The Event Code column is matched as text. Because the WHERE clause admits only these
            // six hex strings, the base-16 parse in the row loop always gets valid hex. The codes
            // 0400031c and 04000300 match no Event member, so their rows reach the default branch.
            const String filter = @"SELECT * from {0} " +
                              "WHERE [{1}] in (\"030d001e\", \"0b09001e\", \"0400031c\", \"04000300\", \"04010300\", \"0401031c\")";
            // The collections are instance fields, so they are cleared here to keep results from
            // an earlier call out of this one.
            _controllerList.Clear();
            _gaspCollection.Clear();
            var strSqlCmd = new StringBuilder();
            // Shared by both switch branches: last-gasp rows always set it to their own time,
            // while CSM reset rows set it only when _gaspCollection is empty.
            var lastCsmRestTime = DateTime.Now;

            // Termination candidates that are not yet attached to a last gasp; CheckTermEvents
            // removes the ones it attaches.
            var cellStateEvents = new ArrayList();
            var eventTable = new DataSet();

            strSqlCmd.AppendFormat(filter, args.eventTable, "Event Code");

            if (!args.dbHandle.DatasetFill(eventTable, args.eventTable, strSqlCmd.ToString()))
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            if (eventTable.Tables[0].Rows.Count == 0)
            {
                args.displayAsGrid = false;

                var results = new StringBuilder(100);
                results.AppendFormat("{0} Summary:\r\n", routineName);
                results.Append("  No events found.\r\n");
                args.results = results.ToString();
                args.status = "Analysis completed successfully.";
                return true;
            }

            var enumValues = Enum.GetValues(typeof(AnalysisTableColumns));

            // CollectEvents copies only the report columns whose names appear in this list, so it
            // must be filled before any row is processed.
            _columnNames = new List<String>();
            for (var i = 0; i < eventTable.Tables[0].Columns.Count; i++)
            {
                if (!_columnNames.Contains(eventTable.Tables[0].Columns[i].ColumnName))
                {
                    _columnNames.Add(eventTable.Tables[0].Columns[i].ColumnName);
                }
            }

            // Rows are processed from the last to the first, so a row can only join groups created
            // by rows after it in the table.
            for (var i = eventTable.Tables[0].Rows.Count - 1; i >= 0; i--)
            {
                var dr = eventTable.Tables[0].Rows[i];

                var eventCode = dr["Event Code"].ToString().Trim();
                var eventCodeValue = Convert.ToUInt32(eventCode, 16);
                switch (eventCodeValue)
                {
                    case (UInt32)Event.LastGasp3xxx:
                    case (UInt32)Event.LastGasp5xxx:
                        {
                            var values = new object[enumValues.Length];
                            CollectEvents(values, dr);
                            // The row's exact timestamp becomes the group key. A second last gasp
                            // with the same timestamp creates no group, and its collected values
                            // are dropped.
                            lastCsmRestTime = (DateTime)dr["Date/Time"];
                            values[(int)AnalysisTableColumns.Events] = EventsTitle;
                            values[(int)AnalysisTableColumns.ProcessName] = "Last Gasp";

                            if (!_gaspCollection.ContainsKey(lastCsmRestTime))
                            {
                                var isCsmRelated = true;
                                var reason = (String)dr["Reason"];
                                // A last gasp counts as CSM related only if its Reason contains
                                // "csm reset", compared without regard to case.
                                if (reason.IndexOf("csm reset", StringComparison.CurrentCultureIgnoreCase) == -1)
                                {
                                    isCsmRelated = false;
                                }

                                // The Controller of a last-gasp group is the full WWID, while CSM
                                // and termination groups store only the first four characters of
                                // the controller.
                                var info = new LastGaspInfo(lastCsmRestTime, new ArrayList(),
                                    isCsmRelated ? LastGaspTitle : LastGaspNotCsmTitle, (String)dr["WWID"], isCsmRelated ? GaspType.LastGasp : GaspType.LastGaspNotCsm);
                                info.Events.Add(values);
                                _gaspCollection.Add(lastCsmRestTime, info);

                                // Any CSM-only group within ten minutes on either side is merged
                                // into a CSM-related gasp. The keys are collected and removed
                                // after the loop because a Hashtable cannot be changed while its
                                // Values are being enumerated. The new gasp is already in the
                                // collection but is never type Csm, so it cannot merge with
                                // itself.
                                var similarEntriesFound = new ArrayList();
                                foreach (var o in _gaspCollection.Values)
                                {
                                    var item = (LastGaspInfo)o;
                                    if (item.Type == GaspType.Csm)
                                    {
                                        var span = lastCsmRestTime - item.DateTime;
                                        if (info.Type == GaspType.LastGasp)
                                        {
                                            if (span.Duration().TotalMinutes < 10) // ten minute check.
                                            {
                                                info.Events.AddRange(item.Events);
                                                similarEntriesFound.Add(item.DateTime);
                                            }
                                        }
                                    }
                                }

                                for (var j = 0; j < similarEntriesFound.Count; j++)
                                {
                                    _gaspCollection.Remove(similarEntriesFound[j]);
                                }

                                AddControllerCollection((String)dr["WWID"]);
                            }
                            // Runs after every last-gasp row, whether or not a new group was made,
                            // so termination rows collected earlier can attach to the gasp just
                            // seen.
                            CheckTermEvents(cellStateEvents);
                        }
                        break;

                    case (UInt32)Event.CSMReset:
                    case (UInt32)Event.CSMResetLE:
                        {
                            var values = new object[enumValues.Length];
                            CollectEvents(values, dr);
                            // Substring needs the Controller value to hold at least four
                            // characters; only this prefix is stored for CSM groups.
                            var controllerName = values[(int)AnalysisTableColumns.Controller].ToString().Substring(0, 4);
                            Object key = null;

                            // A new CSM-only group is started only while the collection holds no
                            // entries of any type. Once any group exists, a CSM reset more than
                            // ten minutes from every last-gasp or CSM group is dropped by the
                            // check below.
                            if (_gaspCollection.Count == 0)
                            {
                                lastCsmRestTime = (DateTime)dr["Date/Time"];
                                if (!_gaspCollection.ContainsKey(lastCsmRestTime))
                                {
                                    var info = new LastGaspInfo(lastCsmRestTime, new ArrayList(), NoLastGaspTitle,
                                        controllerName, GaspType.Csm);
                                    _gaspCollection.Add(lastCsmRestTime, info);
                                }
                            }

                            // On success CheckCsmReset sets key to the timestamp of the matching
                            // group; on failure the row is skipped and the loop moves to the next
                            // row.
                            if (!CheckCsmReset(values, ref key))
                            {
                                continue;
                            }

                            var reason = (String)dr["Reason"];
                            // Takes the text after "Process:" and any spaces up to the first
                            // semicolon, so "Process: abc; Reason: x" gives "abc". Rows whose
                            // Reason has no such text are skipped.
                            var match = Regex.Match(reason, @"Process:\s*(?<process>.*?);");
                            if (!match.Success)
                            {
                                continue;
                            }
                            values[(int)AnalysisTableColumns.Events] = EventsTitle;
                            values[(int)AnalysisTableColumns.ProcessName] = match.Groups["process"].Value;

                            key = key ?? lastCsmRestTime;
                            if (!_gaspCollection.ContainsKey(key))
                            {
                                continue;
                            }
                            // The struct is copied out of the Hashtable, but Events is a shared
                            // list, so the row lands in the stored group's list.
                            var csmrInfo = ((LastGaspInfo)_gaspCollection[key]);
                            csmrInfo.Events.Add(values);

                            _gaspCollection[key] = csmrInfo;
                        }
                        break;

                    default:
                        // Rows with any other code may become termination entries;
                        // CollectTerminationEvents keeps only those whose Reason mentions a CSM
                        // reset.
                        CollectTerminationEvents(dr, cellStateEvents);
                        break;
                }
            }

            // A final pass for termination rows read after the last last-gasp row in the loop; any
            // still unattached become Termination groups.
            CheckTermEvents(cellStateEvents);

            eventTable.Clear();
            eventTable.Dispose();

            // Only CSM-related gasps get the earlier window of rows. Adding to info.Events changes
            // a list, not the Hashtable, so this enumeration is unaffected.
            foreach (LastGaspInfo info in _gaspCollection.Values)
            {
                if (info.Type == GaspType.LastGasp)
                {
                    GetLastGaspEvents(info, args);
                }
            }

            if (_gaspCollection.Count != 0)
            {
                var controllerGaspEvents = new ArrayList();
                // SetLastGaspTitle removes non-CSM gasps, so the collection can hold groups and
                // still produce no rows; that case gets the same empty summary.
                SetLastGaspTitle(controllerGaspEvents);
                if (controllerGaspEvents.Count > 0)
                {
                    DisplayResult(args, controllerGaspEvents);
                    SummaryReport(args);
                }
                else
                {
                    var results = new StringBuilder();
                    results.AppendFormat("{0} Summary:\r\n", RoutineName);
                    results.Append("  No events found.\r\n");
                    args.status = "Analysis completed successfully.";
                    args.results = results.ToString();
                }

            }
            else
            {
                var results = new StringBuilder();
                results.AppendFormat("{0} Summary:\r\n", RoutineName);
                results.Append("  No events found.\r\n");
                args.status = "Analysis completed successfully.";
                args.results = results.ToString();
            }

            return true;
        }

        /// <summary>
        /// Keeps each controller name once, in first-seen order. SetLastGaspTitle searches this
        /// list to expand four-character controller prefixes to full names.
        /// </summary>
        private void AddControllerCollection(String controllerName)
        {
            if (!_controllerList.Contains(controllerName))
            {
                _controllerList.Add(controllerName);
            }
        }

        /// <summary>
        /// Matches the first group that is neither a Termination nor a non-CSM gasp and lies less
        /// than ten minutes from the row's time in either direction. Example: a group at 10:00:00
        /// matches a reset at 10:09:59 (9.98 minutes) but not one at 10:10:00 (exactly 10). When
        /// several groups qualify, the one taken depends on Hashtable enumeration order.
        /// </summary>
        private Boolean CheckCsmReset(IList<object> values, ref Object key)
        {
            var found = false;
            var time = (DateTime)values[(int)AnalysisTableColumns.DateTime];

            foreach (var o in _gaspCollection.Values)
            {
                var item = (LastGaspInfo)o;
                if (item.Type != GaspType.Termination && item.Type != GaspType.LastGaspNotCsm)
                {
                    var span = item.DateTime - time;
                    if (span.Duration().TotalMinutes < 10)
                    {
                        key = item.DateTime;
                        found = true;
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Adds every row from 65 to 50 minutes before the gasp to its group, whatever its event
        /// code. For a gasp at 12:00:00 the window is 10:55:00 to 11:10:00, and each row is
        /// labelled relative to 11:00:00. The date literals are written between # marks in a fixed,
        /// month-first invariant-culture format, so the query text does not depend on the machine's
        /// culture. A failed or empty query leaves the group unchanged.
        /// </summary>
        private void GetLastGaspEvents(LastGaspInfo info, AnalysisParameters args)
        {
            var start = info.DateTime;
            var windowStart = start.AddMinutes(-65);
            var windowEnd = start.AddMinutes(-50);
            var filter = string.Format("SELECT * from {0} WHERE [{1}] BETWEEN #{2}# AND #{3}#",
                                                 args.eventTable, "Date/Time", windowStart.ToString("M/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture), windowEnd.ToString("M/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));
            var windowEvents = new DataSet();

            if (!args.dbHandle.DatasetFill(windowEvents, args.eventTable, filter) ||
                windowEvents.Tables[0].Rows.Count == 0)
            {
                return;
            }

            for (var i = windowEvents.Tables[0].Rows.Count - 1; i >= 0; i--)
            {
                var dr = windowEvents.Tables[0].Rows[i];
                var values = new object[Enum.GetValues(typeof(AnalysisTableColumns)).Length];
                CollectEvents(values, dr);

                var result = new StringBuilder(255);
                result.AppendFormat("-1 hour ({0}) from last {1} event.", info.DateTime.AddMinutes(-60).ToString("yyyy-MMM-dd HH:mm:ss"), "gasp");
                values[(int)AnalysisTableColumns.Events] = result.ToString();
                var reason = (String)dr["Reason"];
                var match = Regex.Match(reason, @"Process:\s*(?<process>.*?);");
                // The process name is filled only when the Reason holds "Process: ...;". Otherwise
                // the Process Name column keeps whatever CollectEvents copied.
                if (match.Success)
                {
                    values[(int)AnalysisTableColumns.ProcessName] = match.Groups["process"].Value;
                }

                info.Events.Add(values);
            }
            windowEvents.Clear();
            windowEvents.Dispose();
        }

        /// <summary>
        /// Builds the result table: one column per AnalysisTableColumns member in enum order, so
        /// each row's object array maps onto the columns by position. The grid groups first by the
        /// Last Gasp title and then by the Events column.
        /// </summary>
        private static void DisplayResult(AnalysisParameters args, IList rowValueList)
        {
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;
            args.columnNamesForGrouping = new String[2];
            args.columnNamesForGrouping[0] = AnalysisHelpers.GetEnumDesc(AnalysisTableColumns.LastGaspTitle);
            args.columnNamesForGrouping[1] = AnalysisHelpers.GetEnumDesc(AnalysisTableColumns.Events);
            args.ds.DataSetName = "Analysis: " + routineName;
            DataTable table = args.ds.Tables.Add(routineName);
            for (int i = 0; i < Enum.GetValues(typeof(AnalysisTableColumns)).Length; i++)
            {
                Type type;
                // Date/Time is typed DateTime and Seq # Int32; every other column is a string.
                if (i == (int)AnalysisTableColumns.DateTime)
                {
                    type = typeof(DateTime);
                }
                else
                {
                    type = i == (int)AnalysisTableColumns.SeqNum ? typeof(Int32) : typeof(String);
                }

                var item = (AnalysisTableColumns)Enum.GetValues(typeof(AnalysisTableColumns)).GetValue(i);
                table.Columns.Add(AnalysisHelpers.GetEnumDesc(item), type);
            }

            // Rows are added in reverse order of the list SetLastGaspTitle built.
            for (int i = rowValueList.Count - 1; i >= 0; i--)
            {
                var values = (Object[])rowValueList[i];
                table.Rows.Add(values);
            }
        }

        /// <summary>
        /// Fills values by enum index from the columns of reader that are also in _columnNames;
        /// columns the table lacks stay null. String values are trimmed, and a string Alerts value
        /// is not copied, so Alerts stays empty unless SetLastGaspTitle marks it. Non-string
        /// values, including DBNull, are copied as they are.
        /// </summary>
        private void CollectEvents(IList<object> values, DataRow reader)
        {
            var enumValues = Enum.GetValues(typeof(AnalysisTableColumns));
            for (int i = 0; i < enumValues.Length; i++)
            {
                var name = AnalysisHelpers.GetEnumDesc((AnalysisTableColumns)enumValues.GetValue(i));
                if (_columnNames.Contains(name))
                {
                    if (reader[name].GetType() == typeof(String))
                    {
                        if (name != "Alerts")
                        {
                            values[i] = reader[name].ToString().Trim();
                        }
                    }
                    else
                    {
                        values[i] = reader[name];
                    }
                }
            }
        }

        /// <summary>
        /// Appends every row of each remaining group to entries, after stamping it with a grouping
        /// title such as "&lt;time&gt; @ Controller - &lt;name&gt; (CSM related last gasp)".
        /// Non-CSM gasps are removed from the collection, and their rows are left out.
        /// </summary>
        private void SetLastGaspTitle(ArrayList entries)
        {
            var hashController = new Hashtable();
            var deleteKeys = new List<DateTime>();

            foreach (var values in _gaspCollection.Values)
            {
                var info = (LastGaspInfo)values;

                if (info.Type == GaspType.LastGaspNotCsm)
                {
                    deleteKeys.Add(info.DateTime);
                    continue;
                }
                var controllerName = info.Controller;

                // Resolves a short controller prefix to the first full name in _controllerList
                // that contains it, ignoring case. If none contains it, the stored value is used.
                foreach (var name in _controllerList)
                {
                    if (name.IndexOf(info.Controller, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        controllerName = name;
                        break;
                    }
                }

                var title = string.Format("{0} @ Controller - {1} {2}", info.DateTime.ToString("yyyy-MMM-dd HH:mm:ss"), controllerName, info.Title);
                if (!hashController.ContainsKey(info.DateTime))
                {
                    hashController.Add(info.DateTime, controllerName);
                }

                foreach (object[] entry in info.Events)
                {
                    // LastGaspTitle is the column that the grid groups by.
                    entry[(int)AnalysisTableColumns.LastGaspTitle] = title;

                    // A row whose own controller prefix does not occur in the group's resolved
                    // controller name is flagged in the Alerts column.
                    var controllerTxt = ((string)entry[(int)AnalysisTableColumns.Controller]).Substring(0, 4);
                    if (controllerName.IndexOf(controllerTxt, StringComparison.CurrentCultureIgnoreCase) == -1)
                    {
                        entry[(int)AnalysisTableColumns.Alerts] = "Reported by other controller";
                    }
                }

                entries.AddRange(info.Events);
            }

            // Deletions and write-backs wait until after the enumeration because the Hashtable
            // cannot change while its Values are enumerated.
            foreach (DateTime key in deleteKeys)
            {
                _gaspCollection.Remove(key);
            }

            // Writes the resolved controller names back into the stored structs, because the loop
            // changed only copies. SummaryReport then counts under full names.
            foreach (DateTime key in hashController.Keys)
            {
                var info = (LastGaspInfo)_gaspCollection[key];
                info.Controller = (String)hashController[key];
                _gaspCollection[key] = info;
            }
        }

        /// <summary>
        /// Counts groups per controller, with controllers sorted by name. Every group adds to
        /// Total, which is printed as the number of CSM resets. A CSM-related gasp with more than
        /// two rows counts as a unique last gasp; one with one or two rows (for example, only its
        /// own row plus one window row) counts as a gasp without CSM resets.
        /// </summary>
        private void SummaryReport(AnalysisParameters args)
        {
            var resultTxt = new StringBuilder();
            resultTxt.AppendFormat("{0} Summary:\r\n", RoutineName);

            var listController = new SortedList<String, EventCount>();

            foreach (LastGaspInfo info in _gaspCollection.Values)
            {
                EventCount count;
                if (listController.ContainsKey(info.Controller))
                {
                    count = listController[info.Controller];
                    ++count.Total;
                }
                else
                {
                    count = new EventCount { Total = 1 };
                    listController.Add(info.Controller, count);
                }

                if (info.Type == GaspType.LastGasp)
                {
                    if (info.Events.Count > 2)
                    {
                        ++count.LastGaspEventCount;
                    }
                    else
                    {
                        ++count.LastGaspNoCsmCount;
                    }
                }
                else if (info.Type == GaspType.LastGaspNotCsm)
                {
                    ++count.LastGaspNotCsmRelated;
                }
                else if (info.Type == GaspType.Csm)
                {
                    ++count.UndeterminedCount;
                }
                else if (info.Type == GaspType.Termination)
                {
                    ++count.TerminationEntryCount;
                }

                // EventCount is a struct, so the incremented copy must be stored back or the
                // counts would be lost.
                listController[info.Controller] = count;
            }

            foreach (String controller in listController.Keys)
            {
                EventCount count = listController[controller];
                resultTxt.AppendFormat("  {0} CSM resets for controller {1}.\r\n", count.Total, controller);

                if (count.LastGaspEventCount > 0)
                {
                    resultTxt.AppendFormat("       {0} unique controller 'Last Gasp' event{1} found (CSM related last gasp).\r\n", count.LastGaspEventCount, ((count.LastGaspEventCount > 1) ? "s" : ""));
                }

                if (count.LastGaspNoCsmCount > 0)
                {
                    resultTxt.AppendFormat("       {0} 'Last Gasp' event{1} found (without csm resets).\r\n", count.LastGaspNoCsmCount, ((count.LastGaspNoCsmCount > 1) ? "s" : ""));
                }

                if (count.LastGaspNotCsmRelated > 0)
                {
                    resultTxt.AppendFormat("       {0} 'Last Gasp' event{1} found (Non-CSM related last gasp).\r\n", count.LastGaspNotCsmRelated, ((count.LastGaspNotCsmRelated > 1) ? "s" : ""));
                }

                if (count.UndeterminedCount > 0)
                {
                    resultTxt.AppendFormat("       {0} csm reset group{1} without last gasp.\r\n", count.UndeterminedCount, ((count.UndeterminedCount > 1) ? "s" : ""));
                }

                if (count.TerminationEntryCount > 0)
                {
                    resultTxt.AppendFormat("       {0} termination {1} without csm reset and last gasp events.\r\n", count.TerminationEntryCount, ((count.TerminationEntryCount > 1) ? "entries" : "entry"));
                }
            }

            args.status = "Analysis completed successfully.";
            args.results = resultTxt.ToString();
        }

        /// <summary>
        /// Each termination row at or after a CSM-related gasp whose controller contains the row's
        /// four-character prefix is moved to the front of that gasp's rows, and any Termination
        /// group at the row's time is deleted. A matching non-CSM gasp attaches nothing. Once one
        /// row is attached the outer loop stops, so each call attaches at most one row, and the
        /// rest wait for a later call.
        /// </summary>
        private void CheckTermEvents(IList termList)
        {
            var found = false;
            var removeList = new ArrayList();

            for (var i = termList.Count - 1; i >= 0; i--)
            {
                var entry = (object[])termList[i];
                var time = (DateTime)entry[(int)AnalysisTableColumns.DateTime];
                var controllerName = ((string)entry[(int)AnalysisTableColumns.Controller]).Substring(0, 4);

                foreach (var o in _gaspCollection.Values)
                {
                    var item = (LastGaspInfo)o;
                    if (item.Type == GaspType.LastGasp ||
                        item.Type == GaspType.LastGaspNotCsm)
                    {
                        if (time.CompareTo(item.DateTime) >= 0 &&
                            item.Controller.IndexOf(controllerName, StringComparison.CurrentCultureIgnoreCase) != -1)
                        {
                            if (item.Type == GaspType.LastGasp)
                            {
                                item.Events.Insert(0, entry);
                                found = true;
                                if (_gaspCollection.ContainsKey(time) &&
                                    ((LastGaspInfo)_gaspCollection[time]).Type == GaspType.Termination)
                                {
                                    _gaspCollection.Remove(time);
                                }
                                removeList.Add(termList[i]);
                                break;
                            }
                        }
                    }
                }

                if (found)
                {
                    break;
                }

                // An unattached row becomes a Termination group at its time, unless any group
                // already has that key. It stays in termList, so a later call can still attach it
                // and delete this group.
                if (!_gaspCollection.ContainsKey(time))
                {
                    var info = new LastGaspInfo(time, new ArrayList(), NoCsmTitle, controllerName, GaspType.Termination);
                    info.Events.Add(entry);
                    _gaspCollection.Add(time, info);
                }
            }

            // Attached rows are removed after the loop so the backward index walk over termList is
            // not disturbed.
            for (var i = 0; i < removeList.Count; i++)
            {
                termList.Remove(removeList[i]);
            }
        }

        /// <summary>
        /// Keeps only rows whose Reason contains "csm reset" in lower case. The row's WWID is
        /// recorded as a known controller, so SetLastGaspTitle can resolve prefixes to it.
        /// </summary>
        private void CollectTerminationEvents(DataRow reader, IList termList)
        {
            if (reader["Reason"].ToString().ToLower().IndexOf("csm reset") == -1)
            {
                return;
            }

            string controller = (string)reader["WWID"];
            AddControllerCollection(controller);

            var enumValues = Enum.GetValues(typeof(AnalysisTableColumns));
            var values = new object[enumValues.Length];
            CollectEvents(values, reader);
            values[(int)AnalysisTableColumns.Events] = EventsTitle;
            values[(int)AnalysisTableColumns.ProcessName] = "Termination entry";
            termList.Add(values);
        }

        private readonly List<string> _controllerList = new List<string>();
        /// <summary>
        /// Maps a boxed DateTime to a LastGaspInfo, allowing at most one group per exact timestamp.
        /// </summary>
        private readonly Hashtable _gaspCollection = new Hashtable();
        private List<string> _columnNames;

        /// <summary>
        /// The name of the current routine
        /// </summary>
        public const String routineName = "Cell State Manager (CSM)";

        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.System_Level;

        /// <summary>
        /// The member order sets both the index into each row's value array and the column order of
        /// the result table. Description attributes give the column names used to read the source
        /// rows and name the output columns.
        /// </summary>
        private enum AnalysisTableColumns
        {
            [Description("Last Gasp")]
            LastGaspTitle,
            Events,
            [Description("Process Name")]
            ProcessName,
            [Description("Date/Time")]
            DateTime,
            [Description("Seq #")]
            SeqNum,
            Controller,
            Description,
            Reason,
            Alerts
        }

        private struct EventCount
        {
            public Int32 Total;
            public Int32 LastGaspEventCount;
            public Int32 LastGaspNoCsmCount;
            public Int32 LastGaspNotCsmRelated;
            public Int32 UndeterminedCount;
            public Int32 TerminationEntryCount;
        }

        /// <summary>
        /// LastGasp and LastGaspNotCsm come from last-gasp rows, split by whether the Reason
        /// mentions a CSM reset. Csm is a group of CSM resets started with no gasp nearby.
        /// Termination holds CSM-related rows not attached to any gasp.
        /// </summary>
        private enum GaspType
        {
            LastGasp, LastGaspNotCsm, Csm, Termination
        }

        /// <summary>
        /// Every row added by Analyze carries this text in the Events column, the second grouping
        /// level. Rows added from the one-hour-earlier window get their own label instead.
        /// </summary>
        private const String EventsTitle = @"CSM resets/Last Gasp/Termination";
        private const String NoLastGaspTitle = @"(CSM resets without last gasp)";
        private const String NoCsmTitle = @"(CSM related termination entry without csm resets/last gasp events)";
        private const String LastGaspTitle = @"(CSM related last gasp)";
        private const String LastGaspNotCsmTitle = @"(Non-CSM related last gasp)";
    }
}
