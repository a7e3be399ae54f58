// Stand-in for the platform's database parameter and row types: SqlParam, KDDbType, SqlObject (namespace Kingdee.BOS),
// DynamicObject and DynamicObjectCollection (rows read through the database layer), IDataEntityType.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Kingdee.BOS
{
    public enum KDDbType
    {
        AnsiString, String, Boolean, DateTime, Decimal, Double, Int32, Int64, udt, udt_varchartable
    }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value)
        {
            Name = name;
            DbType = type;
            Value = value;
        }

        public string Name { get; set; }
        public KDDbType DbType { get; set; }
        public object Value { get; set; }
    }

    public class SqlObject
    {
        public SqlObject(string sql, List<SqlParam> param)
        {
            Sql = sql;
            Param = param ?? new List<SqlParam>();
        }

        public string Sql { get; set; }
        public List<SqlParam> Param { get; set; }
    }
}

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    /// <summary>Only passed as null by the code.</summary>
    public interface IDataEntityType { }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>One row: values by column name, ignoring case; SQL NULL reads as null. JSON: an object of its values.</summary>
    [Newtonsoft.Json.JsonConverter(typeof(DynamicObjectJsonConverter))]
    public partial class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string name]
        {
            get
            {
                object value;
                if (!values.TryGetValue(name, out value))
                    throw new KeyNotFoundException("No column " + name + " in the row");
                return value;
            }
            set { values[name] = value is DBNull ? null : value; }
        }

        public bool Contains(string name) { return values.ContainsKey(name); }

        internal IEnumerable<KeyValuePair<string, object>> Values { get { return values; } }
    }

    internal sealed class DynamicObjectJsonConverter : Newtonsoft.Json.JsonConverter
    {
        public override bool CanRead { get { return false; } }
        public override bool CanConvert(Type objectType) { return typeof(DynamicObject).IsAssignableFrom(objectType); }
        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (KeyValuePair<string, object> kv in ((DynamicObject)value).Values)
            {
                writer.WritePropertyName(kv.Key);
                serializer.Serialize(writer, kv.Value);
            }
            writer.WriteEndObject();
        }
    }

    public partial class DynamicObjectCollection : Collection<DynamicObject>
    {
    }
}
