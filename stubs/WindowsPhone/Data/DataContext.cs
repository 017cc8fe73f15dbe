// Stand-in for System.Data.Linq.DataContext (LINQ to SQL over the phone's SQL Server CE database). The database is
// one JSON file in isolated storage at the "isostore:/X.sdf" path of the connection string; it holds the schema
// version and, per table, its columns, its last identity value and its rows.
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Data.SqlServerCe;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.Data.Linq
{
    public class DataContext : IDisposable
    {
        // Bumped on every write of a file, so another context on the same file reloads it.
        private static readonly Dictionary<string, long> s_generations = new Dictionary<string, long>();

        internal readonly object m_sync = new object();

        private readonly string m_path;

        private readonly Dictionary<Type, ITableState> m_tables = new Dictionary<Type, ITableState>();

        private JsonObject m_root;

        private DateTimeOffset m_stamp;

        private long m_generation;

        public DataContext(string fileOrConnection)
        {
            m_path = ParsePath(fileOrConnection);

            // Like LINQ to SQL, the derived context's public Table<T> fields are filled in.
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(Table<>))
                {
                    field.SetValue(this, GetTable(field.FieldType.GetGenericArguments()[0]));
                }
            }
        }

        public Table<TEntity> GetTable<TEntity>() where TEntity : class
        {
            return (Table<TEntity>)GetTable(typeof(TEntity));
        }

        public bool DatabaseExists()
        {
            lock (m_sync)
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    return store.FileExists(m_path);
                }
            }
        }

        /// <summary>
        /// Creates the database with every table of this context, at schema version 0.
        /// </summary>
        public void CreateDatabase()
        {
            lock (m_sync)
            {
                if (DatabaseExists())
                {
                    throw new SqlCeException("The database file already exists. [ Data Source = " + m_path + " ]");
                }
                JsonObject tables = new JsonObject();
                foreach (ITableState table in m_tables.Values)
                {
                    tables[table.Meta.Name] = table.Meta.NewTable();
                }
                m_root = new JsonObject { ["Version"] = 0, ["Tables"] = tables };
                Save();
            }
        }

        public void DeleteDatabase()
        {
            lock (m_sync)
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (store.FileExists(m_path))
                    {
                        store.DeleteFile(m_path);
                    }
                }
                m_root = null;
                Bump();
                ClearTracking();
            }
        }

        /// <summary>
        /// Writes the edits of the queried objects, the deletes and the inserts in one step; identity columns get
        /// their values here.
        /// </summary>
        public void SubmitChanges()
        {
            lock (m_sync)
            {
                List<ITableState> tables = m_tables.Values.Where(t => t.HasWork).ToList();
                if (tables.Count == 0)
                {
                    return;
                }
                JsonObject root = LoadExisting();
                foreach (ITableState table in tables)
                {
                    table.Meta.Find(root);
                }
                bool changed = false;
                foreach (ITableState table in tables)
                {
                    changed |= table.Apply(table.Meta.Find(root));
                }
                if (changed)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Dispose only drops the tracked entity state here, so the context stays usable
        /// afterwards; in LINQ to SQL a disposed DataContext makes later calls throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (m_sync)
            {
                ClearTracking();
            }
        }

        #region Storage

        internal object GetTable(Type entityType)
        {
            lock (m_sync)
            {
                ITableState table;
                if (!m_tables.TryGetValue(entityType, out table))
                {
                    table = (ITableState)Activator.CreateInstance(typeof(Table<>).MakeGenericType(entityType),
                        BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { this }, null);
                    m_tables[entityType] = table;
                }
                return table;
            }
        }

        /// <summary>
        /// The stored database, read again when the file changed; null when there is no file.
        /// </summary>
        internal JsonObject Load()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(m_path))
                {
                    m_root = null;
                    return null;
                }
                DateTimeOffset stamp = store.GetLastWriteTime(m_path);
                long generation;
                lock (s_generations)
                {
                    s_generations.TryGetValue(m_path, out generation);
                }
                if (m_root == null || stamp != m_stamp || generation != m_generation)
                {
                    using (Stream stream = store.OpenFile(m_path, FileMode.Open, FileAccess.Read))
                    {
                        m_root = JsonNode.Parse(stream).AsObject();
                    }
                    m_stamp = stamp;
                    m_generation = generation;
                }
                return m_root;
            }
        }

        internal JsonObject LoadExisting()
        {
            JsonObject root = Load();
            if (root == null)
            {
                throw new SqlCeException("The database file cannot be found. Check the path to the database. [ Data Source = " + m_path + " ]");
            }
            return root;
        }

        internal void Save(JsonObject root = null)
        {
            if (root != null)
            {
                m_root = root;
            }
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                string folder = Path.GetDirectoryName(m_path);
                if (!string.IsNullOrEmpty(folder))
                {
                    store.CreateDirectory(folder);
                }
                using (Stream stream = store.OpenFile(m_path, FileMode.Create, FileAccess.Write))
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
                {
                    m_root.WriteTo(writer);
                }
                m_stamp = store.GetLastWriteTime(m_path);
            }
            m_generation = Bump();
        }

        private long Bump()
        {
            lock (s_generations)
            {
                long generation;
                s_generations.TryGetValue(m_path, out generation);
                s_generations[m_path] = ++generation;
                return generation;
            }
        }

        private void ClearTracking()
        {
            foreach (ITableState table in m_tables.Values)
            {
                table.Clear();
            }
        }

        private static string ParsePath(string connection)
        {
            string path = connection;
            foreach (string part in connection.Split(';'))
            {
                string[] pair = part.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                {
                    path = pair[1].Trim().Trim('\'', '"');
                }
            }
            if (path.StartsWith("isostore:", StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring("isostore:".Length);
            }
            return path.TrimStart('/', '\\');
        }

        #endregion
    }

    /// <summary>
    /// What the context needs of each of its tables.
    /// </summary>
    internal interface ITableState
    {
        MetaTable Meta { get; }

        bool HasWork { get; }

        bool Apply(JsonObject table);

        void Clear();
    }

    /// <summary>
    /// The mapping of an entity class: its table name and its [Column] members.
    /// </summary>
    internal sealed class MetaTable
    {
        private static readonly Dictionary<Type, MetaTable> s_cache = new Dictionary<Type, MetaTable>();

        public string Name;

        public List<MetaColumn> Columns = new List<MetaColumn>();

        public List<MetaColumn> Keys;

        public static MetaTable Get(Type type)
        {
            lock (s_cache)
            {
                MetaTable meta;
                if (!s_cache.TryGetValue(type, out meta))
                {
                    if (type.GetCustomAttribute<TableAttribute>() == null)
                    {
                        throw new InvalidOperationException("The type '" + type.FullName + "' is not mapped as a Table.");
                    }
                    // The stored table name is always the class name, and TableAttribute.Name is
                    // ignored, whereas LINQ to SQL uses TableAttribute.Name when it is set.
                    meta = new MetaTable { Name = type.Name };
                    foreach (MemberInfo member in type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        ColumnAttribute column = member.GetCustomAttribute<ColumnAttribute>(true);
                        if (column != null && (member is FieldInfo || member is PropertyInfo))
                        {
                            meta.Columns.Add(new MetaColumn(member, column));
                        }
                    }
                    meta.Keys = meta.Columns.Where(c => c.Attribute.IsPrimaryKey).ToList();
                    // With no [Column(IsPrimaryKey = true)] member, every column together serves
                    // as the row key here. LINQ to SQL instead treats such an entity as read-only,
                    // and inserts, updates and deletes of it fail at SubmitChanges.
                    if (meta.Keys.Count == 0)
                    {
                        meta.Keys = meta.Columns;
                    }
                    s_cache[type] = meta;
                }
                return meta;
            }
        }

        public MetaColumn Column(string name)
        {
            return Columns.FirstOrDefault(c => c.Name == name);
        }

        public JsonObject NewTable()
        {
            return new JsonObject
            {
                ["Columns"] = new JsonArray(Columns.Select(c => (JsonNode)c.Name).ToArray()),
                ["Identity"] = 0L,
                ["Rows"] = new JsonArray()
            };
        }

        /// <summary>
        /// This table in the stored database; SQL CE's errors when it or one of its columns is missing.
        /// </summary>
        public JsonObject Find(JsonObject root)
        {
            JsonNode table;
            if (!root["Tables"].AsObject().TryGetPropertyValue(Name, out table))
            {
                throw new SqlCeException("The specified table does not exist. [ " + Name + " ]");
            }
            HashSet<string> stored = new HashSet<string>(table["Columns"].AsArray().Select(c => c.GetValue<string>()));
            foreach (MetaColumn column in Columns)
            {
                if (!stored.Contains(column.Name))
                {
                    throw new SqlCeException("The column name is not valid. [ Node name (if any) = t0,Column name = " + column.Name + " ]");
                }
            }
            return table.AsObject();
        }

        public string RowKey(JsonObject row)
        {
            return string.Join("\u0001", Keys.Select(k => row[k.Name] == null ? "null" : row[k.Name].ToJsonString()));
        }

        public string EntityKey(object entity)
        {
            return string.Join("\u0001", Keys.Select(k => k.Read(entity) == null ? "null" : k.Read(entity).ToJsonString()));
        }
    }

    internal sealed class MetaColumn
    {
        public readonly string Name;

        public readonly Type Type;

        public readonly ColumnAttribute Attribute;

        private readonly MemberInfo m_member;

        public MetaColumn(MemberInfo member, ColumnAttribute attribute)
        {
            m_member = member;
            // The column is always named after the field or property, and ColumnAttribute.Name is
            // ignored; LINQ to SQL maps to ColumnAttribute.Name when it is given.
            Name = member.Name;
            Attribute = attribute;
            Type = member is FieldInfo ? ((FieldInfo)member).FieldType : ((PropertyInfo)member).PropertyType;
        }

        public JsonNode Read(object entity)
        {
            object value = m_member is FieldInfo ? ((FieldInfo)m_member).GetValue(entity) : ((PropertyInfo)m_member).GetValue(entity);
            return JsonSerializer.SerializeToNode(value, Type);
        }

        public void Write(object entity, JsonNode node)
        {
            object value = node == null ? (Type.IsValueType ? Activator.CreateInstance(Type) : null) : node.Deserialize(Type);
            if (m_member is FieldInfo)
            {
                ((FieldInfo)m_member).SetValue(entity, value);
            }
            else
            {
                ((PropertyInfo)m_member).SetValue(entity, value);
            }
        }

        /// <summary>
        /// The value a new column gets in the rows already stored.
        /// </summary>
        public JsonNode Default()
        {
            return JsonSerializer.SerializeToNode(Type.IsValueType ? Activator.CreateInstance(Type) : null, Type);
        }
    }
}
