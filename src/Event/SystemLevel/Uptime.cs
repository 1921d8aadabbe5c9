/*
 * Builds a timeline of controller up and down changes from an event table and sums the system's
 * total up time and down time. Analyze first calls InitGlobalParameters to get the log's start and
 * end times and the distinct four-character controller names, and adds one status column per
 * controller. It then reads matching events in time and sequence order, adding a row only when an
 * event changes a controller's status, between an implied first row and an implied last row.
 * UpdateCntrlrsUp then carries statuses forward, counts controllers up per row and sets alerts,
 * and UpdateDurations turns runs of "some controller up" or "none up" rows into durations. These
 * steps share the name, column and status lists held in fields, so they must run in this order.
 */
using System;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace NavAnalysis.Event.SystemLevel
{
    /// <summary>A system level analysis class for generating uptime/downtime summary</summary>
    public class Uptime : AnalysisReportBaseClass
    {
        /// <summary>The name of this routine.</summary>
        public const string routineName = "Uptime";

        /// <summary>The category into which this routine belongs.</summary>
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.System_Level;

        /// <summary>
        /// Alert texts chosen by the number of controllers up in a row: none up gets the first,
        /// more than two gets the second, and one or two get an empty string.
        /// </summary>
        private const string ALERT_NO_CNTRLRS = "No controllers up!";
        private const string ALERT_TOO_MANY_CNTRLRS = "More than 2 controllers up!";
        
        /// <summary>
        /// Result-table column names; the count column is what UpdateDurations reads to split rows
        /// into up and down runs.
        /// </summary>
        private const string COL_NUM_CNTRLRS_UP = "Cntrlrs Up";
        private const string COL_DURATION       = "Duration";

        /// <summary>
        /// Cell values for controller columns; Unknown appears only in the implied first and last
        /// rows until UpdateCntrlrsUp replaces it.
        /// </summary>
        private const string STATUS_UNKNOWN     = "Unknown";
        private const string STATUS_DOWN        = "Down";
        private const string STATUS_UP          = "Up";

        /// <summary>
        /// Event codes are lower-case hex strings, matching the trimmed, lower-cased codes read
        /// from the table, so list lookups compare equal.
        /// </summary>
        private const string ecSsOnline         = "0304000a";
        private const string ecJoinedSs         = "0305000a";
        private const string ecBroughtInSs      = "0308000a";
        private const string ecJoinedSs2        = "0943000e";
        private const string ecOustedSs         = "0306000a";
        private const string ecLastGaspOther    = "0401031c";
        private const string ecLastGaspBoth     = "040e031c";
        private const string ecLastGaspOther2   = "0415031d";
        private const string ecLastGaspBoth2    = "0416031d";
        private const string ecFailedInop       = "0915b905";
        private const string ecLeftSs           = "0944ba0e";
        private const string ecDeletedSs        = "0945000e";
        private const string ecRcvSdReq         = "0971000f";
        private const string ecCompSdPrep       = "0972000f";
        private const string ecOffTempDisagree  = "09d63705";
        private const string ecOffTempNoAccess  = "09d73705";
        private const string ecResync           = "0b000010";
        private const string ecPresResync       = "0b0b0024";
        private const string ecDrmResync        = "0c19020c";
        private const string ecSystemInop       = "031b0d23";
        /// <summary>
        /// These two codes are in neither list but are added to the query; ConstructDataRow treats
        /// the first as a down event and the second as an up event.
        /// </summary>
        private const string ecDownBeginBoot    = "0303000a";
        private const string ecUpNormal         = "0e2e0019";

        /// <summary>
        /// Set by UpdateCntrlrsUp when any row has more than two controllers up; it makes the
        /// summary print UNKNOWN instead of a percentage.
        /// </summary>
        private bool mQuestionable;
        /// <summary>
        /// Start and end of the log, taken from TableGet; they date the implied first and last
        /// rows.
        /// </summary>
        private DateTime mDtStart, mDtEnd;
        /// <summary>
        /// Sums built by UpdateDurations from runs of rows with at least one controller up, or with
        /// none up.
        /// </summary>
        private TimeSpan mTotalUpTime, mTotalDownTime;
        /// <summary>
        /// The three lists are parallel and share one index per controller: sorted name, its column
        /// title, and its latest status while rows are built and then re-walked.
        /// </summary>
        private List<string> mCntrlrNameList;
        private List<string> mCntrlrColumnList;
        private List<string> mCntrlrStatusList;
        //Initialize the list of table columns we need to read from the db.
        private List<string> mDbColumns     = new List<string>();
        /// <summary>
        /// Membership in these lists decides an event's effect: down-list codes mark the controller
        /// down, and any other selected code marks it up.
        /// </summary>
        private List<string> mCtrlrUpEvents = new List<string>();
        private List<string> mCtrlrDownEvents = new List<string>();

        /// <summary>
        /// Fills the column and event-code lists once per instance; the query and the row logic
        /// both read these lists.
        /// </summary>
        public Uptime()
        {
            mDbColumns.Add("Event Code");
            mDbColumns.Add("Date/Time");
            mDbColumns.Add("Seq #");
            mDbColumns.Add("Controller");
            mDbColumns.Add("Description");
            mDbColumns.Add("Extra");
            mCtrlrUpEvents.Add(ecSsOnline);
            mCtrlrUpEvents.Add(ecJoinedSs);
            mCtrlrUpEvents.Add(ecBroughtInSs);
            mCtrlrUpEvents.Add(ecJoinedSs2);
            mCtrlrDownEvents.Add(ecOustedSs);
            mCtrlrDownEvents.Add(ecLastGaspOther);
            mCtrlrDownEvents.Add(ecLastGaspBoth);
            mCtrlrDownEvents.Add(ecLastGaspOther2);
            mCtrlrDownEvents.Add(ecLastGaspBoth2);
            mCtrlrDownEvents.Add(ecFailedInop);
            mCtrlrDownEvents.Add(ecLeftSs);
            mCtrlrDownEvents.Add(ecDeletedSs);
            mCtrlrDownEvents.Add(ecRcvSdReq);
            mCtrlrDownEvents.Add(ecCompSdPrep);
            mCtrlrDownEvents.Add(ecOffTempDisagree);
            mCtrlrDownEvents.Add(ecOffTempNoAccess);
            mCtrlrDownEvents.Add(ecResync);
            mCtrlrDownEvents.Add(ecPresResync);
            mCtrlrDownEvents.Add(ecDrmResync);
            mCtrlrDownEvents.Add(ecSystemInop);
        }

        /// <summary>The name (this) routine.</summary>
        public override string RoutineName { get { return routineName; } }

        /// <summary>The category into which this analysis routine belongs.</summary>
        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.System_Level; }
        }

        /// <summary>The Analyze method is called from the main Analyzer and performs this routine's intended activity.</summary>
        /// <param name="args">Parameters provided by the Analyzer to this routine, and private space in which to construct results.</param>
        /// <returns>True if the [success/error/cancel] status work; false otherwise.</returns>
        public override bool Analyze(ref AnalysisParameters args)
        {
            //Initialize arg results:
            args.results = string.Empty;
            args.status  = string.Empty;
            args.displayAsGrid = false;

            // Must run before the table is built, because the controller columns and the start and
            // end times come from it.
            InitGlobalParameters(args);

            //Construct the table that will hold the analysis results.
            DataRow dr;
            DataTable dt;
            dt = args.ds.Tables.Add(routineName);
            dt.Columns.Add("Date/Time", typeof(DateTime));
            dt.Columns.Add("Seq #",     typeof(int));
            dt.Columns.Add(COL_NUM_CNTRLRS_UP, typeof(int));
            foreach (string sCntrlr in mCntrlrColumnList)
            {
                dt.Columns.Add(sCntrlr, typeof(string));
            }
            dt.Columns.Add(COL_DURATION, typeof(TimeSpan));
            dt.Columns.Add("Description", typeof(string));
            dt.Columns.Add("Alerts",     typeof(string));

            //First add a row that explains the initial state of the controllers.
            dr = dt.NewRow();
            // The implied first row has no Seq #; ConstructDataRow later overwrites its Unknown
            // cells with each controller's inferred starting state.
            dr["Date/Time"] = mDtStart;
            foreach (string sCntrlr in mCntrlrColumnList) { dr[sCntrlr] = STATUS_UNKNOWN; }
            dr["Description"] = "Initial (implied) status of controllers at the start of the event log.";
            dt.Rows.Add(dr);

            // A null reader ends the routine with an error, leaving the table with only the
            // implied first row.
            OleDbDataReader dbReader = ConstructDbReader(args);
            if (dbReader == null)
            {
                args.results = string.Format("{0} Summary:\r\n  Error collecting data.\r\n", routineName);
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            //Analyze events and build rows in the results set.
            if (dbReader.HasRows)
            {
                while (dbReader.Read())
                {
                    // Names and codes are trimmed and lower-cased the same way as in
                    // InitGlobalParameters so they match the stored names and code constants.
                    string text_eventCode   = ((string)dbReader["Event Code"]).Trim().ToLower();
                    DateTime dtEventTime    = (DateTime)dbReader["Date/Time"];
                    int iSeq                = (int)dbReader["Seq #"];
                    string text_ctlrColName = ((string)dbReader["Controller"]).Trim().ToLower();
                    string text_eventDesc   = ((string)dbReader["Description"]).Trim();
                    string text_eventExtra  = ((string)dbReader["Extra"]).Trim();

                    //we only want to construct a data row if it will show changes
                    //(e.g. ignore receipt of repeat non-changing event information)
                    dr = ConstructDataRow(dt, text_eventCode, dtEventTime, iSeq, text_ctlrColName, text_eventDesc, text_eventExtra);
                    // A null row means the event named no known controller or left that
                    // controller's status unchanged.
                    if (dr != null)
                    {
                        dt.Rows.Add(dr);
                    }
                }//while not eof
                dbReader.Close();
            }//If EOF reached or no data to analyze

            //Finally, add a row that explains the final state of the controllers.
            dr = dt.NewRow();
            // The final row's Unknown cells are replaced in UpdateCntrlrsUp with each controller's
            // last carried-forward status.
            dr["Date/Time"] = mDtEnd;
            foreach (string sCntrlr in mCntrlrColumnList) { dr[sCntrlr] = STATUS_UNKNOWN; }
            dr["Description"] = "Final (implied) status of controllers at the end of the event log.";
            dt.Rows.Add(dr);

            //Determine if any irregularities exist relative to the number of controllers in a
            //dual controller environment, verify every CtrlrColumn has a status, and add any
            //necessary alerts.  Also, determine the uptime/downtime for each row where more
            //than one controller exists (actually, any data row except the last).
            UpdateCntrlrsUp(dt);
            // Must follow UpdateCntrlrsUp because it reads the per-row count of controllers up
            // that UpdateCntrlrsUp writes; it walks rows in insertion order, not in the grid's
            // sort order.
            UpdateDurations(dt);

            //Determine uptime percentage.
            double fPercent = (double)(mTotalUpTime.Ticks * 100) / (double)(mTotalUpTime.Ticks + mTotalDownTime.Ticks);

            //Prepare the DataTable for DataGrid display.
            args.displayAsGrid = true;
            args.displayGridInGroupBy = false;
            // The implied first and last rows have no Seq # value, so this sort relies on their
            // Date/Time values, the log's start and end.
            args.columnNameForSorting = "Date/Time, Seq #";

            //Construct text analysis summary.
            args.ds.DataSetName = string.Format("Analysis: {0}", routineName);
            args.results = string.Format("{0} Summary:\r\n", routineName);
            args.results += string.Format("  Total up time: {0}\r\n", mTotalUpTime);
            args.results += string.Format("  Total down time: {0}\r\n", mTotalDownTime);
            // The percentage is up ticks times 100 over up plus down ticks; for example 5 hours up
            // and 1 hour down gives 83.3333%.
            if (mQuestionable)
            {
                args.results += string.Format("  Uptime percentage: UNKNOWN\r\n");
                args.results += string.Format("  *Results are invalid because at times more than 2 controllers were up!*\r\n");
                args.results += string.Format("  *Log may have had odd time changes or missing boot/shutdown events!*\r\n");
            }
            else
                args.results += string.Format("  Uptime percentage: {0}%\r\n", fPercent.ToString("f4"));
            args.status = "Analysis completed successfully.";

            return true;
        }

        /// <summary>
        /// Of the values TableGet returns, only the log's start and end times are kept; the rest go
        /// into discarded locals.
        /// </summary>
        private void InitGlobalParameters(AnalysisParameters args)
        {
            DateTime dtPrevTime;
            string status, dateTime, timeRowInt, eInternalData, logName, logStart;
            args.dbHandle.TableGet(args.eventTable, out status, out dtPrevTime, out mDtStart, out mDtEnd, out dateTime, out timeRowInt, out eInternalData, out logName, out logStart);

            mCntrlrNameList = new List<string>();
            mCntrlrColumnList = new List<string>();
            mCntrlrStatusList = new List<string>();
            string text_getcontrollernames = string.Format("SELECT DISTINCT [{0}] FROM {1}", "Controller", args.eventTable);
            OleDbDataReader dbReader = args.dbHandle.DataReader(args.eventTable, text_getcontrollernames);
            if (dbReader != null)
            {
                if (dbReader.HasRows)
                {
                    while (dbReader.Read())
                    {
                        string sName = ((string)dbReader["Controller"]).Trim().ToLower();
                        // Names shorter than four characters are skipped, and longer ones are cut
                        // to four, so controllers sharing a four-character prefix become one
                        // column.
                        if (sName.Length < 4) continue;
                        sName = sName.Substring(0, 4);
                        if (!mCntrlrNameList.Contains(sName))
                            mCntrlrNameList.Add(sName);
                    }
                    mCntrlrNameList.Sort();     // Sorting is IMPORTANT!
                }
                dbReader.Close();
            }
            // Column titles and statuses follow the sorted name order, so index i refers to the
            // same controller in all three lists.
            for (int i = 0; i < mCntrlrNameList.Count; ++i)
            {
                mCntrlrColumnList.Add(string.Format("Cntrlr: {0}", mCntrlrNameList[i]));
                mCntrlrStatusList.Add(STATUS_UNKNOWN);
            }
        }

        /// <summary>
        /// Builds a query selecting the needed columns for events whose code is in either list or
        /// is one of the two extra codes, ordered by time and then sequence number.
        /// </summary>
        private OleDbDataReader ConstructDbReader(AnalysisParameters args)
        {
            StringBuilder text_select = new StringBuilder("SELECT ");
            foreach (string sCol in mDbColumns)
            {
                // A comma is added only once a bracketed column name is present, so the first
                // column has no leading comma.
                if (text_select.ToString().EndsWith("]")) text_select.Append(',');
                text_select.AppendFormat("[{0}]", sCol);
            }
            text_select.AppendFormat(" FROM {0} WHERE [{1}] IN (", args.eventTable, "Event Code");
            foreach (string sUp in mCtrlrUpEvents)
            {
                text_select.AppendFormat("\"{0}\",", sUp);
            }
            foreach (string sDown in mCtrlrDownEvents)
            {
                text_select.AppendFormat("\"{0}\",", sDown);
            }
            // The last two codes close the IN list; each earlier code already ends with a trailing
            // comma.
            text_select.AppendFormat("\"{0}\",\"{1}\"", ecDownBeginBoot, ecUpNormal);
            text_select.AppendFormat(") ORDER BY [{0}] ASC, [{1}] ASC", "Date/Time", "Seq #");
            return args.dbHandle.DataReader(args.eventTable, text_select.ToString());
        }

        /// <summary>
        /// Returns a row for a single event, or null when the event changes no known controller's
        /// status.
        /// </summary>
        private DataRow ConstructDataRow(DataTable dt, string sEventCode, DateTime dtEventTime, int iSeq, string sCntrlr, string sDesc, string sExtra)
        {
            // The caller has already trimmed and lower-cased the name; truncating to four
            // characters matches how InitGlobalParameters stored it.
            if (sCntrlr.Length > 4) sCntrlr = sCntrlr.Substring(0, 4);
            Regex rx = new Regex(@"controller:\s*(?<cntrlr>[0-9a-fA-F]{16})", RegexOptions.IgnoreCase);
            Match m = rx.Match(sExtra);
            // A 16-hex-digit controller id in Extra overrides the Controller column; characters 12
            // to 15 of it, lower-cased like the names, are used as the four-character name.
            if (m.Success) sCntrlr = m.Groups["cntrlr"].Value.Substring(12, 4).ToLower();

            // Down-list codes and the begin-boot code mean down; up-list codes and the normal-up
            // code mean up.
            string status = (mCtrlrDownEvents.Contains(sEventCode) || sEventCode == ecDownBeginBoot) ? STATUS_DOWN : STATUS_UP;
            DataRow dr = dt.NewRow();
            dr["Date/Time"]    = dtEventTime;
            dr["Seq #"]        = iSeq;
            bool bResult = false;
            // Only the matching controller's cell gets a status; other cells stay empty so
            // UpdateCntrlrsUp can fill them with carried-forward values.
            for (int i = 0; i < mCntrlrNameList.Count; ++i)
            {
                if (sCntrlr == mCntrlrNameList[i])
                {
                    //ensure the explicit reset is present so it can't be overwritten
                    if ((string)dt.Rows[0][mCntrlrColumnList[i]] == STATUS_UNKNOWN)
                    {
                        // On a controller's first event the starting state is taken as the
                        // opposite of its effect: an up event, normal-up included, implies it
                        // was down before, any other event that it was up.
                        dt.Rows[0][mCntrlrColumnList[i]] = mCntrlrStatusList[i] = (mCtrlrUpEvents.Contains(sEventCode) || sEventCode == ecUpNormal) ? STATUS_DOWN : STATUS_UP;
                    }
                    // Because the inferred starting state is always the opposite of the event's
                    // effect, a controller's first event always counts as a change and produces a
                    // row.
                    string statusPrev = mCntrlrStatusList[i];
                    dr[mCntrlrColumnList[i]] = mCntrlrStatusList[i] = status;
                    if (status != statusPrev) bResult = true;
                }
                else dr[mCntrlrColumnList[i]] = string.Empty;
            }
            dr["Description"] = sDesc;
            // A row is returned only if the named controller changed status; repeated up events or
            // repeated down events for a controller are dropped.
            return bResult ? dr : null;
        }

        /// <summary>
        /// Fills the controller-up count and alert for every row, and keeps mCntrlrStatusList as
        /// the running status for each controller.
        /// </summary>
        private void UpdateCntrlrsUp(DataTable dt)
        {
            mQuestionable = false;
            int iCntrlrsUp = 0;
            int iRow = 0;

            //Initial controller state.
            iCntrlrsUp = 0;
            for (int iCntrlrCol = 0; iCntrlrCol < mCntrlrNameList.Count; ++iCntrlrCol)
            {
                string sVal = (string)dt.Rows[iRow][mCntrlrColumnList[iCntrlrCol]];
                // A controller still Unknown in the first row had no events, so it is taken to be
                // up for the whole log.
                if (sVal == STATUS_UNKNOWN) { dt.Rows[iRow][mCntrlrColumnList[iCntrlrCol]] = sVal = STATUS_UP; }
                mCntrlrStatusList[iCntrlrCol] = sVal;
                if (sVal == STATUS_UP) ++iCntrlrsUp;
            }
            dt.Rows[iRow][COL_NUM_CNTRLRS_UP] = iCntrlrsUp;
            if (iCntrlrsUp > 2) mQuestionable = true;
            switch (iCntrlrsUp)
            {
                case 0: dt.Rows[iRow]["Alerts"] = ALERT_NO_CNTRLRS;
                    break;
                case 1:
                case 2: dt.Rows[iRow]["Alerts"] = string.Empty;
                    break;
                default: dt.Rows[iRow]["Alerts"] = ALERT_TOO_MANY_CNTRLRS;
                    break;
            }
            
            //Until the final state.
            for (iRow = 1; iRow < dt.Rows.Count - 1; ++iRow)
            {
                iCntrlrsUp = 0;
                for (int iCntrlrCol = 0; iCntrlrCol < mCntrlrNameList.Count; ++iCntrlrCol)
                {
                    string sVal = (string)dt.Rows[iRow][mCntrlrColumnList[iCntrlrCol]];
                    // An empty cell takes the controller's previous status; for example, if row 1
                    // marks controller a Down and leaves b empty after both were up, b counts as
                    // Up and the row's count is 1. The cell itself is left empty.
                    if (string.IsNullOrEmpty(sVal)) {sVal = mCntrlrStatusList[iCntrlrCol]; }
                    mCntrlrStatusList[iCntrlrCol] = sVal;
                    if (sVal == STATUS_UP) ++iCntrlrsUp;
                }
                dt.Rows[iRow][COL_NUM_CNTRLRS_UP] = iCntrlrsUp;
                if (iCntrlrsUp > 2) mQuestionable = true;
                switch (iCntrlrsUp)
                {
                    case 0: dt.Rows[iRow]["Alerts"] = ALERT_NO_CNTRLRS;
                        break;
                    case 1:
                    case 2: dt.Rows[iRow]["Alerts"] = string.Empty;
                        break;
                    default: dt.Rows[iRow]["Alerts"] = ALERT_TOO_MANY_CNTRLRS;
                        break;
                }
            }

            //Final controller state.
            iRow = dt.Rows.Count - 1;
            iCntrlrsUp = 0;
            for (int iCntrlrCol = 0; iCntrlrCol < mCntrlrNameList.Count; ++iCntrlrCol)
            {
                string sVal = mCntrlrStatusList[iCntrlrCol];
                // The final row gets each controller's last carried status, so it repeats the
                // state after the last event.
                dt.Rows[iRow][mCntrlrColumnList[iCntrlrCol]] = sVal;
                if (sVal == STATUS_UP) ++iCntrlrsUp;
            }
            dt.Rows[iRow][COL_NUM_CNTRLRS_UP] = iCntrlrsUp;
            if (iCntrlrsUp > 2) mQuestionable = true;
            switch (iCntrlrsUp)
            {
                case 0: dt.Rows[iRow]["Alerts"] = ALERT_NO_CNTRLRS;
                    break;
                case 1:
                case 2: dt.Rows[iRow]["Alerts"] = string.Empty;
                    break;
                default: dt.Rows[iRow]["Alerts"] = ALERT_TOO_MANY_CNTRLRS;
                    break;
            }
        }

        /// <summary>
        /// Splits the rows into runs that are either all "some controller up" or all "none up", and
        /// gives each run a duration.
        /// </summary>
        private void UpdateDurations(DataTable dt)
        {
            mTotalUpTime = new TimeSpan(0);
            mTotalDownTime = new TimeSpan(0);
            int iRow, iColVal, iEnd;
            bool bColUp, bColUpBeg, bColUpEnd;
            DateTime dtValBeg, dtValEnd;

            // Each pass starts a run at iRow and resumes at iEnd, the first row whose up or down
            // state differs.
            for (iRow = 0; iRow < dt.Rows.Count; iRow = iEnd)
            {
                iColVal = (int)dt.Rows[iRow][COL_NUM_CNTRLRS_UP];
                bColUp = bColUpBeg = (iColVal == 0) ? false : true;
                dtValBeg = dtValEnd = (DateTime)dt.Rows[iRow]["Date/Time"];
                for (iEnd = iRow + 1; iEnd < dt.Rows.Count; ++iEnd)
                {
                    iColVal = (int)dt.Rows[iEnd][COL_NUM_CNTRLRS_UP];
                    bColUpEnd = (iColVal == 0) ? false : true;
                    dtValEnd = (DateTime)dt.Rows[iEnd]["Date/Time"];
                    // dtValEnd keeps the time of the first differing row, so a run lasts until the
                    // next state change; if no change follows, it runs to the last row's time.
                    if (bColUpEnd != bColUpBeg) break;
                }
                TimeSpan tDiff = dtValEnd - dtValBeg;
                // The duration goes on the run's last row. For example, with rows at 0h (2 up), 1h
                // (1 up), 3h (0 up), 4h (2 up) and 6h (2 up): row 1 gets 3h up, row 2 gets 1h
                // down, and row 4 gets 2h up.
                dt.Rows[iEnd - 1][COL_DURATION] = tDiff;
                if (bColUp) mTotalUpTime += tDiff; else mTotalDownTime += tDiff;
            }
        }
    }//public class Uptime
}
