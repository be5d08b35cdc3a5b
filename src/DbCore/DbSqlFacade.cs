/*
 * Central helpers for building and running ADO.NET commands against SQL Server. One set of
 * AddParameter overloads creates input parameters and insists that string types carry a size. A
 * second group reads a stored procedure's parameter list through sp_procedure_params_rowset and
 * adds matching parameters to a command. The execute methods for non-query, scalar, reader and row
 * callback all call PrepareCommand first. On a SqlException they pass it to DeadlockChecker, which
 * logs deadlocks and timeouts with a stack trace and records deadlocks in static members of
 * DeadLockVictimRepeaterBase before the exception is rethrown. Readers returned from these methods
 * stay open and belong to the caller.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Cydemex.TalroZa.Server.DbCore;
using Cydemex.TalroZa.Server.Diagnostics;
using Cydemex.TalroZa.Server.Common;

namespace Cydemex.TalroZa.Server.DbCore
{
    internal static class DbSqlFacade
    {
        /// <summary>
        /// A Size of -1 means no size. It is allowed for non-string types, where Size is not
        /// applied anyway, but String, AnsiString and their fixed-length forms are logged and
        /// thrown. For example, Int32 with -1 passes, String with 256 gets Size 256, and String
        /// with -1 throws.
        /// </summary>
        public static IDbDataParameter AddParameter(IDbCommand SqlCmd, string ParameterName, DbType DataType, object Value, int Size)
        {
            IDbDataParameter dbp = DbSqlFacade.AddParameter(SqlCmd, ParameterName, DataType);
            dbp.Value = Value;
            if (Size != -1)
            {
                if (DataType == DbType.String
                    || DataType == DbType.AnsiString
                    || DataType == DbType.AnsiStringFixedLength
                    || DataType == DbType.StringFixedLength)
                    dbp.Size = Size;
            }
            else
            {
                if (DataType == DbType.String
                    || DataType == DbType.AnsiString
                    || DataType == DbType.AnsiStringFixedLength
                    || DataType == DbType.StringFixedLength)
                {
                    CydemexEventLog.EventLogWriteError("En sträng utan längdangivelse finns i systemet, detta ska inte inträffa!");
                    throw new Exception("En sträng utan längdangivelse finns i systemet, detta ska inte inträffa!");
                }
            }
            return dbp;
        }

        public static IDbDataParameter AddParameter(IDbCommand SqlCmd, string ParameterName, DbType DataType, byte Precision, byte Scale, int Size, object Value)
        {
            // Precision, scale and size are set through the internal overload, and then the value
            // is assigned.
            IDbDataParameter dbp = AddParameter(SqlCmd, ParameterName, DataType, Precision, Scale, Size);
            dbp.Value = Value;
            return dbp;
        }

        public static IDbDataParameter AddParameter(IDbCommand SqlCmd, string ParameterName, DbColumn Column, object Value)
        {
            IDbDataParameter dbp = AddParameter(SqlCmd, ParameterName, Column);
            dbp.Value = Value;
            return dbp;
        }

        /// <summary>
        /// Chooses the overload from the column's ColumnType. DbDouble columns carry precision,
        /// scale and size, DbString columns carry a size, and every other type gets only its
        /// DbType.
        /// </summary>
        public static IDbDataParameter AddParameter(IDbCommand SqlCmd, string ParameterName, DbColumn Column)
        {
            IDbDataParameter dbp;
            if (Column.ColumnType == ColumnTypes.DbDouble)
                dbp = AddParameter(SqlCmd, ParameterName, Column.DbType, Column.Precision, Column.Scale, Column.Size);
            else if (Column.ColumnType == ColumnTypes.DbString)
            {
                // Strings longer than 4000 are sent as AnsiString with the column size; for
                // example Size 6000 becomes AnsiString with Size 6000. Up to 4000, the column's
                // own DbType is kept.
                if (Column.Size > 4000)
                    dbp = AddParameter(SqlCmd, ParameterName, DbType.AnsiString, Column.Size);
                else
                    dbp = AddParameter(SqlCmd, ParameterName, Column.DbType, Column.Size);
            }
            else
                dbp = AddParameter(SqlCmd, ParameterName, Column.DbType);
            return dbp;
        }

        /// <summary>
        /// Sets precision, scale and size unconditionally, so Size is applied here even for
        /// non-string types, unlike in the value-taking overload above.
        /// </summary>
        internal static IDbDataParameter AddParameter(IDbCommand SqlCmd, string ParameterName, DbType DataType,
            byte Precision, byte Scale, int Size)
        {
            IDbDataParameter dbp = SqlCmd.CreateParameter();
            dbp.Direction = ParameterDirection.Input;
            dbp.ParameterName = ParameterName;
            dbp.DbType = DataType;
            dbp.Precision = Precision;
            dbp.Scale = Scale;
            dbp.Size = Size;

            SqlCmd.Parameters.Add(dbp);
            return dbp;
        }

        public static IDbDataParameter AddParameter(IDbCommand SqlCmd, string ParameterName, DbType DataType)
        {
            IDbDataParameter dbp = SqlCmd.CreateParameter();
            dbp.Direction = ParameterDirection.Input;
            dbp.ParameterName = ParameterName;
            dbp.DbType = DataType;

            SqlCmd.Parameters.Add(dbp);
            return dbp;
        }

        public static IDbDataParameter AddParameter(IDbCommand SqlCmd, string ParameterName, DbType DataType, int Size)
        {
            IDbDataParameter dbp = SqlCmd.CreateParameter();
            dbp.Direction = ParameterDirection.Input;
            dbp.ParameterName = ParameterName;
            dbp.DbType = DataType;
            dbp.Size = Size;

            SqlCmd.Parameters.Add(dbp);

            return dbp;
        }

        #region CommandBuilder helper function
        /// <summary>
        /// Splits a trailing ";n" group number off the procedure name. "MyProc;2" becomes "MyProc"
        /// with group 2, a name without ";" keeps group 1, and null stays null. A non-numeric
        /// suffix makes int.Parse throw FormatException.
        /// </summary>
        private static void ExtractProcedureNameMinusGroupNumber(ref string storedProcName, out int groupnr)
        {
            groupnr = 1;
            if (storedProcName != null)
            {
                int index = storedProcName.LastIndexOf(";");
                if (index >= 0)
                {
                    groupnr = int.Parse(storedProcName.Substring(index + 1));
                    storedProcName = storedProcName.Substring(0, index); // Skär av sista delen...
                }
            }
        }

        private static IDataReader GetProcedureParametersDataReader(IDbCommand cmd)
        {
            // The command's text is taken as the procedure name, so cmd must already hold a stored
            // procedure name, optionally with a group suffix.
            string spn = cmd.CommandText;
            int groupnumber;
            ExtractProcedureNameMinusGroupNumber(ref spn, out groupnumber);
            // The lookup runs as a separate command on the same connection as cmd, which must
            // already be open.
            using (IDbCommand cmdGetParameters = cmd.Connection.CreateCommand())
            {
                cmdGetParameters.CommandText = "sp_procedure_params_rowset";
                cmdGetParameters.CommandType = CommandType.StoredProcedure;
                DbSqlFacade.AddParameter(cmdGetParameters, "@procedure_name", DbType.String, spn, 256); // @procedure_name
                DbSqlFacade.AddParameter(cmdGetParameters, "@group_number", DbType.Int32, groupnumber, -1); // @group_number
                DbSqlFacade.AddParameter(cmdGetParameters, "@procedure_schema", DbType.String, DBNull.Value, 256);
                DbSqlFacade.AddParameter(cmdGetParameters, "@parameter_name", DbType.String, DBNull.Value, 256);

                CommandBehavior cmdBehavior = CommandBehavior.SingleResult | CommandBehavior.SequentialAccess;
                // The reader is returned open, and the caller is responsible for closing it.
                IDataReader dr = DbSqlFacade.ExecuteReaderCommandBehavior(cmdGetParameters, cmdBehavior); // Only one resultset, plz
                return dr;
            }
        }

        /// <summary>
        /// Adds one parameter to cmd for each row of the sp_procedure_params_rowset result,
        /// translating direction and type. An unknown direction or type name throws
        /// DbCoreException, and any parameters added before that row stay on the command.
        /// </summary>
        private static void AddProceduresParametersToCommand(IDbCommand cmd, IDataReader dr)
        {
            try
            {
                while (dr.Read())
                {
                    IDbDataParameter dbp = cmd.CreateParameter();
                    dbp.ParameterName = dr.GetString(dr.GetOrdinal("PARAMETER_NAME"));
                    // The PARAMETER_TYPE codes handled are 1 for input, 2 for input/output and 4
                    // for return value. Any other code throws.
                    int direction = Convert.ToInt32(dr.GetValue(dr.GetOrdinal("PARAMETER_TYPE")));
                    switch (direction)
                    {
                        case 1:
                            dbp.Direction = ParameterDirection.Input;
                            break;
                        case 2:
                            dbp.Direction = ParameterDirection.InputOutput;
                            break;
                        case 4:
                            dbp.Direction = ParameterDirection.ReturnValue;
                            break;
                        default:
                            throw new DbCoreException("Parameter direction is unknown");
                    }
                    string dbType = dr.GetString(dr.GetOrdinal("TYPE_NAME"));
                    // Only int, datetime and varchar are mapped, and the names are compared
                    // case-sensitively by CompareTo.
                    if (dbType.CompareTo("int") == 0)
                        dbp.DbType = DbType.Int32;
                    else if (dbType.CompareTo("datetime") == 0)
                        dbp.DbType = DbType.DateTime;
                    else if (dbType.CompareTo("varchar") == 0)
                        dbp.DbType = DbType.String;
                    else
                        throw new DbCoreException(string.Format("Parameter type '{0}' is not implemented (yet...)", dbType));

                    cmd.Parameters.Add(dbp);
                }
            }
            finally
            {
                // Closing in finally releases the reader even when a mapping throws partway
                // through, so the connection can run further commands.
                dr.Close();
            }
        }

        internal static void GetProcedureParameters(IDbCommand cmd)
        {
            // Clearing first keeps repeated calls from stacking duplicate parameters.
            cmd.Parameters.Clear();
            AddProceduresParametersToCommand(cmd, GetProcedureParametersDataReader(cmd));
        }

        internal static string GetKeyName(string key, bool isSp)
        {
            return (isSp) ? string.Format("@KEY_{0}", key) : string.Format("@{0}", key);
        }
        #endregion

        private static int ExecuteCommandNonQuery(IDbCommand cmd)
        {
            try
            {
                PrepareCommand(cmd.CommandText);
                int res = cmd.ExecuteNonQuery(); // Return value is ignored if execution of sp then
                return res;
            }
            catch (SqlException e)
            {
                DeadlockChecker(e);

                // Rethrows after logging and keeps the original stack trace.
                throw;
            }
        }

        internal static int ExecuteCommandNonQueryWinApiTimer(IDbCommand cmd)
        {
            return ExecuteCommandNonQuery(cmd);
        }

        /// <summary>
        /// Returns the number of rows read. When rowReader is given it is called once per row, with
        /// the reader positioned on that row, so three rows give three calls and a result of 3. The
        /// reader is disposed before returning, so rowReader must not keep a reference to it.
        /// </summary>
        private static int ExecuteCommandGetRowReader(IDbCommand cmd, CommandBehavior cmdBehavior, ReadRowDelegate rowReader)
        {
            int res = 0;
            using (IDataReader dr = ExecuteReaderCommandBehaviorWinApiTimer(cmd, cmdBehavior))
            {
                if (rowReader != null)
                {
                    while (dr.Read())
                    {
                        res++;
                        rowReader(dr);
                    }
                }
                else
                {
                    while (dr.Read())
                    {
                        res++;
                    }
                }
            }
            return res;
        }

        internal static IDataReader ExecuteReaderCommandBehavior(IDbCommand cmd, CommandBehavior cmdBehavior)
        {
            return ExecuteReaderCommandBehaviorWinApiTimer(cmd, cmdBehavior);
        }
        
        internal static int ExecuteReaderMethod(IDbCommand cmd, ReadRowDelegate rowReader)
        {
            return ExecuteReaderCommandBehaviorMethodWinApiTimer(cmd, CommandBehavior.Default, rowReader);
        }

        internal static int ExecuteReaderCommandBehaviorMethodWinApiTimer(IDbCommand cmd, CommandBehavior cmdBehavior, ReadRowDelegate rowReader)
        {
            return ExecuteCommandGetRowReader(cmd, cmdBehavior, rowReader);
        }

        /// <summary>
        /// Captures the current call stack with file information. Each frame becomes
        /// "file(line,col) : method", and frames without debug symbols show an empty file name and
        /// (0,0). A line of 100 '=' characters ends the text.
        /// </summary>
        static string CreateStackTrace()
        {
            StringBuilder strb = new StringBuilder();
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
            foreach (System.Diagnostics.StackFrame sf in st.GetFrames())
            {
                int iLine = sf.GetFileLineNumber();
                string sFile
                    = string.Format("{0}({1},{2})", sf.GetFileName(), iLine, sf.GetFileColumnNumber());
                string sMethod = sf.GetMethod().Name;
                string sMsg
                    = String.Format("{0} : {1}", sFile, sMethod);
                strb.AppendLine(sMsg);
            }
            strb.AppendLine("".PadLeft(100, '='));
            return strb.ToString();
        }

        /// <summary>
        /// Does not throw; its callers rethrow afterwards. Number 1205 sets DeadLockPending and
        /// stores the exception and the stack trace in static members of
        /// DeadLockVictimRepeaterBase. Every number other than 1205 and -2 is ignored.
        /// </summary>
        internal static void DeadlockChecker(SqlException sqlException)
        {
            if (sqlException.Number == 1205) // deadlock exception
            {
                DeadLockVictimRepeaterBase.DeadLockPending = true;
                DeadLockVictimRepeaterBase.PendingDeadlockException = sqlException;
                StringBuilder stb = new StringBuilder();
                stb.AppendLine("StackTrace:");
                string strack = CreateStackTrace();
                DeadLockVictimRepeaterBase.StackTrace = strack;
                stb.AppendLine(strack);
                stb.AppendLine("====================================");
                stb.AppendLine(SqlExceptionToString(sqlException));
                CydemexEventLog.EventLogWriteError("Deadlock exception\n" + stb.ToString());
            }
            else
            if (sqlException.Number == -2) // timeout exception
            {
                // A timeout stores only the stack trace and writes the log entry. DeadLockPending
                // and PendingDeadlockException are left as they were.
                StringBuilder stb = new StringBuilder();
                stb.AppendLine("StackTrace:");
                string strack = CreateStackTrace();
                DeadLockVictimRepeaterBase.StackTrace = strack;
                stb.AppendLine(strack);
                stb.AppendLine("====================================");
                stb.AppendLine(SqlExceptionToString(sqlException));
                CydemexEventLog.EventLogWriteError("Timeout inträffade\n" + stb.ToString());
            }
        }

        /// <summary>
        /// Lists the message, number and stack trace, followed by each entry of sqle.Errors with
        /// its message, line number, source and procedure.
        /// </summary>
        private static string SqlExceptionToString(SqlException sqle)
        {
            StringBuilder stb = new StringBuilder();
            stb.AppendLine("SQL-Error:" + sqle.Message);
            stb.AppendLine("SQL-Number:" + sqle.Number);
            stb.AppendLine("StackTrace:" + sqle.StackTrace);
            stb.AppendLine("====================================");
            for (int i = 0; i < sqle.Errors.Count; i++)
            {
                stb.Append("Index #" + i + "Message: " + sqle.Errors[i].Message + "LineNumber: " +
                    sqle.Errors[i].LineNumber + "Source: " + sqle.Errors[i].Source +
                    "Procedure: " + sqle.Errors[i].Procedure);
            }
            return stb.ToString();
        }

        /// <summary>
        /// Writes the SQL Server errors of the exception to the event log.
        /// </summary>
        internal static void PrintSqlExceptions(SqlException sqle)
        {
            CydemexEventLog.EventLogWriteError(SqlExceptionToString(sqle));
        }

        private static object ExecuteCommandScalar(IDbCommand cmd)
        {
            try
            {
                PrepareCommand(cmd.CommandText);
                // Returns null when there are no rows and DBNull.Value when the first column is
                // SQL NULL. CheckCompatibilityLevel relies on both cases.
                return cmd.ExecuteScalar();
            }
            catch (SqlException e)
            {
                DeadlockChecker(e);
                throw e;
            }
        }

        internal static object ExecuteScalarWinApiTimer(IDbCommand cmd)
        {
            // ExecuteCommandScalar has already checked for a deadlock or a timeout.
            return ExecuteCommandScalar(cmd);
        }

        /// <summary>
        /// Ger meddelande till utvecklaren om loggningen enbart kan ske via spLogIUD
        /// </summary>
        internal static void DeadlockCheckLog(SqlException sqle)
        {
            // 50000 is the number SQL Server assigns to a RAISERROR issued with message text. Only
            // such errors containing "Loggningen" are wrapped in a new Exception that carries the
            // original as its inner exception; any other error returns without effect.
            if (sqle.Number == 50000 && sqle.Message.Contains("Loggningen"))
            {
                string message = "Använd alltid metoderna med argumentet LogSetupInfo vid skrivning till databasobjekt. /PD";
                throw new Exception(string.Format("{0}\n{1}", sqle.Message, message), sqle);
            }
        }

        /// <summary>
        /// Returns the open reader with the requested behaviour. Only a SqlException raised while
        /// execution starts is checked here, not errors that occur while rows are read later.
        /// </summary>
        private static IDataReader ExecuteReaderCommandBehaviorWinApiTimer(IDbCommand cmd, CommandBehavior cmdBehavior)
        {
            try
            {
                PrepareCommand(cmd.CommandText);
                return cmd.ExecuteReader(cmdBehavior);
            }
            catch (SqlException sqle)
            {
                DeadlockChecker(sqle);
                throw;
            }
        }

        /// <summary>
        /// Applies the same deadlock and timeout logging to cmd.Prepare, which is called directly
        /// rather than through PrepareCommand.
        /// </summary>
        public static void PrepareCommandWinApiTimer(IDbCommand cmd)
        {
            try
            {
                cmd.Prepare();
            }
            catch (SqlException sqle)
            {
                DeadlockChecker(sqle);
                throw;
            }
        }

        private static void PrepareCommand(string text)
        {
        }
    }
}
