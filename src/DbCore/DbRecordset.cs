namespace Cydemex.TalroZa.Server.DbCore
{
    using System;
    using System.Data;
    using System.Collections;
    using System.Text;
    using Cydemex.TalroZa.Server.Transactions;
    using System.Data.Common;
	
    /// <summary>
    /// DbRecordset class.
    /// </summary>
    public class DbRecordset : DbRecordsetBase
    {
        DbCoreConnection dbCoreConnection;
        DataConnection existingDataConnection;
        DbRecordFactory recordFactory = null;
        DbColumns _Columns;
        IPageingProvider pageingProvider = null;
        int m_PageCount = -1;

        /// <summary>
        /// Holds a list with indexes indicating what columns are loaded, can be null indicating all columns
        /// </summary>
        [TransactionSensitive(TransactionSensitiveCopyMethod.Clone)]
        protected BitArray m_LoadedColumns;

        /// <summary>
        /// Recordset column info.
        /// </summary>
        public override DbColumns Columns 
        { 
            get { return _Columns; }
        }

        /// <summary>
        /// Record factory property.
        /// </summary>
        public override DbRecordFactory RecordFactory 
        { 
            get { return recordFactory; }
        }

        /// <summary>
        /// Gets number of pages when virtual pageing is used
        /// </summary>
        public int PageCount
        {
            get 
            {
                // -1 means not yet computed. The first read runs a count query, and the result is
                // then cached for the lifetime of the instance.
                if (m_PageCount == -1)
                    m_PageCount = GetPageCount();
                return m_PageCount;
            }
        }

        /// <summary>
        /// This properties holds a list of indexes indicating what columns are marked as
        /// notified when saving the recordset. If this value is null, all columns will be
        /// notified when save.
        /// </summary>
        private BitArray m_NotifiedColumns;



        /// <summary>
        /// DbCoreConnection used by recordset.
        /// </summary>
        public override DbCoreConnection DbCoreConnection 
        { 
            get { return dbCoreConnection; }
        }

        /// <summary>
        /// Gets wether indicated column is marked as notified or not.
        /// </summary>
        /// <param name="Index">Index on column to get notify for</param>
        /// <returns>True if notified otherwise false.</returns>
        public bool GetNotifiedColumn(int Index)
        {
            // With no array every column is notified.
            if (m_NotifiedColumns != null)
                return m_NotifiedColumns.Get(Index);
            else return true;
        }

        /// <summary>
        /// Set notify marking for a column.
        /// </summary>
        /// <param name="Index">Index of column</param>
        /// <param name="value">Value to set for indicating if column is notified or not.</param>
        public void SetNotifiedColumn(int Index, bool value)
        {
            if (m_NotifiedColumns == null)
                m_NotifiedColumns = new BitArray(_Columns.Count, false);
            m_NotifiedColumns.Set(Index, value);
        }

        /// <summary>
        /// Marks indicated columns as notified.
        /// </summary>
        /// <param name="NewColumns">Column indexes.</param>
        public override void AddNotifiedColumns(int[] NewColumns)
        {
            if (NewColumns != null)
            {
                if (m_NotifiedColumns == null)
                    m_NotifiedColumns = new BitArray(_Columns.Count, false);
                for (int i = 0; i < NewColumns.Length; i++)
                    m_NotifiedColumns.Set(NewColumns[i], true);
            }
        }

        /// <summary>
        /// Initialize pageing datasource for the virtual paging.
        /// </summary>
        private IPageingProvider PageingProvider
        {
            get 
            {
                if (pageingProvider == null)
                {
                    // The provider type is chosen from the database version. It is created once
                    // and kept, and the count query reuses it.
                    pageingProvider = DbPageingProviderFactory.ProviderFor(dbCoreConnection.DbDatabase.Version);
                }
                return pageingProvider;
            }
        }

        /// <summary>
        /// Initializes the virtual paging mechanism.
        /// </summary>
        /// <param name="RecordFactory">The RecordFactory to initialize the pageing mechanism with.</param>
        /// <param name="PageNumber">The page number to set.</param>
        /// <param name="PageSize">Page size.</param>
        /// <param name="Columns">A list of columns to be retreived from the datasource (in Order)</param>
        /// <param name="joinType">Join type passed to the pageing provider.</param>
        /// <param name="_TableJoin">Tables to join for selecting the dataset for the paging mechanism.</param>
        /// <param name="selectCommand">The command to use for selecting the values</param>
        /// <param name="UnsortedSql">Sql statement, the part after its WHERE keyword is used as extra condition.</param>
        /// <param name="OrderSql">The sql order by statement to be passed for sorting the records (must not include the term ORDER BY).</param>
        /// <param name="Params">A list of paramaters for the sql.</param>
        private void InitializeVirtualPaging(DbRecordFactory RecordFactory, int PageNumber, int PageSize, 
                    int[] Columns, DbJoinTypeEnum joinType, string _TableJoin, 
                    IDbCommand selectCommand, string UnsortedSql, string OrderSql, DbParam[] Params)
        {
            this.recordFactory = RecordFactory;
            this._Columns = dbCoreConnection.DbDatabase.TableInfos[recordFactory].Columns;
            FillupNotifiedArrays(Columns, ref this.m_LoadedColumns);
            FillupNotifiedArrays(RecordFactory.NotifiedColumns, ref this.m_NotifiedColumns);

            string columnsWithTableName = LoadRecordsetWithFactory_BuildSelectSql(Columns, true);
            string columns = LoadRecordsetWithFactory_BuildSelectSql(Columns, false);

            //Additional condition from the RecordFactory
            string IncludeRecordFactoryRule = RecordFactory.BeforeSelect_AddCondition();

            //Separate the where string
            int wherePos = UnsortedSql.IndexOf("where", StringComparison.InvariantCultureIgnoreCase);
            string extraWhere = String.Empty;
            if (wherePos != -1)
            {
                // Everything after the keyword is passed on as the extra condition, including any
                // ORDER BY or other clauses that follow it in UnsortedSql.
                extraWhere = UnsortedSql.Substring(wherePos + "where".Length);
            }

            // Initializing the virtual table record.
            this.PageingProvider.InitializeProvider(this.recordFactory, 
                                                    PageSize, 
                                                    columnsWithTableName,
                                                    columns,
                                                    joinType, 
                                                    _TableJoin,
                                                    IncludeRecordFactoryRule,
                                                    extraWhere,
                                                    OrderSql, Params);

            //Retreive sql that retreives the selected page
            DbSqlQuery SqlVirtualPaged = PageingProvider.GeneratePageingSQL(PageNumber);
            SqlVirtualPaged.SetupCommand(selectCommand);

            SQLStatementHelper.AddParameters(selectCommand, Params);

            FillUpRecordsWithData(selectCommand, this.m_LoadedColumns);
        }

        /// <summary>
        /// This method is only compiled into DEBUG builds. In them, a join string without the JOIN
        /// keyword throws, which forces explicit joins.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        void LogImplicitJoins(string tableJoin)
        {
            // Ordinal comparison: a join string equal to the factory's own table needs no check.
            if (tableJoin.CompareTo(this.recordFactory.SchemaTableName) == 0)
                return;

            if (tableJoin.IndexOf("JOIN", StringComparison.CurrentCultureIgnoreCase) == -1)
            {
                throw new Exception("Använd inner, outer join istället för det gamla sättet att joina på.");
            }
        }

        /// <summary>
        /// Loads recordset with specified recordfactory and basic sql
        /// </summary>
        /// <param name="RecordFactory">Recordfactory to use.</param>
        /// <param name="Columns">Columns to use, if empty the columns of the recordfactory will be used</param>
        /// <param name="selectCommand">The command to use for selecting the values</param>
        /// <param name="BasicSQL">Sql used for selecting data.</param>
        /// <param name="Params">Parameters to setup for the sql.</param>
        /// <param name="DoReplaceTableTag">Wether to replace {TABLE} with the name of the records current table or not</param>
        /// <param name="DoUseColumnsTag">Wether to replace the {COLUMNS} tag for the sql with the list of columns or not</param>
        private void SelectIntoRecordset(DbRecordFactory RecordFactory,int[] Columns, IDbCommand selectCommand,
                                         string BasicSQL, DbParam[] Params, bool DoReplaceTableTag, bool DoUseColumnsTag)
        {
                  
            this.recordFactory = RecordFactory;
            this._Columns = dbCoreConnection.DbDatabase.TableInfos[recordFactory].Columns;
            FillupNotifiedArrays(Columns, ref this.m_LoadedColumns);
            FillupNotifiedArrays(RecordFactory.NotifiedColumns, ref this.m_NotifiedColumns);
            // The {COLUMNS} tag can only be table-qualified when {TABLE} replacement is also
            // requested, because the same flag controls both.
            if (DoUseColumnsTag)
                BasicSQL = BasicSQL.Replace("{COLUMNS}", this.LoadRecordsetWithFactory_BuildSelectSql(Columns, DoReplaceTableTag));
            if (DoReplaceTableTag)
                BasicSQL = BasicSQL.Replace("{TABLE}", RecordFactory.SchemaTableName);

            // Parameters are added before the command text is set. The order does not matter to
            // ADO.NET, but both must be in place before the reader runs.
            SQLStatementHelper.AddParameters(selectCommand, Params);
            selectCommand.CommandText = BasicSQL;

            FillUpRecordsWithData(selectCommand, this.m_LoadedColumns);
        }

        /// <summary>
        /// Initializes the recordset with the specified recordfactory, where sql and order by sql
        /// </summary>
        /// <param name="RecordFactory">Recordfactory to base the selection on.</param>
        /// <param name="Columns">Columns to load, if null or empty all columns will be loaded</param>
        /// <param name="selectCommand">The command to use for the selectiion</param>
        /// <param name="FreeSQL">A free sql statement.</param>
        /// <param name="OrderBy">Order by clause, if "" no order by clause will be set.</param>
        /// <param name="Params">Parameters from FreeSQL.</param>
        private void SelectIntoRecordset(DbRecordFactory RecordFactory, int[] Columns, IDbCommand selectCommand,
                                        string FreeSQL, string OrderBy, DbParam[] Params)
        {
            this.recordFactory = RecordFactory;
            this._Columns = dbCoreConnection.DbDatabase.TableInfos[recordFactory].Columns;
            FillupNotifiedArrays(Columns, ref this.m_LoadedColumns);
            FillupNotifiedArrays(RecordFactory.NotifiedColumns, ref this.m_NotifiedColumns);
            // Column names are written without the table prefix, and the table name is filled in
            // later through the {TABLE} tag.
            string executeSql = "SELECT " + LoadRecordsetWithFactory_BuildSelectSql(Columns, false) + " FROM {TABLE}";
            // FreeSQL and OrderBy must not be null: only "" skips the clause, and a null value
            // would append a bare WHERE or ORDER BY.
            if (FreeSQL != "")
                executeSql = executeSql + " WHERE " + FreeSQL;

            if (OrderBy != "")
                executeSql = executeSql + " ORDER BY " + OrderBy;
            // This call does the {TABLE} replacement but not the {COLUMNS} replacement, because
            // the column list is already written into the statement above. It passes
            // PreloadedColumns, so the loaded-column bits are rebuilt from the factory and not
            // from the Columns argument.
            SelectIntoRecordset(RecordFactory, RecordFactory.PreloadedColumns, selectCommand, executeSql, Params, true, false);
        }

        private void SelectIntoRecordset(DbRecordFactory RecordFactory, IDbCommand selectCommand,
                                         string FreeSQL, string OrderBy, DbParam[] Params)
        {
            SelectIntoRecordset(RecordFactory, RecordFactory.PreloadedColumns, selectCommand, FreeSQL, OrderBy, Params);
        }

        /// <summary>
        /// Initializes the recordset by selecting values from database.
        /// </summary>
        /// <param name="selectCommand">The command to use for selecting the values</param>
        /// <param name="recordFactory">RecordFactory to use.</param>
        /// <param name="PageNumber">Page number to load</param>
        /// <param name="PageSize">Page size</param>
        /// <param name="WhereSql">Where clause, passed on as the extra condition.</param>
        /// <param name="OrderSql">Order statement.</param>
        /// <param name="Params">Params for sql.</param>
        private void InitializeDbRecordsetStatic(DbRecordFactory recordFactory, IDbCommand selectCommand, 
                                                 int PageNumber, int PageSize, DbJoinTypeEnum joinType, string WhereSql,
                                                 string OrderSql, DbParam[] Params)
        {
            this.recordFactory = recordFactory;
            this._Columns = dbCoreConnection.DbDatabase.TableInfos[recordFactory].Columns;

            int[] Columns = recordFactory.PreloadedColumns;
            FillupNotifiedArrays(Columns, ref this.m_LoadedColumns);
            FillupNotifiedArrays(recordFactory.NotifiedColumns, ref this.m_NotifiedColumns);

            string IncludeRecordFactoryRule = recordFactory.BeforeSelect_AddCondition();
            // The same unprefixed column list is passed both as the plain list and as the
            // table-qualified list.
            string unsortedSql = LoadRecordsetWithFactory_BuildSelectSql(Columns, false);

            // The factory's own table is passed as the join, and WhereSql as the extra condition.
            this.PageingProvider.InitializeProvider(this.recordFactory, 
                                                    PageSize,         
                                                    unsortedSql,
                                                    unsortedSql,
                                                    joinType, 
                                                    recordFactory.SchemaTableName,
                                                    IncludeRecordFactoryRule,
                                                    WhereSql, 
                                                    OrderSql, Params);

            //Retreive sql that retreives the selected page
            DbSqlQuery SqlVirtualPaged = pageingProvider.GeneratePageingSQL(PageNumber);
            SqlVirtualPaged.SetupCommand(selectCommand);

            SQLStatementHelper.AddParameters(selectCommand, Params);

            FillUpRecordsWithData(selectCommand, this.m_LoadedColumns);
        }

        private void InitializeDataFromSqlStatement(DbRecordFactory recordFactory, IDbCommand selectCommand, 
                                                DbSqlStatement statement)
        {
            this.recordFactory = recordFactory;
            this._Columns = dbCoreConnection.DbDatabase.TableInfos[recordFactory].Columns;
            // The loaded-column bits are never filled up on this path, so m_LoadedColumns keeps
            // its current value. On a new instance that is null, which means all columns are
            // treated as loaded.
            statement.SetupCommand(selectCommand);
            FillUpRecordsWithData(selectCommand, this.m_LoadedColumns);
        }

        /// <summary>
        /// Fills indicated selectCommand with data from recordfactory info.
        /// </summary>
        /// <param name="selectCommand">Command with sql and params set.</param>
        /// <param name="LoadedColumns">Columns to load, if null all columns will be loaded</param>
        private void FillUpRecordsWithData(IDbCommand selectCommand, BitArray LoadedColumns)
        {
            FillUpRecordsWithData(selectCommand, LoadedColumns, false);
        }

        /// <summary>
        /// Fills indicated selectCommand with data from recordfactory info.
        /// </summary>
        /// <param name="selectCommand">Command with sql and params set.</param>
        /// <param name="LoadedColumns">Columns to load, if null all columns will be loaded</param>
        /// <param name="CreateColumns">If true the Columns information will be created from the SchemaTable of the sql results</param>
        private void FillUpRecordsWithData(IDbCommand selectCommand, BitArray LoadedColumns, bool CreateColumns)
        {
            using (IDataReader reader = DbSqlFacade.ExecuteReaderCommandBehavior(selectCommand,
                CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
            {
                if (CreateColumns)
                {
                    // The column info comes from the reader's schema table and not from a record
                    // factory. The notify flags are reset to match the new column count, so all of
                    // them start as false.
                    _Columns = new DbColumns(reader.GetSchemaTable(), null);
                    m_NotifiedColumns = new BitArray(_Columns.Count, false);
                }

                Fill(reader, LoadedColumns);
            }
        }

        /// <summary>
        /// Initializes the recordfactory, column info and loaded and notified columns without loading any data.
        /// </summary>
        /// <param name="recordFactory">Packageable object used for creating each record.</param>
        private void InitializeEmptyDbRecordset(DbRecordFactory recordFactory)
        {
            this.recordFactory = recordFactory;
            this._Columns = dbCoreConnection.DbDatabase.TableInfos[recordFactory].Columns;

            int[] Columns = recordFactory.PreloadedColumns;
            FillupNotifiedArrays(Columns, ref this.m_LoadedColumns);
            FillupNotifiedArrays(recordFactory.NotifiedColumns, ref this.m_NotifiedColumns);
        }

        /// <summary>
        /// Intializes the dbcorerecordset objet by setting the database object connecting to the database.
        /// </summary>
        /// <param name="dbCoreConnection">A DbCoreConnection object indicating the connection to use.</param>
        private void InitializeDbCoreRecordset(DbCoreConnection dbCoreConnection)
        {
                this.dbCoreConnection = dbCoreConnection;
        }

        /// <summary>
        /// Creates a recordset with a free sql statemetn
        /// </summary>
        /// <param name="dbCoreConnection">DbCoreConnection to use</param>
        /// <param name="SqlStatement">The statement used for querying the database</param>
        /// <param name="existingDataConnection">The existing datnaconnection to use</param>
        /// <param name="RequireLogging">Indicated if transasction logging is required</param>
        private void InitializeDbCoreRecordset(
            DbCoreConnection dbCoreConnection, DbSqlStatement SqlStatement, 
            DataConnection existingDataConnection, bool RequireLogging)
        {
            InitializeDbCoreRecordset(dbCoreConnection);
            this.existingDataConnection = existingDataConnection;

            // When an existing data connection was given, it is used and is not closed by
            // CloseDataConnection.
            DataConnection dn = GetDataConnection();
            // With logging required, the user is registered on the data connection before the
            // select runs.
            if (RequireLogging)
                dn.EnsureLogginIsRegistered();
            try
            {
                using IDbCommand cmd = dn.CreateNewCommand();
                SqlStatement.SetupCommand(cmd);
                // Null for the loaded columns means all result columns count as loaded, and true
                // means the column info is built from the result itself.
                FillUpRecordsWithData(cmd, null, true);
            }
            finally
            {
                this.CloseDataConnection(dn);
            }
        }

        /// <summary>
        /// Initializes the dbrecordset with a page of records selected with the specified recordfactory, wheresql and order by sql
        /// </summary>
        /// <param name="RecordFactory">Recordfactory to use.</param>
        /// <param name="PageNumber">Page number to load.</param>
        /// <param name="PageSize">Page size.</param>
        /// <param name="WhereSql">Where clause</param>
        /// <param name="OrderBy">Order by clause</param>
        /// <param name="Params">Parameter values for wheresql, if null no parameters will be set for wheresql statement.</param>
        /// <param name="RequireLogging">States if a transaction is created for the selection or not.</param>
        private void InitializeDbRecordsetDynamic(DbRecordFactory RecordFactory, int PageNumber, int PageSize, DbJoinTypeEnum joinType, string WhereSql, string OrderBy, DbParam[] Params, bool RequireLogging)
        {
            if (RecordFactory == null)
                throw new DbCoreException("RecordFactory is nil");

            InitializeDbCoreRecordset(RecordFactory.DbCoreConnection);

            DataConnection dn = GetDataConnection();
            if (RequireLogging)
                dn.EnsureLogginIsRegistered();
            try
            {				
                using (IDbCommand selectCommand = dn.CreateNewCommand())
                {
                    InitializeDbRecordsetStatic(RecordFactory, selectCommand, PageNumber, PageSize,
                                                joinType, WhereSql, OrderBy, Params);
                }
            }
            finally
            {
                this.CloseDataConnection(dn);
            }
        }

        private void InitializeDbRecordsetDynamic(DbRecordFactory RecordFactory, string WhereSql, string OrderBy, DbParam[] Params, bool RequireLogging)
        {
            if (RecordFactory == null)
                throw new DbCoreException("RecordFactory is nil");

            InitializeDbCoreRecordset(RecordFactory.DbCoreConnection);

            DataConnection dn = GetDataConnection();
            if (RequireLogging)
                dn.EnsureLogginIsRegistered();
            try
            {
                using (IDbCommand selectCommand = dn.CreateNewCommand())
                {
                    SelectIntoRecordset(RecordFactory, selectCommand, WhereSql, OrderBy, Params);
                }
            }
            finally
            {
                this.CloseDataConnection(dn);
            }
        }

        private void InitializeDbRecordsetDynamic(DbRecordFactory RecordFactory, int[] Columns, string FreeSQL, DbParam[] Params, bool RequireLogging)
        {
            if (RecordFactory == null)
                throw new DbCoreException("RecordFactory is nil");
            // A free SQL select needs an explicit column list to replace {COLUMNS}. The public
            // constructor fills in all column indexes when none are given.
            if (Columns == null || Columns.Length == 0)
                throw new DbCoreException("Columns is not set. Must be a nonempty array");

            InitializeDbCoreRecordset(RecordFactory.DbCoreConnection);

            DataConnection dn = GetDataConnection();
            if (RequireLogging)
                dn.EnsureLogginIsRegistered();
            try
            {
                // Sorts the caller's array in place. The select list and the loaded-column bits
                // then follow ascending column order, whatever order the caller gave.
                Array.Sort(Columns);
                using (IDbCommand selectCommand = dn.CreateNewCommand())
                {
                    SelectIntoRecordset(RecordFactory, Columns, selectCommand, FreeSQL, Params, true, true);
                }
            }
            finally
            {
                this.CloseDataConnection(dn);
            }
        }

        private void InitializeDbRecordsetDynamic(DbRecordFactory RecordFactory, int PageNumber, int PageSize,
                                                  int[] Columns, string TableJoin, string UnsortedSql, string OrderSql, DbParam[] Params, bool RequireLogging)
        {
            InitializeDbRecordsetDynamic(RecordFactory, PageNumber, PageSize, Columns, DbJoinTypeEnum.Default, TableJoin, UnsortedSql, OrderSql, Params, RequireLogging);
        }

        private void InitializeDbRecordsetDynamic(DbRecordFactory RecordFactory, int PageNumber, int PageSize,
                                                  int[] Columns, DbJoinTypeEnum joinType, string TableJoin, string UnsortedSql, string OrderSql, DbParam[] Params, bool RequireLogging)
        {
            if (RecordFactory == null)
                throw new DbCoreException("RecordFactory is nil");

            InitializeDbCoreRecordset(RecordFactory.DbCoreConnection);
            DataConnection dn = GetDataConnection();
            if (RequireLogging)
                dn.EnsureLogginIsRegistered();
            try
            {
                // Sorted in place for the same reason. Columns must not be null here, and the
                // public constructors fill it up before calling this method.
                Array.Sort(Columns);
                using (IDbCommand selectCommand = dn.CreateNewCommand())
                {
                    InitializeVirtualPaging(RecordFactory, PageNumber, PageSize, Columns,
                                            joinType, TableJoin, selectCommand, UnsortedSql, OrderSql, Params);
                }
            }
            finally
            {
                this.CloseDataConnection(dn);
            }
        }

        private void InitializeDbRecordsetDynamic(DbRecordFactory RecordFactory, object[] Conditions, object[] OrderBy, bool RequireLogging)
        {
            InitializeDbRecordsetDynamic(RecordFactory, ConvertFromObjectArrayToCVals(Conditions), 
                ConvertFromObjectArrayToOBVals(OrderBy), RequireLogging);
        }

        private void InitailizeDbRecordsetForEmpty(DbRecordFactory RecordFactory)
        {
            if (RecordFactory == null)
                throw new DbCoreException("RecordFactory is nil");
            InitializeDbCoreRecordset(RecordFactory.DbCoreConnection);
        }

        private void InitializeDbRecordsetDynamic(DbRecordFactory RecordFactory, CVal[] Conditions, OBVal[] OrderBy, bool RequireLogging)
        {
            if (RecordFactory == null)
                throw new DbCoreException("RecordFactory is nil");

            InitializeDbCoreRecordset(RecordFactory.DbCoreConnection);
            DataConnection dn = GetDataConnection();
            if (RequireLogging)
                dn.EnsureLogginIsRegistered();
            try
            {
                using IDbCommand cmd = dn.CreateNewCommand();
                // Condition and order indexes refer to positions in this table's column list. An
                // index outside that list throws.
                DbColumns Columns = dbCoreConnection.DbDatabase.TableInfos[RecordFactory].Columns;

                string where;
                if (Conditions != null)
                {
                    int nCount = Conditions.Length;
                    StringBuilder sb = new StringBuilder();
                    // Conditions are joined with AND. An empty array gives an empty where string,
                    // and the select then runs without a WHERE clause.
                    for (int x = 0; x < nCount; x++)
                    {
                        // Each condition gets its own parameter, named @COL0, @COL1 and so on. A
                        // null value becomes IS NULL and adds no parameter, so the numbering can
                        // have gaps.
                        string pname = "@COL" + x.ToString();
                        if (x > 0)
                            sb.Append(" AND ");
                        sb.Append(Columns[Conditions[x].index].Name);
                        object vl = Conditions[x].value;
                        if (vl != null)
                        {
                            sb.Append("=");
                            sb.Append(pname);
                            DbSqlFacade.AddParameter(cmd, pname, Columns[Conditions[x].index], vl);
                        }
                        else
                            sb.Append(" IS NULL");
                    }
                    where = sb.ToString();
                }
                else
                    where = "";
                string order;
                if (OrderBy != null)
                {
                    int nCount = OrderBy.Length;
                    StringBuilder sb = new StringBuilder();
                    for (int x = 0; x < nCount; x++)
                    {
                        if (x > 0)
                            sb.Append(", ");
                        sb.Append(Columns[OrderBy[x].index].Name);
                        sb.Append(" ");
                        // Any direction value other than adcAsc sorts descending.
                        if (OrderBy[x].value == OBEnum.adcAsc)
                            sb.Append("ASC");
                        else
                            sb.Append("DESC");
                    }
                    order = sb.ToString();
                }
                else
                    order = "";
                // Null parameters are passed because the condition values were already added
                // straight to cmd above.
                SelectIntoRecordset(RecordFactory, cmd, where, order, null);
            }
            finally
            {
                this.CloseDataConnection(dn);
            }
        }
        #region Constructors
        
        /// <summary>
        /// Records allocated from a free sql statement.
        /// </summary>
        /// <param name="RecordFactory">Recordfactory to use, must be nonzero.</param>
        /// <param name="SqlStatement">Custom sql statement to execute.</param>
        /// <param name="ExistingDataConnection">Existing data connection, can be zero</param>
        /// <param name="RequireLogging">Flag if a transaction is created for the selection.</param>
        /// <remarks>
        /// This constructor sould NOT be used to create
        /// recordsets ready for updates because neither protected fields (readonly) or the key will be loaded from the database.
        /// </remarks>
        public DbRecordset(DbRecordFactory RecordFactory, DbSqlStatement SqlStatement, DataConnection ExistingDataConnection, bool RequireLogging)
        {
            if (RecordFactory == null) throw new DbCoreException("RecordFactory is null");
            if (SqlStatement == null) throw new DbCoreException("SqlStatement is null");
            InitializeDbCoreRecordset(RecordFactory.DbCoreConnection);
            this.existingDataConnection = ExistingDataConnection;
            DataConnection dn = GetDataConnection();
            if (RequireLogging)
                dn.EnsureLogginIsRegistered();
            try
            {
                // The records are loaded under the caller's existing connection when one is given,
                // and that connection stays open afterwards.
                using (IDbCommand cmd = dn.CreateNewCommand())
                    InitializeDataFromSqlStatement(RecordFactory, cmd, SqlStatement);
            }
            finally
            {
                this.CloseDataConnection(dn);
            }
        }

        /// <summary>
        /// Loads records from database with a WHERE clause
        /// </summary>
        /// <param name="RecordFactory">Records to create (and load), factory <b>is not</b> accepted to be null</param>
        /// <param name="WhereSql">Sql expression with parameter references, without the WHERE keyword. "" for no where clause.</param>
        /// <param name="OrderBy">Sql order by expression, without the ORDER BY keywords. "" for no sorting.</param>
        /// <param name="__Params">Values for the parameters in the sql expression, can be null.</param>
        /// <param name="RequireLogging">
        /// Indicates if a transaction is created for the selection
        /// </param>
        public DbRecordset(DbRecordFactory RecordFactory, string WhereSql, string OrderBy, DbParam[] __Params, bool RequireLogging)
        {
			InitializeDbRecordsetDynamic(RecordFactory, WhereSql, OrderBy, __Params, RequireLogging);
        }

        /// <summary>
        /// Loads a page of records from database with a where and order by clause.
        /// </summary>
        /// <param name="RecordFactory">RecordFactory to populate records from.</param>
        /// <param name="PageNumber">The virtual pagenumber to include in the dataset (index starts at 1)</param>
        /// <param name="PageSize">The size of each page.</param>
        /// <param name="joinType">Join type passed to the pageing provider.</param>
        /// <param name="WhereSql">Sql expression with parameter references, without the WHERE keyword.</param>
        /// <param name="OrderBy">Sql expression on what column(s) will be used for ordering the records.</param>
        /// <param name="__Params">Values for the parameters in the sql expression.</param>
        /// <param name="RequireLogging">
        /// Indicates if a transaction is created for the selection
        /// </param>
        public DbRecordset(DbRecordFactory RecordFactory, int PageNumber, int PageSize, DbJoinTypeEnum joinType, string WhereSql, string OrderBy, DbParam[] __Params, bool RequireLogging)
        {
            InitializeDbRecordsetDynamic(RecordFactory, PageNumber, PageSize, joinType, WhereSql, OrderBy, __Params, RequireLogging);
        }

        /// <summary>
        /// Loads records from database with the supplied WhereSql and OrderBy arguments.
        /// </summary>
        /// <param name="RecordFactory">
        /// Records to create (and load), factory <b>is not</b> accepted to be null
        /// </param>
        /// <param name="WhereSql">
        /// Sql expression without the WHERE keyword.
        /// </param>
        /// <param name="OrderBy">
        /// Sql order by expression without the ORDER BY keywords.
        /// </param>
        /// <param name="RequireLogging">
        /// Indicates if a transaction is created for the selection
        /// </param>
        public DbRecordset(DbRecordFactory RecordFactory, string WhereSql, string OrderBy, bool RequireLogging)
        {
            this.InitializeDbRecordsetDynamic(RecordFactory, WhereSql, OrderBy, null, RequireLogging);
        }

        /// <summary>
        /// Loads all records of the recordfactory.
        /// </summary>
        /// <param name="RecordFactory">
        /// Records to create (and load), factory <b>is not</b> accepted to be null
        /// </param>
        public DbRecordset(DbRecordFactory RecordFactory, DbParam[] __Params, bool RequireLogging)
        {
            // Two empty strings load every row, with no WHERE clause and no ORDER BY.
            this.InitializeDbRecordsetDynamic(RecordFactory, "", "", __Params, RequireLogging);
        }

        /// <summary>
        /// Loads all records, or with IgnoreQuery only sets up the connection without loading anything.
        /// </summary>
        public DbRecordset(DbRecordFactory RecordFactory, CreateEmptyFlags emptyFlags, bool RequireLogging)
        {
            // Only Default runs the query. Any other flag just sets the connection, leaving the
            // factory, the columns and the records unset.
            if (emptyFlags == CreateEmptyFlags.Default)
                this.InitializeDbRecordsetDynamic(RecordFactory, "", "", null, RequireLogging);
            else
                this.InitailizeDbRecordsetForEmpty(RecordFactory);
        }

        /// <summary>
        /// Loads records matching the conditions.
        /// </summary>
        public DbRecordset(DbRecordFactory RecordFactory, CVal[] Conditions, bool RequireLogging)
        {
            this.InitializeDbRecordsetDynamic(RecordFactory, Conditions, null, RequireLogging);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public DbRecordset(DbRecordFactory RecordFactory, CVal[] Conditions, OBVal[] OrderBy, bool RequireLogging)
        {
            this.InitializeDbRecordsetDynamic(RecordFactory, Conditions, OrderBy, RequireLogging);
        }

        /// <summary>
        /// Loads records from database with a free sql expression
        /// </summary>
        public DbRecordset(DbRecordFactory RecordFactory, int[] Columns, string FreeSQL, DbParam[] Params, bool RequireLogging)
        {
            // A null or empty list becomes every factory column index, 0 to n-1.
            Columns = FillUpColumnsIndexes(RecordFactory, Columns);
            InitializeDbRecordsetDynamic(RecordFactory, Columns, FreeSQL, Params, RequireLogging);
        }

        /// <summary>
        /// Loads a page of records with specified recordfactory, columns, table join and params.
        /// </summary>
        /// <param name="RecordFactory">RecordFactory to populate records from.</param>
        /// <param name="PageNumber">The virtual pagenumber to include in the dataset (index starts at 1)</param>
        /// <param name="PageSize">The size of each page.</param>
        /// <param name="Columns">The columns to populate each record with. If null or empty all columns will be included in resulting recordset.</param>
        /// <param name="joinType">Join type passed to the pageing provider.</param>
        /// <param name="TableJoin">Table join references.</param>
        /// <param name="UnsortedSQL">Sql expression, the part after its WHERE keyword is used as extra condition.</param>
        /// <param name="OrderSQL">The order by sql used for sorting the records, this clause must not include the term ORDER BY.</param>
        /// <param name="Params">Any parameters in the sql.</param>
        /// <param name="RequireLogging">
        /// Indicates if a transaction is created for the selection
        /// </param>
        public DbRecordset(DbRecordFactory RecordFactory, int PageNumber, int PageSize, int[] Columns, DbJoinTypeEnum joinType, string TableJoin, string UnsortedSQL, string OrderSQL, DbParam[] Params, bool RequireLogging)
        {
            Columns = FillUpColumnsIndexes(RecordFactory, Columns);
            InitializeDbRecordsetDynamic(RecordFactory, PageNumber, PageSize, Columns, joinType, TableJoin, UnsortedSQL, OrderSQL, Params, RequireLogging);
        }

        /// <summary>
        /// Loads a page of records with specified recordfactory, columns, table join and params, using the default join type.
        /// </summary>
        public DbRecordset(DbRecordFactory RecordFactory, int PageNumber, int PageSize, int[] Columns, string TableJoin, string UnsortedSQL, string OrderSQL, DbParam[] Params, bool RequireLogging)
            : this(RecordFactory, PageNumber, PageSize, Columns, DbJoinTypeEnum.Default, TableJoin, UnsortedSQL, OrderSQL, Params, RequireLogging)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DbRecordset class with existing columns, flags for loaded columns and any notified columns, without loading any data.
        /// </summary>
        /// <param name="RecordFactory">
        /// The RecordFactory used as record generator for this dataset. Can be null.
        /// </param>
        /// <param name="Columns">
        /// The collection of columns to populate each record with.
        /// </param>
        /// <param name="LoadedColumns">The columns that are loaded, if null all columns</param>
        /// <param name="NotifiedColumns">
        /// Specifies which columns (if any) which should be marked as notified when the records are saved.
        /// </param>
        public DbRecordset(DbCoreConnection DbCoreConnection, DbRecordFactory RecordFactory, DbColumns Columns, BitArray LoadedColumns, BitArray NotifiedColumns, bool RequireLogging)
        {
            // The loaded and notified arrays are copied, so later changes to the caller's arrays
            // do not affect this recordset.
            InitializeDbCoreRecordset(DbCoreConnection);
            this.recordFactory = RecordFactory;
            this._Columns = Columns;
            if (LoadedColumns != null)
                m_LoadedColumns = new BitArray(LoadedColumns);
            if (NotifiedColumns != null)
                m_NotifiedColumns = new BitArray(NotifiedColumns);
        }

        /// <summary>
        /// Loads records matching the conditions (pairs of index and value).
        /// </summary>
        public DbRecordset(DbRecordFactory RecordFactory, object[] Conditions, bool RequireLogging)
        {
            this.InitializeDbRecordsetDynamic(RecordFactory, Conditions, (object[])null, RequireLogging);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public DbRecordset(DbRecordFactory RecordFactory, object[] Conditions, object[] OrderBy, bool RequireLogging)
        {
            this.InitializeDbRecordsetDynamic(RecordFactory, Conditions, OrderBy, RequireLogging);
        }

        /// <summary>
        /// Loads records from a free sql statement without a recordfactory; the columns are created from the result.
        /// </summary>
        /// <param name="DbCoreConnection">DbCoreConnection to use</param>
        /// <param name="SqlStatement">The statement used for querying the database</param>
        /// <param name="ExistingDataConnection">The existing dataconnection to use; null if a new connection is to be used.</param>
        /// <param name="RequireLogging">Indicates if a transaction is created for the selection</param>
        public DbRecordset(DbCoreConnection DbCoreConnection, DbSqlStatement SqlStatement, DataConnection ExistingDataConnection, bool RequireLogging)
            : base()
        {
            InitializeDbCoreRecordset(DbCoreConnection, SqlStatement, ExistingDataConnection, RequireLogging);
        }

        #endregion

        #region ValidCVal_Functions_For_ConstructorFamily
        /// <summary>
        /// Sets columns info for the ds.
        /// </summary>
        /// <param name="pColumns">Columns info to set.</param>
        internal void SetColumnInfo(DbColumns pColumns)
        {
            _Columns = pColumns;
        }

        /// <summary>
        /// Sets the recordfactory used in the ds object.
        /// </summary>
        /// <param name="recordFactory">Recordfactory to set.</param>
        internal void SetRecordFactory(DbRecordFactory recordFactory)
        {
            this.recordFactory = recordFactory;
        }

        /// <summary>
        /// Fillsup a BitArray to indicate what columns are marked. Left unchanged if no columns are given.
        /// </summary>
        /// <param name="notifiedColumns">Column indexes to mark</param>
        /// <param name="notified">BitArray to fill up</param>
        private void FillupNotifiedArrays(int[] notifiedColumns, ref BitArray notified)
        {
            if (notifiedColumns != null)
            {
                if (notifiedColumns.Length > 0)
                {
                    // The array is sized to the current column count, so _Columns must be set
                    // before this is called. A null or empty list leaves the existing array as it
                    // is, and null there means all columns.
                    notified = new BitArray(_Columns.Count);
                    for (int i = 0; i < notifiedColumns.Length; i++)
                        notified[notifiedColumns[i]] = true;
                }
            }
        }

        /// <summary>
        /// Builds a select statement of columns lsit.
        /// </summary>
        /// <param name="prelcols">Columns to build (array of index)</param>
        /// <param name="IncludeTableName">Wether to include the table name in the format: Tablename.Columnname or not</param>
        public string LoadRecordsetWithFactory_BuildSelectSql(int[] prelcols, bool IncludeTableName)
        {
            StringBuilder sb = new StringBuilder();
            int i, nCount;
            if (prelcols != null)
            {
                nCount = prelcols.Length;
                for (i = 0; i < nCount; i++)
                {
                    if (i > 0)
                        sb.Append(", ");
                    if (IncludeTableName)
                    {
                        sb.Append(recordFactory.SchemaTableName);
                        sb.Append(".");
                    }
                    sb.Append(_Columns[prelcols[i]].Name);
                }
            }
            else
            {
                nCount = _Columns.Count;
                for (i = 0; i < nCount; i++)
                {
                    if (i > 0)
                        sb.Append(", ");
                    sb.Append(_Columns[i].Name);
                }
            }
            return sb.ToString();
        }
        #endregion








        /// <summary>
        /// Gets total count of pages for virtualpage recordsets.
        /// </summary>
        /// <returns></returns>
        public static int GetPageCount(DataConnection conn, IPageingProvider provider)
        {
            DbSqlQuery totalCountQuery = provider.GetTotalCountQuery();
            using (IDbCommand cmd = conn.CreateNewCommand())
            {
                totalCountQuery.SetupCommand(cmd);
                int totalRecords = Convert.ToInt32(cmd.ExecuteScalar());
                // Rounds the page count up: 25 records with a page size of 10 give 25 / 10 = 2
                // full pages plus 1 for the remaining 5, so 3. A page size of 0 throws
                // DivideByZeroException.
                return totalRecords / provider.PageSize + (((totalRecords % provider.PageSize) > 0) ? 1 : 0);
            }
        }

        /// <summary>
        /// Get number of virtualpage recordsets.
        /// </summary>
        /// <returns></returns>
        public int GetPageCount()
        {
            if (pageingProvider != null)
            {
                // Disposing the data connection here ignores any existing connection, so a
                // caller-supplied connection gets disposed as well.
                using (DataConnection dn = GetDataConnection())
                {
                    return GetPageCount(dn, pageingProvider);
                }				
            }
            else
            {
                // Page counts only exist after a paged load. For other loads, use Count.
                throw new Exception("Eftersom pageing inte används, använd Count-propertyn istället");
            }
        }

        /// <summary>
        /// Fills up Columns if null
        /// </summary>
        private static int[] FillUpColumnsIndexes(DbRecordFactory RecordFactory, int[] Columns)
        {
            if (Columns == null || Columns.Length == 0)
            {
                // The indexes come from the factory's column count. With a null factory this
                // throws NullReferenceException before the null check further on.
                int[] ix = new int[RecordFactory.Columns.Length];
                for (int i = 0; i < RecordFactory.Columns.Length; i++)
                    ix[i] = i;
                return ix;
            }
            return Columns;
        }

        #region Load from datareader
        private void Fill(IDataReader dataReader, BitArray LoadedColumns)
        {
            try
            {
                while (dataReader.Read())
                    this.m_Records.Add(recordFactory != null ? recordFactory.CreateDbRecord(this, dataReader, LoadedColumns) : new DbRecord(this, dataReader, LoadedColumns));
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                // SQL Server errors are printed and then rethrown unchanged. Other exceptions pass
                // through without being printed.
                DbSqlFacade.PrintSqlExceptions(sqlEx);
                throw;
            }
        }
        #endregion

        #region Parameter conversion
        /// <summary>
        /// Convert a list of objects to a list of OBVal objects. The list holds pairs of column index and order direction.
        /// </summary>
        /// <param name="objs">Array of index and direction values to convert to OBValArray</param>
        /// <returns>Array of OBVal, null for a null or empty array.</returns>
        OBVal[] ConvertFromObjectArrayToOBVals(object[] objs)
        {
            if (objs == null)
                return null;
            else
            {
                int iLen = objs.Length;
                // The array must hold pairs: element 2i is the column index and element 2i+1 is
                // the direction. An empty array gives null, which means no ordering.
                if ((iLen % 2) != 0)
                    throw new DbCoreException("There must be pairs of index and value.");
                if (iLen / 2 > 0)
                {
                    OBVal[] obs = new OBVal[iLen / 2];
                    for (int i = 0; i < (iLen / 2); i++)
                        obs[i] = new OBVal(objs[i * 2], objs[i * 2 + 1]);
                    return obs;
                }
                else
                    return null;
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Creates a new row and puts in the recordset. Use SetAsXXX methods to populate the row with data. Call Save to insert the new row into database.
        /// </summary>
        /// <returns>A datarow with default values. Use index to set values.</returns>
        public override DbRecord Add()
        {
            // Adding a row requires a full transaction level.
            CheckTransaction(TransactionLevel.Full);
            DbRecord dr = recordFactory != null ? recordFactory.CreateDbRecord(this) : new DbRecord(this);
            this.m_Records.Add(dr);
            if (m_Indexes != null)
                foreach (RecordIndex index in m_Indexes)
                    index.RecordAdded(dr);
            return dr;
        }

        /// <summary>
        /// Copies indicated rows into the DbRecordset argument.
        /// </summary>
        /// <param name="toDbRecordset">DbRecordset to recieve the records.</param>
        /// <param name="Conditions">Conditions to match to indicate what rows to copy.</param>
        public void Copy(DbRecordset toDbRecordset, CVal[] Conditions)
        {
            int[] ix = FindAllIndexes(Conditions);
            int cc = Columns.Count;
            DbRecord dn, de;
            for (int i = 0; i < ix.Length; i++)
            {
                de = toDbRecordset.Add();
                dn = this[ix[i]];
            
                for (int y = 0; y < cc; y++)
                {
                    if (dn[y] != null)
                    {
                        // String, int, double, bool, DateTime, binary and byte values are copied.
                        if (dn[y].GetType() == typeof(string)) de.SetAsString(y, dn.GetAsString(y));
                        else if (dn[y].GetType() == typeof(int)) de.SetAsLong(y, dn.GetAsLong(y));
                        else if (dn[y].GetType() == typeof(double)) de.SetAsDouble(y, dn.GetAsDouble(y));
                        else if (dn[y].GetType() == typeof(bool)) de.SetAsBoolean(y, dn.GetAsBoolean(y));
                        else if (dn[y].GetType() == typeof(DateTime)) de.SetAsDateTime(y, dn.GetAsDateTime(y));
                        else if (dn[y].GetType() == typeof(byte[])) de.SetAsBinary(y, dn.GetAsBinary(y));
                        else if (dn[y].GetType() == typeof(byte)) de.SetAsByte(y, dn.GetAsByte(y));
                    }
                    // Every field is marked unchanged, and IsNew is cleared after the loop, so the
                    // copy looks like a row already stored in the database and a later Save does
                    // not insert it as a new row.
                    de.SetIsFieldChanged(y, false);
                }
                de.IsNew = false;
            }
        }

        /// <summary>
        /// Copies any rows with matching Conditions.
        /// </summary>
        /// <param name="Conditions">Conditions to match to indicate what rows to copy.</param>
        /// <returns>A new DbRecordset with copies of the matching rows.</returns>
        public DbRecordset Copy(CVal[] Conditions)
        {
            // The new recordset is created by the factory and given this recordset's columns, so
            // the column indexes match during the copy.
            DbRecordset dn = RecordFactory.CreateEmptyRecordset(RecordFactory, Columns);
            this.Copy(dn, Conditions);
            return dn;
        }

        /// <summary>
        /// Closes (unless specified existing) datasource connection.
        /// </summary>
        /// <param name="DataConnection"></param>
        public void CloseDataConnection(DataConnection DataConnection)
        {
            // Only a connection this recordset opened itself is closed. A connection supplied by
            // the caller is left open.
            if (existingDataConnection == null)
                DataConnection.Close();
        }

        /// <summary>
        /// Gets a valid dataconnection (either an opened dataconnection or a new one).
        /// </summary>
        /// <returns></returns>
        public DataConnection GetDataConnection()
        {
            if (existingDataConnection != null)
                return this.existingDataConnection;
            else
                return this.dbCoreConnection.GetPersistentDataConnection();
        }

        /// <summary>
        /// Dumps values in this recordset to a datatable.
        /// </summary>
        /// <returns>Indicated datatable filled up with records.</returns>
        public DataTable ToDataTable()
        {
            DataTable dt;
            if (recordFactory != null)
                dt = new DataTable(recordFactory.SchemaTableName);
            else
                dt = new DataTable();
            // The column definitions are written before the rows, so that each row has matching
            // columns to write into.
            this._Columns.WriteToDataTable(dt);
            foreach (DbRecord r in m_Records)
                r.WriteToDataTable(dt);
            return dt;
        }

        #endregion

        /// <summary>
        /// Gets the parent recordset, which is this recordset.
        /// </summary>
        /// <returns>This recordset</returns>
        protected override DbRecordset GetParentRecordset()
        {
            return this;
        }

        /// <summary>
        /// Selects whether the constructor loads all rows (Default) or only sets up the connection
        /// (IgnoreQuery).
        /// </summary>
        public enum CreateEmptyFlags : int
        {
            Default=0,
            /// <summary>
            /// Indicates that a query should not be executed, only the connection is set up.
            /// </summary>
            IgnoreQuery=1
        }

    }



    /// <summary>
    /// Generic DbRecordset.
    /// </summary>
    public class DbRecordset<TDbRecord> : DbRecordset where TDbRecord: DbRecord
    {

        #region statics

        /// <summary>
        /// Indicates whether registerlogging flag is set to true or false.
        /// </summary>
        protected const bool DEFAULT_DISABLED_REGISTERLOGGING = false;
        #endregion
        #region Overrides
        /// <summary>
        /// These overloads default RequireLogging to false, so no transaction is created for the
        /// selection.
        /// </summary>
        public DbRecordset(DbRecordFactory RecordFactory, CreateEmptyFlags emptyFlags) : this(RecordFactory, emptyFlags, DEFAULT_DISABLED_REGISTERLOGGING) { }
        public DbRecordset(DbRecordFactory RecordFactory, CVal[] Conditions) : this(RecordFactory, Conditions, DEFAULT_DISABLED_REGISTERLOGGING) { }
        public DbRecordset(DbRecordFactory RecordFactory, params DbParam[] Params) : this(RecordFactory, DEFAULT_DISABLED_REGISTERLOGGING, Params) { }
        public DbRecordset(DbRecordFactory RecordFactory, object[] Conditions) : this(RecordFactory, Conditions, DEFAULT_DISABLED_REGISTERLOGGING) { }
        public DbRecordset(DbRecordFactory RecordFactory, CVal[] Conditions, OBVal[] OrderBy) : this(RecordFactory, Conditions, OrderBy, DEFAULT_DISABLED_REGISTERLOGGING) { }
        public DbRecordset(DbRecordFactory RecordFactory, DbSqlStatement SqlStatement, DataConnection ExistingDataConnection)
            : this(RecordFactory, SqlStatement, ExistingDataConnection, DEFAULT_DISABLED_REGISTERLOGGING) { }
        public DbRecordset(DbRecordFactory RecordFactory, object[] Conditions, object[] OrderBy) : this(RecordFactory, Conditions, OrderBy, DEFAULT_DISABLED_REGISTERLOGGING) { }
        public DbRecordset(DbRecordFactory RecordFactory, string WhereSql, string OrderBy) : this(RecordFactory, WhereSql, OrderBy, DEFAULT_DISABLED_REGISTERLOGGING) { }
        public DbRecordset(DbCoreConnection DbCoreConnection, DbSqlStatement SqlStatement, DataConnection ExistingDataConnection)
            : this(DbCoreConnection, SqlStatement, ExistingDataConnection, DEFAULT_DISABLED_REGISTERLOGGING) { }
        public DbRecordset(DbRecordFactory RecordFactory, string WhereSql, string OrderBy, params DbParam[] Params)
            : this(RecordFactory, WhereSql, OrderBy, DEFAULT_DISABLED_REGISTERLOGGING, Params) { }
        public DbRecordset(DbRecordFactory RecordFactory, int PageNumber, int PageSize, string WhereSql, string OrderBy, params DbParam[] Params)
            : this(RecordFactory, PageNumber, PageSize, WhereSql, OrderBy, DEFAULT_DISABLED_REGISTERLOGGING, Params) { }
        public DbRecordset(DbCoreConnection DbCoreConnection, DbRecordFactory RecordFactory, DbColumns Columns, BitArray LoadedColumns, BitArray NotifiedColumns)
            : this(DbCoreConnection, RecordFactory, Columns, LoadedColumns, NotifiedColumns, DEFAULT_DISABLED_REGISTERLOGGING) { }
        public DbRecordset(DbRecordFactory RecordFactory, int[] Columns, string FreeSQL, params DbParam[] Params)
            : this(RecordFactory, Columns, FreeSQL, DEFAULT_DISABLED_REGISTERLOGGING, Params) { }
        public DbRecordset(DbRecordFactory RecordFactory, int PageNumber, int PageSize, int[] Columns, string TableJoin, string UnsortedSQL, string OrderSQL, params DbParam[] Params)
            : this(RecordFactory, PageNumber, PageSize, Columns, TableJoin, UnsortedSQL, OrderSQL, DEFAULT_DISABLED_REGISTERLOGGING, Params) { }
        public DbRecordset(DbRecordFactory RecordFactory, int PageNumber, int PageSize, int[] Columns, DbJoinTypeEnum joinType, string TableJoin, string UnsortedSQL, string OrderSQL, params DbParam[] Params)
            : this(RecordFactory, PageNumber, PageSize, Columns, joinType, TableJoin, UnsortedSQL, OrderSQL, DEFAULT_DISABLED_REGISTERLOGGING, Params) { }


        public DbRecordset(DbRecordFactory RecordFactory, CreateEmptyFlags emptyFlags, bool RequireLogging) : base(RecordFactory, emptyFlags, RequireLogging) { }
        public DbRecordset(DbRecordFactory RecordFactory, CVal[] Conditions, bool RequireLogging) : base(RecordFactory, Conditions, RequireLogging) { }
        public DbRecordset(DbRecordFactory RecordFactory, bool RequireLogging,params DbParam[] Params)
            : base(RecordFactory, Params, RequireLogging) { }
        public DbRecordset(DbRecordFactory RecordFactory, object[] Conditions, bool RequireLogging) : base(RecordFactory, Conditions, RequireLogging) { }
        public DbRecordset(DbRecordFactory RecordFactory, CVal[] Conditions, OBVal[] OrderBy, bool RequireLogging)
            : base(RecordFactory, Conditions, OrderBy, RequireLogging) { }
        public DbRecordset(DbRecordFactory RecordFactory, DbSqlStatement SqlStatement, DataConnection ExistingDataConnection, bool RequireLogging)
            : base(RecordFactory, SqlStatement, ExistingDataConnection, RequireLogging) { }
        public DbRecordset(DbRecordFactory RecordFactory, object[] Conditions, object[] OrderBy, bool RequireLogging)
            : base(RecordFactory, Conditions, OrderBy, RequireLogging) { }
        public DbRecordset(DbRecordFactory RecordFactory, string WhereSql, string OrderBy, bool RequireLogging)
            : base(RecordFactory, WhereSql, OrderBy, RequireLogging) { }
        public DbRecordset(DbCoreConnection DbCoreConnection, DbSqlStatement SqlStatement, DataConnection ExistingDataConnection, bool RequireLogging)
            : base(DbCoreConnection, SqlStatement, ExistingDataConnection, RequireLogging) { }
        public DbRecordset(DbRecordFactory RecordFactory, string WhereSql, string OrderBy, bool RequireLogging, params DbParam[] Params)
            : base(RecordFactory, WhereSql, OrderBy, Params, RequireLogging) { }
        public DbRecordset(DbRecordFactory RecordFactory, int PageNumber, int PageSize, string WhereSql, string OrderBy, bool RequireLogging, params DbParam[] Params)
            : base(RecordFactory, PageNumber, PageSize, DbJoinTypeEnum.Default, WhereSql, OrderBy, Params, RequireLogging) { }
        public DbRecordset(DbCoreConnection DbCoreConnection, DbRecordFactory RecordFactory, DbColumns Columns, BitArray LoadedColumns, BitArray NotifiedColumns, bool RequireLogging)
            : base(DbCoreConnection, RecordFactory, Columns, LoadedColumns, NotifiedColumns, RequireLogging) { }
        public DbRecordset(DbRecordFactory RecordFactory, int[] Columns, string FreeSQL, bool RequireLogging, params DbParam[] Params)
            : base(RecordFactory, Columns, FreeSQL, Params, RequireLogging) { }
        public DbRecordset(DbRecordFactory RecordFactory, int PageNumber, int PageSize, int[] Columns, string TableJoin, string UnsortedSQL, string OrderSQL, bool RequireLogging, params DbParam[] Params)
            : base(RecordFactory, PageNumber, PageSize, Columns, TableJoin, UnsortedSQL, OrderSQL, Params, RequireLogging) { }
        public DbRecordset(DbRecordFactory RecordFactory, int PageNumber, int PageSize, int[] Columns, DbJoinTypeEnum joinType, string TableJoin, string UnsortedSQL, string OrderSQL, bool RequireLogging, params DbParam[] Params)
            : base(RecordFactory, PageNumber, PageSize, Columns, joinType, TableJoin, UnsortedSQL, OrderSQL, Params, RequireLogging) { }

        #endregion

        new public TDbRecord Add()
        {
            // This returns null when the factory created a record that is not a TDbRecord.
            return base.Add() as TDbRecord;
        }

        /// <summary>
        /// Indexer for DbRecord.
        /// </summary>
        new public TDbRecord this[int Index]
        {
            get
            {
                // This returns null when the record at that index is not a TDbRecord.
                return base[Index] as TDbRecord;
            }
        }
    }
}
