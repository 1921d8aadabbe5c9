using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace NavDbClassLibrary
{
    /// <summary>
    /// Builds the CREATE TABLE and INSERT text that NavDb.SqlExecute takes. Column names are
    /// bracketed; each INSERT value is written as a Jet literal of the type its column was given.
    /// </summary>
    public class SqlCommandBuilder
    {
        private readonly StringBuilder _statement = new StringBuilder();
        private readonly StringBuilder _columns = new StringBuilder();
        private readonly StringBuilder _values = new StringBuilder();
        private readonly Hashtable _columnTypes = new Hashtable();

        /// <summary>Append raw SQL text.</summary>
        public void Append(string text)
        {
            _statement.Append(text);
        }

        /// <summary>Add a column definition for CREATE TABLE.</summary>
        public void AddTypedParam(string columnName, string columnType)
        {
            _columnTypes[columnName] = columnType;
            Separate(_columns).AppendFormat("[{0}] {1}", columnName, columnType);
        }

        /// <summary>Add a column and its value for INSERT.</summary>
        public void AddParam(string columnName, string value)
        {
            Separate(_columns).AppendFormat("[{0}]", columnName);
            Separate(_values).Append(Literal((_columnTypes[columnName] ?? "TEXT").ToString(), value));
        }

        /// <summary>Clear the statement; the column types stay for the INSERTs that follow.</summary>
        public void Initialize()
        {
            _statement.Length = 0;
            _columns.Length = 0;
            _values.Length = 0;
        }

        public override string ToString()
        {
            if (_columns.Length == 0) return _statement.ToString();
            return _values.Length == 0
                ? String.Format("{0} ({1})", _statement, _columns)
                : String.Format("{0} ({1}) VALUES ({2})", _statement, _columns, _values);
        }

        private static StringBuilder Separate(StringBuilder sb)
        {
            return sb.Length > 0 ? sb.Append(", ") : sb;
        }

        private static string Literal(string columnType, string value)
        {
            switch (columnType)
            {
                case "DATETIME":
                    return "#" + DateTime.Parse(value, CultureInfo.CurrentCulture).ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) + "#";
                case "INT":
                    return Int32.Parse(value, CultureInfo.CurrentCulture).ToString(CultureInfo.InvariantCulture);
                case "DOUBLE":
                    return Double.Parse(value, CultureInfo.CurrentCulture).ToString("R", CultureInfo.InvariantCulture);
                default:
                    return "'" + value.Replace("'", "''") + "'";
            }
        }
    }
}
