// Stand-in for LINQ to SQL (System.Data.Linq) on SQLite through Microsoft.Data.Sqlite. The
// connection string's "isostore:/" points into the isolated storage folder. Tables come from the
// [Table] and [Column] mappings (private fields too); a context hands out one object per row, so
// a reload gives back the objects already held; SubmitChanges inserts (reading the generated key
// back), deletes, and updates each tracked object whose columns changed, with a new version.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace System.Data.Linq.Mapping
{
    public enum AutoSync { Default, Always, Never, OnInsert, OnUpdate }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ColumnAttribute : Attribute
    {
        public bool IsPrimaryKey { get; set; }
        public bool IsDbGenerated { get; set; }
        public string DbType { get; set; }
        public bool CanBeNull { get; set; }
        public AutoSync AutoSync { get; set; }
        public bool IsVersion { get; set; }
    }
}

namespace System.Data.Linq
{
    public sealed class Binary : IEquatable<Binary>
    {
        private readonly byte[] bytes;

        public Binary(byte[] value) { bytes = (byte[])value.Clone(); }
        public byte[] ToArray() { return (byte[])bytes.Clone(); }
        public bool Equals(Binary other) { return other != null && bytes.SequenceEqual(other.bytes); }
        public override bool Equals(object obj) { return Equals(obj as Binary); }
        public override int GetHashCode() { return bytes.Length == 0 ? 0 : bytes[0]; }
    }

    public class DataContext : IDisposable
    {
        private readonly string file;
        private readonly List<ITable> tables = new List<ITable>();

        public DataContext(string fileOrConnection)
        {
            var source = fileOrConnection.Split(';').Select(p => p.Split(new[] { '=' }, 2))
                .First(p => p[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))[1].Trim();
            file = source.StartsWith("isostore:", StringComparison.OrdinalIgnoreCase)
                ? IsolatedStorageFile.Locate(IsolatedStorageFile.RootFolder, source.Substring("isostore:".Length))
                : source;
            foreach (var field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(Table<>))
                {
                    var table = (ITable)Activator.CreateInstance(field.FieldType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this }, null);
                    tables.Add(table);
                    field.SetValue(this, table);
                }
        }

        internal SqliteConnection Open()
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
            connection.Open();
            return connection;
        }

        public bool DatabaseExists() { return File.Exists(file); }

        public void CreateDatabase()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var connection = Open())
                foreach (var table in tables)
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = table.Map.CreateSql();
                        command.ExecuteNonQuery();
                    }
        }

        /// <summary>
        /// Deletes, updates and inserts run one after another on one connection with no
        /// transaction. An update matches its row by key alone. LINQ to SQL runs the whole submit
        /// in one transaction, puts the original version into an update's WHERE clause, and throws
        /// ChangeConflictException when that row has changed.
        /// </summary>
        public void SubmitChanges()
        {
            using (var connection = Open())
                foreach (var table in tables) table.Submit(connection);
        }

        /// <summary>
        /// Nothing is released, since every call opens and closes its own connection, and the
        /// context stays usable afterwards. A disposed LINQ to SQL DataContext throws
        /// ObjectDisposedException on later use.
        /// </summary>
        public void Dispose() { }
    }

    internal interface ITable
    {
        TableMap Map { get; }
        void Submit(SqliteConnection connection);
    }

    /// <summary>The columns of one mapped class.</summary>
    internal sealed class TableMap
    {
        public readonly string Name;
        public readonly List<MemberInfo> Columns = new List<MemberInfo>();
        public readonly MemberInfo Key;
        public readonly MemberInfo Version;

        public TableMap(Type type)
        {
            var table = type.GetCustomAttribute<TableAttribute>();
            Name = table.Name ?? type.Name;
            foreach (var m in type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var column = m.GetCustomAttribute<ColumnAttribute>();
                if (column == null) continue;
                Columns.Add(m);
                if (column.IsPrimaryKey) Key = m;
                if (column.IsVersion) Version = m;
            }
        }

        public static Type TypeOf(MemberInfo m)
        {
            return m is PropertyInfo ? ((PropertyInfo)m).PropertyType : ((FieldInfo)m).FieldType;
        }

        public static object Get(MemberInfo m, object o)
        {
            return m is PropertyInfo ? ((PropertyInfo)m).GetValue(o) : ((FieldInfo)m).GetValue(o);
        }

        public static void Set(MemberInfo m, object o, object value)
        {
            if (m is PropertyInfo) ((PropertyInfo)m).SetValue(o, value);
            else ((FieldInfo)m).SetValue(o, value);
        }

        public string CreateSql()
        {
            var columns = Columns.Select(m =>
            {
                var t = TypeOf(m);
                var c = m.GetCustomAttribute<ColumnAttribute>();
                // DbType and CanBeNull are not read here: the SQLite type comes only from the
                // member's .NET type, and no column gets NOT NULL. LINQ to SQL builds columns from
                // DbType and marks CanBeNull false columns NOT NULL.
                if (c.IsPrimaryKey && c.IsDbGenerated) return "[" + m.Name + "] INTEGER PRIMARY KEY AUTOINCREMENT";
                var sqlType = t == typeof(int) || t == typeof(long) || t == typeof(bool) ? "INTEGER"
                    : t == typeof(double) ? "REAL" : t == typeof(Binary) ? "BLOB" : "TEXT";
                return "[" + m.Name + "] " + sqlType + (c.IsPrimaryKey ? " PRIMARY KEY" : "");
            });
            return "CREATE TABLE [" + Name + "] (" + string.Join(", ", columns) + ")";
        }

        public static object ToDb(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is Binary) return ((Binary)value).ToArray();
            if (value is DateTime) return ((DateTime)value).ToString("O");
            return value;
        }

        public static object FromDb(object value, Type type)
        {
            if (value == null || value is DBNull) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(Binary)) return new Binary((byte[])value);
            if (type == typeof(DateTime)) return DateTime.Parse((string)value, null, Globalization.DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(value, type, Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class Table<TEntity> : IEnumerable<TEntity>, ITable where TEntity : class
    {
        private readonly DataContext context;
        private readonly TableMap map = new TableMap(typeof(TEntity));
        /// <summary>Each loaded or inserted object by key, with its column values as last stored.</summary>
        private readonly Dictionary<object, KeyValuePair<TEntity, object[]>> tracked = new Dictionary<object, KeyValuePair<TEntity, object[]>>();
        private readonly List<TEntity> inserts = new List<TEntity>();
        private readonly List<TEntity> deletes = new List<TEntity>();

        internal Table(DataContext context) { this.context = context; }

        TableMap ITable.Map { get { return map; } }

        public void InsertOnSubmit(TEntity entity) { inserts.Add(entity); }

        /// <summary>
        /// Any object is accepted, and deletes run before inserts, so a pending insert that is also
        /// deleted still gets inserted. LINQ to SQL throws for an object it does not track and
        /// cancels a deleted pending insert.
        /// </summary>
        public void DeleteOnSubmit(TEntity entity) { deletes.Add(entity); }

        object[] Values(TEntity entity)
        {
            return map.Columns.Select(m => TableMap.Get(m, entity)).ToArray();
        }

        public IEnumerator<TEntity> GetEnumerator()
        {
            var rows = new List<TEntity>();
            using (var connection = context.Open())
            using (var command = connection.CreateCommand())
            {
                // Table is only IEnumerable, so a LINQ query over it loads every row and filters
                // in memory. In LINQ to SQL, Table<T> is IQueryable and the query becomes SQL.
                command.CommandText = "SELECT * FROM [" + map.Name + "]";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var key = TableMap.FromDb(reader[map.Key.Name], TableMap.TypeOf(map.Key));
                        KeyValuePair<TEntity, object[]> held;
                        if (!tracked.TryGetValue(key, out held))
                        {
                            var entity = (TEntity)Activator.CreateInstance(typeof(TEntity));
                            foreach (var m in map.Columns)
                                TableMap.Set(m, entity, TableMap.FromDb(reader[m.Name], TableMap.TypeOf(m)));
                            held = new KeyValuePair<TEntity, object[]>(entity, Values(entity));
                            tracked[key] = held;
                        }
                        rows.Add(held.Key);
                    }
            }
            return rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        Binary NextVersion(object current)
        {
            var n = current == null ? 0 : BitConverter.ToInt64(((Binary)current).ToArray(), 0);
            return new Binary(BitConverter.GetBytes(n + 1));
        }

        void ITable.Submit(SqliteConnection connection)
        {
            foreach (var entity in deletes)
            {
                var key = TableMap.Get(map.Key, entity);
                Execute(connection, "DELETE FROM [" + map.Name + "] WHERE [" + map.Key.Name + "] = @key", new Dictionary<string, object> { { "@key", key } });
                tracked.Remove(key);
            }
            deletes.Clear();

            foreach (var pair in tracked.ToList())
            {
                var entity = pair.Value.Key;
                var now = Values(entity);
                var changed = Enumerable.Range(0, now.Length).Where(i => !Equals(now[i], pair.Value.Value[i])).ToList();
                if (changed.Count == 0) continue;
                // The stub computes the version itself, as a little-endian 64-bit counter plus
                // one. LINQ to SQL lets the database generate it.
                if (map.Version != null) TableMap.Set(map.Version, entity, NextVersion(TableMap.Get(map.Version, entity)));
                var parameters = map.Columns.Where(m => m != map.Key).ToDictionary(m => "@" + m.Name, m => TableMap.Get(m, entity));
                parameters["@key"] = pair.Key;
                Execute(connection, "UPDATE [" + map.Name + "] SET " + string.Join(", ", map.Columns.Where(m => m != map.Key).Select(m => "[" + m.Name + "] = @" + m.Name))
                    + " WHERE [" + map.Key.Name + "] = @key", parameters);
                tracked[pair.Key] = new KeyValuePair<TEntity, object[]>(entity, Values(entity));
            }

            foreach (var entity in inserts)
            {
                if (map.Version != null) TableMap.Set(map.Version, entity, NextVersion(null));
                var columns = map.Columns.Where(m => !m.GetCustomAttribute<ColumnAttribute>().IsDbGenerated).ToList();
                Execute(connection, "INSERT INTO [" + map.Name + "] (" + string.Join(", ", columns.Select(m => "[" + m.Name + "]")) + ") VALUES ("
                    + string.Join(", ", columns.Select(m => "@" + m.Name)) + ")", columns.ToDictionary(m => "@" + m.Name, m => TableMap.Get(m, entity)));
                if (map.Key.GetCustomAttribute<ColumnAttribute>().IsDbGenerated)
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT last_insert_rowid()";
                        TableMap.Set(map.Key, entity, TableMap.FromDb(command.ExecuteScalar(), TableMap.TypeOf(map.Key)));
                    }
                tracked[TableMap.Get(map.Key, entity)] = new KeyValuePair<TEntity, object[]>(entity, Values(entity));
            }
            inserts.Clear();
        }

        static void Execute(SqliteConnection connection, string sql, Dictionary<string, object> parameters)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var p in parameters) command.Parameters.AddWithValue(p.Key, TableMap.ToDb(p.Value));
                command.ExecuteNonQuery();
            }
        }
    }
}
