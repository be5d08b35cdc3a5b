/*
 * Builds the SQL that reads a table join one page at a time, counts its rows and finds where a
 * given record falls in the order. DbPageingProviderFactory picks an implementation by server
 * version. InitializeProvider must be called before any query method, because every one reads the
 * stored fields and m_RecordFactory. Each query's "{TABLE}" marker is replaced by the factory's
 * schema table name. LegacyPageingProvider skips earlier pages with TOP and NOT IN, while
 * SQL2005PageingProvider numbers rows with row_number() and selects a range through @ROWSTART and
 * @ROWSTOP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cydemex.TalroZa.Server.DbCore
{
    internal static class DbPageingProviderFactory
    {
        /// <summary>
        /// Version80 gets the TOP/NOT IN provider because row_number() is not available on that
        /// server version. Versions 90, 100 and 110 share the row_number provider, and any other
        /// value throws.
        /// </summary>
        public static IPageingProvider ProviderFor(DbDatabase.ServerVersion version)
        {
            switch (version)
            {
                case DbDatabase.ServerVersion.Version80:
                    return new LegacyPageingProvider();
                case DbDatabase.ServerVersion.Version90:
                case DbDatabase.ServerVersion.Version100:
                case DbDatabase.ServerVersion.Version110:
                    return new SQL2005PageingProvider();

                default:
                    throw
                        new Exception(
                            String.Format("Felaktig version ({0}) av MSSQL", version.ToString()));
            }
        }
    }

    public abstract class CommonPageingProvider : IPageingProvider
    {
        /// <summary>
        /// These fields are set only by InitializeProvider. The text fields are written into the
        /// SQL exactly as given, and m_Params carries the values for parameters named in
        /// m_WhereSQL.
        /// </summary>
        protected string m_TableJoin;
        protected string m_PrimaryKey;
        protected string m_WhereSQL;
        protected string m_OrderBySQL;
        protected string m_LoadedColumnList;
        protected string m_LoadedColumnListNotComplete;
        protected DbJoinTypeEnum m_JoinType;
        protected int m_PageSize;
        protected DbParam[] m_Params;
        protected DbRecordFactory m_RecordFactory;


        public abstract DbSqlQuery GeneratePageingSQL(int PageNumber);
        public abstract DbSqlQuery GetIndexFindQuery(object[] key);
        public abstract bool SupportsDirectIndexFinding { get; }

        /// <summary>
        /// Stores the settings without checking them, and a later call replaces all of them. In
        /// SQL2005PageingProvider, LoadedColumnList is the column list inside the numbered derived
        /// table and LoadedColumnListNotComplete is the list outside it; the legacy provider reads
        /// only LoadedColumnList.
        /// </summary>
        public void InitializeProvider(DbRecordFactory RecordFactory,
                                        int PageSize,
                                        string LoadedColumnList,
                                        string LoadedColumnListNotComplete,
                                        DbJoinTypeEnum joinType,
                                        string TableJoin,
                                        string PrimaryKey,
                                        string WhereSQL,
                                        string OrderBySQL,
                                        DbParam[] Params)
        {
            this.m_PageSize = PageSize;
            this.m_RecordFactory = RecordFactory;
            this.m_LoadedColumnList = LoadedColumnList;
            this.m_LoadedColumnListNotComplete = LoadedColumnListNotComplete;
            this.m_JoinType = joinType;
            this.m_TableJoin = TableJoin;
            this.m_PrimaryKey = PrimaryKey;
            this.m_WhereSQL = WhereSQL;
            this.m_OrderBySQL = OrderBySQL;
            this.m_Params = Params;
        }

        public int PageSize 
        {
            get { return m_PageSize; }
        }


        /// <summary>
        /// Denna funktion används vid Paging-anrop som ska ta reda på hur många rekord (totala)
        /// som frågan skulle resultera i (om alla resursers sidor hade hämtats)
        /// </summary>
        /// <returns>Lämpligt SQL-Paging anrop</returns>
        public DbSqlQuery GetTotalCountQuery()
        {
            // "{TABLEJOIN}" is left as a marker so the overload below inserts m_TableJoin; an
            // empty or null where text adds no where clause. For example, the where text "A = @A"
            // gives "select count(*) from <join> where A = @A".
            return GetTotalCountQuery(m_TableJoin,
                String.Format("select count(*) from {0}{1}",
                               "{TABLEJOIN}",
                               (string.IsNullOrEmpty(m_WhereSQL) ? string.Empty : " where " + m_WhereSQL)));
        }

        /// <summary>
        /// Returns a query object used to calculate the total count of rows for the specifed table join.
        /// The columns marker of the query is replaced by COUNT(*).
        /// </summary>
        /// <returns>Query object qeuried to calculate the total number of records</returns>
        public DbSqlQuery GetTotalCountQuery(string TableJoin, string FreeSQL)
        {
            var sb = new StringBuilder();

            // {COLUMNS} is replaced first, then {TABLEJOIN}, then {TABLE}, so a "{TABLE}" marker
            // inside the inserted join text is resolved as well. FreeSQL must not be null.
            // m_Params is sent with the query because the where text can refer to its parameters.
            sb.Append(FreeSQL.Replace("{COLUMNS}", "count(*)"));
            sb = sb.Replace("{TABLEJOIN}", TableJoin);
            sb = sb.Replace("{TABLE}", m_RecordFactory.SchemaTableName);

            return new DbSqlQuery(sb.ToString(), m_Params);
        }
    }

    public class LegacyPageingProvider : CommonPageingProvider
    {
        /// <summary>
        /// Skapar SQL för sidindelning med TOP och NOT IN för äldre versioner av MSSQL.
        /// </summary>
        public override DbSqlQuery GeneratePageingSQL(int PageNumber)
        {
            // Pages are found by skipping keys: the outer TOP takes m_PageSize rows whose key is
            // not among the first PageNumber * m_PageSize keys in the same order. With page size
            // 20 and page 2, the first 40 keys are excluded and rows 41 to 60 come back; page 0
            // gives TOP 0, an empty NOT IN list, and so the first 20 rows. m_PrimaryKey must be a
            // single column and m_OrderBySQL must not be empty, since both are written in
            // unconditionally.
            var coreColumnList = m_LoadedColumnList;            
            var tableJoin = m_TableJoin;
            // An empty where text keeps every row.
            var whereSQL = string.IsNullOrEmpty(m_WhereSQL) ? "1 = 1" : m_WhereSQL;

            StringBuilder sqlBuilder = new StringBuilder();

            sqlBuilder.AppendLine("SELECT TOP " + m_PageSize + " " + coreColumnList + " FROM " + tableJoin);
            sqlBuilder.AppendLine(" WHERE ( (");
            sqlBuilder.AppendLine(whereSQL);
            sqlBuilder.AppendLine(")");
            // The where text appears both here and in the key subquery, so both number the same
            // filtered rows in the same order.
            sqlBuilder.AppendLine(" AND " + m_PrimaryKey + " NOT IN (SELECT TOP ");
            sqlBuilder.Append(PageNumber * m_PageSize);
            sqlBuilder.Append(" ");
            sqlBuilder.AppendLine(m_PrimaryKey);
            sqlBuilder.AppendLine(" FROM ");
            sqlBuilder.Append(tableJoin);
            sqlBuilder.AppendLine(" WHERE (");
            sqlBuilder.AppendLine(whereSQL);
            sqlBuilder.AppendLine(")");
            sqlBuilder.AppendLine(" ORDER BY ");
            sqlBuilder.Append(m_OrderBySQL);
            sqlBuilder.AppendLine(")");
            sqlBuilder.AppendLine(")");
            sqlBuilder.AppendLine(" ORDER BY ");
            sqlBuilder.Append(m_OrderBySQL);

            sqlBuilder = sqlBuilder.Replace("{TABLE}", m_RecordFactory.SchemaTableName);

            // The parameters referenced in the where text are sent with the query.
            return new DbSqlQuery(sqlBuilder.ToString(), m_Params);
        }

        /// <summary>
        /// Returns false because GetIndexFindQuery in this class returns only the ordered keys, not
        /// a row number.
        /// </summary>
        public override bool SupportsDirectIndexFinding
        {
            get { return false; }
        }

        public override DbSqlQuery GetIndexFindQuery(object[] key)
        {
            // Lists every identity column, qualified with the schema table name and joined by
            // commas, for every row the paging query would return and in the same order, so a
            // key's position in the result gives its row. For example, identity columns ID and NR
            // on T give "select T.ID,T.NR from <join> where ... order by ...".
            int[] identityColumns = m_RecordFactory.GetIdentityColumns();
            var identityColumnList = string.Empty;

            for (int i = 0; i < identityColumns.Length; i++)
            {
                identityColumnList += m_RecordFactory.SchemaTableName + "." + m_RecordFactory.Columns[identityColumns[i]];

                if (i < identityColumns.Length - 1)
                {
                    identityColumnList += ",";
                }
            }

            var findQuery =
                    new StringBuilder(
                        string.Format("select {0} from {1} {2} order by {3}",
                            identityColumnList,
                            m_TableJoin,
                            (string.IsNullOrEmpty(m_WhereSQL) ? string.Empty : "where " + m_WhereSQL),
                            m_OrderBySQL));

            findQuery.Replace("{TABLE}", m_RecordFactory.SchemaTableName);

            return new DbSqlQuery(findQuery.ToString(), m_Params);
        }
    }


    public class SQL2005PageingProvider : CommonPageingProvider
    {
        public override DbSqlQuery GeneratePageingSQL(int PageNumber)
        {          
            StringBuilder sb = new StringBuilder();
            
            var joinType = DbRecordFactory.TranslateDefaultDbJoinType(m_JoinType);

            if (joinType == DbJoinTypeEnum.Default)
            {
                throw new ArgumentException(@"Default värdet måste sättas till något annat än ""Default");
            }

            string coreColumnList, loadedColumnList;
            
            this.SetColumnListsForCurrentJoinType(joinType, false, out coreColumnList, out loadedColumnList);

            var tableJoin = m_TableJoin;

            var identityColumns = m_RecordFactory.GetIdentityColumns();
            string identityOrderBySuffix = string.Empty;
            for (int i = 0; i < identityColumns.Length; i++)
            {
                // Every identity column is added to the order as a tie-breaker so row numbers
                // stay stable between pages and match GetIndexFindQuery.
                identityOrderBySuffix += " ," + m_RecordFactory.SchemaTableName + "." + m_RecordFactory.Columns[identityColumns[i]];
            }

            //Select 
            sb.Append(String.Format("select {0} from ", loadedColumnList));
            // With no order text, Substring(2) drops the leading " ," so the identity columns
            // alone give the order. For example, one identity column ID on T gives the suffix "
            // ,T.ID" and the order "T.ID"; with the order "NAME" it becomes "NAME ,T.ID".
            sb.Append(String.Format("(select {2} , row_number() OVER (order by {0}) AS ROW from {1} {3})",
                                        (string.IsNullOrEmpty(m_OrderBySQL) ? identityOrderBySuffix.Substring(2) : m_OrderBySQL + identityOrderBySuffix),
                                        tableJoin,
                                        coreColumnList,
                                        (string.IsNullOrEmpty(m_WhereSQL) ? string.Empty : "where " + m_WhereSQL)));
            
            sb.Append(String.Format(" as {0} ", "PAGEINGTABLE"));

            // For JoinOnPrimary the derived table holds only the first identity column and ROW, so
            // the table is joined back under the alias LOOKUPTABLE on that column to fetch the
            // loaded columns.
            if (joinType == DbJoinTypeEnum.JoinOnPrimary)
            {
                sb.Append(String.Format("INNER JOIN {0} AS {1}", m_RecordFactory.SchemaTableName, "LOOKUPTABLE"));
                sb.Append(String.Format("\t\tON {0}.{2} = {1}.{2}", "LOOKUPTABLE", "PAGEINGTABLE", m_RecordFactory.Columns[identityColumns[0]]));
            }

            sb.Append(string.Format(" where {0}.{1} between @{2} and @{3}", "PAGEINGTABLE", "ROW", "ROWSTART", "ROWSTOP"));

            sb = sb.Replace("{TABLE}", m_RecordFactory.SchemaTableName);

            // ROW starts at 1: page 2 with page size 20 sets @ROWSTART to 41 and @ROWSTOP to 60,
            // and page 0 gives 1 to 20. Only these two parameters are attached to this query.
            return new DbSqlQuery(sb.ToString(), new DbParam[]{
                    new DbParam("ROWSTART",ColumnTypes.DbInteger, PageNumber * m_PageSize + 1),
                    new DbParam("ROWSTOP",ColumnTypes.DbInteger, (PageNumber + 1) * m_PageSize)}
                );
        }

        /// <summary>
        /// When forTotalRecordsetCountCalculation is true, both lists become the markers {COLUMNS}
        /// and {COLUMNSNOTCOMPLETE} for a later replace; the only call here passes false. Any join
        /// type other than the two handled cases throws.
        /// </summary>
        private void SetColumnListsForCurrentJoinType(DbJoinTypeEnum joinType, bool forTotalRecordsetCountCalculation, out string coreColumnList, out string loadedColumnList)
        {
            if (forTotalRecordsetCountCalculation)
            {
                coreColumnList = "{COLUMNS}";
                loadedColumnList = "{COLUMNSNOTCOMPLETE}";
            }
            else
            {

                switch (joinType)
                {
                    case DbJoinTypeEnum.IncludeAllSpecifiedColumns:
                        coreColumnList = m_LoadedColumnList;
                        loadedColumnList = m_LoadedColumnListNotComplete;
                        break;

                    case DbJoinTypeEnum.JoinOnPrimary:
                        // Only the first identity column is used, so the join back covers a
                        // single-column key. The outer list must be separated by ", " for the key
                        // to be matched: "ID, NAME" with key ID becomes "LOOKUPTABLE.ID, NAME",
                        // which keeps ID from being ambiguous between PAGEINGTABLE and
                        // LOOKUPTABLE.
                        var identityColumns = m_RecordFactory.GetIdentityColumns();
                        int Index = identityColumns[0];
                        String PrimaryKeyColumn = m_RecordFactory.Columns[Index];
                        coreColumnList = m_RecordFactory.SchemaTableName + "." + PrimaryKeyColumn;
                        var joinPrimaryKeyColumn = "LOOKUPTABLE." + PrimaryKeyColumn;
                        // Only the key column itself is prefixed, not other columns whose names
                        // contain the key name.
                        loadedColumnList = string.Join(", ", m_LoadedColumnListNotComplete.Split(new[] { ", " }, StringSplitOptions.None).Select(c => c == PrimaryKeyColumn ? joinPrimaryKeyColumn : c));
                        break;

                    default:
                        throw new ArgumentException(String.Format("Det saknas stöd för angiven jointype {0}", joinType));
                }
            }
        }

        public override bool SupportsDirectIndexFinding
        {
            get { return true; }
        }

        public override DbSqlQuery GetIndexFindQuery(object[] key)
        {
            int[] identityColumns = m_RecordFactory.GetIdentityColumns();
            var parameters = new List<DbParam>(m_Params ?? new DbParam[0]);

            var validatorWhereExpresion = string.Empty;
            var noneAliasIdentityColumnListExpresion = string.Empty;
            var orderBy = new StringBuilder(m_OrderBySQL);

            for (int i = 0; i < identityColumns.Length; i++)
            {                
                var paramName = string.Format("I{0}", i);

                // Inside the derived table, each identity column is selected as "T.COL as COL", so
                // the outer where can name it without a table prefix: ID and NR give "ID=@I0 and
                // NR=@I1". The comma after every column, including the last, separates the list
                // from row_number().
                validatorWhereExpresion += m_RecordFactory.Columns[identityColumns[i]] +
                                            string.Format("=@{0}",paramName);
                noneAliasIdentityColumnListExpresion +=
                                            m_RecordFactory.SchemaTableName + "." + m_RecordFactory.Columns[identityColumns[i]]  + " as " + m_RecordFactory.Columns[identityColumns[i]];
                // The identity columns are appended to the requested order as tie-breakers, as
                // GeneratePageingSQL does, so both queries number rows the same way. With no order
                // text, the identity columns alone set the order.
                orderBy.AppendFormat(orderBy.Length == 0 ? "{0}" : ",{0}", m_RecordFactory.SchemaTableName + "." + m_RecordFactory.Columns[identityColumns[i]]);

                if (i < identityColumns.Length - 1)
                {
                    validatorWhereExpresion += " and ";                   
                }

                noneAliasIdentityColumnListExpresion += ",";
                                            

                parameters.Add(new DbParam(paramName, m_RecordFactory.DbCoreConnection.TableInfos[m_RecordFactory].Columns[identityColumns[i]].ColumnType, key[i]));
            }
            var checkQuery =
                    new StringBuilder(
                        string.Format("select ROW from ( select {3} row_number() OVER (order by {4}) AS ROW from {0} {5} {1}) as {2} where {6}",                                        
                            m_TableJoin, 
                            m_WhereSQL,
                            "PAGEINGTABLE",
                            noneAliasIdentityColumnListExpresion,
                            orderBy,
                            (m_WhereSQL.Length == 0 ? string.Empty : "where"),
                            validatorWhereExpresion));

            checkQuery.Replace("{TABLE}", m_RecordFactory.SchemaTableName);

            return new DbSqlQuery(checkQuery.ToString(), parameters.ToArray());
        }
    }
}
