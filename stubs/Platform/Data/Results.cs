// Stand-in support for the platform's database layer: results read into memory (so that no connection stays open
// while the caller reads), handed out as IDataReader, DataTable or DynamicObjectCollection, with names matching
// ignoring case (spelled as in the SQL text) and values converted to the type the caller asks for.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Orm.DataEntity;
using Npgsql;

namespace Kingdee.BOS.App.Data
{
    /// <summary>
    /// ResultSet.Load copies every row of an Npgsql reader into object arrays and keeps each
    /// column's CLR type. When PostgreSQL returns a name in lower case, it takes the spelling that
    /// the SQL text uses. ToDataTable adds 1, 2 and so on to repeated names, while ToDynamicObjects
    /// keeps the first of any repeated name. ResultReader walks those rows as an IDataReader,
    /// starting before the first row. Its typed getters go through ValueConvert.To, which returns
    /// null for DBNull into reference or nullable types and throws for other value types.
    /// ValueConvert.ToText writes formattable parameter values with the invariant culture, booleans
    /// as 1 or 0 and enums as their numbers.
    /// </summary>
    internal sealed class ResultSet
    {
        public string[] Names;
        public Type[] Types;
        public List<object[]> Rows = new List<object[]>();

        public static ResultSet Load(NpgsqlDataReader reader, string sql)
        {
            ResultSet rs = new ResultSet();
            rs.Names = new string[reader.FieldCount];
            rs.Types = new Type[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
                rs.Names[i] = SqlSpelling(sql, reader.GetName(i));
                rs.Types[i] = reader.GetFieldType(i);
            }
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rs.Rows.Add(row);
            }
            return rs;
        }

        /// <summary>PostgreSQL folds unquoted names to lower case: give back the spelling the SQL text uses.</summary>
        private static string SqlSpelling(string sql, string name)
        {
            if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, "^[a-z_][a-z0-9_]*$")) return name;
            Match m = Regex.Match(sql, @"(?<![A-Za-z0-9_])" + name + @"(?![A-Za-z0-9_])", RegexOptions.IgnoreCase);
            return m.Success ? m.Value : name;
        }

        public int Ordinal(string name)
        {
            for (int i = 0; i < Names.Length; i++)
                if (string.Equals(Names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            throw new IndexOutOfRangeException("No column " + name + " in the result");
        }

        public DataTable ToDataTable(string tableName)
        {
            DataTable dt = new DataTable(tableName);
            for (int i = 0; i < Names.Length; i++)
            {
                string name = Names[i];
                for (int k = 1; dt.Columns.Contains(name); k++) name = Names[i] + k;
                dt.Columns.Add(name, Types[i]);
            }
            foreach (object[] row in Rows) dt.Rows.Add(row);
            dt.AcceptChanges();
            return dt;
        }

        public DynamicObjectCollection ToDynamicObjects()
        {
            DynamicObjectCollection list = new DynamicObjectCollection();
            foreach (object[] row in Rows)
            {
                DynamicObject o = new DynamicObject();
                for (int i = 0; i < Names.Length; i++)
                    if (!o.Contains(Names[i])) o[Names[i]] = row[i];
                list.Add(o);
            }
            return list;
        }
    }

    internal static class ValueConvert
    {
        public static T To<T>(object value) { return (T)To(value, typeof(T)); }

        public static object To(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                if (!type.IsValueType || Nullable.GetUnderlyingType(type) != null) return null;
                throw new InvalidCastException("NULL cannot be read as " + type.Name);
            }
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsInstanceOfType(value)) return value;
            if (t == typeof(string)) return Convert.ToString(value, CultureInfo.CurrentCulture);
            if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (t == typeof(bool) && value is string)
            {
                string b = ((string)value).Trim();
                return b == "1" || (b != "0" && bool.Parse(b));
            }
            if (t == typeof(Guid)) return Guid.Parse(value.ToString());
            if (value is string && t != typeof(char) && t != typeof(DateTime))
                return Convert.ChangeType(((string)value).Trim(), t, CultureInfo.InvariantCulture);
            if (value is string && t == typeof(DateTime)) return DateTime.Parse((string)value, CultureInfo.CurrentCulture);
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }

        /// <summary>The text of a parameter value, as PostgreSQL reads it for any column type.</summary>
        public static string ToText(object value)
        {
            if (value == null || value is DBNull) return null;
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? "1" : "0";
            if (value is Enum) return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            IFormattable f = value as IFormattable;
            return f != null ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }
    }

    /// <summary>An IDataReader over a result in memory; the getters convert to the asked type.</summary>
    internal sealed class ResultReader : IDataReader
    {
        private readonly ResultSet rs;
        private int index = -1;
        private bool closed;

        public ResultReader(ResultSet rs) { this.rs = rs; }

        private object Cell(int i)
        {
            if (index < 0 || index >= rs.Rows.Count) throw new InvalidOperationException("No current row");
            return rs.Rows[index][i];
        }

        public bool Read() { return !closed && ++index < rs.Rows.Count; }
        public bool NextResult() { return false; }
        public void Close() { closed = true; }
        public void Dispose() { closed = true; }
        public bool IsClosed { get { return closed; } }
        public int Depth { get { return 0; } }
        public int RecordsAffected { get { return -1; } }
        public int FieldCount { get { return rs.Names.Length; } }
        public object this[int i] { get { return Cell(i); } }
        public object this[string name] { get { return Cell(rs.Ordinal(name)); } }
        public string GetName(int i) { return rs.Names[i]; }
        public int GetOrdinal(string name) { return rs.Ordinal(name); }
        public Type GetFieldType(int i) { return rs.Types[i]; }
        public string GetDataTypeName(int i) { return rs.Types[i].Name; }
        public object GetValue(int i) { return Cell(i); }
        public int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++) values[i] = Cell(i);
            return n;
        }
        public bool IsDBNull(int i) { return Cell(i) is DBNull; }
        public DataTable GetSchemaTable() { throw new NotSupportedException(); }
        public IDataReader GetData(int i) { throw new NotSupportedException(); }
        public bool GetBoolean(int i) { return ValueConvert.To<bool>(Cell(i)); }
        public byte GetByte(int i) { return ValueConvert.To<byte>(Cell(i)); }
        public char GetChar(int i) { object v = Cell(i); return v is string ? ((string)v)[0] : ValueConvert.To<char>(v); }
        public Guid GetGuid(int i) { return ValueConvert.To<Guid>(Cell(i)); }
        public short GetInt16(int i) { return ValueConvert.To<short>(Cell(i)); }
        public int GetInt32(int i) { return ValueConvert.To<int>(Cell(i)); }
        public long GetInt64(int i) { return ValueConvert.To<long>(Cell(i)); }
        public float GetFloat(int i) { return ValueConvert.To<float>(Cell(i)); }
        public double GetDouble(int i) { return ValueConvert.To<double>(Cell(i)); }
        public decimal GetDecimal(int i) { return ValueConvert.To<decimal>(Cell(i)); }
        public DateTime GetDateTime(int i) { return ValueConvert.To<DateTime>(Cell(i)); }
        public string GetString(int i) { object v = Cell(i); return v is DBNull ? null : ValueConvert.To<string>(v); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length)
        {
            byte[] data = (byte[])Cell(i);
            if (buffer == null) return data.Length;
            int n = (int)Math.Max(0, Math.Min(length, data.Length - fieldOffset));
            Array.Copy(data, fieldOffset, buffer, bufferOffset, n);
            return n;
        }
        public long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length)
        {
            string data = GetString(i) ?? "";
            if (buffer == null) return data.Length;
            int n = (int)Math.Max(0, Math.Min(length, data.Length - fieldOffset));
            data.CopyTo((int)fieldOffset, buffer, bufferOffset, n);
            return n;
        }
    }
}
