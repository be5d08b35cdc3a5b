using System;
using System.Collections;
using System.Collections.Generic;
using Cydemex.TalroZa.Server.Transactions;

namespace Cydemex.TalroZa.Server.DbCore
{

    #region RecordsetBase

    //	RecordsetBase class ///////////////////////////////////////////////////
    /// <summary>
    /// Recordset represents an in-memory table of records that are read or written from/to a database or somewhere else
    /// </summary>
    public abstract class DbRecordsetBase : TransactionalObject, IList<DbRecord>
    {

        #region Read-Only properties

        /// <summary>Returns the columns present in the Recordset</summary>
        public abstract DbColumns Columns{get;}
        /// <summary>Returns the factory that allows records to be read (and written)</summary>
        public abstract DbRecordFactory RecordFactory{get;}
        /// <summary>Returns the DbCoreConnection that is supported by the factory.  This is required to support transactions.</summary>
        public abstract DbCoreConnection DbCoreConnection{get;}
        #endregion

        /// <summary>
        /// FindAll builds its result collection against this parent recordset, not against this
        /// object.
        /// </summary>
        protected abstract DbRecordset GetParentRecordset();

        /// <summary>Adds columns whose changes are notified</summary>
        /// <param name="NewColumns">The column indexes to add</param>
        public abstract void AddNotifiedColumns(int[] NewColumns);

        #region Record interrogation

        /// <summary>
        /// Returns the record at a particular Index as a DbRecord object
        /// </summary>
        /// <param name="Index">Returns a record at a particular Index (0..Count-1)</param>
        /// <returns>The record corresponding to the parameter Index</returns>
        public DbRecord this[int Index]
        {
            get
            {
                return m_Records[Index];
            }
        }

        /// <summary>
        /// Returns the number of records recorded by the IEnumeratable interface
        /// </summary>
		public int Count
        {
            get
            {
                return m_Records.Count;
            }
        }

        #endregion Record interrogation

        #region Recordset IEnumerable interface

        void ICollection<DbRecord>.CopyTo(DbRecord[] array, int index)
        {
            m_Records.CopyTo(array, index);
        }

        System.Collections.Generic.IEnumerator<DbRecord> IEnumerable<DbRecord>.GetEnumerator()
        {
            return m_Records.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)m_Records).GetEnumerator();
        }

        /// <summary>
        /// The list is read-only through the interfaces; records are added and removed only through
        /// Add and Delete.
        /// </summary>
        void ICollection<DbRecord>.Add(DbRecord item)
        {
            throw new NotSupportedException();
        }

        void ICollection<DbRecord>.Clear()
        {
            throw new NotSupportedException();
        }

        bool ICollection<DbRecord>.Contains(DbRecord item)
        {
            return m_Records.Contains(item);
        }

        bool ICollection<DbRecord>.Remove(DbRecord item)
        {
            throw new NotSupportedException();
        }

        bool ICollection<DbRecord>.IsReadOnly
        {
            get { return true; }
        }

        DbRecord IList<DbRecord>.this[int index]
        {
            get
            {
                return m_Records[index];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        int IList<DbRecord>.IndexOf(DbRecord value)
        {
            return m_Records.IndexOf(value);
        }

        void IList<DbRecord>.Insert(int index, DbRecord value)
        {
            throw new NotSupportedException();
        }

        void IList<DbRecord>.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        #endregion Recordset IEnumerable interface

        #region Non-interface members

        /// <summary>
        /// DeepCopy clones each index's vectors, while the column metadata and the owning recordset
        /// are shared with the original.
        /// </summary>
        protected class RecordIndexList : List<RecordIndex>, IDeepCopyable
        {
            public RecordIndexList()
            {
            }

            public RecordIndexList(int capacity)
                : base(capacity)
            {
            }

            object IDeepCopyable.DeepCopy()
            {
                RecordIndexList newob = new RecordIndexList(Count);
                foreach (RecordIndex record in this)
                    newob.Add(record.DeepCopy());
                return newob;
            }
        }


        protected class DbRecordList : List<DbRecord>, ICloneable
        {
            public DbRecordList()
            {
            }

            public DbRecordList(IEnumerable<DbRecord> collection)
                : base(collection)
            {
            }

            #region ICloneable Members

            object ICloneable.Clone()
            {
                return new DbRecordList(this);
            }

            #endregion
        }

        /// <summary>
        /// The indexes are not copied when a transaction snapshot is taken and are restored as
        /// null. After a rollback they are rebuilt on demand by findIndex.
        /// </summary>
        [TransactionSensitive(TransactionSensitiveCopyMethod.RestoreNull)]
        protected RecordIndexList m_Indexes = null;

        /// <summary>
        /// The record list is cloned for a transaction snapshot. The clone is shallow, so the list
        /// shares its DbRecord objects with the original.
        /// </summary>
        [TransactionSensitive(TransactionSensitiveCopyMethod.Clone)]
        protected DbRecordList m_Records = null;

        public DbRecordsetBase()
        {
            m_Records = new DbRecordList();
        }

        #region Recordset save

        public void Save()
        {
            new DbRecordSaver(RecordFactory, this).Save();
        }

        #endregion Recordset save

        #region Internal routines to support the DbRecord interface

        internal List<DbRecord> GetRecordList()
        {
            return m_Records;
        }

        /// <summary>
        /// A new list of the records that are new, changed or deleted. It is not the live list,
        /// because CleanUp removes deleted records from the recordset while the saver walks it.
        /// </summary>
        internal List<DbRecord> GetNewAndChanged()
        {
            return m_Records.FindAll(delegate(DbRecord record) { return record.IsChanged; });
        }

        internal void SignalFieldChanged(int Index)
        {
            if (m_Indexes != null)
            {
                for (int i = 0; i < m_Indexes.Count; i++)
                    m_Indexes[i].SignalFieldChanged(Index);
            }
        }

        internal void RemoveThisRecord(DbRecord record)
        {
            // The transaction check runs before any change, so a rejected call leaves both the
            // records and the indexes untouched.
            CheckTransaction(TransactionLevel.Full);
            // The position is taken before removal because the indexes identify records by
            // position. The indexes are then told that position so they can shift the ids that
            // follow it.
            int index = m_Records.IndexOf(record);
            m_Records.RemoveAt(index);
            if (m_Indexes != null)
            {
                for (int i = 0; i < m_Indexes.Count; i++)
                    m_Indexes[i].RecordRemoved(index);
            }
        }

        #endregion Internal routines to support the DbRecord interface

        #region Add, Delete and Cancel functionality

        /// <summary>Adds a record to the Recordset</summary>
        public abstract DbRecord Add();

        /// <summary>Deletes a record from the Recordset</summary>
        /// <param name="Index">The index of the record to delete</param>
        public virtual void Delete(int Index)
        {
            Delete(Index, false);
        }

        /// <summary>Deletes a record from the Recordset</summary>
        /// <param name="Index">The index of the record to delete</param>
        /// <param name="Immediately">Deletes immediately instead of marking for deletion</param>
        public void Delete(int Index, bool Immediately)
        {
            this[Index].Delete(Immediately);
        }

        /// <summary>Cancels all the changes made.  If a record was Added, it is deleted if the Canceled events have been fired successfully</summary>
        public void Cancel()
        {
            // Records are walked from last to first because cancelling an added record may remove
            // it from the list. Going backwards keeps the positions that have not yet been visited
            // valid.
            for (int i = Count - 1; i >= 0; i--)
                this[i].Cancel();
        }

        #endregion Add, Delete and Cancel functionality

        #endregion Non-interface members

        #region Find and Sort functionality

        #region Search condition validation

        /// <summary>
        /// Conditions are normalised in place, with each value converted to its column's CLR type,
        /// so that the comparer's casts succeed. A null value is allowed and stands for a null
        /// column value.
        /// </summary>
        private void ValidateSearchConditions(ref CVal[] Conditions)
        {
            int conditionLength = Conditions.Length;
            if (conditionLength == 0)
                throw new DbCoreException("Must have at least 1 condition.");
            DbColumns columns = Columns;
            int numCols = columns.Count - 1;
            for (int i = 0; i < conditionLength; i++)
            {
                if (Conditions[i].index < 0 || Conditions[i].index > numCols)
                    throw new DbCoreException("Column index " + i.ToString() + " must be between 0 and " + numCols.ToString() + ".");
                if (Conditions[i].value != null)
                {
                    switch (columns[Conditions[i].index].ColumnType)
                    {
                        case ColumnTypes.DbString:
                            Conditions[i].value = Conditions[i].value.ToString();
                            break;
                        case ColumnTypes.DbInteger:
                            try
                            {
                                Conditions[i].value = Convert.ToInt32(Conditions[i].value);
                            }
                            catch
                            {
                                throw new DbCoreException("Condition " + i.ToString() + " must be an Integer");
                            }
                            break;
                        case ColumnTypes.DbDouble:
                            try
                            {
                                Conditions[i].value = Convert.ToDouble(Conditions[i].value);
                            }
                            catch
                            {
                                throw new DbCoreException("Condition " + i.ToString() + " must be a Double");
                            }
                            break;
                        case ColumnTypes.DbDateTime:
                            try
                            {
                                Conditions[i].value = Convert.ToDateTime(Conditions[i].value);
                            }
                            catch
                            {
                                throw new DbCoreException("Condition " + i.ToString() + " must be a DateTime");
                            }
                            break;
                        case ColumnTypes.DbBoolean:
                            try
                            {
                                Conditions[i].value = Convert.ToBoolean(Conditions[i].value);
                            }
                            catch
                            {
                                throw new DbCoreException("Condition " + i.ToString() + " must be a Boolean");
                            }
                            break;
                        // Only string, integer, double, DateTime and Boolean columns can be
                        // searched. A non-null condition on any other column type fails here.
                        default:
                            throw new DbCoreException("Column " + Conditions[i].index.ToString() + " is not searchable");
                    }
                }
            }
        }

        #endregion Search condition validation

        #region Index management routines

        #region Internal indexing structure

        private class ComparisonVector
        {
            public object[] columnValues;
            public int recordId;

            public ComparisonVector(object[] datavector, int index)
            {
                columnValues = datavector;
                recordId = index;
            }

            public ComparisonVector(object[] datavector)
                : this(datavector, 0)
            {
            }

            public ComparisonVector DeepCopy()
            {
                // Clone copies the data array shallowly, so the copy holds the same value objects
                // as the original.
                return new ComparisonVector(columnValues.Clone() as object[], recordId);
            }
        }

        #region Comparer class specifications

        private class ComparisonVectorComparerBase : IComparer<ComparisonVector>
        {
            private int[] indexedVectorIndexes;
            private ColumnTypes[] indexedVectorTypes;

            public virtual int Compare(ComparisonVector x, ComparisonVector y)
            {
                int len = indexedVectorIndexes.Length;
                int index = 0;
                int result = 0;
                while (index < len && result == 0)
                {
                    // The comparison vector holds the record's whole data array, so columns are
                    // addressed by their real column index rather than by the condition's
                    // position.
                    object oxValue = x.columnValues[indexedVectorIndexes[index]];
                    object oyValue = y.columnValues[indexedVectorIndexes[index]];
                    // the types must match otherwise its a program error
                    if (oxValue != null && oyValue != null)
                    {
                        switch (indexedVectorTypes[index])
                        {
                            case ColumnTypes.DbString:
                                result = String.Compare(oxValue as string, oyValue as string);
                                break;
                            case ColumnTypes.DbInteger:
                                // These casts require the stored values to already have the
                                // column's CLR type. ValidateSearchConditions converts search
                                // values to that type, so the match vector is consistent with the
                                // stored data.
                                result = ((int) oxValue).CompareTo(oyValue);
                                break;
                            case ColumnTypes.DbDouble:
                                result = ((double) oxValue).CompareTo(oyValue);
                                break;
                            case ColumnTypes.DbDateTime:
                                result = DateTime.Compare((DateTime) oxValue, (DateTime) oyValue);
                                break;
                            case ColumnTypes.DbBoolean:
                                result = ((bool) oxValue).CompareTo(oyValue);
                                break;
                            default:
                                break;
                        }
                    }
                    else if (oxValue != null || oyValue != null)
                    {
                        if (oxValue == null)
                            result = -1;
                        else
                            result = 1;
                    }
                    index++;
                }
                return result;
            }

            public ComparisonVectorComparerBase(int[] aColIndex, ColumnTypes[] aColTypes)
            {
                this.indexedVectorIndexes = aColIndex;
                this.indexedVectorTypes = aColTypes;
            }
        }

        #endregion Comparer class specifications

        private class ComparisonVectorComparerUnique : ComparisonVectorComparerBase
        {
            public ComparisonVectorComparerUnique(int[] aColIndex, ColumnTypes[] aColTypes)
                : base(aColIndex, aColTypes)
            {
            }

            #region IComparer Members

            public override int Compare(ComparisonVector x, ComparisonVector y)
            {
                int result = base.Compare(x, y);
                if (result == 0)
                    result = x.recordId - y.recordId;
                return result;
            }

            #endregion
        }

        #endregion Internal indexing structure

        protected class RecordIndex
        {

            #region Internal private variables
            private DbRecordsetBase indexedRecordset;
            private int[] indexedColumnIndexes;
            private int maxColumnIndex;
            private ColumnTypes[] indexedColumnTypes;
            private List<ComparisonVector> indexedVectors;
            private IndexStatus currentStatus;
            #endregion Internal private variables

            public enum IndexStatus
            {
                Uninitialized = 0, Filled = 1, Sorted = 2
            }

            private RecordIndex(DbRecordsetBase recordset, int[] colIndex, int maxIndex, ColumnTypes[] colTypes, List<ComparisonVector> records, IndexStatus status)
            {
                indexedRecordset = recordset;
                this.indexedColumnIndexes = colIndex;
                this.maxColumnIndex = maxIndex;
                this.indexedColumnTypes = colTypes;
                this.indexedVectors = records;
                currentStatus = status;
            }

            public RecordIndex DeepCopy()
            {
                List<ComparisonVector> newVectors = new List<ComparisonVector>(indexedVectors.Count);
                foreach (ComparisonVector vector in indexedVectors)
                    newVectors.Add(vector.DeepCopy());
                return new RecordIndex(indexedRecordset, indexedColumnIndexes, maxColumnIndex, indexedColumnTypes, newVectors, currentStatus);
            }

            /// <summary>
            /// The index is built lazily and in two steps. Uninitialized means the vectors are
            /// rebuilt from the recordset. Filled means the data is present but must be re-sorted.
            /// Sorted means the index is ready for a binary search.
            /// </summary>
            private void FillIndex()
            {
                if (currentStatus == IndexStatus.Uninitialized)
                {
                    int numRecords = indexedRecordset.Count;
                    indexedVectors = new List<ComparisonVector>(numRecords);
                    for (int index = 0; index < numRecords; index++)
                    {
                        DbRecord record = indexedRecordset[index];
                        // Indexed columns that are not loaded yet are loaded before they are read.
                        foreach (int column in indexedColumnIndexes)
                            record.GetAsObject(column);
                        // get the index fields from the record into a comparison vector
                        indexedVectors.Add(new ComparisonVector(record.GetDataVector().GetDataArray(), index));
                    }
                    currentStatus = IndexStatus.Filled;
                }
                if (currentStatus == IndexStatus.Filled)
                {
                    // Sorting uses the unique comparer, which breaks ties on recordId, so records
                    // with equal key values keep their recordset order within the index. FindFirst
                    // depends on this to return the lowest-positioned match among equal keys.
                    indexedVectors.Sort(new ComparisonVectorComparerUnique(indexedColumnIndexes, indexedColumnTypes));
                    currentStatus = IndexStatus.Sorted;
                }
            }

            #region Constructor

            public RecordIndex(DbRecordsetBase aRecordset, CVal[] Conditions)
            {
                currentStatus = IndexStatus.Uninitialized;
                indexedRecordset = aRecordset;
                int conditionLength = Conditions.Length;
                indexedColumnIndexes = new int[conditionLength];
                indexedColumnTypes = new ColumnTypes[conditionLength];
                DbColumns columns = indexedRecordset.Columns;
                maxColumnIndex = -1;
                for (int i = 0; i < conditionLength; i++)
                {
                    indexedColumnIndexes[i] = Conditions[i].index;
                    if (indexedColumnIndexes[i] > maxColumnIndex)
                        maxColumnIndex = indexedColumnIndexes[i];
                    indexedColumnTypes[i] = columns[indexedColumnIndexes[i]].ColumnType;
                }
            }

            #endregion Constructor

            /// <summary>Creates a ComparisonVector out of a Data Array of appropriate types</summary>
            /// <param name="Conditions">The search conditions as column indexes and search values as objects</param>
            /// <returns>ComparisonVector</returns>
            private ComparisonVector CreateMatchVector(CVal[] Conditions)
            {
                int conditionLength = Conditions.Length;
                // The match vector is sized only up to the highest indexed column, and all other
                // slots stay null. The comparer reads only the indexed slots, so the unused nulls
                // never take part in a comparison.
                object[] vector = new object[maxColumnIndex + 1];
                for (int i = 0; i < conditionLength; i++)
                    vector[indexedColumnIndexes[i]] = Conditions[i].value;
                return new ComparisonVector(vector); 
            }

            #region DbRecord interface

            /// <summary>Finds all the records that match the array of CVal (column - value pairs)</summary>
            /// <param name="Conditions">Returns CVal conditions (column - value pairs)</param>
            /// <returns>A DbRecordCollection containing all the records that match the condition</returns>
            public DbRecordCollection FindAll(CVal[] Conditions)
            {
                FillIndex();
                DbRecordCollection rc = new DbRecordCollection(indexedRecordset.GetParentRecordset());
                ComparisonVector matchingData = CreateMatchVector(Conditions);
                ComparisonVectorComparerBase comparer = new ComparisonVectorComparerBase(indexedColumnIndexes, indexedColumnTypes);
                // The search uses the base comparer with no recordId tie-break, so any element
                // whose indexed columns equal the match vector counts as a hit. BinarySearch may
                // land anywhere inside a run of equal keys, which is why the code scans both ways
                // from the hit.
                int foundIndex = indexedVectors.BinarySearch(matchingData, comparer);
                if (foundIndex >= 0)
                {
                    // from starts one past the hit and walks forward while keys still match, then
                    // steps back one. foundIndex walks backward the same way and steps forward
                    // one. For example, with matching keys at sorted positions 3..5 and a hit at
                    // 4, the result is foundIndex=3 and from=5, giving three records.
                    int from = foundIndex + 1;
                    int comparison = 0;
                    foundIndex--;
                    while (foundIndex >= 0 && comparison == 0)
                    {
                        comparison = comparer.Compare(indexedVectors[foundIndex], matchingData);
                        if (comparison == 0)
                            foundIndex--;
                    }
                    foundIndex++;

                    comparison = 0;
                    int to = indexedVectors.Count;
                    while (from < to && comparison == 0)
                    {
                        comparison = comparer.Compare(indexedVectors[from], matchingData);
                        if (comparison == 0)
                            from++;
                    }
                    from--;
                    for (int index = foundIndex; index <= from; index++)
                        rc.AddItem(indexedRecordset[indexedVectors[index].recordId]);
                }
                return rc;
            }

            /// <summary>Finds all the indexes to records that match the array of CVal (column - value pairs)</summary>
            /// <param name="Conditions">Returns CVal conditions (column - value pairs)</param>
            /// <returns>An array containing the indexes of all the records that match the condition</returns>
            public int[] FindAllIndexes(CVal[] Conditions)
            {
                FillIndex();
                int[] result = new int[0];
                ComparisonVector matchingData = CreateMatchVector(Conditions);
                ComparisonVectorComparerBase comparer = new ComparisonVectorComparerBase(indexedColumnIndexes, indexedColumnTypes);
                int foundIndex = indexedVectors.BinarySearch(matchingData, comparer);
                if (foundIndex >= 0)
                {
                    int from = foundIndex + 1;
                    int comparison = 0;
                    foundIndex--;
                    while (foundIndex >= 0 && comparison == 0)
                    {
                        comparison = comparer.Compare(indexedVectors[foundIndex], matchingData);
                        if (comparison == 0)
                            foundIndex--;
                    }
                    foundIndex++;

                    comparison = 0;
                    int to = indexedVectors.Count;
                    while (from < to && comparison == 0)
                    {
                        comparison = comparer.Compare(indexedVectors[from], matchingData);
                        if (comparison == 0)
                            from++;
                    }
                    int resultIndex = 0;
                    from--;
                    // The result array is sized to the run of matches. When there is no match, the
                    // empty array is returned instead of null.
                    Array.Resize<int>(ref result, from - foundIndex + 1);
                    for (int index = foundIndex; index <= from; index++)
                        result[resultIndex++] = indexedVectors[index].recordId;
                }
                return result;
            }

            /// <summary>Finds the first record that matches the array of CVal (column - value pairs) and returns it</summary>
            /// <param name="Conditions">Returns CVal conditions (column - value pairs)</param>
            /// <returns>The first record matching the conditions or null if no records were found</returns>
            public DbRecord FindFirst(CVal[] Conditions)
            {
                FillIndex();
                ComparisonVector matchingData = CreateMatchVector(Conditions);
                ComparisonVectorComparerBase comparer = new ComparisonVectorComparerBase(indexedColumnIndexes, indexedColumnTypes);
                int foundIndex = indexedVectors.BinarySearch(matchingData, comparer);
                if (foundIndex >= 0)
                {
                    int comparison = 0;
                    // Only the backward scan is needed here, to reach the first of the equal keys,
                    // which by the sort is the match with the lowest record position.
                    foundIndex--;
                    while (foundIndex >= 0 && comparison == 0)
                    {
                        comparison = comparer.Compare(indexedVectors[foundIndex], matchingData);
                        if (comparison == 0)
                            foundIndex--;
                    }
                    foundIndex++;
                    return indexedRecordset[indexedVectors[foundIndex].recordId];
                }
                return null;
            }
            #endregion DbRecord interface

            #region Index Maintenance routines

            /// <summary>Checks if the index is pertinent to the set of conditions</summary>
            /// <param name="Conditions">The array of Conditions to test</param>
            /// <returns>Return true if they index is pertinent, false if it isn't</returns>
            public bool IsEqual(CVal[] Conditions)
            {
                // An index matches only if it uses the same columns in the same order. For
                // example, conditions on columns (2,1) will not reuse an index built on (1,2) and
                // a separate index is created instead.
                int len = indexedColumnIndexes.Length;
                if (len != Conditions.Length)
                    return false;
                int index = 0;
                bool retVal = true;
                while (index < len && retVal)
                {
                    retVal = (indexedColumnIndexes[index] == Conditions[index].index);
                    index++;
                }
                return retVal;
            }

            /// <summary>Signals the index that a field has been changed and we may have to re-sequence</summary>
            /// <param name="Index">The column index of the indexed column</param>
            public void SignalFieldChanged(int Index)
            {
                // Only a change to one of this index's own columns invalidates its order. Changes
                // to any other column leave the index Sorted.
                for (int i = 0; i < indexedColumnIndexes.Length; i++)
                {
                    if (Index == indexedColumnIndexes[i])
                    {
                        // An index that is still Uninitialized must not be raised to Filled here,
                        // because that would skip the rebuild and leave it without its vectors.
                        if (currentStatus == IndexStatus.Sorted)
                            currentStatus = IndexStatus.Filled;
                        break;
                    }
                }
            }

            /// <summary>Removes vector from the index as the record has been deleted</summary>
            /// <param name="index">The position of the removed record in the recordset</param>
            public void RecordRemoved(int index)
            {
                int removedIndex = -1;
                for (int i = 0; i < indexedVectors.Count; i++)
                {
                    ComparisonVector vector = indexedVectors[i];
                    if (vector.recordId > index)
                    {
                        vector.recordId--;
                        // ComparisonVector is a class, so the decrement already updates the stored
                        // object. This assignment writes back the same reference.
                        indexedVectors[i] = vector;
                    }
                    else if (vector.recordId == index)
                        removedIndex=i;
                }
                // may not end up removing anything
                if (removedIndex >= 0)
                    indexedVectors.RemoveAt(removedIndex);
            }


            /// <summary>Marks the index for rebuilding as a record has been added</summary>
            /// <param name="rec">The record that was added</param>
            public void RecordAdded(DbRecord rec)
            {
                currentStatus = IndexStatus.Uninitialized;
            }

            #endregion Index Maintenance routines
        }

        #endregion Index management routines

        #endregion Find and Sort functionality

        #region Indexing methods

        protected CVal[] ConvertFromObjectArrayToCVals(object[] Conditions)
        {
            int numValues = Conditions.Length;
            // The arguments alternate between column index and value, so an odd count is rejected.
            // For example, (0,"a",2,5) becomes two conditions.
            if (numValues % 2 != 0)
                throw new DbCoreException("There must be pairs of index and value.");
            // When there are no arguments this returns an empty array.
            CVal[] objArray = new CVal[0];
            if (numValues / 2 > 0)
            {
                objArray = new CVal[numValues / 2];
                for (int i = 0; i < numValues / 2; i++)
                {
                    objArray[i] = new CVal(Conditions[i * 2], Conditions[(i * 2) + 1]);
                }
            }
            return objArray;
        }

        /// <summary>
        /// Search condition takes a pair of column-index and value.  The number of parameters must be a multiple of 2
        /// </summary>
        /// <param name="Conditions">A string of index pairs</param>
        public DbRecordCollection FindAll(params object[] Conditions)
        {
            return FindAll(this.ConvertFromObjectArrayToCVals(Conditions));
        }

        /// <summary>
        /// Search condition takes a pair of column-index and value.  The number of parameters must be a multiple of 2
        /// </summary>
        /// <param name="Conditions">A string of index pairs</param>
        public DbRecord FindFirst(params object[] Conditions)
        {
            return FindFirst(this.ConvertFromObjectArrayToCVals(Conditions));
        }

        /// <summary>
        /// Search condition takes a pair of column-index and value.  The number of parameters must be a multiple of 2
        /// </summary>
        /// <param name="Conditions">A string of index pairs</param>
        public DbRecordCollection FindAll(CVal[] Conditions)
        {
            // first normalize the data
            ValidateSearchConditions(ref Conditions);
            // then look for the index
            RecordIndex match = findIndex(Conditions);
            // perform the search
            return match.FindAll(Conditions);
        }

        public int[] FindAllIndexes(CVal[] Conditions)
        {
            // first normalize the data
            ValidateSearchConditions(ref Conditions);
            // then look for the index
            RecordIndex match = findIndex(Conditions);
            // perform the search
            return match.FindAllIndexes(Conditions);
        }

        public DbRecord FindFirst(CVal[] Conditions)
        {
            // first normalize the data
            ValidateSearchConditions(ref Conditions);
            // then look for the index
            RecordIndex match = findIndex(Conditions);
            // perform the search
            return match.FindFirst(Conditions);
        }

        private RecordIndex findIndex(CVal[] Conditions)
        {
            // A record tells only its own recordset of a field change, so a collection builds its
            // indexes again for each search.
            if (this is DbRecordCollection)
                m_Indexes = null;
            if (m_Indexes != null)
            {
                foreach (RecordIndex match in m_Indexes)
                {
                    if (match.IsEqual(Conditions))
                        return match;
                }
            }
            else
                m_Indexes = new RecordIndexList();
            // need to create a new index
            RecordIndex newIndex = new RecordIndex(this, Conditions);
            m_Indexes.Add(newIndex);
            // return the match
            return newIndex;
        }

        #endregion Indexing methods
    }

    #endregion RecordsetBase

}
