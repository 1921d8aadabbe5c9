/*
 * Scans enclosure records in shelf, slot, index and date/time order and reports each point where
 * two records read one after the other from the same shelf/slot are more than three hours apart.
 * Analyze reads the rows through one reader, builds a DataTable whose columns come from
 * ElmoColumns, and adds only the rows that show such a jump. GroupItems then merges group
 * timestamps that fall within two minutes of each other. DisplayResult sets the grid options and
 * SummaryReport writes the count; both read _dTable, so they run only after Analyze has created
 * it.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Text;


namespace NavAnalysis.Enclosure
{
    using System.Data.OleDb;

    internal class ElmoTimeChange : AnalysisReportBaseClass
	{
		public const string routineName = "Elmo Time Changes";
		public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Backend;

		#region Constructor
		public ElmoTimeChange()
		{
		}
		#endregion Constructor

		#region Properties
		public override string RoutineName
		{
			get { return routineName; }
		}

		public override Analysis.AnalysisCategory RoutineCategory
		{
			get { return Analysis.AnalysisCategory.Backend; }
		}
		#endregion Properties

		#region Methods
		/// <summary>
		/// Column layout of the result table: values run 0 to 6 in declaration order, so casting a
		/// member to int gives its position as created by CreateTableColumn.
		/// </summary>
		private enum ElmoColumns
		{
			[Description("Date Group")]
			Group = 0,
			[Description("Shelf/Slot")]
			ShelfSlot = 1,
			Event,
			Index,
			[Description("Date/Time")]
			DateTime,
			[Description("Time Change")]
			TimeChange,
			Direction			
		}
		#endregion Methods

		#region Fields
		/// <summary>
		/// Result table that Analyze adds to args.ds and that GroupItems, DisplayResult and
		/// SummaryReport read; it stays null on the no-events path.
		/// </summary>
		private DataTable _dTable = null;
		#endregion Fields
		#region Methods
		public override bool Analyze(ref AnalysisParameters args)
		{
			bool hasShelfColumn = false;

			#region Check enclosure table for Shelf column
			// Probes for a Shelf column with a one-row query; if the query fails the reader is
			// null and the flag stays false, which selects the ordering without shelf and slot.
			string sql = string.Format("SELECT TOP 1 [{0}] FROM {1}", "Shelf", args.enclosureTable);
			OleDbDataReader reader = args.dbHandle.DataReader(args.enclosureTable, sql);

			if (reader != null)
			{
				hasShelfColumn = reader.HasRows;
				reader.Close();
			}
			#endregion Check enclosure table for Shelf column

			sql = hasShelfColumn ?
                string.Format("SELECT * FROM [{0}] order by [Shelf], [Slot], [Index], [Date/Time]", args.enclosureTable)
                : string.Format("SELECT * FROM [{0}] order by [Index], [Date/Time]", args.enclosureTable);
            reader = args.dbHandle.DataReader(args.enclosureTable, sql);

			if (reader == null)
			{
				args.status = args.dbHandle.TxtStatus;
				return false;
			}

			string shelfIndex = "Unknown";
			string slotIndex = "Unknown";
			bool shelfColumnExists = EnclosureBypass.ColumnExists(reader, args.enclosureTable, "Shelf");

			if (!shelfColumnExists)
			{
				// Without a Shelf column every record shares one shelf and slot, so both are
				// passed by ref to replace the Unknown defaults.
				EnclosureBypass.VerifyShelfColumn(reader, args.enclosureTable, ref shelfIndex, ref slotIndex);
			}

			if (!reader.HasRows)
			{
				reader.Close();
				args.displayAsGrid = false;
				args.status = "Analysis completed successfully.";
				args.results = string.Format("{0} Summary:\r\n  No events found.\r\n", routineName);
				return true;
			}

			_dTable = args.ds.Tables.Add(routineName);
            CreateTableColumn();

			DataRow pDataRow = null;

			while (reader.Read())
			{
				DataRow dataRow = _dTable.NewRow();

				// Shelf is trimmed and padded to two digits, so shelf 3 and slot 5 give "03/5";
				// this text is the key used to compare neighbouring records.
				string shelf = shelfColumnExists ? reader["Shelf"].ToString().Trim().PadLeft(2, '0') : shelfIndex;
				object slot = shelfColumnExists ? reader["Slot"] : slotIndex;
				dataRow[(int)ElmoColumns.ShelfSlot] = string.Format("{0}/{1}", shelf, slot);
				dataRow[(int)ElmoColumns.DateTime] = reader["Date/Time"];
				dataRow[(int)ElmoColumns.Event] = reader["Event"];
				dataRow[(int)ElmoColumns.Index] = reader["Index"];

				// A record is only compared with the one read just before it, and only when both
				// share a shelf/slot, so no gap is measured across two slots.
				if (pDataRow != null && pDataRow != dataRow && (string)pDataRow[(int)ElmoColumns.ShelfSlot] == (string)dataRow[(int)ElmoColumns.ShelfSlot])
				{
					DateTime eDateTime = (DateTime)reader["Date/Time"];
					DateTime sDateTime = (DateTime)pDataRow[(int)ElmoColumns.DateTime];

					TimeSpan ts = eDateTime.Subtract(sDateTime);
					// Duration drops the sign for the threshold test while ts keeps it for the
					// arrow and direction. Example: previous 01:00 AM and current 05:30 AM give
					// 4.5 hours, so the cell reads "01:00 AM -> 05:30 AM (4.50 hrs.)" and
					// Direction is Forwards.
					TimeSpan ats = ts.Duration();

					if (ats.TotalHours > 3)
					{
						#region Populate Date/Time and Event Row
						dataRow[(int)ElmoColumns.TimeChange] = string.Format("{0} {1} {2} ({3:0.00} hrs.)"
							, sDateTime.ToString("hh:mm tt")
                            , ts.TotalHours < 0 ? "<-" : "->"
							, eDateTime.ToString("hh:mm tt")
							, ats.TotalHours);

						dataRow[(int)ElmoColumns.Direction] = ts.TotalHours < 0 ? "Backwards" : "Forwards";
						#endregion Populate Date/Time and Event Row

						// The group key is the time before the jump; GroupItems may later snap it
						// to an earlier nearby key.
						dataRow[(int)ElmoColumns.Group] = pDataRow[(int)ElmoColumns.DateTime];
						_dTable.Rows.Add(dataRow);

					}

				} //End of duplicate check

				// Every record, whether added or not, becomes the previous one, so each gap is
				// measured between adjacent records.
				pDataRow = dataRow;
			}
			reader.Close();

			GroupItems();

			DisplayResult(args);

			return true;
		}

		/// <summary>
		/// Walks the rows sorted by Date Group and rewrites each key less than two minutes from the
		/// current group start to that start; otherwise the row opens a new group. Example: keys
		/// 10:00, 10:01 and 10:03 become 10:00, 10:00 and 10:03. Select returns an array, so
		/// changing keys in the loop does not reorder it.
		/// </summary>
		private void GroupItems()
		{
			string enumKey = AnalysisHelpers.GetEnumDesc(ElmoColumns.Group);

			DataRow[] rows = _dTable.Select(null, enumKey, DataViewRowState.CurrentRows);

			if (rows.Length == 0)
			{
				return;
			}

			DateTime startDateTime = (DateTime)rows[0][enumKey];
			foreach (DataRow row in rows)
			{
			    var curDateTime = (DateTime)row[enumKey];

				if (startDateTime != curDateTime)
				{
					var timeDiff = curDateTime.Subtract(startDateTime);

					if (timeDiff.Duration().TotalMinutes < 2)
					{
						row[enumKey] = startDateTime;
					}
					else
					{
						startDateTime = (DateTime)row[enumKey];
					}
				}
			} //End of foreach (DataRow row in rows)

		} //End of function GroupItems

        /// <summary>
        /// Adds one column per ElmoColumns member in value order, typed DateTime for the two date
        /// columns, int for Index and string otherwise; the switch matches the header text
        /// GetEnumDesc returns.
        /// </summary>
        private void CreateTableColumn()
        {
            Array values = Enum.GetValues(typeof(ElmoColumns));
            for (int i = 0; i < values.Length; i++)
            {
                Type type = typeof(string);

                string columnName = AnalysisHelpers.GetEnumDesc((Enum)values.GetValue(i));

                switch (columnName)
                {
                    case "Index":
                        type = typeof(int);
                        break;
                    case "Date/Time":
                    case "Date Group":
                        type = typeof(DateTime);
                        break;
                }

                _dTable.Columns.Add(columnName, type);

            } //End of for (int i = 0; i < values.Length; i++)
        }


		private void DisplayResult(AnalysisParameters args)
		{
			#region Table Display options

			// Grid options are set only when at least one jump was found; with none, the summary
			// text alone carries the result.
			if (_dTable.Rows.Count > 0)
			{
				args.displayAsGrid = true;
				args.displayGridInGroupBy = true;
				args.displayGridGroupExpanded = true;
				args.displayGridGroupExpandLevel = 0;
				args.columnNamesForGrouping = new string[1];
				args.columnNamesForGrouping[0] = AnalysisHelpers.GetEnumDesc(ElmoColumns.Group);
				args.columnNameForCounting = "Index";
				args.columnNameForSorting = "Shelf/Slot";
			}

			args.ds.DataSetName = "Analysis: Elmo Time Changes";
			#endregion Table Display options

			SummaryReport(args);
		}


		private void SummaryReport(AnalysisParameters args)
		{
			args.status = "Analysis completed successfully.";

			StringBuilder builder = new StringBuilder();
			builder.AppendFormat("{0} Summary:\r\n", routineName);

			if (_dTable.Rows.Count == 0)
			{
				builder.AppendFormat("  No significant time change found.\r\n");
				args.results = builder.ToString();
				return;
			}

			builder.AppendFormat("  Total significant time change Found: {0}\r\n", _dTable.Rows.Count);

			args.results = builder.ToString();
		}

		#endregion Methods
	}
}
