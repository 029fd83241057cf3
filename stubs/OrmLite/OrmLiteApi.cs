// Stands in for ServiceStack.OrmLite's IDbConnection extensions (not served): the table, read, insert and update calls Database makes.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using ServiceStack.DataAnnotations;

namespace ServiceStack.OrmLite
{
    public static class OrmLiteApi
    {
        #region Methods
        public static void CreateTableIfNotExists<T>(this IDbConnection db)
        {
            var key = PrimaryKey(typeof(T));
            var columns = Columns(typeof(T)).Select(p => p == key
                ? $"\"{p.Name}\" INTEGER PRIMARY KEY AUTOINCREMENT"
                : $"\"{p.Name}\" {(IsInteger(p.PropertyType) ? "INTEGER" : "TEXT")}");

            Execute(db, $"CREATE TABLE IF NOT EXISTS \"{typeof(T).Name}\" ({string.Join(", ", columns)})");
        }

        public static List<T> Select<T>(this IDbConnection db) where T : new()
            => Read<T>(db, $"SELECT * FROM \"{typeof(T).Name}\"");

        public static T SingleById<T>(this IDbConnection db, object id) where T : new()
            => Read<T>(db, $"SELECT * FROM \"{typeof(T).Name}\" WHERE \"{PrimaryKey(typeof(T)).Name}\" = @id", ("id", id)).FirstOrDefault();

        public static long Insert<T>(this IDbConnection db, T obj, bool selectIdentity = false)
        {
            var columns = Columns(typeof(T)).Where(p => !p.IsDefined(typeof(AutoIncrementAttribute), true)).ToArray();
            var sql = $"INSERT INTO \"{typeof(T).Name}\" ({string.Join(", ", columns.Select(p => $"\"{p.Name}\""))}) " +
                      $"VALUES ({string.Join(", ", columns.Select(p => "@" + p.Name))})";

            long rows = Execute(db, sql, columns.Select(p => (p.Name, p.GetValue(obj))).ToArray());

            if (!selectIdentity)
                return rows;

            using (var command = db.CreateCommand())
            {
                command.CommandText = "SELECT last_insert_rowid()";
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        public static int UpdateOnly<T>(this IDbConnection db, T obj, Expression<Func<T, object>> onlyFields, Expression<Func<T, bool>> where) where T : new()
        {
            var body = onlyFields.Body is UnaryExpression convert ? convert.Operand : onlyFields.Body;
            var fields = body is NewExpression members
                ? members.Arguments.Cast<MemberExpression>().Select(x => x.Member.Name).ToArray()
                : new[] { ((MemberExpression)body).Member.Name };

            var key = PrimaryKey(typeof(T));
            var sql = $"UPDATE \"{typeof(T).Name}\" SET {string.Join(", ", fields.Select(x => $"\"{x}\" = @{x}"))} WHERE \"{key.Name}\" = @key";
            var values = fields.Select(x => (x, typeof(T).GetProperty(x).GetValue(obj))).ToList();

            var rows = 0;
            foreach (var row in Select<T>(db).Where(where.Compile()))
                rows += Execute(db, sql, values.Concat(new[] { ("key", key.GetValue(row)) }).ToArray());

            return rows;
        }
        #endregion

        #region Mapping
        private static PropertyInfo[] Columns(Type type)
            => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && !p.IsDefined(typeof(IgnoreAttribute), true))
                .ToArray();

        private static PropertyInfo PrimaryKey(Type type)
            => Columns(type).FirstOrDefault(p => p.IsDefined(typeof(AutoIncrementAttribute), true)) ?? type.GetProperty("Id");

        private static bool IsInteger(Type type)
            => type == typeof(long) || type == typeof(int) || type == typeof(short) || type == typeof(byte) || type == typeof(bool);

        private static object ToDb(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case string text: return text;
                case Enum item: return item.ToString();
                case DateTime date: return date.ToString("o", CultureInfo.InvariantCulture);
                case object number when IsInteger(number.GetType()): return Convert.ToInt64(number);
                default: return JsonConvert.SerializeObject(value, new DecimalConverter());
            }
        }

        private static object FromDb(object value, Type type)
        {
            if (value == null || value is DBNull) return null;
            if (type == typeof(string)) return value;
            if (type.IsEnum) return Enum.Parse(type, (string)value);
            if (type == typeof(DateTime)) return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (IsInteger(type)) return Convert.ChangeType(value, type);
            return JsonConvert.DeserializeObject((string)value, type);
        }

        /// <summary>Writes decimals as they are (100 stays 100, not 100.0), so that they read back whole.</summary>
        private class DecimalConverter : JsonConverter
        {
            public override bool CanRead => false;
            public override bool CanConvert(Type type) => type == typeof(decimal);
            public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer) => throw new NotSupportedException();
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
                => writer.WriteRawValue(((decimal)value).ToString(CultureInfo.InvariantCulture));
        }
        #endregion

        #region Commands
        private static int Execute(IDbConnection db, string sql, params (string Name, object Value)[] parameters)
        {
            using (var command = Command(db, sql, parameters))
                return command.ExecuteNonQuery();
        }

        private static List<T> Read<T>(IDbConnection db, string sql, params (string Name, object Value)[] parameters) where T : new()
        {
            var rows = new List<T>();

            using (var command = Command(db, sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new T();
                    foreach (var column in Columns(typeof(T)))
                    {
                        var value = FromDb(reader.GetValue(reader.GetOrdinal(column.Name)), column.PropertyType);
                        if (value != null) column.SetValue(row, value);
                    }
                    rows.Add(row);
                }
            }

            return rows;
        }

        private static IDbCommand Command(IDbConnection db, string sql, (string Name, object Value)[] parameters)
        {
            var command = db.CreateCommand();
            command.CommandText = sql;

            foreach (var (name, value) in parameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@" + name;
                parameter.Value = ToDb(value);
                command.Parameters.Add(parameter);
            }

            return command;
        }
        #endregion
    }
}
