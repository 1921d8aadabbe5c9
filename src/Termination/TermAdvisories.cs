/*
 * Looks up an advisory for each record of the termination table, then lists the records that have
 * one in a grid grouped by term code, followed by a short count summary. Analyze selects the fixed
 * Columns list and builds a results table with the same columns plus Advisory. Before each lookup
 * it normalizes the record's term code, location, model, firmware and baselevel, then passes them
 * to the advisory editor's FetchAdvisory. A record with a non-empty advisory is copied into the
 * results table and switches the grid display settings on.
 */
using System;
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;
using System.Text;
using NavAdvisories;

namespace NavAnalysis.Termination
{

    public class TermAdvisories : AnalysisReportBaseClass
    {
		public const string				routineName = "Term Advisories";
		public const Analysis.AnalysisCategory	routineCategory = Analysis.AnalysisCategory.System_Level;

        public const string reportColumnNameAdvisory = "Advisory";

        /// <summary>
        /// Returns false at once if the read fails, before any results table is added to args.ds;
        /// otherwise it returns true.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
        {
            DataSet myDS = new DataSet();
            var seqArray = new ArrayList();
            int advisoryCount = 0;
            var termAdvEditor = new NavTermAdvisoryEditorDlg();
            var strBld = new StringBuilder("SELECT ");
            foreach (string t in Columns) {
                // A comma goes in only after a previous bracketed name, so the text reads SELECT
                // [Term Code],[Location],...,[Seq #] FROM the termination table.
                if (strBld.ToString().EndsWith("]")) strBld.Append(',');
                strBld.AppendFormat("[{0}]", t);
            }
            strBld.AppendFormat(" FROM {0}", args.terminationTable);

            myDS.Clear();
            if (!args.dbHandle.DatasetFill(myDS, args.terminationTable, strBld.ToString()))
                return (false);

            args.ds.DataSetName = "Analysis: Term Advisories";
            DataTable results = args.ds.Tables.Add(routineName);
            // For display as grid, columns must be loaded before values for proper data type processing
            foreach (string t in Columns) {
                // Only Date/Time and Seq # are given their own types; every other column holds
                // text.
                if (t == "Date/Time") {
                    results.Columns.Add(t, typeof(DateTime));
                }
                else if (t == "Seq #") {
                    results.Columns.Add(t, typeof(int));
                }
                else {
                    results.Columns.Add(t, typeof(string));
                }
            }
            results.Columns.Add(reportColumnNameAdvisory, typeof(string));
            foreach (DataRow myR in myDS.Tables[args.terminationTable].Rows) {
                // The term code and location are lower-cased and the other text fields upper-cased
                // before the lookup.
                string tc = myR["Term Code"].ToString().Trim().ToLower();
                string loc = myR["Location"].ToString().Trim().ToLower();
                string mod = myR["Model"].ToString().Trim().ToUpper();
                string fw = myR["Firmware"].ToString().Trim().ToUpper();
                string bsl = myR["Baselevel"].ToString().Trim().ToUpper();
                DateTime dt = (DateTime)myR["Date/Time"];
                string seqnum = myR["Seq #"].ToString().Trim();
                // Keeps the leading hex digits after optional whitespace and 0x. For example, "
                // 0X1A2B-7" is trimmed and lower-cased to "0x1a2b-7" and then becomes "1a2b"; text
                // with no leading hex digit is kept unchanged.
                var exp1 = new Regex(@"^\s*(0x)?(?<hex>[0-9a-fA-F]+)");
                Match hexMatch1 = exp1.Match(tc);
                if (hexMatch1.Success) {
                    tc = hexMatch1.Groups["hex"].ToString();
                }
                var exp2 = new Regex(@"^\s*(0x)?(?<hex>[0-9a-fA-F]+)");
                Match hexMatch2 = exp2.Match(loc);
                if (hexMatch2.Success) {
                    loc = hexMatch2.Groups["hex"].ToString();
                }
                // The lookup and the results row both receive the normalized values, not the raw
                // columns.
                string fetchAdv = termAdvEditor.FetchAdvisory(tc, loc, mod, fw, bsl);
                if (!string.IsNullOrEmpty(fetchAdv)) {
                    // These grid settings are written only when at least one advisory is found; a
                    // run with none leaves them as they were.
                    args.displayAsGrid = true;
                    args.displayGridInGroupBy = true;
                    args.columnNameForCounting = "Seq #";
                    args.displayGridGroupExpanded = true;
                    args.displayGridGroupExpandLevel = -2;
                    args.columnNameForSorting = "Date/Time, Seq #";
                    args.columnNamesForGrouping = new string[1];
                    args.columnNamesForGrouping[0] = "Term Code";
                    args.buildSummaryOnly = false;
                    // A row is added only if its sequence number text is not already in seqArray.
                    if (!seqArray.Contains(seqnum)) {
                        DataRow newRow = results.NewRow();
                        newRow["Term Code"] = tc;
                        newRow["Date/Time"] = dt;
                        newRow["Location"] = loc;
                        newRow["Model"] = mod;
                        newRow["Firmware"] = fw;
                        newRow["Baselevel"] = bsl;
                        newRow["Seq #"] = seqnum;
                        newRow[reportColumnNameAdvisory] = fetchAdv;
                        results.Rows.Add(newRow);
                        advisoryCount++;
                    }
                }
            }

            // Note that here original strBld is recycled, so its contents are lost and overwritten
            strBld = new StringBuilder(500);
            strBld.AppendFormat("{0} Summary:\r\n", routineName);
            strBld.AppendFormat("  {0} record{1} analyzed.\r\n", myDS.Tables[0].Rows.Count,
                (myDS.Tables[0].Rows.Count > 1 ? "s" : ""));
            // Any count other than 1 uses "advisories", including 0.
            strBld.AppendFormat("  {0} advisor{1} found.\r\n", advisoryCount, (advisoryCount == 1 ? "y" : "ies"));
            args.results = strBld.ToString();
            args.status = "Analysis completed successfully.";
            // Replaces the earlier assignment, so the grid is shown only when at least one row was
            // added.
            args.displayAsGrid = (advisoryCount > 0);
            return true;
        }

        public override string RoutineName
        {
            get { return (routineName); }
        }

        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return (routineCategory); }
        }

        /// <summary>
        /// This order sets both the SELECT list and the column order of the results table.
        /// </summary>
        private readonly string[] Columns =
            {
                "Term Code", "Location", "Model", "Firmware", "Baselevel",
                "Date/Time", "Seq #"
            };
    }



}
