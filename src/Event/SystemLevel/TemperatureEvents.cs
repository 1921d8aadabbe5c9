/*
 * Reports events whose code is one of a fixed list as a grid grouped by element, and writes a text
 * summary of event and temperature-alert counts. Analyze resets the counters, and
 * ProcessTemperatureEvents builds an IN query from TemperatureEventsList and turns each row into
 * an object array. DisplayTemperatureEvents loads those arrays into a DataTable in args.ds, and
 * SummaryReport writes args.results. The _summary struct is shared between these steps, so it is
 * reset first and read last.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Text;
using NavReader;

namespace NavAnalysis.Event.SystemLevel {
	public class TemperatureEvents : AnalysisReportBaseClass {
		public const string routineName = "Temperature Events";
		public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.System_Level;
		private const string columnElement = "Element";

		/// <summary>
		/// Header names in grid order; the row arrays in ProcessTemperatureEvents use the same
		/// indexes, so both must change together.
		/// </summary>
		private readonly string[] Columns = {"Element", "Event Code", "Date/Time", "Seq #", "Description", "Reason", "Alerts"};

		private Summary _summary;

		public override string RoutineName { get { return routineName; } }
		public override Analysis.AnalysisCategory RoutineCategory { get { return Analysis.AnalysisCategory.System_Level; } }

		#region Analyze
		public override bool Analyze(ref AnalysisParameters args) {
			// Reset on every call so counts from an earlier run on the same instance don't carry
			// over.
			_summary = new Summary(0);

			ArrayList valuesList = new ArrayList();
			if (!ProcessTemperatureEvents(args, valuesList)) {
				return false;
			}

			//// Execute the Display routine if there are any values
			if (_summary.recordCount == 0) {
				// With no rows the grid is turned off and only the text summary is shown.
				args.displayAsGrid = false;
			} else {
				DisplayTemperatureEvents(args, valuesList);
			}

			SummaryReport(args);
			return true;
		}
		#endregion

		#region ProcessTemperatureEvents
		// These are the Temperature Events that are read from the database.
		private readonly string[] TemperatureEventsList = {
			"090e3605", "090f2e05", "09160005", "09d63705", "09d73705",
			"0d5b8606", "0d5b8611", "0d5f8706", "0d5f8711",
			"0e1f0019", "0e202e19", "0e213619", "0e412e19", "0e42da19",
			"0e43db19", "0e45d519", "0e9f0019", "0ea02e19", "0ea13619",
		};

		private bool ProcessTemperatureEvents(AnalysisParameters args, IList valuesList) {
			StringBuilder queryStmt = new StringBuilder();
			queryStmt.Remove(0, queryStmt.Length);
			queryStmt.AppendFormat("Select * from {0} where [Event Code] in (", args.eventTable);
			int i;
			// Every code but the last gets a trailing comma and the last closes the list, e.g.
			// three codes give in ("a","b","c"); the list must hold at least one code or the final
			// index is -1.
			for (i = 0; i < TemperatureEventsList.Length - 1; i++) {
				queryStmt.AppendFormat("\"{0}\",", TemperatureEventsList[i]);
			}
			queryStmt.AppendFormat("\"{0}\") order by [Date/Time]", TemperatureEventsList[i]);

			OleDbDataReader teReader;
			// A null reader means the query failed; the handle's status text is passed back and
			// Analyze returns false without a summary.
			if ((teReader = args.dbHandle.DataReader(args.eventTable, queryStmt.ToString())) == null) {
				args.status = args.dbHandle.TxtStatus;
				return false;
			}

			while (teReader.Read()) {
				DateTime dt = (DateTime)teReader["Date/Time"];
				_summary.recordCount++;
				object[] row = new object[Columns.Length];
				// Rows without a Position are labelled by controller, cut to its first four
				// characters when longer than three, e.g. "Controller: abcd"; rows with one are
				// labelled by shelf.
				if (teReader["Position"].ToString().Trim() == string.Empty) {
					row[0] = (teReader["Controller"].ToString().Trim().Length > 3) ? "Controller: " + teReader["Controller"].ToString().Trim().Substring(0, 4) : "Controller: " + teReader["Controller"].ToString().Trim();
				} else {
					row[0] = "Shelf: " + teReader["Position"].ToString().Trim();
				}
				row[1] = teReader["Event Code"].ToString().Trim();
				row[2] = dt;
				row[3] = teReader["Seq #"].ToString().Trim();
				row[4] = AnalysisHelpers.NoEventDescription(teReader["Description"].ToString().Trim());
				row[5] = teReader["Reason"].ToString().Trim();
				row[6] = teReader["Alerts"].ToString().Trim();
				// Any non-empty Alerts text counts as one temperature alert.
				if ((string)row[6] != string.Empty) _summary.teAlerts++;
				valuesList.Add(row);
			}
			args.status = "Analysis completed successfully.";

			teReader.Close();
			return true;
		}
		#endregion

		#region DisplayTemperatureEvents
		private void DisplayTemperatureEvents(AnalysisParameters args, ArrayList values) {
			args.displayAsGrid = true;
			args.displayGridInGroupBy = true;
			args.columnNameForCounting = "Seq #";
			args.displayGridGroupExpanded = false;
			args.displayGridGroupExpandLevel = -1;
			args.columnNamesForGrouping = new string[1];
			args.columnNamesForGrouping[0] = columnElement;
			args.ds.DataSetName = "Analysis: Temperature Events";
			DataTable dt = args.ds.Tables.Add(routineName);

			for (int col = 0; col < Columns.Length; col++) {
				// Date/Time and Seq # get typed columns so they sort by value; every other column
				// is a string.
				Type type = (Columns[col] == "Date/Time") ? typeof(DateTime) : ((Columns[col] == "Seq #") ? typeof(int) : typeof(string));
				dt.Columns.Add(Columns[col], type);
			}

			foreach (object[] o in values) {
				dt.Rows.Add(o);
			}
		}
		#endregion

		#region SummaryReport
		private void SummaryReport(AnalysisParameters args) {
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0} Summary:\r\n", RoutineName);
			if (_summary.recordCount > 0) {
				// Pluralises by count: 1 gives "1 event found." and 3 gives "3 events found.".
				sb.AppendFormat("  {0} event{1}.\r\n", (_summary.recordCount == 0) ? "No" : _summary.recordCount.ToString(), (_summary.recordCount > 1) ? "s found" : " found");
				if (_summary.teAlerts > 0) {
					sb.AppendFormat("  {0} Temperature Alerts.\r\n", _summary.teAlerts);
				}
			} else {
				sb.AppendFormat("  No events found.\r\n");
			}

			args.results = sb.ToString();
		}
		#endregion

		/// <summary>
		/// Per-run counters filled while reading rows and read by SummaryReport.
		/// </summary>
		struct Summary {
			public int teAlerts;
			public int recordCount;
			public Summary(int defaultValue) {
				recordCount = teAlerts = defaultValue;
			}
		}
	}
}
