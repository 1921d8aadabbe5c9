/*
 * Looks up an advisory for every event row and lists the events that have one. Analyze reads five
 * columns from all rows of the event table and asks a NavEventAdvisoryEditorDlg for an advisory
 * for each event code, firmware and baselevel. Each hit becomes a grid row carrying the advisory
 * text, and grid options that group by event code are set on the first hit. A summary of events
 * analyzed and advisories found goes to args.results.
 */
using System;
using System.Collections;
using System.Text;
using System.Data;
using System.Data.OleDb;

using NavAdvisories;

namespace NavAnalysis.Event.SystemLevel
{
    public class EventAdvisories : AnalysisReportBaseClass
    {
        #region Fields

        public const string routineName = "Event Advisories";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.System_Level;
        /// <summary>
        /// This is added as the last report column, after the queried columns.
        /// </summary>
        public const string reportColumnNameAdvisory = "Advisory";

        // Key report column names
        private readonly string[] Columns = { "Event Code",
                                              "Firmware",
                                              "Baselevel",
                                              "Date/Time",
                                              "Seq #"
                                            };

        #endregion

        #region Public Methods

        public override string RoutineName
        {
            get { return routineName; }
        }

        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.System_Level; }
        }

       /// <summary>
       /// Returns false only if the event query fails. Otherwise it returns true, and the grid is
       /// shown only when at least one advisory was found.
       /// </summary>
       public override bool Analyze(ref AnalysisParameters args)
        {
            DataSet eventsDS = new DataSet();                   // Event data
            ArrayList processedSeqList = new ArrayList();       // Prevent duplicates
            int advisoryCount = 0;
            string advisoryStr;
            NavEventAdvisoryEditorDlg advisoryEditor = new NavEventAdvisoryEditorDlg();
                                                                // NAV Advisory editor instance

            // Fetch the Event data
            StringBuilder QueryStr = new StringBuilder(@"SELECT ");
            // A comma goes in only when the text already ends in ']', so the first column has
            // none. The query comes out as SELECT [Event
            // Code],[Firmware],[Baselevel],[Date/Time],[Seq #] FROM the event table, with no
            // WHERE, so every event is checked.
            foreach (string s in Columns)
            {
                if (QueryStr.ToString().EndsWith(@"]"))
                {
                    QueryStr.Append(',');
                }
                QueryStr.AppendFormat("[{0}]", s);
            }
            QueryStr.AppendFormat(" FROM {0}", args.eventTable);
            eventsDS.Clear();
            if (!args.dbHandle.DatasetFill(eventsDS, args.eventTable, QueryStr.ToString()))
            {
                return false;  // Error was handled in called subroutine.
            }
            args.ds.DataSetName = "Analysis: Event Advisories";
            DataTable rdt = args.ds.Tables.Add(routineName);
            // The report columns mirror the query columns, with types chosen by name, and Advisory
            // is appended after them.
            foreach (string s in Columns)
            {
                if (s == "Date/Time")
                {
                    rdt.Columns.Add(s, typeof(DateTime));
                }
                else if (s == "Seq #")
                {
                    rdt.Columns.Add(s, typeof(Int32));
                }
                else
                {
                    rdt.Columns.Add(s, typeof(string));
                }
            }
            rdt.Columns.Add(reportColumnNameAdvisory, typeof(string));

            // Check advisories
            foreach (DataRow er in eventsDS.Tables[args.eventTable].Rows)
            {
                // ToString on a DBNull gives an empty string, so missing text fields become empty
                // instead of throwing.
                string evtCode = er["Event Code"].ToString().Trim();
                string controllerFW = er["Firmware"].ToString().Trim();
                string controllerBL = er["Baselevel"].ToString().Trim();
                string seqNum = er["Seq #"].ToString().Trim();
                // This cast is not guarded, so a null Date/Time throws out of Analyze.
                DateTime evtDateTime
                = (DateTime)er["Date/Time"];

                // Fetch advisory if exist
                advisoryStr = advisoryEditor.FetchAdvisory(evtCode, controllerFW, controllerBL);
                // Only events with a non-empty advisory are reported. The grid settings are
                // written again on every hit with the same values, and buildSummaryOnly is forced
                // to false so the table is kept.
                if (!string.IsNullOrEmpty(advisoryStr))
                {
                    args.displayAsGrid = true;
                    args.displayGridInGroupBy = true;
                    args.columnNameForCounting = "Seq #";
                    args.displayGridGroupExpanded = true;
                    args.displayGridGroupExpandLevel = -2; // expand all grids
                    args.columnNameForSorting = String.Format("{0}, {1}", "Date/Time", "Seq #");
                    args.columnNamesForGrouping = new string[] { "Event Code" };
                    args.buildSummaryOnly = false;

                    if (!processedSeqList.Contains(seqNum))
                    {
                        DataRow nr = rdt.NewRow();
                        nr["Event Code"] = evtCode;
                        nr["Date/Time"] = evtDateTime;
                        nr["Seq #"] = seqNum;
                        nr["Firmware"] = controllerFW;
                        nr["Baselevel"] = controllerBL;
                        nr[reportColumnNameAdvisory] = advisoryStr;
                        rdt.Rows.Add(nr);
                        advisoryCount++;
                    }
                } // end if (!string.IsNullOrEmpty(advisoryStr))
            } // end foreach (DataRow er in eventsDS.Tables[args.eventTable].Rows)

            StringBuilder sb = new StringBuilder(500);
            sb.AppendFormat("{0} Summary:\r\n", routineName);
            sb.AppendFormat("  {0} event{1} analyzed.\r\n", eventsDS.Tables[0].Rows.Count,
                                (eventsDS.Tables[0].Rows.Count > 1) ? "s" : "");
            // Reads "1 advisory found" for one, and "advisories" for any other count, including
            // zero.
            sb.AppendFormat("  {0} advisor{1} found.\r\n", advisoryCount, (advisoryCount == 1) ? "y" : "ies");
            args.results = sb.ToString();
            args.status = "Analysis completed successfully.";
            // This overrides the flag set above, so a run with no advisories shows only the
            // summary.
            args.displayAsGrid = advisoryCount > 0;
            return true;
        }

        #endregion

    }
}
