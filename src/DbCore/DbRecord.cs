/*
 * Holds one row of a recordset and tracks its edits. Current values live in m_Data; the first
 * write to a field copies its prior value into m_UndoBuffer, and a per-column bit records whether
 * the value now differs, so Cancel can restore it and key parameters can still find the stored
 * row. A row loaded with only some columns fetches all its missing columns in one SELECT by its
 * identity columns the first time any missing one is read or written. Every typed setter checks
 * the transaction and then notifies the recordset, the registered listeners and the
 * EventFieldChanged event; saving is handed to DbRecordSaver with the recordset's record factory.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Cydemex.TalroZa.Server.Transactions;


namespace Cydemex.TalroZa.Server.DbCore
{
  /// <summary>
  /// Exposes the row's values as a read-only, fixed-size IList; the list members read the data
  /// array directly.
  /// </summary>
  public class DbRecord : TransactionalObject, IList
  {

    public delegate void DbRecordFieldChangedEventHandler(DbRecord rec, int index);
    /// <summary>
    /// Raised last in FireOnFieldChanged, after the recordset and the IDbRecordEvents listeners,
    /// with the index of the column that was written.
    /// </summary>
    public event DbRecordFieldChangedEventHandler EventFieldChanged;

    /// <summary>
    /// Receives the save, insert, update, delete and field-change callbacks from the Fire methods,
    /// in the order the listeners registered.
    /// </summary>
    private List<IDbRecordEvents> m_EventListners = new List<IDbRecordEvents>(1);

    /// <summary>
    /// Combinable bits; SetFlag masks its argument to these three, and CleanUp resets them all to
    /// None.
    /// </summary>
    [Flags]
    public enum RecordFlags
    {
      None = 0x00,
      IsDeleted = 0x01,
      IsNew = 0x02,
      IsError = 0x04,

    }

    /// <summary>
    /// Current values of the row; for a partly loaded row, LoadRemainingFields fills the slots of
    /// the columns that were not loaded.
    /// </summary>
    [TransactionSensitive(TransactionSensitiveCopyMethod.DeepCopy)]
    protected RecordDataVector m_Data;
    /// <summary>
    /// Value each field had before its first change; StoreField creates it together with
    /// m_FieldChanged, and Cancel and CleanUp drop both together.
    /// </summary>
    [TransactionSensitive(TransactionSensitiveCopyMethod.DeepCopy)]
    protected RecordDataVector m_UndoBuffer;
    /// <summary>
    /// One bit per column, true while the current value differs from the one in m_UndoBuffer; null
    /// means no field counts as changed.
    /// </summary>
    [TransactionSensitive(TransactionSensitiveCopyMethod.Clone)]
    protected BitArray m_FieldChanged;
    /// <summary>
    /// Bit i is true when column i came with the row; null means every column is present, so
    /// ReadField never loads.
    /// </summary>
    [TransactionSensitive(TransactionSensitiveCopyMethod.Clone)]
    protected BitArray m_LoadedColumns;
    [TransactionSensitive()]
    protected RecordFlags m_Flags;

    private DbRecordset m_Recordset;
    /// <summary>
    /// Set by SetErrorException; whether it is null decides the IsError flag.
    /// </summary>
    private Exception m_Exception;
    /// <summary>
    /// Free for callers; InitializeData starts it at -1.
    /// </summary>
    private int m_Tag;
    private object m_TagObject = null;

    /// <summary>
    /// Builds an empty row for insertion; the IsNew flag keeps ReadField from ever querying the
    /// database for it, and AdditionalReadFromRecord is called with a null record.
    /// </summary>
    public DbRecord(DbRecordset Recordset)
    {
      InitializeData(Recordset, null, null);
      SetFlag(RecordFlags.IsNew);

      // Runs last, so overrides see initialized data; because it is a virtual call from the base
      // constructor, a derived class's constructor body has not run yet.
      FinalConstruct();

    }

    /// <summary>
    /// Builds a row from a reader; LoadedColumns marks which columns Rec holds, and with null
    /// m_LoadedColumns stays null and the row counts as fully loaded.
    /// </summary>
    public DbRecord(DbRecordset Recordset, IDataRecord Rec, BitArray LoadedColumns)
    {
      InitializeData(Recordset, Rec, LoadedColumns);

      FinalConstruct();

    }

    /// <summary>
    /// Joins the identity column values with '@', e.g. identity columns holding 42 and "B7" give
    /// "42@B7"; reading them through the indexer may load missing columns first.
    /// </summary>
    public string UniqueID
    {
      get
      {
        int[] identCols = m_Recordset.RecordFactory.GetIdentityColumns();
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < identCols.Length; i++)
        {
          sb.Append(this[identCols[i]].ToString());
          if (i < (identCols.Length - 1)) sb.Append('@');
        }
        return sb.ToString();
      }
    }

    public RecordFlags Flags
    {
      get { return m_Flags; }
    }

    #region IEnumerator, ICollection imlement members


    /// <summary>
    /// These collection members go straight to the data array without ReadField, so columns that
    /// were not loaded are not fetched.
    /// </summary>
    object ICollection.SyncRoot
    {
      get { return ((ICollection)GetDataVector().GetDataArray()).SyncRoot; }
    }

    bool ICollection.IsSynchronized
    {
      get { return ((ICollection)GetDataVector().GetDataArray()).IsSynchronized; }
    }

    object IList.this[int index]
    {
      get { return this[index]; }
      // Writes must go through the typed setters, which keep the undo buffer, change bits and
      // events up to date.
      set { throw new NotSupportedException(); }
    }

    bool IList.IsReadOnly
    {
      get { return true; }
    }

    bool IList.IsFixedSize
    {
      get { return true; }
    }

    int ICollection.Count
    {
      get { return ((ICollection)GetDataVector().GetDataArray()).Count; }
    }

    /// <summary>
    /// Reads through GetAsObject, so missing columns are loaded first, unlike with the IList
    /// members.
    /// </summary>
    public object this[int Index]
    {
      get { return GetAsObject(Index); }
    }

    #endregion


    #region Public Properties

    public bool IsChanged
    {
      get
      {
        // New and deleted rows always count as changed; otherwise the change bits are scanned
        // until one is found set.
        bool retval = (this.m_Flags & (RecordFlags.IsDeleted | RecordFlags.IsNew)) != 0;
        if (!retval && this.m_UndoBuffer != null)
        {
          int i = 0, loopEnd = this.m_Data.Columns.Count;
          while (i < loopEnd && !retval)
          {
            retval = this.GetIsFieldChanged(i);
            i++;
          }
        }
        return retval;
      }
    }

    public bool IsNew
    {
      get { return (this.m_Flags & RecordFlags.IsNew) == RecordFlags.IsNew; }
      // Only sets or clears the flag, after a transaction check; it neither saves nor resets any
      // data.
      set
      {
        if (value)
          SetFlag(RecordFlags.IsNew);
        else
          ClearFlag(RecordFlags.IsNew);
      }
    }

    public bool IsError
    {
      get { return (this.m_Flags & RecordFlags.IsError) == RecordFlags.IsError; }
    }

    public bool IsDeleted
    {
      get { return (this.m_Flags & RecordFlags.IsDeleted) == RecordFlags.IsDeleted; }
      // Setting this only marks the row; unlike Delete, it does not save.
      set
      {
        if (value)
          SetFlag(RecordFlags.IsDeleted);
        else
          ClearFlag(RecordFlags.IsDeleted);
      }
    }

    public DbColumns Columns
    {
      get { return this.m_Data.Columns; }
    }

    public DbRecordset Recordset
    {
      get { return this.m_Recordset; }
    }

    public Exception Error
    {
      get { return this.m_Exception; }
    }

    public int Tag
    {
      get { return this.m_Tag; }
      set { this.m_Tag = value; }
    }

    public object TagObject
    {
      get { return this.m_TagObject; }
      set { this.m_TagObject = value; }
    }

    /// <summary>
    /// Looks the name up in the row's columns, then reads like the int indexer, including the load
    /// of missing columns.
    /// </summary>
    public object this[string FieldName]
    {
      get { return GetAsObject(this.m_Data.Columns.IndexOf(FieldName)); }
    }

    #endregion

    /// <summary>
    /// Locks the record itself; a listener that is already present is not added again.
    /// </summary>
    public void RegisterEventListner(IDbRecordEvents listner)
    {
      lock (this)
      {
        if (!m_EventListners.Contains(listner))
        {
          m_EventListners.Add(listner);
        }
      }
    }
    public void UnRegisterEventListner(IDbRecordEvents listner)
    {
      lock (this)
      {
        if (m_EventListners.Contains(listner))
        {
          m_EventListners.Remove(listner);
        }
      }
    }

    /// <summary>
    /// Copies each column of this row from recordSource by name, converting the value to the
    /// column's type and writing through the typed setters, so undo entries, change bits and change
    /// events arise as for any other edit.
    /// </summary>
    public void CopyFrom(DbRecord recordSource, bool resetRecordStatus)
    {
      // Taken as a copy because the setters below modify m_FieldChanged in place.
      BitArray oldUndoF = m_FieldChanged == null ? null : new BitArray(m_FieldChanged);
      foreach (DbColumn col in this.Columns)
      {
        // A NULL in the source stays NULL in the target.
        if (recordSource[col.Name] == null) this.SetIsNull(col.ColumnIndex, true);
        else switch (col.ColumnType)
        {
          case ColumnTypes.DbString: this.SetAsString(col.ColumnIndex, Convert.ToString(recordSource[col.Name])); break;
          // Convert.ToInt32 throws OverflowException for a source value outside the int range.
          case ColumnTypes.DbInteger: this.SetAsLong(col.ColumnIndex, Convert.ToInt32(recordSource[col.Name])); break;
          case ColumnTypes.DbDouble: this.SetAsDouble(col.ColumnIndex, Convert.ToDouble(recordSource[col.Name])); break;
          case ColumnTypes.DbDateTime: this.SetAsDateTime(col.ColumnIndex, Convert.ToDateTime(recordSource[col.Name])); break;
          // A source value that is not a byte[] becomes null through the as cast.
          case ColumnTypes.DbBinary: this.SetAsBinary(col.ColumnIndex, recordSource[col.Name] as byte[]); break;
          // Object columns are written straight to m_Data, with no transaction check, undo entry,
          // change bit or event.
          case ColumnTypes.DbObject: this.m_Data.PutValueAsObject(col.ColumnIndex, recordSource[col.Name]); break;
          case ColumnTypes.DbBoolean: this.SetAsBoolean(col.ColumnIndex, Convert.ToBoolean(recordSource[col.Name])); break;
          case ColumnTypes.DbByte: this.SetAsByte(col.ColumnIndex, Convert.ToByte(recordSource[col.Name])); break;

        }
      }
      // With resetRecordStatus the field-changed bits seen before the copy are put back; the undo
      // buffer keeps whatever the copy stored in it, unless there was no change before the copy.
      if (resetRecordStatus) { this.m_FieldChanged = oldUndoF; if (oldUndoF == null) this.m_UndoBuffer = null; }
    }

    #region IEnumerator, ICollection imlement members

    IEnumerator IEnumerable.GetEnumerator()
    {
      return ((IEnumerable)GetDataVector().GetDataArray()).GetEnumerator();
    }

    void ICollection.CopyTo(Array array, int index)
    {
      ((ICollection)GetDataVector().GetDataArray()).CopyTo(array, index);
    }

    int IList.Add(object value)
    {
      throw new NotSupportedException();
    }

    bool IList.Contains(object value)
    {
      return ((IList)GetDataVector().GetDataArray()).Contains(value);
    }

    void IList.Clear()
    {
      throw new NotSupportedException();
    }

    int IList.IndexOf(object value)
    {
      return ((IList)GetDataVector().GetDataArray()).IndexOf(value);
    }

    void IList.Insert(int index, object value)
    {
      throw new NotSupportedException();
    }

    void IList.Remove(object value)
    {
      throw new NotSupportedException();
    }

    void IList.RemoveAt(int index)
    {
      throw new NotSupportedException();
    }

    #endregion

    #region public functions

    #region Read Values

    public DbCoreBlobReader GetBlobReader(int Index)
    {
      return new DbCoreBlobReaderBuffered(GetAsBinary(Index));
    }

    public DbCoreBlobWriter GetBlobWriter(int Index, int FileSize)
    {
      return new DbCoreBlobWriterBuffered(this, Index, FileSize);
    }

    /// <summary>
    /// Each getter calls ReadField first, so a partly loaded row fetches its missing columns before
    /// the value is read.
    /// </summary>
    public DateTime GetAsDateTime(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetValueAsDateTime(Index);
    }

    public int GetAsLong(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetValueAsLong(Index);
    }

    public bool GetAsBoolean(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetValueAsBoolean(Index);
    }

    public byte[] GetAsBinary(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetValueAsBinary(Index);
    }

    public double GetAsDouble(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetValueAsDouble(Index);
    }

    public byte GetAsByte(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetValueAsByte(Index);
    }

    public string GetAsString(int Index)
    {
      ReadField(Index);
      // A NULL field reads as an empty string here; the N variants below leave null handling to
      // the data vector.
      if (m_Data.GetIsNull(Index)) return ""; else return this.m_Data.GetValueAsString(Index);
    }

    public DateTime? GetAsDateTimeN(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetValueAsDateTimeN(Index);
    }

    public int? GetAsLongN(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetValueAsLongN(Index);
    }

    public bool? GetAsBooleanN(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetValueAsBooleanN(Index);
    }

    public byte[] GetAsBinaryN(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetValueAsBinaryN(Index);
    }

    public double? GetAsDoubleN(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetValueAsDoubleN(Index);
    }

    public string GetAsStringN(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetValueAsStringN(Index);
    }

    public object GetAsObject(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetValueAsObject(Index);
    }

    public string GetOriginalValueAsString(int Index)
    {
      // A field that is not changed has its current value as its original.
      if (!GetIsFieldChanged(Index)) return GetAsString(Index);
      // Otherwise the value saved before the first change is returned, and a NULL original reads
      // as an empty string.
      if (this.m_UndoBuffer.GetIsNull(Index)) return ""; else return this.m_UndoBuffer.GetValueAsString(Index);
    }

    #endregion

    #region Write Values

    /// <summary>
    /// Every setter follows the same order: transaction check; ReadField, so a missing column is
    /// loaded; a copy of the current value to the undo buffer on the first change only; the write;
    /// a recomputed change bit; and the notification. Loading before StoreField keeps a slot that
    /// was never loaded from being saved as the original.
    /// </summary>
    public void SetIsNull(int Index, bool Value)
    {
      CheckTransaction(TransactionLevel.Full);
      ReadField(Index);
      // Only the first change stores an original, so later writes keep the value from before
      // editing began.
      if (!GetIsFieldChanged(Index)) StoreField(Index);
      this.m_Data.SetIsNull(Index, Value);
      // E.g. a field holding 5 set to 7 is marked changed; set back to 5, it compares equal to the
      // undo copy and the bit clears again.
      SetIsChanged(Index);
      FireOnFieldChanged(Index);
    }

    public void SetAsDouble(int Index, double Value)
    {
      CheckTransaction(TransactionLevel.Full);
      ReadField(Index);
      if (!GetIsFieldChanged(Index)) StoreField(Index);
      this.m_Data.PutValueAsDouble(Index, Value);
      SetIsChanged(Index);
      FireOnFieldChanged(Index);
    }

    public void SetAsDateTime(int Index, DateTime Value)
    {
      CheckTransaction(TransactionLevel.Full);
      ReadField(Index);
      if (!GetIsFieldChanged(Index)) StoreField(Index);
      this.m_Data.PutValueAsDateTime(Index, Value);
      SetIsChanged(Index);
      FireOnFieldChanged(Index);
    }

    public void SetAsLong(int Index, int Value)
    {
      CheckTransaction(TransactionLevel.Full);
      ReadField(Index);
      if (!GetIsFieldChanged(Index)) StoreField(Index);
      this.m_Data.PutValueAsLong(Index, Value);
      SetIsChanged(Index);
      FireOnFieldChanged(Index);
    }

    public void SetAsBoolean(int Index, bool Value)
    {
      CheckTransaction(TransactionLevel.Full);
      ReadField(Index);
      if (!GetIsFieldChanged(Index)) StoreField(Index);
      this.m_Data.PutValueAsBoolean(Index, Value);
      SetIsChanged(Index);
      FireOnFieldChanged(Index);
    }

    public void SetAsString(int Index, string Value)
    {
      CheckTransaction(TransactionLevel.Full);
      // A null string is stored as an empty string, never as NULL; SetAsStringN or SetIsNull store
      // NULL.
      if (Value == null) Value = "";
      ReadField(Index);
      if (!GetIsFieldChanged(Index)) StoreField(Index);
      this.m_Data.PutValueAsString(Index, Value);
      SetIsChanged(Index);
      FireOnFieldChanged(Index);
    }

    public void SetAsBinary(int Index, byte[] Value)
    {
      CheckTransaction(TransactionLevel.Full);
      ReadField(Index);
      if (!GetIsFieldChanged(Index)) StoreField(Index);
      this.m_Data.PutValueAsBinary(Index, ref Value);
      SetIsChanged(Index);
      FireOnFieldChanged(Index);
    }

    public void SetAsByte(int Index, byte Value)
    {
      CheckTransaction(TransactionLevel.Full);
      ReadField(Index);
      if (!GetIsFieldChanged(Index)) StoreField(Index);
      this.m_Data.PutValueAsByte(Index, Value);
      SetIsChanged(Index);
      FireOnFieldChanged(Index);
    }

    /// <summary>
    /// Each N setter turns null into SetIsNull(Index, true) and passes any other value to the plain
    /// typed setter.
    /// </summary>
    public void SetAsByteN(int Index, byte? Value)
    {
      if (Value == null) SetIsNull(Index, true);
      else
        SetAsByte(Index, (byte)Value);
    }

    public void SetAsDoubleN(int Index, double? Value)
    {
      if (Value == null) SetIsNull(Index, true);
      else
        SetAsDouble(Index, (double)Value);
    }

    public void SetAsDateTimeN(int Index, DateTime? Value)
    {
      if (Value == null) SetIsNull(Index, true);
      else
        SetAsDateTime(Index, (DateTime)Value);
    }

    public void SetAsLongN(int Index, int? Value)
    {
      if (Value == null) SetIsNull(Index, true);
      else
        SetAsLong(Index, (int)Value);
    }

    public void SetAsBooleanN(int Index, bool? Value)
    {
      if (Value == null) SetIsNull(Index, true);
      else
        SetAsBoolean(Index, (bool)Value);
    }

    public void SetAsStringN(int Index, string Value)
    {
      if (Value == null) SetIsNull(Index, true);
      else
        SetAsString(Index, Value);
    }

    public void SetAsBinaryN(int Index, byte[] Value)
    {
      if (Value == null) SetIsNull(Index, true);
      else
        SetAsBinary(Index, Value);
    }

    #endregion

    #endregion


    /// <summary>
    /// Hook for subclasses, called at the end of both constructors; it does nothing here.
    /// </summary>
    protected virtual void FinalConstruct()
    {

    }

    /// <summary>
    /// The base implementation does nothing and returns false, as UpdateRecord and DeleteRecord
    /// also do.
    /// </summary>
    protected internal virtual bool InsertRecord(DataConnectionManager connectionManager)
    {
      return false;
    }

    /// <summary>
    /// The BitArray copy keeps later changes by the caller to LoadedColumns from affecting this
    /// row.
    /// </summary>
    private void InitializeData(DbRecordset Recordset, IDataRecord Rec, BitArray LoadedColumns)
    {
      this.m_Tag = -1;
      m_Recordset = Recordset;
      this.m_Flags = RecordFlags.None;
      if (LoadedColumns != null) this.m_LoadedColumns = new BitArray(LoadedColumns);
      InitializeData(Recordset.Columns, Rec, LoadedColumns);

      // Called with the same record the data vector was built from, which is null for a new row.
      AdditionalReadFromRecord(Rec);

    }

    private void InitializeData(DbColumns Columns, IDataRecord Rec, BitArray LoadedColumns)
    {
      this.m_Data = new RecordDataVector(Columns, Rec, LoadedColumns);
      if (LoadedColumns != null)
      {
        this.m_LoadedColumns = new BitArray(LoadedColumns);
      }
    }

    /// <summary>
    /// Creates the undo buffer and the change bits together on the first change, sized to the
    /// column count, and then saves the field's current value.
    /// </summary>
    private void StoreField(int Index)
    {
      if (m_UndoBuffer == null)
      {
        this.m_UndoBuffer = new RecordDataVector(m_Data.Columns);
        this.m_FieldChanged = new BitArray(m_Data.Columns.Count);
      }
      this.m_UndoBuffer.PutValueAsObject(Index, this.m_Data.GetValueAsObject(Index));
    }

    /// <summary>
    /// The field counts as changed when exactly one of current and original is null, or when both
    /// are set and not Equal; both null counts as unchanged.
    /// </summary>
    private void SetIsChanged(int Index)
    {
      if (this.m_UndoBuffer != null)
      {
        object o1 = this.m_Data.GetValueAsObject(Index),
            o2 = this.m_UndoBuffer.GetValueAsObject(Index);
        if (o1 != null || o2 != null)
          if (o1 != null && o2 != null)
            this.m_FieldChanged[Index] = !o1.Equals(o2);
          else
            this.m_FieldChanged[Index] = true;
        else
          this.m_FieldChanged[Index] = false;
      }
      else
        this.m_FieldChanged[Index] = false;
    }
    /// <summary>
    /// True takes the current value as the original and forces the bit on even if nothing differs;
    /// false only clears the bit and leaves the undo copy in place.
    /// </summary>
    public void SetIsFieldChanged(int Index, bool Value)
    {
      CheckTransaction(TransactionLevel.Full);
      if (Value)
      {
        ReadField(Index);
        StoreField(Index);
        this.m_FieldChanged[Index] = true;
      }
      else if (this.m_FieldChanged != null)
        this.m_FieldChanged[Index] = false;
    }

    /// <summary>
    /// Without change bits, no field counts as changed.
    /// </summary>
    public bool GetIsFieldChanged(int Index)
    {
      if (this.m_FieldChanged != null)
        return this.m_FieldChanged[Index];
      return false;
    }

    public bool GetIsNull(int Index)
    {
      ReadField(Index);
      return this.m_Data.GetIsNull(Index);
    }

    private void ClearFlag(RecordFlags flag)
    {
      CheckTransaction(TransactionLevel.Full);
      // XOR then AND removes the flag's bits: with IsDeleted|IsNew (3) and flag IsNew (2), 3 ^ 2 =
      // 1 and 3 & 1 = 1, leaving IsDeleted; a flag that is not set leaves m_Flags as it was.
      this.m_Flags = this.m_Flags & (this.m_Flags ^ flag);
    }

    protected internal virtual bool UpdateRecord(DataConnectionManager connectionManager)
    {
      return false;
    }

    private void SetFlag(RecordFlags flag)
    {
      CheckTransaction(TransactionLevel.Full);
      this.m_Flags |= flag & (RecordFlags.IsDeleted | RecordFlags.IsNew | RecordFlags.IsError);
    }
    /// <summary>
    /// Loads only for a stored row that has a load mask, and only when this column is missing; one
    /// load fetches every missing column.
    /// </summary>
    private void ReadField(int Index)
    {
      if (!this.IsNew)
        if (this.m_LoadedColumns != null)
          if (!this.m_LoadedColumns[Index])
          {
            LoadRemainingFields();
          }
    }
    /// <summary>
    /// Comma-separated names of the columns whose loaded bit is false, e.g. columns A, B, C with
    /// only A loaded give "B, C"; m_LoadedColumns must not be null, which LoadRemainingFields
    /// checks before calling this.
    /// </summary>
    public string LoadRemainingFields_BuildSelectSql()
    {
      StringBuilder statementStr = new StringBuilder();
      int i, loopEnd;

      DbColumns columns = this.m_Data.Columns;
      loopEnd = columns.Count;
      for (i = 0; i < loopEnd; i++)
      {
        // Lists the columns that are not loaded yet.
        if (!this.m_LoadedColumns[i])
        {
          if (statementStr.Length > 0)
          {
            statementStr.Append(", ");
          }
          statementStr.Append(columns[i].Name);
        }
      }

      return statementStr.ToString();
    }
    /// <summary>
    /// Only updates the values; m_LoadedColumns is left as it is.
    /// </summary>
    internal void ReadFromRecord(IDataRecord rec, BitArray loadedColumns)
    {
      this.m_Data.ReadFromRecord(rec, loadedColumns);
      // The recordset's search indexes on the columns read must be sorted again.
      for (int i = 0; i < loadedColumns.Count; i++)
        if (loadedColumns[i]) m_Recordset.SignalFieldChanged(i);
    }
    private void LoadRemainingFields()
    {
      if (this.m_LoadedColumns != null)
      {
        CheckTransaction(TransactionLevel.DurableRelated);

        DbRecordFactory recordFactory = this.m_Recordset.RecordFactory;
        int[] identCols = recordFactory.GetIdentityColumns();

        if (identCols != null)
        {
          DataConnection Connection = this.m_Recordset.GetDataConnection();
          try
          {

            DbColumn col;
            StringBuilder oStatement = new StringBuilder();
            IDbCommand command = Connection.CreateNewCommand();
            // The columns to load are the inverse of a copy, so m_LoadedColumns stays as it is if the
            // load fails.
            BitArray LoadColumns = new BitArray(this.m_LoadedColumns).Not();
            string paramName;

            // With columns B and C missing and identity column Id, the text becomes "SELECT B, C
            // FROM <table> WHERE Id=@Id"; several identity columns are joined with AND.
            oStatement.Append("SELECT " + this.LoadRemainingFields_BuildSelectSql() + " FROM " + recordFactory.SchemaTableName + " WHERE ");
            int loopEnd = identCols.Length, i;
            for (i = 0; i < loopEnd; i++)
            {
              col = this.m_Data.Columns[identCols[i]];
              paramName = "@" + col.Name;
              if (i > 0) oStatement.Append(" AND ");
              oStatement.Append(col.Name + "=" + paramName);
              // A changed identity value is looked up by its original value, as the row stores it.
              DbSqlFacade.AddParameter(command, paramName, col, this.GetIsFieldChanged(col.ColumnIndex) ? this.m_UndoBuffer.GetValueAsObject(col.ColumnIndex) : this.m_Data.GetValueAsObject(col.ColumnIndex));
            }
            command.CommandText = oStatement.ToString();

            // At most one row is expected; a missing row throws, and the reader is closed in every
            // case.
            IDataReader reader = DbSqlFacade.ExecuteReaderCommandBehavior(command, CommandBehavior.SingleResult | CommandBehavior.SingleRow | CommandBehavior.SequentialAccess);
            try
            {
              if (reader.Read())
              {
                // Reads into m_Data directly rather than through ReadFromRecord, so the recordset
                // is not signalled for these columns.
                this.m_Data.ReadFromRecord(reader, LoadColumns);
              }
              else
                throw new DbCoreException("LoadRemainingFields failed because the record is missing");
            }
            finally
            {
              reader.Close();
            }

            // Cleared only after a successful read, so ReadField will not query again; if the read
            // fails, the row stays partly loaded and the next read tries again.
            this.m_LoadedColumns = null;

          }
          finally
          {
            // The connection goes back to the recordset even when the query throws.
            this.m_Recordset.CloseDataConnection(Connection);
          }
        }
        else
          throw new DbCoreException("LoadRemainingFields failed because there where no identity fields.");
      }
    }

    /// <summary>
    /// Saves through a copy of the recordset's record factory that CreateCopy makes for the given
    /// connection.
    /// </summary>
    public void Save(DbCoreConnection connection)
    {
      DbRecordSaver saver = new DbRecordSaver(m_Recordset.RecordFactory.CreateCopy(connection), this);
      saver.Save();
    }
    /// <summary>
    /// Saves through the recordset's own record factory.
    /// </summary>
    public void Save()
    {
      DbRecordSaver saver = new DbRecordSaver(m_Recordset.RecordFactory, this);
      saver.Save();
    }
    public void Delete()
    {
      Delete(true);
    }
    /// <summary>
    /// Marks the row deleted; with Immediately false, the delete waits for the next Save.
    /// </summary>
    public void Delete(bool Immediately)
    {
      SetFlag(RecordFlags.IsDeleted);
      if (Immediately) Save();
    }
    protected internal virtual bool DeleteRecord(DataConnectionManager connectionManager)
    {
      return false;
    }
    protected virtual void AdditionalReadFromRecord(IDataRecord Rec)
    {
    }

    /// <summary>
    /// A new row is removed by deleting and saving it, and true is returned. For a stored row, each
    /// changed field gets its original value back and the recordset is signalled for it, the undo
    /// state is dropped, and false is returned; listeners get no OnFieldChanged for the restored
    /// values.
    /// </summary>
    public bool Cancel()
    {
      if (this.IsNew)
      {
        Delete(true);
        return true;
      }
      else
      {
        if (this.m_UndoBuffer != null)
        {
          int i, loopEnd = this.m_Data.Columns.Count;
          for (i = 0; i < loopEnd; i++)
            if (this.GetIsFieldChanged(i))
            {
              this.m_Data.PutValueAsObject(i, this.m_UndoBuffer.GetValueAsObject(i));
              m_Recordset.SignalFieldChanged(i);
            }
          this.m_UndoBuffer = null;
          this.m_FieldChanged = null;
        }
        // A cancel also takes back a delete mark.
        this.ClearFlag(RecordFlags.IsDeleted);
        return false;
      }
    }
    /// <summary>
    /// Returns the live vector itself; writing to it bypasses the transaction check, the undo
    /// buffer and the events.
    /// </summary>
    public DataVector GetDataVector()
    {
      return this.m_Data;
    }
    public void WriteToDataTable(DataTable table)
    {
      // Adds the data array as a new row, matched to the table's columns by position; missing
      // columns are not loaded first.
      table.Rows.Add(GetDataVector().GetDataArray());
    }

    /// <summary>
    /// Fills parameters already present in prms, named through DbSqlFacade.GetKeyName, for each
    /// listed column except avoidField. Key parameters get the original value of a changed field so
    /// the WHERE clause matches the stored row, and null becomes DBNull.Value, the value ADO.NET
    /// parameters use for SQL NULL.
    /// </summary>
    public void WriteToParameters(IDataParameterCollection prms, int[] colIndexes, bool isKeys, int avoidField)
    {
      DbColumns cols = this.m_Data.Columns;
      for (int i = 0; i < colIndexes.Length; i++)
      {
        int index = colIndexes[i];
        if (index != avoidField)
        {
          object value = this.m_Data.GetValueAsObject(index);
          if (isKeys)
            if (this.GetIsFieldChanged(index))
              value = this.m_UndoBuffer.GetValueAsObject(index);
          if (value == null) value = DBNull.Value;
          (prms[DbSqlFacade.GetKeyName(cols[index].Name, isKeys)] as IDataParameter).Value = value;
        }
      }
    }

    /// <summary>
    /// A non-null exception sets IsError; null clears it.
    /// </summary>
    public void SetErrorException(Exception ex)
    {
      this.m_Exception = ex;
      if (m_Exception != null) SetFlag(RecordFlags.IsError);
      else ClearFlag(RecordFlags.IsError);
    }

    /// <summary>
    /// A row in error keeps its undo state and flags; otherwise a deleted row leaves the recordset,
    /// and the change state and all flags, IsNew included, are reset.
    /// </summary>
    internal void CleanUp()
    {
      if (!IsError)
      {
        if (IsDeleted) m_Recordset.RemoveThisRecord(this);
        this.m_UndoBuffer = null;
        this.m_FieldChanged = null;
        m_Flags = RecordFlags.None;
      }
    }

    /// <summary>
    /// Each Fire method calls the listeners in the order they registered.
    /// </summary>
    internal virtual void FireOnSave()
    {
      foreach (IDbRecordEvents listner in m_EventListners)
      {
        listner.OnSave(this);
      }
    }
    internal virtual void FireOnSaveCompleted()
    {
      foreach (IDbRecordEvents listner in m_EventListners)
      {
        listner.OnSaveCompleted(this);
      }
    }
    internal virtual void FireOnBeforeSave()
    {
      // Of the Fire methods, only the before-save notice checks the transaction, at the
      // DurableRelated level.
      CheckTransaction(TransactionLevel.DurableRelated);

      foreach (IDbRecordEvents listner in m_EventListners)
      {
        listner.OnBeforeSave(this);
      }
    }
    internal virtual void FireOnAfterSave()
    {
      foreach (IDbRecordEvents listner in m_EventListners)
      {
        listner.OnAfterSave(this);
      }
    }
    internal virtual void FireOnBeforeInsert()
    {
      foreach (IDbRecordEvents listner in m_EventListners)
      {
        listner.OnBeforeInsert(this);
      }
    }
    internal virtual void FireOnAfterInsert()
    {
      foreach (IDbRecordEvents listner in m_EventListners)
      {
        listner.OnAfterInsert(this);
      }
    }
    internal virtual void FireOnBeforeUpdate()
    {
      foreach (IDbRecordEvents listner in m_EventListners)
      {
        listner.OnBeforeUpdate(this);
      }

    }
    internal virtual void FireOnAfterUpdate()
    {
      foreach (IDbRecordEvents listner in m_EventListners)
      {
        listner.OnAfterUpdate(this);
      }

    }
    internal virtual void FireOnBeforeDelete()
    {
      foreach (IDbRecordEvents listner in m_EventListners)
      {
        listner.OnBeforeDelete(this);
      }

    }
    internal virtual void FireOnAfterDelete()
    {
      foreach (IDbRecordEvents listner in m_EventListners)
      {
        listner.OnAfterDelete(this);
      }
    }
    internal virtual void FireOnFieldChanged(int index)
    {
      // The recordset's search indexes on this column must be sorted again.
      m_Recordset.SignalFieldChanged(index);
      foreach (IDbRecordEvents listner in m_EventListners)
      {
        listner.OnFieldChanged(this, index);
      }

      // Copying the delegate first means a handler removed between the check and the call cannot
      // turn it into null.
      DbRecordFieldChangedEventHandler handler = EventFieldChanged;
      if (handler != null)
      {
        handler(this, index);
      }
    }

  }

  /// <summary>
  /// The same record with Recordset typed as TRecordset; the constructors accept any DbRecordset,
  /// and a recordset of another type reads back as null.
  /// </summary>
  public class DbRecord<TRecordset> : DbRecord where TRecordset : DbRecordset
  {
    public DbRecord(DbRecordset Recordset)
      : base(Recordset)
    {

    }
    public DbRecord(DbRecordset Recordset, IDataRecord Rec, BitArray LoadedColumns)
      : base(Recordset, Rec, LoadedColumns)
    {
    }

    public new TRecordset Recordset
    {
      get { return base.Recordset as TRecordset; }
    }
  }
}
