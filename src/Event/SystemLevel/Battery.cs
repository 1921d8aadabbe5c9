/*
 * Builds the battery report from the event table. Analyze keeps every event whose Description
 * mentions a battery and turns each into an object array laid out by BatteryColumns. Along the way
 * it tracks serial numbers per controller and position, pairs load-test start and end events,
 * records insertions and counts critical alerts. DisplayResult turns those arrays into a grid
 * table and adds warnings for load tests that never ended, and SummaryReport writes the text
 * totals. The instance lists are cleared at the start of each Analyze, the static FirstEventDt and
 * LastEventDt it sets are read by the later steps, and DisplayResult must run before SummaryReport
 * for its warnings to be counted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using NavAnalysis;

namespace NavAnalysis.Event.SystemLevel
{
    public class Battery : AnalysisReportBaseClass
    {
        /// <summary>
        /// Declaration order sets both the index of each value in a row array and the grid column
        /// order; Description texts are the database column names looked up in the reader.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
        private enum BatteryColumns
        {
            [Description("Event Code")] EventCode = 0,
            [Description("Date/Time")] DateTime,
            [Description("Seq #")] SeqNum,
            Controller,
            Description,
            Position,
            [Description("Serial Number")] SerialNum,
            Reason,
            Alerts,
        }

        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.System_Level;
        public const string routineName = "Battery";
        /// <summary>
        /// Maps an assembly label such as "Controller A - Battery 2" to a count, filled through
        /// AddToStateList; _warningList below works the same way.
        /// </summary>
        private SortedList _criticalList = new SortedList();
        private SortedList _warningList = new SortedList();
        /// <summary>
        /// Reason substrings for the start and the end of a load test; CheckLoadTest tests for the
        /// start first, so a reason holding both counts as a start.
        /// </summary>
        private const string StartLoadTest = @"Charged --> Under Load Test";
        private const string EndLoadTest = @"Under Load Test --> ";
        /// <summary>
        /// Keyed "controller+battery", each list holds that battery's load tests in event order.
        /// Tests that end normally within the limit are removed, so what remains is open,
        /// start-missing, failed or overlong.
        /// </summary>
        private readonly SortedList<string, List<LoadTestEvent>> _loadTestList = new SortedList<string, List<LoadTestEvent>>();
        /// <summary>
        /// Insertion events, keyed "controller+battery" like the load tests.
        /// </summary>
        private readonly SortedList<string, List<BatteryReplacedEvent>> _replaceBatteryList = new SortedList<string, List<BatteryReplacedEvent>>();
        /// <summary>
        /// Static, so the values are shared by all instances; Analyze sets them, and they bound the
        /// elapsed times of tests missing an end or a start.
        /// </summary>
        public static DateTime FirstEventDt;
        public static DateTime LastEventDt;

        public override string RoutineName { get { return routineName; } }
        public override Analysis.AnalysisCategory RoutineCategory { get { return Analysis.AnalysisCategory.System_Level; } }

        public override bool Analyze(ref AnalysisParameters args)
        {
            // Maps "controller+position" to the latest serial number seen in a Reason text, so
            // later rows for the same battery without one reuse it.
            SortedList<string, string> batterySerialNumList = new SortedList<string, string>();
            List<object[]> eventList = new List<object[]>();
            _criticalList.Clear();
            _warningList.Clear();
            _loadTestList.Clear();
            _replaceBatteryList.Clear();
            FirstEventDt = DateTime.MinValue;

            // The newest timestamp is read first so open load tests can be measured up to the end
            // of the log; if the table is empty, LastEventDt keeps the value it already held.
            string sqlCommand = String.Format("Select top 1 [Date/Time] from {0} order by [Date/Time] DESC", args.eventTable);
            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sqlCommand);
            if (reader == null)
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }
            if (reader.Read())
                LastEventDt = (DateTime) reader[0];
            reader.Close();

            sqlCommand = String.Format("Select * from {0} order by [Date/Time]", args.eventTable);
            reader = args.dbHandle.DataReader(args.eventTable, sqlCommand);
            if (reader == null)
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }
            // Set of the table's column names, used to tell which BatteryColumns exist; cells for
            // absent columns stay null, except the serial number, which has its own fallback.
            Hashtable fields = new Hashtable(reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (!fields.ContainsKey(reader.GetName(i)))
                    fields.Add(reader.GetName(i), null);
            }
            Array elmoColumnsInfo = Enum.GetValues(typeof(BatteryColumns));
            while (reader.Read())
            {
                // Rows arrive in Date/Time order and this runs before the battery filter, so
                // FirstEventDt is the earliest event of any kind.
                if (FirstEventDt == DateTime.MinValue)
                    FirstEventDt = (DateTime) reader["Date/Time"];
                String desc = reader["Description"].ToString();
                if (desc.IndexOf(@"battery", StringComparison.CurrentCultureIgnoreCase) == -1)
                    continue;

                string[] fieldValue;
                int controllerPos;
                object[] rowToAdd = new object[elmoColumnsInfo.Length];
                bool isCritical = false;
                int battery = 0;
                string batteryPos = string.Empty;
                // Strip off controller ID from the whole assembly designator
                string controller = reader["Controller"].ToString().Trim();
                // Only the first space-separated token is kept, e.g. "A (left)" becomes "A"; an
                // empty controller stays empty.
                if (!string.IsNullOrEmpty(controller))
                {
                    string[] controllerNum = controller.Split(' ');
                    controller = (controllerNum.Length > 0) ? controllerNum[0] : "Unknown";
                }

                // Position comes before Serial Number in the enum, so batteryPos is set by the
                // time the serial lookup builds its key.
                for (var index = 0; index < elmoColumnsInfo.Length; index++)
                {
                    string elmoColumnName = AnalysisHelpers.GetEnumDesc((BatteryColumns) elmoColumnsInfo.GetValue(index));
                    if (fields.Contains(elmoColumnName))
                    {
                        if (elmoColumnName == "Position")
                        {
                            batteryPos = reader["Position"].ToString().Trim();
                            if (string.IsNullOrEmpty(batteryPos))
                            {
                                // With no Position value, the position is the text after the first
                                // double quote in Description, or after the first single quote if
                                // there is none; e.g. Battery "2" failed gives 2, while missing or
                                // non-numeric text gives "System".
                                fieldValue = reader["Description"].ToString().Split('"');
                                if (fieldValue.Length == 1)
                                    fieldValue = reader["Description"].ToString().Split('\'');

                                rowToAdd[index] = fieldValue.Length > 1 && int.TryParse(fieldValue[1], out controllerPos)
                                                      ? (object) controllerPos
                                                      : (rowToAdd[index] = "System");
                                batteryPos = rowToAdd[index].ToString();
                            }
                        }
                        else if (elmoColumnName == "Controller")
                        {
                            rowToAdd[index] = controller;
                        }
                        else if (elmoColumnName == "Alerts")
                        {
                            string alertStr = reader["Alerts"].ToString().Trim();
                            isCritical = !string.IsNullOrEmpty(alertStr);
                        }

                        // Any cell not already set, including a non-empty Position and the Alerts
                        // text, takes the trimmed reader value.
                        rowToAdd[index] = rowToAdd[index] ?? reader[elmoColumnName].ToString().Trim();
                    }
                    else if (elmoColumnName == AnalysisHelpers.GetEnumDesc(BatteryColumns.SerialNum))
                    {
                        // Check on reason column to find serial number. This is for upgrade of Elmo v1.06 to v1.07, which changed 
                        // From having a 'SerialNum' column, to having serial number in 'Reason' column, including the status. 
                        string reason = reader["Reason"].ToString();
                        string key = string.Format("{0}+{1}", controller, batteryPos);
                        // The lazy group stops at the first ';' after the label, and surrounding
                        // single quotes are trimmed, e.g. "Assembly serial number: 'X12';" gives
                        // X12.
                        Match regExp = Regex.Match(reason, @"Assembly serial number:\s*(?<sn>.*?);", RegexOptions.IgnoreCase);
                       
                        if (regExp.Success)
                        {
                            string serialNum = regExp.Groups["sn"].Value.Trim(new[] {'\''});
                            rowToAdd[index] = serialNum;
                            // Only numeric positions are remembered, and a newer serial replaces
                            // the stored one.
                            if (int.TryParse(batteryPos, out battery))
                            {
                                if (batterySerialNumList.ContainsKey(key))
                                {
                                    if (batterySerialNumList[key] != serialNum)
                                        batterySerialNumList[key] = serialNum; // update to next available sn
                                }
                                else
                                    batterySerialNumList.Add(key, serialNum);
                            }
                        }
                        else
                        {
                            // System-level rows get an empty serial rather than "Unknown".
                            rowToAdd[index] = batterySerialNumList.ContainsKey(key) 
                                              ? batterySerialNumList[key] 
                                              : (rowToAdd[(int)BatteryColumns.Position].ToString() == "System" ? "" : "Unknown");
                        }
                    }
                }

                // Only rows with a numeric battery position take part in load-test and replacement
                // tracking; "System" rows are listed but not tracked.
                if (int.TryParse(batteryPos, out battery))
                {
                    CheckLoadTest(reader, controller, battery, rowToAdd, ref isCritical);
                    CheckReplacement((string)reader["Description"], reader, controller, battery);
                }
                eventList.Add(rowToAdd);
                // A row is critical when its Alerts text was non-empty or CheckLoadTest flagged an
                // overlong or failed test.
                if (isCritical)
                    AddToStateList(controller, batteryPos, ref _criticalList);
            } // while
            reader.Close();

            // The grid is built only when there are events, but the summary is always written.
            if (eventList.Count > 0)
                DisplayResult(args, eventList);
            else
                args.displayAsGrid = false;
            SummaryReport(args, eventList);
            return true;
        }

        /// <summary>
        /// Counts occurrences per assembly label: the first call for a label stores 1, and each
        /// later call adds one to the stored count.
        /// </summary>
        private static void AddToStateList(object controller, object position, ref SortedList list)
        {
            string assembly = String.Format("Controller {0} - Battery {1}", controller, position);
            if (list.Contains(assembly))
            {
                int alertValue = (int)list[assembly];
                list[assembly] = ++alertValue;
            }
            else
                list.Add(assembly, 1);
        }

        private void DisplayResult(AnalysisParameters args, ICollection eventList)
        {
            // result in grid using a datatable
            args.displayAsGrid = args.displayGridInGroupBy = args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;
            // Rows are grouped by controller and then by the Battery column, which is the Position
            // column renamed below; sorting uses date, then sequence number.
            args.columnNamesForGrouping = new[] {"Controller", routineName};
            args.columnNameForSorting = @"Date/Time, Seq #";
            args.ds.DataSetName = @"Analysis: Battery";
            DataTable batteryDataTable = args.ds.Tables.Add(routineName);
            Array elmoColumnsInfo = Enum.GetValues(typeof(BatteryColumns));

            for (int index = 0; index < elmoColumnsInfo.Length; index++)
            {
                // Date/Time is typed DateTime and Seq # int, with all others string. Alerts is
                // shown as Status/State and Position as Battery, but the index order is unchanged,
                // so Rows.Add can take each object array as it is.
                Type type = index == (int) BatteryColumns.DateTime
                                ? typeof (DateTime)
                                : (index == (int) BatteryColumns.SeqNum ? typeof (int) : typeof (string));

                if (index == (int) BatteryColumns.Alerts)
                    batteryDataTable.Columns.Add("Status/State", type);
                else if (index == (int) BatteryColumns.Position)
                    batteryDataTable.Columns.Add(routineName, type);
                else
                    batteryDataTable.Columns.Add(AnalysisHelpers.GetEnumDesc((BatteryColumns) index), type);
            }

            foreach (object[] row in eventList)
            {
                // For a load-test start row, the matching test is found by comparing its StartTime
                // text with the row's Date/Time text, because the row holds the reader value as a
                // string; the search stops at the first key with a match.
                if (row[(int) BatteryColumns.Reason].ToString().IndexOf(StartLoadTest) != -1)
                {
                    foreach (var kvp in _loadTestList)
                    {
                        if (kvp.Value.Count == 0)
                            continue;
                        List<LoadTestEvent> testEvent = kvp.Value;
                        LoadTestEvent testEv = testEvent.Find(testEvent1 => testEvent1.StartTime.ToString() == row[(int)BatteryColumns.DateTime].ToString());
                        if (testEv != null)
                        {
                            // A test still without an end gets an elapsed time up to LastEventDt
                            // in its Status/State cell and one warning for its assembly; e.g. a
                            // start 14.25 hours before the last event shows Elapsed time > 14.25
                            // hrs.
                            if (testEv.EndTime == DateTime.MinValue)
                            {
                                TimeSpan ts = LastEventDt - testEv.StartTime;
                                row[(int)BatteryColumns.Alerts] = string.Format("Elapsed time > {0:0.00} hrs (End missing).", ts.Duration().TotalHours);
                                AddToStateList(row[(int)BatteryColumns.Controller], row[(int)BatteryColumns.Position], ref _warningList);
                            }
                            break;
                        }
                    }
                }
                batteryDataTable.Rows.Add(row);
            }
        }

        private void SummaryReport(AnalysisParameters args, ICollection batterEventList)
        {
            StringBuilder outputText = new StringBuilder();
            outputText.AppendFormat("{0} Summary:\r\n", routineName);
            if (batterEventList.Count > 0)
            {
                int alertCount = 0;
                outputText.AppendFormat("  {0} battery related events found.\r\n", batterEventList.Count);
                // The critical total is the sum of the per-assembly counts, and each assembly is
                // then listed with its own count.
                foreach (DictionaryEntry kvp in _criticalList)
                    alertCount += Convert.ToInt32(kvp.Value);
                outputText.AppendFormat("  {0} critical events found.\r\n", alertCount);
                foreach (DictionaryEntry kvp in _criticalList)
                    outputText.AppendFormat("       {0} critical events found for {1}.\r\n", kvp.Value, kvp.Key);

                alertCount = 0;
                foreach (DictionaryEntry kvp in _warningList)
                    alertCount += Convert.ToInt32(kvp.Value);
                outputText.AppendFormat("  {0} warning events found.\r\n", alertCount);
                foreach (DictionaryEntry kvp in _warningList)
                    outputText.AppendFormat("       {0} warning events found for {1}.\r\n", kvp.Value, kvp.Key);

                outputText.Append("  Abnormal battery load tests (unmatched, failed or exceeded 12 hours).\r\n");
                int alertNum = 0;
                // Each remaining test is reported once, by the first branch that fits. The order
                // matters: a start-missing test was measured from DateTime.MinValue, so its
                // ExceedsAllowableTime is also true, and checking for a missing start first
                // reports it as such.
                foreach (var kvp in _loadTestList)
                {
                    if (kvp.Value.Count == 0)
                        continue;
                    List<LoadTestEvent> testEvent = kvp.Value;
                    foreach (LoadTestEvent testEvent1 in testEvent)
                    {
                        if (testEvent1.EndTime == DateTime.MinValue)
                        {
                            // Measured from the start to the last event and shown as a lower
                            // bound, e.g. a start at 06:00 and a last event at 20:30 the same day
                            // give > 14.50 hrs.
                            TimeSpan ts = LastEventDt - testEvent1.StartTime;
                            outputText.AppendFormat("      Controller/Battery: [{0}/{1}] Elapsed Time > {4:0.00} hrs; " +
                                                "Start Time: [{2}]; End Time: [> {3}] (End missing).\r\n", testEvent1.Controller, testEvent1.Battery, testEvent1.StartTime.ToString("yyyy-MMM-dd HH:mm:ss"), 
                                                LastEventDt.ToString("yyyy-MMM-dd HH:mm:ss"), ts.Duration().TotalHours);
                            alertNum++;
                        }
                        else if (testEvent1.StartTime == DateTime.MinValue)
                        {
                            // Measured from the first event of the log to the recorded end, again
                            // shown as a lower bound.
                            TimeSpan ts = testEvent1.EndTime - FirstEventDt;
                            outputText.AppendFormat("      Controller/Battery: [{0}/{1}] Elapsed Time > {4:0.00} hrs; " +
                                                "Start Time: [< {2}]; End Time: [{3}] (Start missing).\r\n", testEvent1.Controller, testEvent1.Battery, FirstEventDt.ToString("yyyy-MMM-dd HH:mm:ss"),
                                                testEvent1.EndTime.ToString("yyyy-MMM-dd HH:mm:ss"), ts.Duration().TotalHours);
                            alertNum++;
                        }
                        else if (testEvent1.ExceedsAllowableTime)
                        {
                            outputText.AppendFormat("      Controller/Battery: [{0}/{1}] Elapsed Time = {4:0.00} hrs; " +
                                                "Start Time: [{2}]; End Time: [{3}] (> {5} hours).\r\n", testEvent1.Controller, testEvent1.Battery, testEvent1.StartTime.ToString("yyyy-MMM-dd HH:mm:ss"),
                                                testEvent1.EndTime.ToString("yyyy-MMM-dd HH:mm:ss"), testEvent1.ElapsedTime.TotalHours, LoadTestEvent.LoadTestHours);
                            alertNum++;
                        }
                        else if (testEvent1.TestStatus == LoadTestEvent.LoadTestStatusEnum.Failed)
                        {
                            outputText.AppendFormat("      Controller/Battery: [{0}/{1}] Elapsed Time = {4:0.00} hrs; " +
                                                "Start Time: [{2}]; End Time: [{3}] ({5}).\r\n", testEvent1.Controller, testEvent1.Battery, testEvent1.StartTime.ToString("yyyy-MMM-dd HH:mm:ss"),
                                                testEvent1.EndTime.ToString("yyyy-MMM-dd HH:mm:ss"), testEvent1.ElapsedTime.TotalHours, testEvent1.LoadTestStatusString);
                            alertNum++;
                        }
                    }
                }
                // alertNum counts the abnormal-test lines written; when it is zero, an explicit
                // none line is written instead.
                if (alertNum == 0)
                    outputText.Append("      0 abnormal battery load test found.\r\n");

                // Insertions are listed per controller+battery key in key order, then by event
                // time within each key.
                if (_replaceBatteryList.Count > 0)
                {
                    outputText.Append("  Battery replacement events found.\r\n");
                    foreach (var kvp in _replaceBatteryList)
                    {
                        List<BatteryReplacedEvent> batteryEvent = kvp.Value;
                        foreach (BatteryReplacedEvent replaceEvent in batteryEvent)
                        {
                            outputText.AppendFormat("      Controller/Battery: [{0}/{1}] replaced on [{2}].\r\n", replaceEvent.Controller, replaceEvent.Battery,
                                                    replaceEvent.Date.ToString("yyyy-MMM-dd HH:mm:ss"));
                        }
                    }
                }
            }
            else
                outputText.AppendFormat("  No events found.\r\n");
            args.results = outputText.ToString();
        }

        /// <summary>
        /// Feeds one battery row into the load-test state for its controller+battery key. A start
        /// adds a new test. An end closes the last test only while it is still Start: over
        /// LoadTestHours it becomes a critical alert, a reason containing "faulted" marks it Failed
        /// and critical, and otherwise it is dropped. An end with an empty list becomes a
        /// start-missing test and a warning.
        /// </summary>
        private void CheckLoadTest(IDataRecord reader, string controller, int battery, object[] values, ref bool isCritical)
        {
            List<LoadTestEvent> testEvent;
            string key = string.Format("{0}+{1}", controller, battery);            
            // The list is created for every numeric battery row, even ones that are not load
            // tests, which is why readers of _loadTestList skip empty lists.
            if (!_loadTestList.ContainsKey(key))
            {
                testEvent = new List<LoadTestEvent>();
                _loadTestList.Add(key, testEvent);
            }
            else
                testEvent = _loadTestList[key];

            string reason = reader["Reason"].ToString().Trim();
            if (reason.IndexOf(StartLoadTest, StringComparison.CurrentCultureIgnoreCase) != -1)
            {
                LoadTestEvent testEv = new LoadTestEvent((DateTime)reader["Date/Time"], controller, battery);
                testEvent.Add(testEv);
            }
            else if (reason.IndexOf(EndLoadTest, StringComparison.CurrentCultureIgnoreCase) != -1)
            {
                if (testEvent.Count > 0)
                {                    
                    LoadTestEvent testEv = testEvent[testEvent.Count - 1];
                    // An end whose last test is already completed or failed is ignored.
                    if (testEv.TestStatus == LoadTestEvent.LoadTestStatusEnum.Start)
                    {
                        testEv.TestStatus = LoadTestEvent.LoadTestStatusEnum.Completed;
                        // E.g. a start at 01:00 and an end at 14:30 give 13.50 hrs, above the
                        // 12-hour limit, so the alert reads Load Test Elapsed time = 13.50 hrs. >
                        // 12.00 hrs. The time check comes first, so an overlong faulted test is
                        // reported as overlong rather than as failed.
                        if (testEv.ElapsedTimeExceeded((DateTime)reader["Date/Time"], controller, battery))
                        {
                            values[(int)BatteryColumns.Alerts] = string.Format("Load Test Elapsed time = {0:0.00} hrs. > {1:0.00} hrs.", 
                                                                               testEv.ElapsedTime.TotalHours, LoadTestEvent.LoadTestHours);
                            isCritical = true;
                        }
                        else if (reason.IndexOf(@"faulted", StringComparison.CurrentCultureIgnoreCase) != -1)
                        {
                            values[(int) BatteryColumns.Alerts] = string.Format("Load Test Elapsed time = {0:0.00} hrs. (Failed)",
                                                                               testEv.ElapsedTime.TotalHours);
                            testEv.TestStatus = LoadTestEvent.LoadTestStatusEnum.Failed;
                            isCritical = true;
                        }
                        else
                            testEvent.Remove(testEv);
                    }
                }
                else // End-of-event without start
                {
                    // DateTime.MinValue marks the missing start; the alert measures from
                    // FirstEventDt instead, because the stored elapsed time runs from MinValue.
                    var testEv = new LoadTestEvent(DateTime.MinValue, controller, battery);
                    testEv.ElapsedTimeExceeded((DateTime)reader["Date/Time"], controller, battery);
                    testEvent.Add(testEv);
                    values[(int)BatteryColumns.Alerts] = string.Format("Elapsed time > {0:0.00} hrs (Start missing) .", 
                        (testEv.EndTime - FirstEventDt).Duration().TotalHours);
                    AddToStateList(controller, battery, ref _warningList); 
                }
            }
        }

        /// <summary>
        /// A Description containing "inserted" or "is now present", in any case, records a
        /// replacement with the row time under the controller+battery key; other rows are ignored.
        /// </summary>
        private void CheckReplacement(string eventDescription, IDataRecord reader, string controller, int battery)
        {
            if (eventDescription.IndexOf("inserted", StringComparison.CurrentCultureIgnoreCase) == -1 && 
                eventDescription.IndexOf("is now present", StringComparison.CurrentCultureIgnoreCase) == -1)
                return;
            string key = string.Format("{0}+{1}", controller, battery);
            List<BatteryReplacedEvent> replaceEvent;

            if (!_replaceBatteryList.ContainsKey(key))
            {
                replaceEvent = new List<BatteryReplacedEvent>();
                _replaceBatteryList.Add(key, replaceEvent);
            }
            else
                replaceEvent = _replaceBatteryList[key];

            replaceEvent.Add(new BatteryReplacedEvent((DateTime)reader["Date/Time"], controller, battery));
        }
    }

    /// <summary>
    /// Fixed record of one insertion, set only through the constructor.
    /// </summary>
    internal class BatteryReplacedEvent
    {
        public BatteryReplacedEvent(DateTime date, string controller, int battery)
        {
            this.Date = date;
            this.Controller = controller;
            this.Battery = battery;
        }

        public int Battery { get; private set; }
        public string Controller { get; private set; }
        public DateTime Date { get; private set; }
    }

    /// <summary>
    /// One load test for one controller and battery. A StartTime of DateTime.MinValue marks a
    /// missing start and an EndTime of DateTime.MinValue a missing end. TestStatus begins as Start,
    /// the enum default, because the constructor does not set it.
    /// </summary>
    internal class LoadTestEvent
    {
        public enum LoadTestStatusEnum
        {
            Start,
            Completed,
            Failed,
        }
        /// <summary>
        /// Threshold in hours; the elapsed time must be strictly greater to count as exceeded, so
        /// exactly 12.00 hours passes.
        /// </summary>
        public static int LoadTestHours = 12;
        private TimeSpan _elapsedTime;
        private LoadTestStatusEnum _loadTestStatus;

        public LoadTestEvent(DateTime startTime, string controller, int battery)
        {
            this.StartTime = startTime;
            this.Controller = controller;
            this.Battery = battery;
        }

        public string Controller { get; private set; }
        public int Battery { get; private set; }
        public DateTime StartTime { get; set; }
        public string LoadTestStatusString { get; private set; }
        public LoadTestStatusEnum TestStatus
        {
            get { return _loadTestStatus; } 
            set
            {
                // LoadTestStatusString is refreshed on each set, so it stays null until a status
                // is first assigned.
                LoadTestStatusString = AnalysisHelpers.GetEnumDesc(value);
                _loadTestStatus = value;
            }
        }

        public DateTime EndTime { get; set; }
        public bool ExceedsAllowableTime { get; set; }

        /// <summary>
        /// Duration makes the value non-negative even when the end is earlier than the start.
        /// </summary>
        public TimeSpan ElapsedTime
        {
            get { return _elapsedTime.Duration(); }
        }

        /// <summary>
        /// Records endTime as EndTime, stores end minus start, and sets ExceedsAllowableTime when
        /// that exceeds LoadTestHours, returning the flag. When battery differs from this test's
        /// Battery, nothing is recorded and false is returned.
        /// </summary>
        public bool ElapsedTimeExceeded(DateTime endTime, string controller, int battery)
        {
            if (String.Compare(Controller, Controller) != 0 || Battery != battery)
                return false;
            EndTime = endTime;
            _elapsedTime = EndTime - StartTime;
            ExceedsAllowableTime = _elapsedTime.Duration().TotalHours > LoadTestHours;
            return ExceedsAllowableTime;
        }
    }
}
