// STAND-IN: not the OLE DB Jet provider. The Jet engine behind System.Data.OleDb is Windows-only
// outside code, so this file replaces the few OleDb classes that NavDb calls and hands the work to
// SQLite through Mono.Data.Sqlite. It does what Jet does with the SQL that the analysis routines send:
// #date# literals, SELECT TOP n, case-insensitive text columns, Int32 integers, DateTime dates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>A workspace connection: "Provider=...;Data Source=&lt;file&gt;" opens that file with SQLite.</summary>
    public sealed class OleDbConnection : IDisposable
    {
        internal SqliteConnection Sqlite;

        /// <summary>
        /// Only the Data Source value is read; Provider and every other keyword are ignored,
        /// whereas the real OleDbConnection hands them to the named OLE DB provider.
        /// </summary>
        public OleDbConnection(string connectionString)
        {
            var m = Regex.Match(connectionString, @"Data Source=([^;]+)", RegexOptions.IgnoreCase);
            Sqlite = new SqliteConnection("Data Source=" + m.Groups[1].Value.Trim() + ";Version=3");
        }

        public void Open() { Sqlite.Open(); }

        public void Close() { Sqlite.Close(); }

        public void Dispose() { Sqlite.Dispose(); }
    }

    /// <summary>A statement in Jet SQL; parameters are positional ('?').</summary>
    public sealed class OleDbCommand : IDisposable
    {
        private readonly string _sql;
        private readonly OleDbConnection _connection;
        public readonly OleDbParameterCollection Parameters = new OleDbParameterCollection();

        public OleDbCommand(string sql, OleDbConnection connection)
        {
            _sql = sql;
            _connection = connection;
        }

        private SqliteCommand Prepare()
        {
            var cmd = _connection.Sqlite.CreateCommand();
            cmd.CommandText = JetSql.Translate(_sql);
            foreach (var value in Parameters.Values)
                cmd.Parameters.Add(new SqliteParameter { Value = JetSql.ToSqlite(value) });
            return cmd;
        }

        public int ExecuteNonQuery()
        {
            using (var cmd = Prepare()) return cmd.ExecuteNonQuery();
        }

        public OleDbDataReader ExecuteReader()
        {
            using (var cmd = Prepare())
            using (var reader = cmd.ExecuteReader())
                return new OleDbDataReader(reader);
        }

        /// <summary>
        /// Does nothing in this stub, while the real OleDbCommand.Dispose frees its resources; here
        /// the SqliteCommand behind each call is disposed by that call's using block.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class OleDbParameterCollection
    {
        internal readonly List<object> Values = new List<object>();

        /// <summary>
        /// The name is dropped and nothing is returned, while the real AddWithValue returns the
        /// OleDbParameter it creates; binding by position is as in OLE DB, which fills '?' markers
        /// in the order the parameters were added.
        /// </summary>
        public void AddWithValue(string name, object value) { Values.Add(value ?? DBNull.Value); }
    }

    /// <summary>Fills a DataSet table, named as asked, from a command's rows.</summary>
    public sealed class OleDbDataAdapter
    {
        private readonly OleDbCommand _command;

        public OleDbDataAdapter(OleDbCommand command) { _command = command; }

        /// <summary>
        /// The real Fill opens a closed connection itself and closes it again afterwards; this one
        /// does not, so the connection must already be open.
        /// </summary>
        public int Fill(DataSet ds, string tableName)
        {
            using (var reader = _command.ExecuteReader())
            {
                var table = ds.Tables.Contains(tableName) ? ds.Tables[tableName] : ds.Tables.Add(tableName);
                for (var i = 0; i < reader.FieldCount; i++)
                    if (!table.Columns.Contains(reader.GetName(i)))
                        table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                var count = 0;
                while (reader.Read())
                {
                    var row = table.NewRow();
                    for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.GetValue(i);
                    table.Rows.Add(row);
                    count++;
                }
                return count;
            }
        }
    }

    /// <summary>
    /// The rows of a query, read in full when the query runs, so any number of readers can be open
    /// at once. Values come back with Jet's types: Int32, Double, DateTime and String.
    /// </summary>
    public sealed class OleDbDataReader : DbDataReader
    {
        private readonly string[] _names;
        private readonly Type[] _types;
        private readonly List<object[]> _rows = new List<object[]>();
        private int _current = -1;
        private bool _closed;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            _names = new string[reader.FieldCount];
            _types = new Type[reader.FieldCount];
            for (var i = 0; i < _names.Length; i++)
            {
                _names[i] = reader.GetName(i);
                _types[i] = JetSql.TypeOfDeclared(reader.GetDataTypeName(i));
            }
            while (reader.Read())
            {
                var row = new object[_names.Length];
                for (var i = 0; i < row.Length; i++)
                {
                    object raw;
                    try { raw = reader.GetValue(i); }
                    catch (FormatException) { raw = reader.GetString(i); }
                    if (_types[i] == null && !(raw is DBNull)) _types[i] = JetSql.TypeOfValue(raw);
                    row[i] = raw;
                }
                _rows.Add(row);
            }
            for (var i = 0; i < _types.Length; i++)
            {
                if (_types[i] == null) _types[i] = typeof(string);
                foreach (var row in _rows) row[i] = JetSql.Coerce(row[i], _types[i]);
            }
        }

        /// <summary>
        /// Once Close has been called this returns false, whereas the real OleDbDataReader throws
        /// InvalidOperationException when Read is called on a closed reader.
        /// </summary>
        public override bool Read()
        {
            if (_closed || _current >= _rows.Count) return false;
            _current++;
            return _current < _rows.Count;
        }

        public override bool HasRows { get { return _rows.Count > 0; } }
        public override int FieldCount { get { return _names.Length; } }
        public override int Depth { get { return 0; } }
        public override bool IsClosed { get { return _closed; } }
        public override int RecordsAffected { get { return -1; } }
        public override void Close() { _closed = true; }
        public override bool NextResult() { return false; }

        public override string GetName(int ordinal) { return _names[ordinal]; }
        public override Type GetFieldType(int ordinal) { return _types[ordinal]; }
        public override string GetDataTypeName(int ordinal) { return _types[ordinal].Name; }

        public override int GetOrdinal(string name)
        {
            for (var i = 0; i < _names.Length; i++)
                if (String.Compare(_names[i], name, StringComparison.OrdinalIgnoreCase) == 0) return i;
            throw new IndexOutOfRangeException(name);
        }

        public override object GetValue(int ordinal)
        {
            if (_current < 0 || _current >= _rows.Count) throw new InvalidOperationException("No data exists for the row/column.");
            return _rows[_current][ordinal];
        }

        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

        public override int GetValues(object[] values)
        {
            var n = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }

        public override bool IsDBNull(int ordinal) { return GetValue(ordinal) is DBNull; }
        public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal)); }
        public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal)); }
        public override char GetChar(int ordinal) { return Convert.ToChar(GetValue(ordinal)); }
        public override DateTime GetDateTime(int ordinal) { return (DateTime)GetValue(ordinal); }
        public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal)); }
        public override double GetDouble(int ordinal) { return (double)GetValue(ordinal); }
        public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal)); }
        public override Guid GetGuid(int ordinal) { return new Guid(GetString(ordinal)); }
        public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal)); }
        public override int GetInt32(int ordinal) { return (int)GetValue(ordinal); }
        public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal)); }
        public override string GetString(int ordinal) { return (string)GetValue(ordinal); }

        /// <summary>
        /// Both byte and character streaming throw in this stub; the real reader supports GetBytes
        /// and GetChars on binary and text columns.
        /// </summary>
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            throw new NotSupportedException();
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            throw new NotSupportedException();
        }

        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }

        /// <summary>
        /// Only ColumnName, ColumnOrdinal and DataType are filled; the real schema table also
        /// carries columns such as ColumnSize, AllowDBNull and IsKey.
        /// </summary>
        public override DataTable GetSchemaTable()
        {
            var schema = new DataTable("SchemaTable");
            schema.Columns.Add("ColumnName", typeof(string));
            schema.Columns.Add("ColumnOrdinal", typeof(int));
            schema.Columns.Add("DataType", typeof(Type));
            for (var i = 0; i < _names.Length; i++) schema.Rows.Add(_names[i], i, _types[i]);
            return schema;
        }
    }

    /// <summary>Jet SQL to SQLite, and Jet's column types.</summary>
    internal static class JetSql
    {
        private static readonly Regex TopN = new Regex(@"^\s*SELECT\s+(DISTINCT\s+)?TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        private static readonly Regex CreateTable = new Regex(@"^\s*CREATE\s+TABLE\s+(\[[^\]]+\]|\S+)\s*\((.*)\)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ColumnDef = new Regex(@"^\s*(\[[^\]]+\]|[^\s\[]+)\s+(\w+)(.*)$", RegexOptions.Singleline);
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        public static string Translate(string sql)
        {
            var sb = new StringBuilder(sql.Length);
            for (var i = 0; i < sql.Length; i++)
            {
                var c = sql[i];
                var close = c == '[' ? ']' : (c == '\'' || c == '"') ? c : c == '#' ? '#' : '\0';
                var end = close == '\0' ? -1 : sql.IndexOf(close, i + 1);
                if (end < 0)
                {
                    sb.Append(c);
                    continue;
                }
                var token = sql.Substring(i, end - i + 1);
                DateTime date;
                if (c == '#' && TryParseDate(token.Substring(1, token.Length - 2), out date))
                    sb.Append('\'').Append(date.ToString(DateFormat, CultureInfo.InvariantCulture)).Append('\'');
                else if (c == '#')
                {
                    sb.Append(c);
                    continue;
                }
                else
                    sb.Append(token);
                i = end;
            }
            sql = sb.ToString();

            var top = TopN.Match(sql);
            // Jet's TOP n also returns any further rows tied with the nth row on the ORDER BY
            // columns; the LIMIT n written here stops at exactly n rows.
            if (top.Success)
                sql = "SELECT " + top.Groups[1].Value + sql.Substring(top.Length).TrimEnd(' ', ';', '\r', '\n') + " LIMIT " + top.Groups[2].Value;

            var create = CreateTable.Match(sql);
            if (create.Success)
            {
                var columns = new List<string>();
                foreach (var def in SplitTopLevel(create.Groups[2].Value))
                {
                    var m = ColumnDef.Match(def);
                    if (!m.Success)
                    {
                        columns.Add(def);
                        continue;
                    }
                    var type = m.Groups[2].Value.ToUpperInvariant();
                    if (type == "COUNTER" || type == "AUTOINCREMENT")
                        columns.Add(m.Groups[1].Value + " INTEGER PRIMARY KEY AUTOINCREMENT");
                    else if (TypeOfDeclared(type) == typeof(string))
                        columns.Add(def.TrimEnd() + " COLLATE NOCASE");
                    else
                        columns.Add(def);
                }
                sql = "CREATE TABLE " + create.Groups[1].Value + " (" + String.Join(",", columns) + ")";
            }
            return sql;
        }

        private static IEnumerable<string> SplitTopLevel(string text)
        {
            int depth = 0, start = 0;
            var inBracket = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '[') inBracket = true;
                else if (c == ']') inBracket = false;
                else if (!inBracket && c == '(') depth++;
                else if (!inBracket && c == ')') depth--;
                else if (!inBracket && depth == 0 && c == ',')
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return text.Substring(start);
        }

        private static bool TryParseDate(string text, out DateTime date)
        {
            // Jet reads a #...# literal month first, whatever the culture.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>A declared column type as Jet would return it; null when the type says nothing.</summary>
        public static Type TypeOfDeclared(string declared)
        {
            var t = (declared ?? String.Empty).ToUpperInvariant();
            if (t.Length == 0) return null;
            if (t.Contains("CHAR") || t.Contains("TEXT") || t.Contains("MEMO") || t.Contains("CLOB")) return typeof(string);
            if (t.Contains("DATE") || t.Contains("TIME")) return typeof(DateTime);
            if (t.Contains("INT") || t.Contains("LONG") || t.Contains("COUNTER") || t.Contains("AUTOINCREMENT") || t.Contains("BYTE") || t.Contains("SHORT")) return typeof(int);
            if (t.Contains("DOUBLE") || t.Contains("REAL") || t.Contains("FLOA") || t.Contains("SINGLE") || t.Contains("NUMERIC") || t.Contains("DECIMAL") || t.Contains("CURRENCY")) return typeof(double);
            return null;
        }

        public static Type TypeOfValue(object value)
        {
            if (value is long || value is int || value is short || value is byte) return typeof(int);
            if (value is double || value is float || value is decimal) return typeof(double);
            if (value is DateTime) return typeof(DateTime);
            return typeof(string);
        }

        public static object Coerce(object value, Type type)
        {
            if (value is DBNull || value == null) return DBNull.Value;
            if (type == typeof(DateTime))
            {
                if (value is DateTime) return value;
                DateTime date;
                return TryParseDate(Convert.ToString(value, CultureInfo.InvariantCulture), out date) ? (object)date : DBNull.Value;
            }
            if (type == typeof(string))
                return value is DateTime ? ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>A parameter value as stored: dates as text to the second, as Jet keeps them.</summary>
        public static object ToSqlite(object value)
        {
            return value is DateTime ? ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture) : value;
        }
    }
}
