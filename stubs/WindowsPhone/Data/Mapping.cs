// Stand-in for System.Data.Linq.Mapping (LINQ to SQL on the phone): the attributes that map entity classes to
// tables of the local database, read by the DataContext stand-in.
using System;

namespace System.Data.Linq.Mapping
{
    /// <summary>
    /// Marks a class as a table; the table is named after the class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class TableAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a field or property as a column named after the member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class ColumnAttribute : Attribute
    {
        public ColumnAttribute()
        {
            CanBeNull = true;
        }

        public bool IsPrimaryKey { get; set; }

        public bool CanBeNull { get; set; }

        /// <summary>
        /// An integer column whose value the database assigns on insert (identity).
        /// </summary>
        public bool IsDbGenerated { get; set; }

        public AutoSync AutoSync { get; set; }

        public string DbType { get; set; }
    }

    public enum AutoSync
    {
        Default = 0,
        Always = 1,
        Never = 2,
        OnInsert = 3,
        OnUpdate = 4
    }
}
