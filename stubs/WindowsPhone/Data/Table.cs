// Stand-in for System.Data.Linq.Table<T> (LINQ to SQL on the phone): a queryable table of the DataContext stand-in.
// A query runs LINQ to Objects (EnumerableQuery) over a snapshot of the stored rows, one object per row and key.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json.Nodes;

namespace System.Data.Linq
{
    public sealed class Table<TEntity> : IQueryable<TEntity>, ITableState, ISnapshot where TEntity : class
    {
        private readonly DataContext m_context;

        private readonly MetaTable m_meta;

        // One object per stored row: key -> object and object -> key.
        private readonly Dictionary<string, TEntity> m_byKey = new Dictionary<string, TEntity>();

        private readonly Dictionary<TEntity, string> m_keyOf = new Dictionary<TEntity, string>(ReferenceEqualityComparer.Instance);

        private readonly List<TEntity> m_inserts = new List<TEntity>();

        private readonly List<TEntity> m_deletes = new List<TEntity>();

        internal Table(DataContext context)
        {
            m_context = context;
            m_meta = MetaTable.Get(typeof(TEntity));
        }

        public void InsertOnSubmit(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            lock (m_context.m_sync)
            {
                if (!m_inserts.Contains(entity) && !m_keyOf.ContainsKey(entity))
                {
                    m_inserts.Add(entity);
                }
                m_deletes.Remove(entity);
            }
        }

        public void DeleteOnSubmit(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            lock (m_context.m_sync)
            {
                if (m_inserts.Remove(entity))
                {
                    return;
                }
                if (!m_keyOf.ContainsKey(entity))
                {
                    throw new InvalidOperationException("Cannot remove an entity that has not been attached.");
                }
                if (!m_deletes.Contains(entity))
                {
                    m_deletes.Add(entity);
                }
            }
        }

        public void DeleteAllOnSubmit<TSubEntity>(IEnumerable<TSubEntity> entities) where TSubEntity : TEntity
        {
            if (entities == null)
            {
                throw new ArgumentNullException("entities");
            }
            lock (m_context.m_sync)
            {
                foreach (TSubEntity entity in entities.ToList())
                {
                    DeleteOnSubmit(entity);
                }
            }
        }

        /// <summary>
        /// The submitted rows as objects, taken now; throws SqlCeException when the table or a column is missing.
        /// </summary>
        internal List<TEntity> Snapshot()
        {
            lock (m_context.m_sync)
            {
                JsonObject table = m_meta.Find(m_context.LoadExisting());
                List<TEntity> rows = new List<TEntity>();
                foreach (JsonNode node in table["Rows"].AsArray())
                {
                    JsonObject row = node.AsObject();
                    string key = m_meta.RowKey(row);
                    TEntity entity;
                    if (!m_byKey.TryGetValue(key, out entity))
                    {
                        entity = (TEntity)Activator.CreateInstance(typeof(TEntity), true);
                        foreach (MetaColumn column in m_meta.Columns)
                        {
                            column.Write(entity, row[column.Name]);
                        }
                        m_byKey[key] = entity;
                        m_keyOf[entity] = key;
                    }
                    rows.Add(entity);
                }
                return rows;
            }
        }

        #region ITableState

        MetaTable ITableState.Meta
        {
            get { return m_meta; }
        }

        bool ITableState.HasWork
        {
            get { return m_keyOf.Count > 0 || m_inserts.Count > 0 || m_deletes.Count > 0; }
        }

        bool ITableState.Apply(JsonObject table)
        {
            JsonArray rows = table["Rows"].AsArray();
            Dictionary<string, JsonObject> stored = new Dictionary<string, JsonObject>();
            foreach (JsonNode node in rows)
            {
                stored[m_meta.RowKey(node.AsObject())] = node.AsObject();
            }
            bool changed = false;

            // edits of the objects handed out by queries
            foreach (KeyValuePair<TEntity, string> pair in m_keyOf)
            {
                JsonObject row;
                // An edited object whose row is no longer stored is skipped without error; LINQ to
                // SQL would instead fail SubmitChanges with a ChangeConflictException (row not
                // found or changed).
                if (stored.TryGetValue(pair.Value, out row))
                {
                    foreach (MetaColumn column in m_meta.Columns)
                    {
                        JsonNode value = column.Read(pair.Key);
                        if (!JsonNode.DeepEquals(value, row[column.Name]))
                        {
                            row[column.Name] = value;
                            changed = true;
                        }
                    }
                }
            }

            foreach (TEntity entity in m_deletes)
            {
                string key = m_keyOf[entity];
                JsonObject row;
                // A deleted object whose row is already gone is dropped from tracking quietly,
                // where LINQ to SQL would report a change conflict.
                if (stored.Remove(key, out row))
                {
                    rows.Remove(row);
                    changed = true;
                }
                m_keyOf.Remove(entity);
                m_byKey.Remove(key);
            }

            foreach (TEntity entity in m_inserts)
            {
                foreach (MetaColumn column in m_meta.Columns.Where(c => c.Attribute.IsDbGenerated))
                {
                    long identity = table["Identity"].GetValue<long>() + 1;
                    table["Identity"] = identity;
                    column.Write(entity, JsonValue.Create(identity));
                }
                JsonObject row = new JsonObject();
                foreach (MetaColumn column in m_meta.Columns)
                {
                    row[column.Name] = column.Read(entity);
                }
                rows.Add(row);
                string key = m_meta.EntityKey(entity);
                m_byKey[key] = entity;
                m_keyOf[entity] = key;
                changed = true;
            }
            m_inserts.Clear();
            m_deletes.Clear();
            return changed;
        }

        void ITableState.Clear()
        {
            m_byKey.Clear();
            m_keyOf.Clear();
            m_inserts.Clear();
            m_deletes.Clear();
        }

        IQueryable ISnapshot.Snapshot()
        {
            return Snapshot().AsQueryable();
        }

        #endregion

        #region IQueryable

        public Type ElementType
        {
            get { return typeof(TEntity); }
        }

        public Expression Expression
        {
            get { return Expression.Constant(this); }
        }

        /// <summary>
        /// Queries are never translated to SQL. DataQueryProvider swaps each table for a snapshot
        /// of all its stored rows and runs the whole expression in memory with LINQ to Objects. A
        /// method that LINQ to SQL would reject with NotSupportedException, for having no SQL
        /// translation, therefore runs here without error.
        /// </summary>
        public IQueryProvider Provider
        {
            get { return DataQueryProvider.Instance; }
        }

        public IEnumerator<TEntity> GetEnumerator()
        {
            return Snapshot().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }

    internal interface ISnapshot
    {
        Type ElementType { get; }

        IQueryable Snapshot();
    }

    /// <summary>
    /// Runs a query over tables: each table in the expression is replaced by a snapshot of its rows, and the
    /// expression is run by LINQ to Objects.
    /// </summary>
    internal sealed class DataQueryProvider : ExpressionVisitor, IQueryProvider
    {
        public static readonly DataQueryProvider Instance = new DataQueryProvider();

        private static readonly IQueryProvider s_objects = new EnumerableQuery<object>(new object[0]);

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new DataQuery<TElement>(expression);
        }

        public IQueryable CreateQuery(Expression expression)
        {
            Type element = expression.Type.GetInterfaces().Concat(new[] { expression.Type })
                .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
            return (IQueryable)Activator.CreateInstance(typeof(DataQuery<>).MakeGenericType(element), expression);
        }

        public TResult Execute<TResult>(Expression expression)
        {
            return s_objects.Execute<TResult>(Visit(expression));
        }

        public object Execute(Expression expression)
        {
            return s_objects.Execute(Visit(expression));
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            ISnapshot table = node.Value as ISnapshot;
            if (table == null)
            {
                return node;
            }
            return Expression.Constant(table.Snapshot(), typeof(IQueryable<>).MakeGenericType(table.ElementType));
        }
    }

    internal sealed class DataQuery<T> : IOrderedQueryable<T>
    {
        private readonly Expression m_expression;

        public DataQuery(Expression expression)
        {
            m_expression = expression;
        }

        public Type ElementType
        {
            get { return typeof(T); }
        }

        public Expression Expression
        {
            get { return m_expression; }
        }

        public IQueryProvider Provider
        {
            get { return DataQueryProvider.Instance; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return DataQueryProvider.Instance.Execute<IEnumerable<T>>(m_expression).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
