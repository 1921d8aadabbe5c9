/*
 * Lists event-log rows whose Position ends in "-00" as a grid grouped by a "Shelf:" element label,
 * and writes a text summary of event and alert counts. Analyze resets the per-run counters.
 * ProcessDiskDriveEnclosureEvents reads the rows into object arrays and counts them as it goes.
 * DisplayDiskDriveEnclosureEvents loads those arrays into a DataTable in args.ds, and
 * SummaryReport writes args.results. The _summary struct is the shared state, so it is reset
 * before processing and read only after it.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using System.Data;
using System.Text;
using NavReader;

namespace NavAnalysis.Event.Backend {
	public class DiskDriveEnclosureEvents : AnalysisReportBaseClass {
		public const string routineName = "Disk Drive Enclosure Events";
		public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Backend;
		private const string columnElement = "Element";

		/// <summary>
		/// Header names in grid order; each row array built in ProcessDiskDriveEnclosureEvents uses
		/// the same indexes, so reordering this list means reordering the row assignments too.
		/// </summary>
		private readonly string[] Columns = {"Element", "Event Code", "Date/Time", "Controller", "Seq #", "Port", "Description", "Reason", "Alerts"};

		private Summary _summary;

		public override string RoutineName { get { return routineName; } }
		public override Analysis.AnalysisCategory RoutineCategory { get { return Analysis.AnalysisCategory.Backend; } }

		#region Analyze
		public override bool Analyze(ref AnalysisParameters args) {
			// Reset on every call so counts from an earlier run on the same instance don't carry
			// over.
			_summary = new Summary(0);

			ArrayList valuesList = new ArrayList();
			if (!ProcessDiskDriveEnclosureEvents(args, valuesList)) {
				return false;
			}

			//// Execute the Display routine if there are any values
			if (_summary.recordCount == 0) {
				// With no rows the grid is turned off and only the text summary is shown.
				args.displayAsGrid = false;
			} else {
				DisplayDiskDriveEnclosureEvents(args, valuesList);
			}

			SummaryReport(args);
			return true;
		}
		#endregion

		#region ProcessDiskDriveEnclosureEvents
		private bool ProcessDiskDriveEnclosureEvents(AnalysisParameters args, IList valuesList) {
			StringBuilder queryStmt = new StringBuilder();
			queryStmt.Remove(0, queryStmt.Length);
			// The % wildcard matches any Position ending in "-00"; ordering by ticks and then Seq
			// # keeps events with equal timestamps in sequence order.
			queryStmt.AppendFormat("SELECT * FROM {0} WHERE ([{1}] LIKE \"%-00\") ORDER BY [{2}] ASC, [{3}] ASC", args.eventTable, "Position", "Date/Time Ticks", "Seq #");
			OleDbDataReader deReader;
			// A null reader means the query failed; the handle's status text is passed back and
			// Analyze returns false without writing a summary.
			if ((deReader = args.dbHandle.DataReader(args.eventTable, queryStmt.ToString())) == null) {
				args.status = args.dbHandle.TxtStatus;
				return false;
			}

			while (deReader.Read()) {
				DateTime dt = (DateTime)deReader["Date/Time"];
				_summary.recordCount++;
				object[] row = new object[Columns.Length];
				row[0] = "Shelf: " + deReader["Position"].ToString().Trim();
				row[1] = deReader["Event Code"].ToString().Trim();
				row[2] = dt;
				row[3] = deReader["Controller"].ToString().Trim();
				row[4] = deReader["Seq #"].ToString().Trim();
				row[5] = deReader["Port"].ToString().Trim();
				row[6] = AnalysisHelpers.NoEventDescription(deReader["Description"].ToString().Trim());
				row[7] = deReader["Reason"].ToString().Trim();
				row[8] = deReader["Alerts"].ToString().Trim();
				// Any non-empty Alerts text counts as one alert for the summary.
				if ((string)row[8] != string.Empty) _summary.ddeeAlerts++;
				valuesList.Add(row);
			}
			args.status = "Analysis completed successfully.";

			deReader.Close();
			return true;
		}
		#endregion

		#region DisplayDiskDriveEnclosureEvents
		private void DisplayDiskDriveEnclosureEvents(AnalysisParameters args, ArrayList values) {
			args.displayAsGrid = true;
			args.displayGridInGroupBy = true;
			args.columnNameForCounting = "Seq #";
			args.displayGridGroupExpanded = false;
			args.displayGridGroupExpandLevel = -1;
			args.columnNamesForGrouping = new string[1];
			args.columnNamesForGrouping[0] = columnElement;
			args.ds.DataSetName = "Analysis: Disk Drive Enclosure Events";
			DataTable dt = args.ds.Tables.Add(routineName);

			for (int col = 0; col < Columns.Length; col++) {
				// Date/Time and Seq # get typed columns so the grid can sort them by value; every
				// other column is a string.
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
				if (_summary.ddeeAlerts > 0) {
					sb.AppendFormat("  {0} Alerts.\r\n", _summary.ddeeAlerts);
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
			public int ddeeAlerts;
			public int recordCount;
			public Summary(int defaultValue) {
				recordCount = ddeeAlerts = defaultValue;
			}
		}
	}
}
