/*
 * Runs one system-level analysis over an event table: a query pulls rows whose event code is in a
 * fixed list, in time order, and each row is filtered, tallied into a per-run summary and copied
 * into a row list. Rows that come soon after a boot-start row are dropped, and the boot-start rows
 * are never listed. Analyze drives the steps in order: ProcessHostPortErrorEvents fills the list
 * and counters, DisplayHostPortErrors turns the list into a grouped DataTable when there is
 * anything to show, and SummaryReport writes the text summary. The _summary counters are reset at
 * the start of every Analyze call and are shared by the later two steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Windows.Forms;

namespace NavAnalysis
{
    namespace Event
    {
        namespace SystemLevel
        {
            //=====================================================================
            public class HostPortErrors : AnalysisReportBaseClass
            {
                /// <summary>
                /// Serves as both the fields read from each reader row by name and the grid
                /// columns, in this order; DisplayHostPortErrors gives each one a type, so a value
                /// array built here must line up with it index by index.
                /// </summary>
                private readonly string[] Columns = { "Event Code", "Date/Time", "Controller", "Severity", "Seq #", "Description", "Port", "Reason" };
                public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.System_Level;
                public const string routineName = "Host Port Errors";
                private Summary _summary;
                /// <summary>
                /// These codes form the IN clause of the query. The boot-start code is included so
                /// that its rows arrive in the same time-ordered stream and can open the ignore
                /// window.
                /// </summary>
                private readonly string[] HostPortErrorEvents = { "42000008", "42010008", "42030007", "42044a08", "0303000A", "09cdc305" };
                private const string EventCodeBootStart = "0303000A";
                /// <summary>
                /// Window in seconds after a boot-start row in which other matching rows are
                /// dropped.
                /// </summary>
                private const int SecondsToIgnoreError = 90;

                // ================================================
                public override string RoutineName {
                    get { return routineName; }
                }
                public override Analysis.AnalysisCategory RoutineCategory {
                    get { return Analysis.AnalysisCategory.System_Level; }
                }

                /// <summary>
                /// Returns false only when the query cannot be opened, leaving the database
                /// handle's status text in args.status; otherwise the summary text is always
                /// produced, with the grid turned off when no row survived filtering.
                /// </summary>
                public override bool Analyze(ref AnalysisParameters args)
                {
                    _summary = new Summary(0);

                    //--------------------------- Process Host Port Errors Error Events
                    ArrayList portErrorData = new ArrayList();
                    if( !ProcessHostPortErrorEvents( args, portErrorData))
                    {
                        return false;
                    }

                    //--------------------------- Process results into DataSet
                    if (_summary.recordCount == 0)
                        args.displayAsGrid = false;
                    else
                        DisplayHostPortErrors(args, portErrorData);

                    SummaryReport(args);
                    return true;
                }
                /// <summary>
                /// Streams the rows in time order, keeping the time of the most recent boot-start
                /// row. Each other row is filtered, counted under its code and turned into an
                /// object array that is appended to valuesList. Sets args.status and returns true
                /// after the reader is drained.
                /// </summary>
                private bool ProcessHostPortErrorEvents( AnalysisParameters args, IList valuesList)
                {
                    StringBuilder sb = new StringBuilder();
                    bool bootupOccurred = false;
                    // This value is only read once bootupOccurred is true, so the initial value
                    // never affects filtering.
                    DateTime bootupDateTime = DateTime.Now;

                    //--------------------------- Process results into DataSet
                    sb.Remove(0, sb.Length);
                    // With the six codes the loop adds the first five, each followed by a comma,
                    // and the last one closes the list: Select * from T where [Event Code] in
                    // ("42000008",...,"09cdc305") order by [Date/Time]. Time ordering is required
                    // for the boot window to work.
                    sb.AppendFormat("Select * from {0} where [Event Code] in (", args.eventTable);
                    int idx;
                    for (idx = 0; idx < HostPortErrorEvents.Length - 1; idx++)
                    {
                        sb.AppendFormat("\"{0}\",", HostPortErrorEvents[idx]);
                    }
                    sb.AppendFormat( "\"{0}\") order by [Date/Time]", HostPortErrorEvents[idx]);
                    OleDbDataReader myDataReader = args.dbHandle.DataReader(args.eventTable, sb.ToString());
                    if (myDataReader == null)
                    {
                        args.status = args.dbHandle.TxtStatus;
                        return false; //--->>>
                    }

                    while (myDataReader.Read())
                    {
                        DateTime eventDateTime = (DateTime)myDataReader["Date/Time"];
                        // Case-insensitive match on the trimmed code. Each boot-start row replaces
                        // the previous boot time, and the row itself is skipped, so it is never
                        // counted or listed.
                        if (string.Compare(myDataReader["Event Code"].ToString().Trim(), EventCodeBootStart, true) == 0)
                        {
                            bootupDateTime = (DateTime)myDataReader["Date/Time"];
                            bootupOccurred = true;
                            continue;
                        }
                        if (bootupOccurred)
                        {
                            TimeSpan ts = eventDateTime - bootupDateTime;
                            // Boot at 10:00:00: an event at 10:01:30 is 90 s later and is dropped,
                            // one at 10:01:31 is kept, and one in the same second as the boot (0
                            // s) is kept. Rows before the first boot row are never filtered.
                            if ((ts.TotalSeconds > 0) && (ts.TotalSeconds <= SecondsToIgnoreError))
                                continue;
                        }

                        // Exact, case-sensitive match. A code matching none of the cases still
                        // reaches recordCount and the list.
                        switch (myDataReader["Event Code"].ToString().Trim())
                        {
                            case "42000008":
                                ++_summary.hpLinkDownStateTransition;
                                break;

                            case "09cdc305":
                                // Rows with this code are kept only when the Port text contains an
                                // F or f. Otherwise the row is dropped completely, neither counted
                                // nor listed.
                                if (myDataReader["Port"].ToString().Trim().IndexOfAny(new char[] { 'F', 'f' }) == -1)
                                    continue;
                                ++_summary.hpFailedStateTransition;
                                break;

                            case "42010008":
                                ++_summary.hpLinkFailedStateTransition;
                                break;

                            case "42030007":
                                ++_summary.hpExcessiveLinkErrors;
                                break;

                            case "42044a08":
                                ++_summary.hpFailedToRespond;
                                break;

                        }


                        // Equal to the number of arrays added to valuesList, since both happen for
                        // every row that gets this far.
                        ++_summary.recordCount;

                        object[] values = new object[Columns.Length];
                        for (int i = 0; i < Columns.Length; ++i)
                        {
                            // Strings are trimmed. Controller is cut to its first four characters
                            // and uppercased, so " ctl01 " becomes "CTL0". Description goes
                            // through AnalysisHelpers.NoEventDescription. Values that are not
                            // strings, such as dates, numbers or DBNull, are stored unchanged.
                            object obj = myDataReader[Columns[i]];
                            if (obj.GetType() == typeof(string))
                                if (Columns[i] == "Controller")
                                {
                                    string tmp;
                                    tmp = obj.ToString().Trim();
                        if (tmp.Length > 3)
                                        tmp = tmp.Substring(0, 4);
                                    values[i] = tmp.ToUpper();
                                }
                                else
                                    values[i] = Columns[i] == "Description" ? AnalysisHelpers.NoEventDescription(obj.ToString()) : obj.ToString().Trim();
                            else
                                values[i] = obj;
                        }
                        valuesList.Add(values);
                    }
                    args.status = "Analysis completed successfully.";
                    myDataReader.Close();
                    return true;
                }

                /// <summary>
                /// Configures the viewer to group by Controller and then Port, count rows by Seq #,
                /// and show groups expanded from level 0. It then builds a table named after the
                /// routine inside args.ds. Date/Time is typed DateTime, Seq # int, and every other
                /// column string, matching the values stored by ProcessHostPortErrorEvents.
                /// </summary>
                private void DisplayHostPortErrors(AnalysisParameters args, ArrayList values)
                {
                    args.displayAsGrid = true;
                    args.displayGridInGroupBy = true;
                    args.columnNameForCounting = "Seq #";
                    args.displayGridGroupExpanded = true;
                    args.displayGridGroupExpandLevel = 0;
                    args.columnNamesForGrouping = new string[] { "Controller", "Port" };

                    args.ds.DataSetName = "Analysis: Host Port Errors";
                    DataTable tbl = args.ds.Tables.Add(routineName);
                    for (int i = 0; i < Columns.Length; ++i)
                    {
                        Type typTmp;
                        if (Columns[i] == "Date/Time")
                            typTmp = typeof(DateTime);
                        else if (Columns[i] == "Seq #")
                            typTmp = typeof(int);
                        else
                            typTmp = typeof(string);
                        tbl.Columns.Add(Columns[i], typTmp);
                    }
                    foreach (object[] row in values)
                        tbl.Rows.Add(row);

                }

                /// <summary>
                /// Builds the text summary in args.results. After the total, it adds one line for
                /// each nonzero counter. Example: 3 rows, 2 link-down and 1 failed-to-respond give
                /// "3 events found.", "2 transition to link down found." and "1 failed to respond
                /// found."; 1 row gives the singular "1 event found."
                /// </summary>
                private void SummaryReport(AnalysisParameters args)
                {
                    StringBuilder sbResults = new StringBuilder();

                    sbResults.AppendFormat("{0} Summary:\r\n", RoutineName);
                    if (_summary.recordCount > 0)
                    {
                        sbResults.AppendFormat("  {0} event{1}.\r\n",
                                               ((_summary.recordCount == 0) ? "No" : _summary.recordCount.ToString()),
                                               (_summary.recordCount > 1) ? "s found" : " found");
                        if (_summary.hpLinkDownStateTransition > 0)
                            sbResults.AppendFormat("  {0} transition to link down found.\r\n", _summary.hpLinkDownStateTransition);
                        if (_summary.hpLinkFailedStateTransition > 0)
                            sbResults.AppendFormat("  {0} transition to link failed state found.\r\n", _summary.hpLinkFailedStateTransition);
                        if (_summary.hpFailedStateTransition > 0)
                            sbResults.AppendFormat("  {0} transition from normail to failed state found.\r\n", _summary.hpFailedStateTransition);
                        if (_summary.hpExcessiveLinkErrors > 0)
                            sbResults.AppendFormat("  {0} excessive link errors found.\r\n", _summary.hpExcessiveLinkErrors);
                        if (_summary.hpFailedToRespond > 0)
                            sbResults.AppendFormat("  {0} failed to respond found.\r\n", _summary.hpFailedToRespond);
                    }
                    else
                        sbResults.AppendFormat("  No events found.\r\n");

                    args.results = sbResults.ToString();
                }

                /// <summary>
                /// Per-run tallies: recordCount holds every listed row, and the other five count
                /// rows by event code.
                /// </summary>
                private struct Summary
                {
                    public int hpExcessiveLinkErrors, hpFailedToRespond, hpLinkDownStateTransition, hpLinkFailedStateTransition, hpFailedStateTransition, recordCount;

                    /// <summary>
                    /// A struct constructor has to assign every field, so all six are set to the
                    /// one given value (0 in Analyze).
                    /// </summary>
                    public Summary(int defaultValue)
                    {
                        recordCount = hpLinkDownStateTransition = hpLinkFailedStateTransition =
                        hpFailedStateTransition = hpExcessiveLinkErrors = hpFailedToRespond = defaultValue;
                    }
                }
            }


        }

    }
}
