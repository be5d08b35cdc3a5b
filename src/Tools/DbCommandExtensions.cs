using System.Data;
using Cydemex.TalroZa.Server.DbCore;

namespace Cydemex.TalroZa.Tools
{
    /// <summary>
    /// Extension methods on IDbCommand; DbSqlFacade does the work.
    /// </summary>
    public static class DbCommandExtensions
    {
        public static IDbDataParameter AddParameter(this IDbCommand cmd, string ParameterName, DbType DataType, object Value, int Size)
        {
            return DbSqlFacade.AddParameter(cmd, ParameterName, DataType, Value, Size);
        }

        /// <summary>
        /// Runs the command for a reader that also carries key information.
        /// </summary>
        public static IDataReader ExecuteKeyInfo(this IDbCommand cmd, CommandBehavior Behavior)
        {
            return DbSqlFacade.ExecuteReaderCommandBehavior(cmd, Behavior | CommandBehavior.KeyInfo);
        }
    }
}
