/*
 * Hands out DataConnection objects for one DbCoreConnection and builds SQL Server connection
 * strings. GetDataConnection reads Transaction.Current. Outside a transaction each call gets a new
 * DataConnection. Inside one, the first call creates a connection and stores it in dataConnections
 * under a lock, and later calls in that transaction get the same instance until
 * OnTransactionDisposed removes it. The manager also holds the login info and command timeout that
 * its DbCoreConnection reads. DataVector keeps one row as an object array where null marks a
 * database null, and RecordDataVector fills that array from an IDataRecord using the column types
 * in DbColumns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;

using Cydemex.TalroZa.Server.Transactions;
using Cydemex.TalroZa.Tools.Settings;

namespace Cydemex.TalroZa.Server.DbCore
{

    /// <summary>
    /// The DataConnectionManager.
    ///
    /// As of version 2.0, DataConnectionManager creates DataConnections
    /// instead of handling the data stuff itself.
    /// Within a transaction the same DataConnection is handed out again.
    /// </summary>
    public class DataConnectionManager
    {

        // --------------------------------------
        // Properties
        // --------------------------------------

        private static string applicationName = null;

        /// <summary>
        /// The public property to read\/set the application name (used when logging to server.)
        /// </summary>
        public static string ApplicationName
        {
            get { return applicationName; }
            set { applicationName = value; }
        }

        /// <summary>
        /// Seconds. The six-argument BuildConnectionString overload passes it as ConnectTimeout,
        /// and there is no setter, so it stays 15 for the whole process.
        /// </summary>
        private static int defaultConnectionTimeout = 15;
        public static int DefaultConnectionTimeout
        {
            get { return defaultConnectionTimeout; }
        }

        /// <summary>
        /// Seconds. The constructors start CommandTimeout from this value, so a manager reports 120
        /// unless something overrides it.
        /// </summary>
        private static int defaultCommandTimeout = 120;
        public static int DefaultCommandTimeout
        {
            get { return defaultCommandTimeout; }
        }

        /// <summary>
        /// Per-manager command timeout in seconds. The internal setter lets DbCoreConnection
        /// replace it after construction through an object initializer.
        /// </summary>
        private int m_commandTimeout;
        /// <summary>
        /// The timeout for this SQLCommand in seconds
        /// </summary>
        public int CommandTimeout
        {
            get { return m_commandTimeout; }
            internal set { m_commandTimeout = value; }
        }

        /// <summary>
        /// Holds one DataConnection per live ambient transaction. The dictionary is also the lock
        /// object for GetDataConnection and OnTransactionDisposed, so lookup, insert and removal
        /// never interleave.
        /// </summary>
        private Dictionary<Transaction, DataConnection> dataConnections = new Dictionary<Transaction, DataConnection>();

        // --------------------------------------
        // Public metods and properties.
        // --------------------------------------

        private DbCoreConnection dbCoreConnection;

        public DbCoreConnection DbCoreConnection
        {
            get { return dbCoreConnection; }
            set { dbCoreConnection = value; }
        }

        private RegisteredLoginInfo loginInfo;
        /// <summary>
        /// Reads loginInfo, which the login-info constructor always sets, so it reflects the system
        /// given when the manager was built.
        /// </summary>
        public EnumAktivtSystem AktivtSystem
        {
            get { return loginInfo.AktivtSystem; }
        }

        /// <summary>
        /// Read through the owning DbCoreConnection on every call, so dbCoreConnection must be set,
        /// and the value follows whatever string that database currently holds.
        /// </summary>
        internal string ConnectionString
        {
            get { return dbCoreConnection.DbDatabase.ConnectionString; }
        }

        public RegisteredLoginInfo LoginInfo
        {
            get { return loginInfo; }
        }

        /// <summary>
        /// Chains to the login-info constructor with RegisteredLoginInfo.NotRegistered, which sets
        /// the 120-second default, and then replaces it. A null commandTimeout gives 120, and a
        /// value such as 300 gives 300.
        /// </summary>
        public DataConnectionManager(DbCoreConnection DbCoreConnection, EnumAktivtSystem AktivtSystem, int? commandTimeout)
            : this(DbCoreConnection, AktivtSystem, RegisteredLoginInfo.NotRegistered)
        {
            CommandTimeout = commandTimeout ?? DefaultCommandTimeout;
        }

        /// <summary>
        /// CommandTimeout is DefaultCommandTimeout on this path.
        /// </summary>
        public DataConnectionManager(DbCoreConnection DbCoreConnection, EnumAktivtSystem AktivtSystem)
            : this(DbCoreConnection, AktivtSystem, RegisteredLoginInfo.NotRegistered)
        {               
        }

        /// <summary>
        /// The other constructors chain here. The login info records the system, the user number
        /// and the login source taken from SessionManagementStaticSettings.
        /// </summary>
        public DataConnectionManager(DbCoreConnection DbCoreConnection, EnumAktivtSystem AktivtSystem, int lopNrAnv)
        {
           loginInfo = new RegisteredLoginInfo{
                    AktivtSystem = AktivtSystem,
                    LopNrAnv = lopNrAnv,
                    InloggningsTyp = SessionManagementStaticSettings.LoggningsKalla
                };
            CommandTimeout = DefaultCommandTimeout;

            this.dbCoreConnection = DbCoreConnection;
        }


        /// <summary>
        /// Fills a SqlConnectionStringBuilder from the arguments. The static ApplicationName is set
        /// only while it is still empty, so the first build decides it for the whole process. For
        /// example, a first call with AktivtSystem 1 stores the entre name, and a later call with 0
        /// still reuses it. A name assigned to ApplicationName before any build is kept as given.
        /// </summary>
        public static string BuildConnectionString(string ServerName, string DatabaseName, string UserName, string Password, int AktivtSystem, DbDatabase.ServerVersion version, int connectionTimeout)
        {
            // Joins the machine name and the OS user around a fixed segment. The result becomes
            // WorkstationID below.
            string workstation = System.Environment.MachineName + "\\CydemexServer\\" + System.Environment.UserName;
            if (string.IsNullOrEmpty(ApplicationName))
            {
                // 0 maps to the TalroZa name and 1 to the entre name. Any other value, including
                // the -1 passed by the four-argument overload, gives the Unknown name.
                if (AktivtSystem == 0)
                    ApplicationName = "TalroZa\\CydemexServer";
                else
                    ApplicationName = (AktivtSystem == 1 ? "CydemexEntre\\CydemexServer" : "Unknown\\CydemexServer");
            }
            SqlConnectionStringBuilder stringBuilder = new SqlConnectionStringBuilder();
            stringBuilder.DataSource = ServerName;
            stringBuilder.InitialCatalog = DatabaseName;
            stringBuilder.UserID = UserName;
            stringBuilder.Password = Password;
            // Packet size is fixed at 4096 bytes whatever the caller passes.
            stringBuilder.PacketSize = 4096;
            stringBuilder.PersistSecurityInfo = true;
            stringBuilder.ApplicationName = ApplicationName;
            stringBuilder.ConnectTimeout = connectionTimeout;
            // When a debugger is attached, WorkstationID is left at the provider default.
            if (!Debugger.IsAttached)
                stringBuilder.WorkstationID = workstation;
            return stringBuilder.ConnectionString;
        }

        /// <summary>
        /// Supplies DefaultConnectionTimeout, which is 15 seconds.
        /// </summary>
        public static string BuildConnectionString(string ServerName, string DatabaseName, string UserName, string Password, int AktivtSystem, DbDatabase.ServerVersion version)
        {
            return BuildConnectionString(ServerName, DatabaseName, UserName, Password, AktivtSystem, version, DefaultConnectionTimeout);
        }
      
        /// <summary>
        /// Supplies ServerVersion.Version80 and then, through the overload above, the 15-second
        /// timeout.
        /// </summary>
        public static string BuildConnectionString(string ServerName, string DatabaseName, string UserName,
            string Password, int AktivtSystem)
        {
            return BuildConnectionString(ServerName, DatabaseName, UserName, Password, AktivtSystem, DbDatabase.ServerVersion.Version80);
        }

        public static string BuildConnectionString(String ServerName, string DatabaseName, string UserName,
            string Password)
        {
            // The four overloads form a chain, and each one ends in the seven-argument builder.
            return BuildConnectionString(ServerName, DatabaseName, UserName, Password, -1);
        }

        //--------------------------------------
        // Internal metods and properties
        //--------------------------------------

        internal static IDbConnection ConstructConnection( DbDatabase Database )
        {
            // Returns a new SqlConnection for the database's string without opening it. Opening
            // and disposing it are left to whoever receives it.
            return new SqlConnection( Database.ConnectionString );
        }

        internal static IDbConnection ConstructConnection(string ConnectionString)
        {
            return new SqlConnection(ConnectionString);
        }

        // --------------------------------------
        // Public methods 
        // --------------------------------------

        public void Close()
        {

        }

        /// <summary>
        /// Inside an ambient transaction, two calls return the same DataConnection even from
        /// different threads, so every command in the transaction goes through one connection.
        /// Outside a transaction nothing is cached, and each call gets its own connection.
        /// </summary>
        public DataConnection GetDataConnection()
        {
            Transaction transaction = Transaction.Current;
            if (transaction == null)
            {
                return new DataConnection(this);
            }
            DataConnection connection;
            // The check and the insert happen under one lock, so two threads in the same
            // transaction cannot both create a connection for it.
            lock (dataConnections)
            {
                if (dataConnections.ContainsKey(transaction))
                {
                    return dataConnections[transaction];
                }

                connection = new DataConnection(this, transaction);
                dataConnections.Add(transaction, connection);
                return connection;
            }
        }

        /// <summary>
        /// Drops the cached connection for the transaction, so a later GetDataConnection under that
        /// same transaction object creates a new one. Removing a key that is not present does
        /// nothing.
        /// </summary>
        internal void OnTransactionDisposed(Transaction transaction)
        {
            lock (dataConnections)
            {
                dataConnections.Remove(transaction);
            }
        }


    }

    /// <summary>
    /// Holds one row as an object array indexed by column position. A null slot means a database
    /// null. The Put methods box values as given, and the Get methods convert them on the way out.
    /// </summary>
    public abstract class DataVector
    {
        /// <summary>
        /// Public and also returned by GetDataArray, so outside code can read and write slots
        /// directly and skip the string trimming done by the Put methods.
        /// </summary>
        public object[] m_Data;

        public DataVector(int Size)
        {
            // Every slot starts null, so each column reads as null until it is written.
            m_Data = new object[Size];
        }

        // --------------------------------------
        // Public access functions
        // --------------------------------------

        protected abstract ColumnTypes GetFieldType(int Index);

        public bool GetIsNull(int Index)
        {
            return (m_Data[Index] == null);
        }

        public void PutValueAsDateTime(int Index, DateTime Value)
        {
            m_Data[Index] = Value;
        }

        public void PutValueAsLong(int Index, int Value)
        {
            m_Data[Index] = Value;
        }

        public void PutValueAsByte(int Index, byte Value)
        {
            m_Data[Index] = Value;
        }

        public void PutValueAsBoolean(int Index, Boolean Value)
        {
            m_Data[Index] = Value;
        }

        public void PutValueAsBinary(int Index, ref byte[] Value)
        {
            // Stores the array reference itself, so later changes to the caller's array show up in
            // this slot.
            m_Data[Index] = Value;
        }


        public void PutValueAsDouble(int Index, double Value)
        {
            m_Data[Index] = Value;
        }

        public void PutValueAsString(int Index, String Value)
        {   
            // Trailing whitespace is stripped before storing. RemoveTrailingSpacesSpecial decides
            // which strings are affected.
            RemoveTrailingSpacesSpecial(ref Value);
            m_Data[Index] = Value;
        }

        /// <summary>
        /// Each N variant turns a null argument into a null slot through SetIsNull and otherwise
        /// stores the value. A non-null nullable is boxed as its underlying type, so a stored int?
        /// reads back like a plain int.
        /// </summary>
        public void PutValueAsDateTimeN(int Index, DateTime? Value)
        {
            if (Value == null)
                SetIsNull(Index, true);
            else
                m_Data[Index] = Value;
        }

        public void PutValueAsLongN(int Index, int? Value)
        {
            if (Value == null)
                SetIsNull(Index, true);
            else
                m_Data[Index] = Value;
        }

        public void PutValueAsBooleanN(int Index, bool? Value)
        {
            if (Value == null)
                SetIsNull(Index, true);
            else
                m_Data[Index] = Value;
        }

        public void PutValueAsBinaryN(int Index, ref byte[] Value)
        {
            if (Value == null)
                SetIsNull(Index, true);
            else
                m_Data[Index] = Value;
        }

        public void PutValueAsDoubleN(int Index, double? Value)
        {
            if (Value == null)
                SetIsNull(Index, true);
            else
                m_Data[Index] = Value;
        }

        public void PutValueAsStringN(int Index, String Value)
        {
            if (Value == null)
                SetIsNull(Index, true);
            else
            {
                RemoveTrailingSpacesSpecial(ref Value);
                m_Data[Index] = Value;
            }
        }

        /// <summary>
        /// Trims only when the last character is a space. TrimEnd(null) then removes every trailing
        /// whitespace character, so "ab \t " becomes "ab". By contrast, "ab\t" ends in a tab and
        /// stays as it is. Empty strings are skipped by the length check.
        /// </summary>
        public static void RemoveTrailingSpacesSpecial(ref string s)
        {

            if (s.Length > 0)
                if (s.EndsWith(" "))
                   s = s.TrimEnd(null); //Removes trailing whitespace
        }

        /// <summary>
        /// Passing false does nothing, so it never restores an earlier value. A slot stops being
        /// null only when a Put method writes it.
        /// </summary>
        public void SetIsNull(int Index, Boolean Value)
        {
            if (Value)
                m_Data[Index] = null;
        }



        /// <summary>
        /// Needs a non-null slot, because ToString is called on the stored object;
        /// GetValueAsStringN handles null. Non-string values use their own ToString, so a stored 42
        /// gives "42".
        /// </summary>
        public String GetValueAsString(int Index)
        {
            if (m_Data[Index] is string)
                return m_Data[Index] as string;
            else
                return m_Data[Index].ToString();
        }

        /// <summary>
        /// Convert.ToInt32 gives 0 for a null slot and rounds a stored double to even, so 2.5 gives
        /// 2. Any failed conversion also gives 0, so a bigint kept as an object, such as
        /// 5000000000, overflows and reads back as 0.
        /// </summary>
        public int GetValueAsLong(int Index)
        {
            try
            {
                return Convert.ToInt32(m_Data[Index]);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A null slot gives false. Values Convert.ToBoolean rejects, such as a string other than
        /// true or false, also give false.
        /// </summary>
        public bool GetValueAsBoolean(int Index)
        {
            try
            {
                return Convert.ToBoolean(m_Data[Index]);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A failed conversion gives 0, so 0 can mean null, zero or an unconvertible value.
        /// GetValueAsDoubleN tells null apart.
        /// </summary>
        public double GetValueAsDouble(int Index)
        {

            try
            {
                return Convert.ToDouble(m_Data[Index]);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Values outside 0 to 255, such as a stored int of 300, overflow and give 0.
        /// </summary>
        public Byte GetValueAsByte(int Index)
        {
            try
            {
                return Convert.ToByte(m_Data[Index]);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Null and unconvertible values both give DateTime.MinValue.
        /// </summary>
        public DateTime GetValueAsDateTime(int Index)
        {
            try
            {
                return Convert.ToDateTime(m_Data[Index]);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Any slot that does not hold a byte array, null included, gives null.
        /// </summary>
        public byte[] GetValueAsBinary(int Index)
        {
            if (m_Data[Index] is byte[])
                return m_Data[Index] as Byte[];
            else
                return null;
        }

        /// <summary>
        /// The N getters return null for a null slot and otherwise defer to the plain getter.
        /// Conversion failures therefore still come back as 0, false or MinValue rather than null.
        /// </summary>
        public String GetValueAsStringN(int Index)
        {
            if (m_Data[Index] == null)
                return null;
            else
                return GetValueAsString(Index);
        }

        public int? GetValueAsLongN(int Index)
        {
            if (m_Data[Index] == null)
                return null;
            else
                return GetValueAsLong(Index);
        }

        public bool? GetValueAsBooleanN(int Index)
        {
            if (m_Data[Index] == null)
                return null;
            else
                return GetValueAsBoolean(Index);
        }

        public double? GetValueAsDoubleN(int Index)
        {
            if (m_Data[Index] == null)
                return null;
            else
                return GetValueAsDouble(Index);
        }

        public DateTime? GetValueAsDateTimeN(int Index)
        {
            if (m_Data[Index] == null)
                return null;
            else
                return GetValueAsDateTime(Index);
        }

        public byte[] GetValueAsBinaryN(int Index)
        {
            if (m_Data[Index] == null)
                return null;
            else
                return GetValueAsBinary(Index);
        }

        /// <summary>
        /// Raw access with no conversion or trimming. The RecordDataVector copy constructor uses
        /// this pair to move slots across.
        /// </summary>
        public object GetValueAsObject(int Index)
        {
            return m_Data[Index];
        }

        public void PutValueAsObject(int Index, object Value)
        {
            m_Data[Index] = Value;
        }

        /// <summary>
        /// Returns the live array, not a copy.
        /// </summary>
        public object[] GetDataArray()
        {
            return m_Data;
        }


    }

    /// <summary>
    /// A DataVector sized and typed by a DbColumns list, with one slot per column in schema order.
    /// </summary>
    public class RecordDataVector : DataVector, IDeepCopyable
    {

        // --------------------------------------
        // Properties
        // --------------------------------------

        private DbColumns columns;

        public DbColumns Columns
        {
            get
            {
                return columns;
            }
        }

        // --------------------------------------
        // Constructors
        // --------------------------------------

        public RecordDataVector(DbColumns Columns)
            : base (Columns.Count)
        {
            this.columns = Columns;

        }

        /// <summary>
        /// Copies each slot reference from the original. Boxed values cannot change, but byte
        /// arrays end up shared between both vectors, and so does the Columns list.
        /// </summary>
        private RecordDataVector(RecordDataVector original) : this(original.Columns)
        {
            // Transfer the column data
            for (int i = 0; i < columns.Count; ++i)
                PutValueAsObject(i, original.GetValueAsObject(i));
        }

        /// <summary>
        /// Builds an all-null vector and fills it from the reader's current row.
        /// </summary>
        public RecordDataVector(DbColumns Columns, IDataRecord Rec, System.Collections.BitArray LoadedColumns)
            : this(Columns)
        {
            // Initialize the vector with the current record
            ReadFromRecord(Rec, LoadedColumns);
        }

        // --------------------------------------
        // Private methods
        // --------------------------------------


        protected override ColumnTypes GetFieldType(int Index)
        {
            // The type comes from the DbColumn at the same position.
            return Columns[Index].ColumnType;
        }

        // --------------------------------------
        // Public access functions
        // --------------------------------------

        public void ReadFromRecord(IDataRecord Rec, System.Collections.BitArray LoadedColumns)
        {

            // A null record leaves the vector unchanged. Slots whose column is marked as not
            // loaded are never written and keep what they held.
            if (Rec != null)
            {
                // Only the shorter of the column list and the reader's field list is read, so
                // extra fields or extra columns are ignored.
                int i = (this.columns.Count < Rec.FieldCount) ? this.columns.Count : Rec.FieldCount;
                // k walks the reader's fields and j walks the vector's columns. They differ only
                // when LoadedColumns marks some columns as absent from the query.
                int j = -1;

                for (int k = 0; k < i; ++k)
                {
                    ++j;
                    // With LoadedColumns, each reader field maps to the next loaded column. For
                    // example, take four columns with bits true, false, true, true and three
                    // reader fields. k 0 goes to j 0, k 1 skips j 1 and goes to j 2, and k 2 goes
                    // to j 3.
                    if (LoadedColumns != null)
                    {
                        while (!LoadedColumns[j])
                            ++j;
                    }
                    if (Rec.IsDBNull(k))
                        SetIsNull(j, true);
                    else
                    {
                        DbColumn column = Columns[j];
                        switch (column.ColumnType)
                        {
                            case ColumnTypes.DbString:
                                PutValueAsString(j, Rec.GetString(k));
                                break;
                            case ColumnTypes.DbInteger:
                                // The typed getter must match the field's stored type, so smallint
                                // columns are read with GetInt16 and widened to int.
                                if (column.SystemTypeCode == TypeCode.Int16)
                                    PutValueAsLong(j, Rec.GetInt16(k));
                                else
                                    PutValueAsLong(j, Rec.GetInt32(k));
                                break;
                            case ColumnTypes.DbDouble:
                                if (column.SystemTypeCode == TypeCode.Decimal)
                                    PutValueAsDouble(j, decimal.ToDouble(Rec.GetDecimal(k)));
                                else if (column.SystemTypeCode == TypeCode.Double)
                                    PutValueAsDouble(j, Rec.GetDouble(k));
                                else
                                    PutValueAsDouble(j, Rec.GetFloat(k));
                                break;
                            case ColumnTypes.DbDateTime:
                                PutValueAsDateTime(j, Rec.GetDateTime(k));
                                break;
                            case ColumnTypes.DbBoolean:
                                PutValueAsBoolean(j, Rec.GetBoolean(k));
                                break;
                            case ColumnTypes.DbBinary:
                                // The first GetBytes call, with a null buffer, returns the field
                                // length. That length sizes the array the second call fills.
                                Int32 l = (int) Rec.GetBytes(k, 0L, null, 0, 0);
                                byte[] array = new byte[l];
                                Rec.GetBytes(k, 0L, array, 0, l);
                                PutValueAsBinary(j, ref array);
                                break;
                            case ColumnTypes.DbByte:
                                PutValueAsByte(j, Rec.GetByte(k));
                                break;
                            // Column types with no reader mapping are stored as the reader's value.
                            default:
                                PutValueAsObject(j, Rec.GetValue(k));
                                break;
                        }
                    }
                }
            }
        }

        // --------------------------------------
        // IDeepCopyable implementation
        // --------------------------------------

        object IDeepCopyable.DeepCopy()
        {
            // An explicit interface member, so it is reached only through IDeepCopyable.
            return new RecordDataVector(this);
        }
    }
}
