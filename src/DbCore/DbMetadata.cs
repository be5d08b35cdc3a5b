/*
 * Reads the foreign-key relationships that point at one table. DbDependentTables lists, in name
 * order, each table referencing the given table, and builds one DbDependentTable per distinct
 * name. Each DbDependentTable runs sp_foreign_keys_rowset to collect pairs of primary-key and
 * foreign-key column names. Every level opens its own connection, so building the list uses one
 * connection for the outer query plus one per dependent table, opened while the outer reader is
 * still open.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;

namespace Cydemex.TalroZa.Server.DbCore
{
    /// <summary>
    /// Pairs a referenced primary-key column with the matching column in the referencing table, as
    /// read from one sp_foreign_keys_rowset row.
    /// </summary>
    public struct ConstraintPair
    {
        public string PKColumnName;
        public string FKColumnName;

        public ConstraintPair(string PKColumnName, string FKColumnName)
            : this()
        {
            this.PKColumnName = PKColumnName;
            this.FKColumnName = FKColumnName;
        }
    }

    public struct DbDependentTable
    {
        public string FKTableName;

        /// <summary>
        /// Filled in the constructor with one entry per returned row. The list is empty when the
        /// procedure returns no rows.
        /// </summary>
        public List<ConstraintPair> ConstraintColumns;

        public DbDependentTable(DbDatabase Database, string PrimaryTableName, string ForeignTableName)
        {
        	FKTableName = ForeignTableName;
            using (var sc = new Transactions.TransactionScope(Transactions.TransactionScopeOption.Suppress))
            {
                using (IDbConnection connection = DataConnectionManager.ConstructConnection(Database))
                {
                    connection.Open();
                    IDbCommand cmd = connection.CreateCommand();
                    cmd.CommandText = "sp_foreign_keys_rowset";
                    cmd.CommandType = CommandType.StoredProcedure;
                    DbSqlFacade.AddParameter(cmd, "@pk_table_name", DbType.String, PrimaryTableName, 256); // @pk_table_name
                    DbSqlFacade.AddParameter(cmd, "@pk_table_schema", DbType.String, DBNull.Value, 256);
                    // The parameter name for the foreign table depends on the detected version.
                    // Version90 and later send @foreignkey_tab_name, while lower values send
                    // @fk_table_name; this includes VersionUnknown, which is declared first in the
                    // enum and so compares lowest.
                    if (Database.Version >= DbDatabase.ServerVersion.Version90) // Fel i stored procedure i SQLServer 2005
                        DbSqlFacade.AddParameter(cmd, "@foreignkey_tab_name", DbType.String, ForeignTableName, 256);
                    else
                        DbSqlFacade.AddParameter(cmd, "@fk_table_name", DbType.String, ForeignTableName, 256);

                    using (IDataReader dr = DbSqlFacade.ExecuteReaderCommandBehavior(cmd, CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
                    {
                        // Column ordinals are read once before the loop and reused for each row.
                        int pkColumnName = dr.GetOrdinal("PK_COLUMN_NAME");
                        int fkColumnName = dr.GetOrdinal("FK_COLUMN_NAME");
                        ConstraintColumns = new List<ConstraintPair>();
                        while (dr.Read())
                            ConstraintColumns.Add(new ConstraintPair(dr.GetString(pkColumnName), dr.GetString(fkColumnName)));
                    }
                }
                sc.Complete();
            }
        }
    }

    public class DbDependentTables
    {
        private List<DbDependentTable> m_dependentTables;

        /// <summary>
        /// Indexes into the list in query order, that is, by referencing table name. An index
        /// outside 0 to Count-1 makes List&lt;T&gt; throw.
        /// </summary>
        public DbDependentTable this[int Index]
        {
            get
            {
                return m_dependentTables[Index];
            }
        }

        public int Count
        {
            get
            {
                return m_dependentTables.Count;
            }
        }

        public DbDependentTables(DbDatabase Database, string TableName)
        {
            m_dependentTables = new List<DbDependentTable>();
            using (var sc = new Transactions.TransactionScope(Transactions.TransactionScopeOption.Suppress))
            {
                using (IDbConnection connection = DataConnectionManager.ConstructConnection(Database))
                {
                    connection.Open();
                    IDbCommand cmd = connection.CreateCommand();
                    // sysreferences lists one row per foreign key; a table referencing TableName
                    // through two keys is listed once, with the pairs of both.
                    cmd.CommandText = "select object_name(fkeyid) from sysreferences where rkeyid = object_id(@tablename) order by 1";
                    // object_id resolves the name in the current database. An unknown name yields
                    // NULL, which matches no rkeyid, so the list stays empty.
                    DbSqlFacade.AddParameter(cmd, "@tablename", DbType.String, TableName, 4000);
                    using(IDataReader dr = DbSqlFacade.ExecuteReaderCommandBehavior(cmd, CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
                    {
                        while (dr.Read())
                        {
                            string foreignTableName = dr.GetString(0);
                            // The nested DbDependentTable opens a second connection and runs its
                            // own query while this reader still has rows pending.
                            if (!m_dependentTables.Exists(t => t.FKTableName == foreignTableName))
                                m_dependentTables.Add(new DbDependentTable(Database, TableName, foreignTableName));
                        }
                    }
                }
                sc.Complete();
            }
        }
    }
}
