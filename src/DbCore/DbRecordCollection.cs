using System;

namespace Cydemex.TalroZa.Server.DbCore
{
    /// <summary>
    /// En kollektivklass som inte representerar NÅGON databas utan används som
    /// "rekord-kollektioner" i objektmodellen. Den ärver från DbRecordsetBase
    /// och implementerar en stor del av rekordsetens funktionalitet förutom funktioner
    /// som behandlar alla rekord eller data i Recordset
    /// </summary>
    public class DbRecordCollection : DbRecordsetBase
    {
        //Fält
        private DbRecordset _parentRecordSet;

        /// <summary>
        /// Ger möjlighet att komma åt Kolumnerna som finns i rekordset, kol-namn och Datatyper
        /// </summary>
        public override DbColumns Columns
        {
            get
            {
                // A collection built without a parent recordset has no schema, so every member
                // that needs one throws InvalidOperationException.
                if (_parentRecordSet == null)
                    throw new InvalidOperationException();
                else
                    return _parentRecordSet.Columns;
            }
        }


        /// <summary>
        /// Ger möjlighet att komma åt ejvidare specificerad information som innehåller
        /// Databas och Tabellnamn som API använder via klassen DbRecordFactory
        /// </summary>
        public override DbRecordFactory RecordFactory
        {
            get
            {
                if (_parentRecordSet == null)
                    throw new InvalidOperationException();
                else
                    return _parentRecordSet.RecordFactory;
            }
        }
        public override DbCoreConnection DbCoreConnection
        {
            get
            {
                if (_parentRecordSet == null)
                    throw new InvalidOperationException();
                else
                    return _parentRecordSet.DbCoreConnection;
            }
        }

        /// <summary>
        /// The parent may be null; then only Clear, AddItem, AddCollection and Delete work.
        /// </summary>
        public DbRecordCollection(DbRecordset Recordset)
        {
            _parentRecordSet = Recordset;
        }
        public DbRecordCollection()
            : this(null)
        { }
        public void Clear()
        {
            m_Records.Clear();
        }
        public void AddItem(DbRecord Item)
        {
            m_Records.Add(Item);
        }
        public void AddCollection(DbRecordCollection Collection)
        {
          // The count is read once before the loop, so adding a collection to itself copies it
          // only once.
          for (int i = Collection.Count, j = 0; j < i; j++)
            m_Records.Add(Collection[j]);
        }
        public override void Delete(int Index)
        {
            try
            {
                // An index out of range is silently ignored.
                m_Records.RemoveAt(Index);
            }
            catch { }
        }
        //Metoder
        protected override DbRecordset GetParentRecordset()
        {
            return _parentRecordSet;
        }

        /// <summary>
        /// Denna funktion används för att skapa ett nytt rekord i
        /// DbRecordsetet som ska hanteras. Eventuella .Net-event triggas
        /// INTE av denna funktion.
        /// </summary>
        public override DbRecord Add()
        {
            if (_parentRecordSet == null)
                throw new InvalidOperationException();
            else
            {
                // The record is created in the parent first, then also kept in this collection.
                DbRecord AddedItem = _parentRecordSet.Add();
                m_Records.Add(AddedItem);
                return AddedItem;
            }
        }

        /// <summary>
        /// Lägger till notiserings-information om att de angivna värdena av Kolumn-indexna ska
        /// associeras med denna data-kollektion.
        /// </summary>
        /// <param name="NewColumns">Kolumn-index som ska associeras med denna data-kollektion</param>
        public override void AddNotifiedColumns(int[] NewColumns)
        {
            if (_parentRecordSet == null)
                throw new InvalidOperationException();
            else
                _parentRecordSet.AddNotifiedColumns(NewColumns);
        }
    }
}
