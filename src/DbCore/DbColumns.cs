/*
 * Holds the ordered DbColumn list for one result set. The list is built once from a schema table
 * and is read-only afterwards. Columns can be found by position or by name, where names match
 * case-insensitively and the first match wins. Every IList or ICollection member that would change
 * the list throws NotSupportedException. The class also summarizes the set: whether any column has
 * a default, which column auto-increments, and whether any column has the DbObject type.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Cydemex.TalroZa.Server.DbCore
{
    // --------------------------------------
    // DbColumns
    // --------------------------------------

    public class DbColumns : IList<DbColumn>
    {

        // --------------------------------------
        // Properties
        // --------------------------------------

        private List<DbColumn> m_Columns;

        public int Count
        {
            get { return m_Columns.Count; }
        }

        /// <summary>
        /// Public read-only indexer. The explicit IList indexer below has the same getter but a
        /// throwing setter.
        /// </summary>
        public DbColumn this[int Index]
        {
            get
            {
                return m_Columns[Index];
            }
        }

        /// <summary>
        /// True as soon as one column has the DbObject type.
        /// </summary>
        public Boolean DirtyFieldType
        {
            get
            {
                foreach (DbColumn Column in m_Columns)
                    if (Column.DirtyFieldType)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Returns the first auto-increment column, or null when there is none.
        /// </summary>
        public DbColumn AutoIncrementalColumn
        {
            get
            {
                foreach (DbColumn column in m_Columns)
                    if (column.IsAutoIncremental)
                        return column;
                return null;
            }           
        }

        /// <summary>
        /// Computed once during construction. It is true if any column reported a default.
        /// </summary>
        bool hasDefaults;
        public bool HasDefaults
        {
            get { return hasDefaults; }
        }


        // --------------------------------------
        // Metods
        // --------------------------------------

        public DbColumn this[string Index]
        {
            get
            {
                // An unknown name gives null, whereas the integer indexer throws for an
                // out-of-range position.
                int i = IndexOf(Index);
                if (i >= 0)
                    return this[i];
                else
                    return null;
            }
        }

        #region IEnumerable<DbColumn> Members

        IEnumerator<DbColumn> IEnumerable<DbColumn>.GetEnumerator()
        {
            return m_Columns.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_Columns.GetEnumerator();
        }

        #endregion

        #region ICollection<DbColumn> Members

        void ICollection<DbColumn>.CopyTo(DbColumn[] array, int index)
        {
            m_Columns.CopyTo(array, index);
        }

        int IList<DbColumn>.IndexOf(DbColumn value)
        {
            return m_Columns.IndexOf(value);
        }

        void IList<DbColumn>.Insert(int index, DbColumn value)
        {
            throw new NotSupportedException();
        }

        void IList<DbColumn>.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        DbColumn IList<DbColumn>.this[int Index]
        {
            get
            {
                return m_Columns[Index];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        void ICollection<DbColumn>.Add(DbColumn item)
        {
            throw new NotSupportedException();
        }

        void ICollection<DbColumn>.Clear()
        {
            throw new NotSupportedException();
        }

        bool ICollection<DbColumn>.Contains(DbColumn item)
        {
            return m_Columns.Contains(item);
        }

        bool ICollection<DbColumn>.Remove(DbColumn item)
        {
            throw new NotSupportedException();
        }

        bool ICollection<DbColumn>.IsReadOnly
        {
            // Reports read-only to interface callers, which matches the throwing mutators.
            get { return true; }
        }

        #endregion

        // --------------------------------------
        // Constructors
        // --------------------------------------

        internal DbColumns(DataTable TableSchema, DbTableInfo._ColumnInfos columnDefaults)
        {
            if (TableSchema != null)
            {
                DataRowCollection rows = TableSchema.Rows;
                int counter = rows.Count;
                m_Columns = new List<DbColumn>(counter);
                hasDefaults = false;
                for (int i = 0; i < counter; ++i)
                {
                    // Each column's index is its row number in the schema table, so ColumnIndex
                    // matches its position in this list.
                    DbColumn column = new DbColumn(rows[i], i, columnDefaults);
                    m_Columns.Add(column);
                    hasDefaults = hasDefaults || column.HasDefault;
                }
            }
        }

        // --------------------------------------
        // Methods
        // --------------------------------------

        public void WriteToDataTable(DataTable table)
        {
            // Clears the target's columns first, so the table ends up with exactly these columns
            // in this order.
            table.Columns.Clear();
            foreach (DbColumn column in m_Columns)
                column.WriteToDataTable(table);
        }

        /// <summary>
        /// A linear, case-insensitive search. For columns Id and Name, IndexOf("name") gives 1 and
        /// IndexOf("x") gives -1.
        /// </summary>
        public Int32 IndexOf(String Name)
        {
            int length = this.Count;
            int index = 0;
            while (index < length)
            {
                if (string.Compare(this[index].Name, Name, true) == 0)
                    return index;
                ++index;
            }
            return -1;
        }
    }
}
