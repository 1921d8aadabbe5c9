/*
 * Keeps one Jet OLE DB connection to the workspace file and sends all SQL through Command. When
 * the connection has been closed, Command reopens the last opened file. Table metadata lives in
 * the TOT table. TableSet replaces a record by deleting then inserting it. TableGet reads one
 * record by name through Find. TableRemove deletes only the TOT record, while TableDelete drops
 * only the data table. Public methods catch exceptions and report failure through their return
 * value and TxtStatus. The private helpers throw, leaving that handling to their callers.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.OleDb;
using System.IO;

namespace NavDbClassLibrary
{
    /// <summary>
    /// The workspace database: one file, opened through OLE DB, with its table of tables (TOT)
    /// holding one header record per registered table. Nothing here throws: a failed call
    /// returns false or null and leaves the reason in TxtStatus.
    /// </summary>
    public class NavDb
    {
        private const string TotTable = "TOT";
        /// <summary>
        /// The order matters: Find reads rows by index, TableGet maps indexes 1 to 9, and TableSet
        /// binds its positional values in this order.
        /// </summary>
        private const string TotColumns = "[TableName], [TableType], [Created], [OldestOfThread], [NewestOfThread], [CodeTag], [Links], [AdditionalData], [Description], [Description2]";

        /// <summary>
        /// Null whenever the workspace is closed; Command then reopens the file at _fileSpec.
        /// </summary>
        private OleDbConnection _connection;
        /// <summary>
        /// Empty until a connection first opens. Because Command reopens from this path, calls made
        /// before any successful WsOpen fail with "not found".
        /// </summary>
        private string _fileSpec = String.Empty;
        private string _txtStatus = String.Empty;

        /// <summary>Text of the last error or status.</summary>
        public string TxtStatus
        {
            get { return _txtStatus; }
        }

        /// <summary>Path of the workspace file; kept after WsClose so that later calls reopen it.</summary>
        public string FileSpec
        {
            get { return _fileSpec; }
        }

        /// <summary>
        /// Open a workspace file. An empty file is a new workspace: its TOT is created.
        /// </summary>
        public bool WsOpen(string workspaceFileSpec)
        {
            // Any earlier connection is closed first, so an instance holds at most one connection.
            WsClose();
            if (String.IsNullOrEmpty(workspaceFileSpec) || !File.Exists(workspaceFileSpec))
            {
                _txtStatus = String.Format("Workspace file not found: {0}", workspaceFileSpec);
                return false;
            }

            try
            {
                _connection = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + workspaceFileSpec);
                _connection.Open();
                // Set as soon as the connection opens, before the TOT check. A failure while
                // creating the TOT still leaves this path recorded.
                _fileSpec = workspaceFileSpec;
                // Exists treats any failure to query TOT as absence, and the table is then created
                // with the columns of TotColumns.
                if (!Exists(TotTable))
                {
                    Execute("CREATE TABLE [" + TotTable + "] ([TableName] TEXT(255), [TableType] TEXT(16), [Created] DATETIME, [OldestOfThread] DATETIME, [NewestOfThread] DATETIME, [CodeTag] TEXT(255), [Links] MEMO, [AdditionalData] MEMO, [Description] MEMO, [Description2] MEMO)");
                }
                _txtStatus = String.Empty;
                return true;
            }
            catch (Exception ex)
            {
                _txtStatus = String.Format("Workspace open failed: {0}", ex.Message);
                // Releases a connection that opened before the failure.
                WsClose();
                return false;
            }
        }

        /// <summary>Close the workspace; safe on a handle that is not open.</summary>
        public void WsClose()
        {
            if (_connection == null) return;
            _connection.Close();
            _connection.Dispose();
            _connection = null;
        }

        /// <summary>Run a SELECT; null on failure.</summary>
        public OleDbDataReader DataReader(string tableName, string sqlQuery)
        {
            try
            {
                // Only the command is disposed; the returned reader stays open and the caller must
                // Close it.
                using (var cmd = Command(sqlQuery)) return cmd.ExecuteReader();
            }
            catch (Exception ex)
            {
                _txtStatus = String.Format("Query on {0} failed: {1}", tableName, ex.Message);
                return null;
            }
        }

        /// <summary>Load a whole table, or the rows of a query, into ds as a table named tableName.</summary>
        public bool DatasetFill(DataSet ds, string tableName, string sqlQuery = null)
        {
            try
            {
                // Without a query the whole table is read; the rows land in ds under the name
                // tableName either way.
                using (var cmd = Command(sqlQuery ?? "SELECT * FROM [" + tableName + "]"))
                    new OleDbDataAdapter(cmd).Fill(ds, tableName);
                return true;
            }
            catch (Exception ex)
            {
                _txtStatus = String.Format("Fill from {0} failed: {1}", tableName, ex.Message);
                return false;
            }
        }

        /// <summary>Execute a statement that returns no rows.</summary>
        public bool SqlExecute(string sqlCommand)
        {
            try
            {
                Execute(sqlCommand);
                return true;
            }
            catch (Exception ex)
            {
                _txtStatus = String.Format("SQL failed: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>The names of the tables registered in TOT.</summary>
        public bool TableCollection(StringCollection tableNames)
        {
            // Names are appended to the caller's collection, which is not cleared first.
            var reader = DataReader(TotTable, "SELECT [TableName] FROM [" + TotTable + "]");
            if (reader == null) return false;
            while (reader.Read()) tableNames.Add(reader[0].ToString());
            reader.Close();
            return true;
        }

        /// <summary>True for a data table, or a TOT record, of that name.</summary>
        public bool TableExists(string tableName)
        {
            // The data table is probed first; only when that fails does Find run, which also sets
            // TxtStatus when no record exists.
            return Exists(tableName) || Find(tableName) != null;
        }

        /// <summary>Remove the table's TOT record.</summary>
        public bool TableRemove(string tableName)
        {
            try
            {
                // An affected-row count above zero means a record existed, and duplicates of the
                // name are all removed; zero affected rows means the name was not registered.
                if (Execute("DELETE FROM [" + TotTable + "] WHERE [TableName] = ?", tableName) > 0) return true;
                _txtStatus = String.Format("Table not registered: {0}", tableName);
            }
            catch (Exception ex)
            {
                _txtStatus = String.Format("Table remove failed: {0}", ex.Message);
            }
            return false;
        }

        /// <summary>Drop the data table itself.</summary>
        public bool TableDelete(string tableName)
        {
            return SqlExecute("DROP TABLE [" + tableName + "]");
        }

        /// <summary>Read a table's TOT record.</summary>
        public bool TableGet(string tableName, out string tableType, out DateTime created, out DateTime oldestOfThread,
                             out DateTime newestOfThread, out string codeTag, out string links, out string additionalData,
                             out string description, out string description2)
        {
            // With no record every output gets a default: "" for text, DateTime.MinValue for
            // dates. The method then returns false.
            var row = Find(tableName);
            tableType = Text(row, 1);
            created = Date(row, 2);
            oldestOfThread = Date(row, 3);
            newestOfThread = Date(row, 4);
            codeTag = Text(row, 5);
            links = Text(row, 6);
            additionalData = Text(row, 7);
            description = Text(row, 8);
            description2 = Text(row, 9);
            return row != null;
        }

        /// <summary>Read a table's TOT record, without its second description.</summary>
        public bool TableGet(string tableName, out string tableType, out DateTime created, out DateTime oldestOfThread,
                             out DateTime newestOfThread, out string codeTag, out string links, out string additionalData,
                             out string description)
        {
            string description2;
            return TableGet(tableName, out tableType, out created, out oldestOfThread, out newestOfThread, out codeTag,
                            out links, out additionalData, out description, out description2);
        }

        /// <summary>Insert or replace a table's TOT record.</summary>
        public bool TableSet(string tableName, string tableType, DateTime created, DateTime oldestOfThread, DateTime newestOfThread,
                             string codeTag, string links, string additionalData, string description, string description2)
        {
            try
            {
                // Deleting first keeps one record per name. The two statements run separately, so
                // when the insert fails the old record is already gone.
                Execute("DELETE FROM [" + TotTable + "] WHERE [TableName] = ?", tableName);
                Execute("INSERT INTO [" + TotTable + "] (" + TotColumns + ") VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        tableName, tableType, created, oldestOfThread, newestOfThread, codeTag, links, additionalData, description, description2);
                return true;
            }
            catch (Exception ex)
            {
                _txtStatus = String.Format("Table set failed: {0}", ex.Message);
                return false;
            }
        }

        private OleDbCommand Command(string sql, params object[] values)
        {
            // Reopens the last workspace when closed. If that fails, the thrown exception carries
            // the status text, and the public callers turn it into a false or null result.
            if (_connection == null && !WsOpen(_fileSpec)) throw new InvalidOperationException(_txtStatus);
            var cmd = new OleDbCommand(sql, _connection);
            // OLE DB parameters are positional: each "?" takes the next value in order, and the
            // name given here is not used to match them.
            foreach (var value in values) cmd.Parameters.AddWithValue("?", value);
            return cmd;
        }

        private int Execute(string sql, params object[] values)
        {
            // Returns the number of rows affected, which TableRemove uses to tell a missing
            // record.
            using (var cmd = Command(sql, values)) return cmd.ExecuteNonQuery();
        }

        private bool Exists(string tableName)
        {
            try
            {
                // "WHERE 1 = 0" returns no rows, so this only tests whether the table can be
                // queried.
                using (var cmd = Command("SELECT * FROM [" + tableName + "] WHERE 1 = 0")) cmd.ExecuteReader().Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private object[] Find(string tableName)
        {
            try
            {
                // When a name is registered more than once, only the first record read is used.
                using (var cmd = Command("SELECT " + TotColumns + " FROM [" + TotTable + "] WHERE [TableName] = ?", tableName))
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        _txtStatus = String.Format("Table not registered: {0}", tableName);
                        return null;
                    }
                    // The array has one slot per column of TotColumns, in that order: TableName is
                    // 0 and Description2 is 9.
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    return row;
                }
            }
            catch (Exception ex)
            {
                _txtStatus = String.Format("TOT read failed: {0}", ex.Message);
                return null;
            }
        }

        private static string Text(object[] row, int i)
        {
            // A missing record or a DBNull field reads as "".
            return row == null || row[i] is DBNull ? String.Empty : row[i].ToString();
        }

        private static DateTime Date(object[] row, int i)
        {
            // A missing record or a DBNull field reads as DateTime.MinValue.
            return row == null || row[i] is DBNull ? DateTime.MinValue : (DateTime)row[i];
        }
    }
}
