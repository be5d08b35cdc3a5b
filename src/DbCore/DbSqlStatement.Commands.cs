/*
 * Describes SQL to run and applies it to an IDbCommand. DbParam carries a name, a ColumnTypes
 * value and a value. DbSqlQuery puts its text and parameters on a text command, and
 * DbSqlStoredProc turns the same data into a stored procedure call with an extra @retval
 * return-value parameter. Callers call SetupCommand, execute the command, and only then read
 * ReturnValue.
 */
using System;
using System.Data;

namespace Cydemex.TalroZa.Server.DbCore
{
    public struct DbParam
    {
        public string m_ParameterName;
        public ColumnTypes m_ColumnType;
        public object m_Value;

        public DbParam(string aParameterName, ColumnTypes aColumnType, object aValue)
        {
            // Normalises the name, so "id" becomes "@id" and "@id" is left as it is.
            if (!aParameterName.StartsWith("@"))
            {
                aParameterName = "@" + aParameterName;
            }
            m_ParameterName = aParameterName;
            m_ColumnType = aColumnType;
            m_Value = aValue;
        }

        public int Length
        {
            get
            {
                if (m_ColumnType == ColumnTypes.DbString)
                {
                    int s = (m_Value == null) ? 0 : m_Value.ToString().Length;
                    // The result is never below 8000. "abc" gives 8000, a 9000-character value
                    // gives 9000, and null counts as length 0.
                    return Math.Max(8000, s);
                }
                else
                {
                    throw new Exception("Det går inte att applicera längder på typer andra än strängar");
                }
            }
        }

        #region Properties

        public string ParameterName
        {
            get { return m_ParameterName; }
            set { m_ParameterName = value; }
        }

        public ColumnTypes ColumnType
        {
            get { return m_ColumnType; }
            set { m_ColumnType = value; }
        }

        public object Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
        #endregion
    }

    public partial class DbSqlStatement
    {
        /// <summary>
        /// Holds the array passed to the params constructor by reference. DbSqlStatement() passes a
        /// null array.
        /// </summary>
        protected DbParam[] m_Params;

        public DbSqlStatement(params DbParam[] Prms)
        {
            m_Params = Prms;
        }

        public DbSqlStatement() : this((DbParam[])null) { }

        /// <summary>
        /// Plain SQL text has no return value.
        /// </summary>
        public virtual object ReturnValue
        {
            get { return null; }
        }

        /// <summary>
        /// Sets the command up with this statement's own text and parameters.
        /// </summary>
        public virtual void SetupCommand(IDbCommand cmd)
        {
            cmd.CommandText = SqlText;
            cmd.CommandType = System.Data.CommandType.Text;

            SQLStatementHelper.AddParameters(cmd, Parameters);
        }
    }

    public class DbSqlQuery : DbSqlStatement
    {
        protected string m_CommandText = string.Empty;

        public DbSqlQuery(string Sql, params DbParam[] Prms)
            : base(Sql, Prms)
        {
            m_CommandText = Sql;
        }

        public DbSqlQuery(string Sql)
            : this(Sql, (DbParam[])null) { }

        public override object ReturnValue
        {
            get { return null; }
        }

        public string CommandText
        {
            get { return m_CommandText; }
        }

        public DbParam[] Parameters
        {
            get { return m_Params; }
        }

        /// <summary>
        /// Sets the text from the Sql given to the constructor, marks the command as plain text,
        /// and adds m_Params through SQLStatementHelper.AddParameters.
        /// </summary>
        public override void SetupCommand(IDbCommand cmd)
        {
            cmd.CommandText = m_CommandText;
            cmd.CommandType = System.Data.CommandType.Text;
            
            SQLStatementHelper.AddParameters(cmd, m_Params);
        }
    }

    public class DbSqlStoredProc : DbSqlQuery
    {

        public DbSqlStoredProc(string StoredProcName, params DbParam[] Prms)
            : base(StoredProcName, Prms)
        { }

        public DbSqlStoredProc(string StoredProcName) : this(StoredProcName, (DbParam[])null) { }

        /// <summary>
        /// Null until SetupCommand runs. ReturnValue dereferences it, so reading ReturnValue before
        /// setup throws NullReferenceException.
        /// </summary>
        IDbDataParameter retParam;

        /// <summary>
        /// After the command has executed, this holds the integer the provider writes into the
        /// ReturnValue parameter.
        /// </summary>
        public override object ReturnValue
        {
            get { return retParam.Value; }
        }

        public override void SetupCommand(IDbCommand cmd)
        {
            cmd.CommandText = m_CommandText;
            cmd.CommandType = CommandType.StoredProcedure;
            // Added ahead of the caller's parameters. As an Int32, the -1 size passes the
            // string-size check in DbSqlFacade.AddParameter, and the value starts as null.
            retParam = DbSqlFacade.AddParameter(cmd, "@retval", DbType.Int32, null, -1);
            retParam.Direction = ParameterDirection.ReturnValue;
            
            SQLStatementHelper.AddParameters(cmd, m_Params);
        }
    }
}
