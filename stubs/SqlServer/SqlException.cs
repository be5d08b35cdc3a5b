// Part of the SQL Server stand-in (stubs/SqlServer): the errors of System.Data.SqlClient, raised
// for failures of the SQL that the stand-in runs in SQLite.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlError
    {
        internal SqlError(int number, string message, string procedure, int lineNumber)
        {
            Number = number;
            Message = message;
            Procedure = procedure;
            LineNumber = lineNumber;
        }

        public int Number { get; private set; }
        public string Message { get; private set; }
        public string Procedure { get; private set; }
        public int LineNumber { get; private set; }
        public string Source { get { return "Core .Net SqlClient Data Provider"; } }
    }

    public sealed class SqlErrorCollection : IEnumerable
    {
        private readonly List<SqlError> m_Errors = new List<SqlError>();

        internal SqlErrorCollection(SqlError error)
        {
            m_Errors.Add(error);
        }

        public int Count { get { return m_Errors.Count; } }
        public SqlError this[int index] { get { return m_Errors[index]; } }
        public IEnumerator GetEnumerator() { return m_Errors.GetEnumerator(); }
    }

    public sealed class SqlException : DbException
    {
        private readonly SqlErrorCollection m_Errors;

        internal SqlException(int number, string message, string procedure, Exception inner)
            : base(message, inner)
        {
            // The exception always holds exactly one error, at LineNumber 1, and that error has no
            // Class, State or Server. SqlClient's exception can carry several errors, each on its
            // own line.
            m_Errors = new SqlErrorCollection(new SqlError(number, message, procedure, 1));
        }

        internal SqlException(int number, string message)
            : this(number, message, null, null)
        {
        }

        public int Number { get { return m_Errors[0].Number; } }
        public SqlErrorCollection Errors { get { return m_Errors; } }
    }
}
