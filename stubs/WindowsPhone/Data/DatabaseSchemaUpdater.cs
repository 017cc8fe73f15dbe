// Stand-in for Microsoft.Phone.Data.Linq (the phone's schema updater for its local database) and
// Microsoft.Phone.Data.Linq.Mapping: adds tables and columns to the stored database and keeps its schema version.
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SqlServerCe;
using System.Linq;
using System.Text.Json.Nodes;

namespace Microsoft.Phone.Data.Linq
{
    public static class Extensions
    {
        public static DatabaseSchemaUpdater CreateDatabaseSchemaUpdater(this DataContext context)
        {
            return new DatabaseSchemaUpdater(context);
        }
    }

    /// <summary>
    /// Collects added tables and columns and a new version; Execute writes them together.
    /// </summary>
    public sealed class DatabaseSchemaUpdater
    {
        private readonly DataContext m_context;

        // table and column to add; a null column adds the table
        private readonly List<KeyValuePair<MetaTable, string>> m_changes = new List<KeyValuePair<MetaTable, string>>();

        internal DatabaseSchemaUpdater(DataContext context)
        {
            m_context = context;
            lock (context.m_sync)
            {
                DatabaseSchemaVersion = context.LoadExisting()["Version"].GetValue<int>();
            }
        }

        public int DatabaseSchemaVersion { get; set; }

        public void AddTable<TEntity>() where TEntity : class
        {
            m_changes.Add(new KeyValuePair<MetaTable, string>(MetaTable.Get(typeof(TEntity)), null));
        }

        public void AddColumn<TEntity>(string columnPropertyName) where TEntity : class
        {
            MetaTable meta = MetaTable.Get(typeof(TEntity));
            if (meta.Column(columnPropertyName) == null)
            {
                throw new InvalidOperationException("'" + columnPropertyName + "' is not a column of " + typeof(TEntity).Name + ".");
            }
            m_changes.Add(new KeyValuePair<MetaTable, string>(meta, columnPropertyName));
        }

        public void Execute()
        {
            lock (m_context.m_sync)
            {
                // The changes are made on a copy, so a failing one leaves the database as it was.
                JsonObject root = m_context.LoadExisting().DeepClone().AsObject();
                JsonObject tables = root["Tables"].AsObject();
                foreach (KeyValuePair<MetaTable, string> change in m_changes)
                {
                    string name = change.Key.Name;
                    JsonNode table;
                    bool exists = tables.TryGetPropertyValue(name, out table);
                    if (change.Value == null)
                    {
                        if (exists)
                        {
                            throw new SqlCeException("The specified table already exists. [ " + name + " ]");
                        }
                        tables[name] = change.Key.NewTable();
                        continue;
                    }
                    if (!exists)
                    {
                        throw new SqlCeException("The specified table does not exist. [ " + name + " ]");
                    }
                    JsonArray columns = table["Columns"].AsArray();
                    if (columns.Any(c => c.GetValue<string>() == change.Value))
                    {
                        throw new SqlCeException("Column names in each table must be unique. Column name '" + change.Value
                            + "' in table '" + name + "' is specified more than once.");
                    }
                    columns.Add(change.Value);
                    MetaColumn column = change.Key.Column(change.Value);
                    foreach (JsonNode row in table["Rows"].AsArray())
                    {
                        row[change.Value] = column.Default();
                    }
                }
                root["Version"] = DatabaseSchemaVersion;
                m_context.Save(root);
                m_changes.Clear();
            }
        }
    }
}

namespace Microsoft.Phone.Data.Linq.Mapping
{
    /// <summary>
    /// An index of a table. The models import this namespace but use none of its attributes; no indexes are kept.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IndexAttribute : Attribute
    {
    }
}
