using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

using Cydemex.TalroZa.Server.Transactions;
using Cydemex.TalroZa.Server.Common;

using Cydemex.TalroZa.Tools.Settings;
namespace Cydemex.TalroZa.Server.DbCore
{
	/// <summary>
	/// Anslutning - ett samtal mot databasen
	/// </summary>
	public class DataConnection : IDisposable
	{
		
		#region members
		private DataConnectionManager dataConnectionManager;
		private IDbConnection connection;
		private IDbTransaction connTransaction;
		private Transaction currentTransaction;
		#endregion

		#region properties
		private IDbConnection DbConnection
		{
			get
			{
				return connection;
			}
		}
		/// <summary>
		/// Öppen uppkoppling
		/// </summary>
		public IDbConnection F38EF0A3BBEE4b88B03A638F2D938EE3
		{
			get {  return DbConnection; }
		}
		/// <summary>
		/// Ev transaktionsobjekt, Null om anslutningen inte är knuten till någon transaktion
		/// </summary>
		public IDbTransaction FFAC6F8935FC463D93E06AF119F07185
		{
			get { return connTransaction; }
		}
		private void RegisterLoggingInfo(RegisteredLoginInfo loginInfo)
		{
			// Both fields are checked because -1 and the unknown login type are what an unset
			// RegisteredLoginInfo holds; sending either to the procedure would record no real
			// user.
			if ((loginInfo.LopNrAnv == RegisteredLoginInfo.NotRegistered) || (loginInfo.InloggningsTyp == EnumInloggningsTyp.inloggningsTypOkant))
				throw new Exception(String.Format("Felaktig initiering av {0}", typeof(RegisteredLoginInfo).FullName));
			// The command comes from CreateNewCommand, so the registration runs on this connection
			// and inside its database transaction, if there is one.
			using (IDbCommand cmd = CreateNewCommand())
			{
				cmd.CommandText = "spiRegistreraAnv";
				SqlParameter userParam = new SqlParameter("@lopnranv", SqlDbType.Int);
				userParam.Value = loginInfo.LopNrAnv;
				SqlParameter loginType = new SqlParameter("@lopnrfalthistkalla", SqlDbType.Int);
				// The enum value is passed boxed into an Int parameter, so the procedure receives
				// the enum's underlying number.
				loginType.Value = loginInfo.InloggningsTyp;
				cmd.Parameters.Add(userParam);
				cmd.Parameters.Add(loginType);
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Returnerar true om anslutningen är knuten till en transaktion
		/// </summary>
		public bool IsInTransaction { get { return currentTransaction != null; } }

		/// <summary>
		/// Returnerar koppling till hanterarobjektet
		/// </summary>
		public DbCoreConnection DbCoreConnection { get { return dataConnectionManager.DbCoreConnection; } }

		/// <summary>
		/// Set only after spiRegistreraAnv has run, so each connection registers the user at most
		/// once; if the procedure throws, the flag stays false and the next call tries again.
		/// </summary>
		bool hasInfoBeenSent = false;
		#endregion
		
		#region constructors

		/// <summary>
		/// Skapar en ny anslutning till databasen. Om en transaktion anges startas en
		/// databastransaktion på anslutningen.
		/// </summary>
		/// <param name="dataConnectionManager">
		/// Koppling till objekt som håller ordning på anslutningarna
		/// </param>
		/// <param name="transaction">
		/// Aktuell transaktion, kan vara null.
		/// </param>
		internal DataConnection(DataConnectionManager dataConnectionManager, Transaction transaction)
		{
			this.dataConnectionManager = dataConnectionManager;
			// A non-null transaction ties this connection's lifetime to it: Close will not close
			// the connection, and the TransactionCompleted handler ends the database transaction
			// and closes it.
			currentTransaction = transaction;

			//Skapa anslutning med rätt typ
			this.connection = DataConnectionManager.ConstructConnection(this.dataConnectionManager.DbCoreConnection.DbDatabase);

			//Öppna den
				connection.Open();

			// The handler is attached before BeginTransaction runs; if BeginTransaction throws,
			// the handler stays attached while connTransaction is still null.
			if (currentTransaction != null)
			{
				//Lyssna på ev avslutande kommando
				currentTransaction.TransactionCompleted +=
					new TransactionCompletedEventHandler(currentTransaction_TransactionCompleted);

				//starta DB´s transaktionshanterare
				connTransaction = connection.BeginTransaction(currentTransaction.IsolationLevel);
			}

			// Runs with or without a transaction; without one, connTransaction is null here.
			DeadLockVictimRepeaterBase.RegisterConnection((DbConnection as DbConnection), connTransaction);
		}
		public RegisteredLoginInfo LoggingInfo
		{
			get
			{
				return dataConnectionManager.LoginInfo;
			}
		}
		/// <summary>
		/// Skapar en ny anslutning till databasen.
		/// </summary>
		/// <param name="dataConnectionManager">
		/// Koppling till objekt som håller ordning på anslutningarna
		/// </param>
		internal DataConnection(DataConnectionManager dataConnectionManager)
			: this(dataConnectionManager, null)
		{
		}

		#endregion

		/// <summary>
		/// Close connection to database
		/// </summary>
		public void Close()
		{
			// A connection that belongs to a transaction stays open until that transaction
			// completes, so Dispose and Close do nothing to it;
			// currentTransaction_TransactionCompleted closes it.
			if (!IsInTransaction)
			{
				connection.Close();
			}
		}

		void currentTransaction_TransactionCompleted(object sender, TransactionEventArgs e)
		{
			// The check ignores events for any transaction other than the one this connection was
			// created for.
			if (e.Transaction == this.currentTransaction)
			{
				if (connTransaction != null)
				{
					// Every status except Committed leads to a rollback, so Aborted and Active
					// both roll back.
					if (currentTransaction.TransactionInformation.Status == TransactionStatus.Committed)
					{
						connTransaction.Commit();
					}
					else
					{
						connTransaction.Rollback();
					}
					// Clearing connTransaction means later commands from CreateNewCommand get no
					// transaction.
					connTransaction = null;
					
				}
				connection.Close();
				// The manager is told only after the connection is closed.
				dataConnectionManager.OnTransactionDisposed(currentTransaction);
			}
		}
		/// <summary>
		/// Utför kommando mot databasen. Anslutningen används
		/// </summary>
		/// <param name="Sql">
		/// kommandotext
		/// </param>
		/// <param name="RequireLogging">
		/// om True loggas anslutningen in omedelbart.
		/// </param>
		/// <returns>
		/// Antal berörda poster.
		/// </returns>
		public int ExecSQL(string Sql, bool RequireLogging, params DbParam[] Parameters)
		{
			// The user is registered before the command is created, so the registration runs ahead
			// of the statement on the same connection.
			if (RequireLogging) EnsureLogginIsRegistered();
			using (IDbCommand cmd = CreateNewCommand())
			{
				cmd.CommandText = Sql;
				SQLStatementHelper.AddParameters(cmd, Parameters);
				return DbSqlFacade.ExecuteCommandNonQueryWinApiTimer(cmd);
			}
		}
		internal int ExecSQL(IDbCommand cmd, bool RequireLogging)
		{
			if (RequireLogging) EnsureLogginIsRegistered();
			return DbSqlFacade.ExecuteCommandNonQueryWinApiTimer(cmd);
		}

		internal bool LoggingRegistered { get { return hasInfoBeenSent; } }

		internal void EnsureLogginIsRegistered()
		{
			// Registration is skipped entirely when logging is not activated for the database,
			// even if RequireLogging is true.
			if (dataConnectionManager.DbCoreConnection.DbDatabase.LoggingActivated && !hasInfoBeenSent)
			{
				RegisterLoggingInfo(LoggingInfo);
				hasInfoBeenSent = true;
			}
		}
		/// <summary>
		/// Utför kommando mot databasen. Anslutningen används
		/// </summary>
		/// <param name="cmd">
		/// Kommando, tillåter tex parametrar
		/// </param>
		/// <param name="RequireLogging">
		/// om True loggas anslutningen in omedelbart.
		/// </param>
		public int ExecuteReader(IDbCommand cmd, CommandBehavior Behavior, ReadRowDelegate RowReader, bool RequireLogging)
		{
			if (RequireLogging) EnsureLogginIsRegistered();
			return DbSqlFacade.ExecuteReaderCommandBehaviorMethodWinApiTimer(cmd, Behavior, RowReader);
		}

		public int ExecuteReader(IDbCommand cmd, ReadRowDelegate RowReader, bool RequireLogging, params DbParam[] Parameters)
		{
			// The parameters are added to the caller's command, so passing the same command twice
			// adds them twice.
			SQLStatementHelper.AddParameters(cmd, Parameters);
			return ExecuteReader(cmd, CommandBehavior.Default, RowReader, RequireLogging);
		}
		/// <summary>
		/// Utför kommando mot databasen. Anslutningen används
		/// </summary>
		/// <param name="sql">
		/// kommandotext
		/// </param>
		/// <param name="RequireLogging">
		/// om True loggas anslutningen in omedelbart.
		/// </param>
		/// <returns>
		/// returnerar första värdet i resultatet.
		/// </returns>
		public object ExecuteScalar(string sql, bool RequireLogging, params DbParam[] Parameters)
		{
			if (RequireLogging) EnsureLogginIsRegistered();
			using (IDbCommand cmd = CreateNewCommand())
			{
				cmd.CommandText = sql;
				SQLStatementHelper.AddParameters(cmd, Parameters);
				return DbSqlFacade.ExecuteScalarWinApiTimer(cmd);
			}
		}
		internal object ExecuteScalar(IDbCommand cmd, bool RequireLogging)
		{
			if (RequireLogging) EnsureLogginIsRegistered();
			return DbSqlFacade.ExecuteScalarWinApiTimer(cmd);
		}
		/// <summary>
		/// Utför kommando mot databasen. Anslutningen används
		/// </summary>
		/// <param name="Sql">
		/// kommandotext
		/// </param>
		/// <param name="RequireLogging">
		/// om True loggas anslutningen in omedelbart.
		/// </param>
		/// <returns>
		/// Antal berörda poster.
		/// </returns>
		public int ExecSQL(string Sql, bool RequireLogging)
		{
			// The null goes in as the params array itself, so AddParameters receives a null array
			// rather than an empty one.
			return ExecSQL(Sql, RequireLogging, null);
		}

		
		/// <summary>
		/// Sammanställer resultatet av en sökning till datatabellen i argumentet
		/// </summary>
		/// <param name="sql">
		/// Text som utgör sökkommandot
		/// </param>
		/// <param name="name">
		/// Namn på tabellen. Inget namn sätts om null.
		/// </param>
		/// <param name="dt">
		/// tabell som fylls med resultatet
		/// </param>
		/// <param name="RequireLogging">
		/// om True loggas anslutningen in omedelbart.
		/// </param>
		public void Fill(string sql, string name, DataTable dt, CommandBehavior Behavior, bool RequireLogging)
		{
			if (RequireLogging) EnsureLogginIsRegistered();
			using (IDbCommand cmd = CreateNewCommand())
			{
				cmd.CommandText = sql;
				using (IDataReader oReader = DbSqlFacade.ExecuteReaderCommandBehavior(cmd, Behavior))
				{
					// A null name leaves the table's existing name unchanged; an empty string
					// replaces it.
					if (name != null) dt.TableName = name;
					dt.Load(oReader);
				}
			}
		}

		public void FillSchema(string sql, DataTable t, bool RequireLogging)
		{
			// SchemaOnly makes the reader return column metadata and no rows, so t gets columns
			// but stays empty.
			this.Fill(sql, null, t, CommandBehavior.SchemaOnly, RequireLogging);
		}
		/// <summary>
		/// Sammanställer resultatet av en sökning till datasetet i det andra argumentet
		/// </summary>
		/// <param name="sql">
		/// Text som utgör sökkommandot
		/// </param>
		/// <param name="name">
		/// Namnet på den skapade tabellen
		/// </param>
		/// <param name="dataset">
		/// Dataset som tabellen läggs till i
		/// </param>
		/// <param name="RequireLogging">
		/// om True loggas anslutningen in omedelbart.
		/// </param>
		public void Fill(string sql, string name, DataSet dataset, bool RequireLogging)
		{
			DataTable dt = new DataTable();
			// SingleResult loads only the first result set. SequentialAccess requires the columns
			// of each row to be read in order, which DataTable.Load does.
			Fill(sql, name, dt, CommandBehavior.SingleResult | CommandBehavior.SequentialAccess, RequireLogging);
			dataset.Tables.Add(dt);
		}

		/// <summary>
		/// Sammanställer resultatet av en sökning till datatabellen i argumentet
		/// </summary>
		/// <param name="sql">
		/// Text som utgör sökkommandot
		/// </param>
		/// <param name="dataTable">
		/// tabell som fylls med resultatet
		/// </param>
		/// <param name="RequireLogging">
		/// om True loggas anslutningen in omedelbart.
		/// </param>
		public void Fill(string sql, DataTable dataTable, bool RequireLogging, params DbParam[] Parameters)
		{
			if (RequireLogging) EnsureLogginIsRegistered();
			using (IDbCommand cmd = CreateNewCommand())
			{
				cmd.CommandText = sql;
				SQLStatementHelper.AddParameters(cmd, Parameters);
				using (IDataReader oReader = DbSqlFacade.ExecuteReaderCommandBehavior(cmd, CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
				{
					dataTable.Load(oReader);
				}
			}
		}


		public object ExecSQL(DbSqlStatement SqlStatement, bool RequireLogging)
		{
			if (RequireLogging) EnsureLogginIsRegistered();
			using (IDbCommand cmd = CreateNewCommand())
			{
				SqlStatement.SetupCommand(cmd);
				DbSqlFacade.ExecuteCommandNonQueryWinApiTimer(cmd);
				return SqlStatement.ReturnValue;
			}
		}
		internal int RunStoredProcedure(string sql, ref object[] parameterValues, bool RequireLogging)
		{
			if (RequireLogging) EnsureLogginIsRegistered();
			int result = 0;
			using IDbCommand spCmd = CreateNewCommand();
			//call sp for return values
			spCmd.CommandText = sql;
			spCmd.CommandType = CommandType.StoredProcedure;

			// DeriveParameters asks the server for the procedure's parameter list. In SqlClient a
			// return-value parameter comes first in that list.
			DbSqlFacade.GetProcedureParameters(spCmd);

			// dbKorrGU becomes 1 once the return-value parameter has been seen. It shifts later
			// indexes so that parameterValues[0] maps to the first real parameter. Example:
			// parameters @RETURN_VALUE, @a, @b give @a collection index 1 - 1 = 0.
			int dbKorrGU = 0;
			foreach (IDataParameter param in spCmd.Parameters)
			{
				if (param.Direction == ParameterDirection.ReturnValue)
					dbKorrGU = 1;
				else
				{
					int index = spCmd.Parameters.IndexOf(param.ParameterName) - dbKorrGU;
					// Parameters beyond the end of parameterValues keep their derived default, and
					// extra array entries are ignored.
					if ((index >= 0) && (index < parameterValues.Length))
						param.Value = parameterValues[index];
				}
			}

			DbSqlFacade.ExecuteCommandNonQueryWinApiTimer(spCmd);

			dbKorrGU = 0;
			foreach (IDataParameter param in spCmd.Parameters)
			{
				if (param.Direction == ParameterDirection.ReturnValue)
				{
					// The direct cast throws if the procedure returns no integer value.
					result = (int)param.Value;
					dbKorrGU = 1;
				}
				else
				{
					int index = spCmd.Parameters.IndexOf(param.ParameterName) - dbKorrGU;
					// Values are written back for every non-return parameter in range, input
					// parameters included, so the caller's array always reflects the parameters
					// after execution.
					if ((index >= 0) && (index < parameterValues.Length))
						parameterValues[index] = param.Value;
				}
			}

			return result;
		}

		internal void RunStoredProcedure(string sql, DbParam[] prms, bool RequireLogging)
		{
			if (RequireLogging) EnsureLogginIsRegistered();
			using IDbCommand spCmd = CreateNewCommand();
			//call sp for return values
			spCmd.CommandText = sql;
			spCmd.CommandType = CommandType.StoredProcedure;
			DbSqlFacade.GetProcedureParameters(spCmd);
			// Each name must match a derived parameter name exactly, including the @ prefix; a
			// name not in the list throws. prms must not be null.
			foreach (DbParam prm in prms)
				(spCmd.Parameters[prm.ParameterName] as IDbDataParameter).Value = prm.Value;
			DbSqlFacade.ExecuteCommandNonQueryWinApiTimer(spCmd);
		}


		/// <summary>
		/// Skapar upp ett nytt recordset med datafylld med den listan, som Sql beskriver, från databasen
		/// </summary>
		/// <remarks>
		/// Den mappning som fastställs av RecordFactory-objektet avkodar posterna till createta rec.
		/// </remarks>
		/// <param name="Sql">
		/// Söksträng som beskriver med select-sats vilka delar av innehållet i databasen som skall tillhöra det skapade dataobjektet
		/// </param>
		/// <param name="RecordFactory">
		/// Objekt som klarlägger hur mappningen av data skall göras och vilken typ av recordset som skall skapas
		/// </param>
		/// <param name="RequireLoggning">
		/// om True loggas anslutningen in omedelbart.
		/// </param>
		/// <returns>
		/// Ett recordset av korrekt typ och fyllt med data.
		/// </returns>
		public DbRecordset GetRecordset(string Sql, DbRecordFactory RecordFactory, bool RequireLoggning, params DbParam[] prms)
		{
			// Without a factory, the result is a plain DbRecordset built from the
			// DbCoreConnection.
			if (RecordFactory != null)
				return new DbRecordset(RecordFactory, new DbSqlQuery(Sql, prms), this, RequireLoggning);
			else
				return GetRecordset(Sql, RequireLoggning, prms);
		}

		
		
		/// <summary>
		/// Skapar upp ett nytt recordset med datafylld med den listan, som Sql beskriver, från databasen
		/// </summary>
		/// <remarks>
		/// Den mappning som fastställs av RecordFactory-objektet avkodar posterna till createta rec.
		/// </remarks>
		/// <param name="Sql">
		/// Söksträng som beskriver med select-sats vilka delar av innehållet i databasen som skall tillhöra det skapade dataobjektet
		/// </param>
		/// <param name="RecordFactory">
		/// Objekt som klarlägger hur mappningen av data skall göras och vilken typ av recordset som skall skapas
		/// </param>
		/// <param name="RequireLogging">
		/// om True loggas anslutningen in omedelbart.
		/// </param>
		/// <returns>
		/// Ett recordset av korrekt typ och fyllt med data.
		/// </returns>
		public DbRecordset GetRecordset(string Sql, DbRecordFactory RecordFactory, bool RequireLogging)
		{
			return GetRecordset(Sql, RecordFactory, RequireLogging, null);
		}

		/// <summary>
		/// Skapar upp ett nytt recordset med datafylld med den listan, som SqlStatement beskriver, från databasen
		/// </summary>
		/// <param name="SqlStatement">
		/// Sats som beskriver vilka delar av innehållet i databasen som skall tillhöra det skapade dataobjektet
		/// </param>
		/// <param name="RecordFactory">
		/// Objekt som klarlägger hur mappningen av data skall göras och vilken typ av recordset som skall skapas
		/// </param>
		public DbRecordset GetRecordset(DbSqlStatement SqlStatement, DbRecordFactory RecordFactory, bool RequireLogging)
		{
			if (RecordFactory != null)
				return new DbRecordset(RecordFactory, SqlStatement, this, RequireLogging);
			else
				return GetRecordset(SqlStatement, RequireLogging);
		}

		public DbRecordset GetRecordset(string Sql, bool RequireLogging, params DbParam[] prms)
		{
			return new DbRecordset(dataConnectionManager.DbCoreConnection, new DbSqlQuery(Sql, prms), this, RequireLogging);
		}

		/// <summary>
		/// Skapar upp ett nytt recordset med datafylld med den listan, som Sql beskriver, från databasen
		/// </summary>
		/// <param name="Sql">
		/// Söksträng som beskriver med select-sats vilka delar av innehållet i databasen som skall tillhöra det skapade dataobjektet
		/// </param>
		public DbRecordset GetRecordset(string Sql, bool RequireLogging)
		{
			return GetRecordset(Sql, RequireLogging, null);
		}

		public DbRecordset GetRecordset(DbSqlStatement SqlStatement, bool RequireLogging)
		{
			return new DbRecordset(dataConnectionManager.DbCoreConnection, SqlStatement, this, RequireLogging);
		}
		/// <summary>
		/// Skapar ett kommando med anslutningen och transaktionen i bakhuvudet
		/// </summary>
		/// <returns>
		/// Nytt dbcommand konfigurerat för den aktuella anslutningen och transaktionen/null
		/// </returns>
		public IDbCommand CreateNewCommand()
		{
			// connTransaction is null outside a transaction or after completion, so the command
			// then runs without one.
			return CreateCommand(DbConnection, connTransaction);
		}

		private IDbCommand CreateCommand(IDbConnection conn, IDbTransaction transaction)
		{
			IDbCommand cmd = conn.CreateCommand();
			cmd.Transaction = transaction;
			// Every command gets the manager's timeout, so no caller has to set it.
			cmd.CommandTimeout = this.dataConnectionManager.CommandTimeout;

			return cmd;
		}
		
		#region IDisposable Members

		void IDisposable.Dispose()
		{
			// Because Close is used, disposing a connection inside a transaction leaves it open.
			Close();
		}

		#endregion
	}
}
