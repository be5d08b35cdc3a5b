/*
 * Describes a stored procedure and, on first request, reads its parameter list from the catalog
 * procedure sp_procedure_params_rowset. DbProcedureInfo holds the database, schema, name and group
 * number. Its Parameters getter opens a fresh connection, runs the query and turns each returned
 * row into a DbProcedureParameter. That class maps the row's numeric direction and data type codes
 * onto its own enum and ColumnTypes, and stores a null precision or scale as 0. The parameter
 * array is cached, so later reads do no database work.
 */
using System;
using System.Data;

using Cydemex.TalroZa.Tools;
using Cydemex.TalroZa.Server.Transactions;

namespace Cydemex.TalroZa.Server.DbCore
{
	public class DbProcedureParameter
	{
		public enum DbParameterDirection
		{
			Input,
			InputOutput,
			ReturnValue
		}

		private string _Name;
		private DbParameterDirection _Direction;
		private short _DataType;
		private ColumnTypes _ColumnType;
		private short _Precision;
		private short _Scale;

		public string Name
		{
			get
			{
				return _Name;
			}
		}

		public DbParameterDirection Direction
		{
			get
			{
				return _Direction;
			}
		}

		public short DataType
		{
			get
			{
				return _DataType;
			}
		}

		public ColumnTypes ColumnType
		{
			get
			{
				return _ColumnType;
			}
		}

		public short Precision
		{
			get
			{
				return _Precision;
			}
		}

		public short Scale
		{
			get
			{
				return _Scale;
			}
		}

		/// <summary>
		/// The row comes from a reader opened with SequentialAccess, so moving these column reads
		/// out of their current order can make them fail.
		/// </summary>
		public DbProcedureParameter(IDataRecord ParameterInfo)
		{
			_Name = ParameterInfo.GetString(ParameterInfo.GetOrdinal("PARAMETER_NAME"));

			// Only codes 2 and 4 are singled out; every other value, including an unexpected one,
			// becomes Input.
			switch (ParameterInfo.GetInt16(ParameterInfo.GetOrdinal("PARAMETER_TYPE")))
			{
				case 2:
					_Direction = DbParameterDirection.InputOutput;
					break;

				case 4:
					_Direction = DbParameterDirection.ReturnValue;
					break;

				default:
					_Direction = DbParameterDirection.Input;
					break;
			}

			_DataType = ParameterInfo.GetInt16(ParameterInfo.GetOrdinal("DATA_TYPE"));

			// Codes not listed here fall through to DbObject instead of failing.
			switch (_DataType)
			{
				case 2:		// Int16
				case 3:		// Int32
				case 17:	// Byte
					_ColumnType = ColumnTypes.DbInteger;
					break;

				case 11:	// Bit
					_ColumnType = ColumnTypes.DbBoolean;
					break;

				case 4:		// Single
				case 5:		// Double
				case 6:		// Currency
				case 131:	// Decimal
					_ColumnType = ColumnTypes.DbDouble;
					break;

				case 128:	// Binary
					_ColumnType = ColumnTypes.DbBinary;
					break;
		
				case 129:	// Char
				case 130:	// WChar
					_ColumnType = ColumnTypes.DbString;
					break;

				case 135:	// DateTime
					_ColumnType = ColumnTypes.DbDateTime;
					break;

				default:
					_ColumnType = ColumnTypes.DbObject;
					break;
			}

			// A null precision is stored as 0, and the scale below is handled the same way.
			int PrecisionIndex = ParameterInfo.GetOrdinal("NUMERIC_PRECISION");
			if (ParameterInfo.IsDBNull(PrecisionIndex))
				_Precision = 0;
			else
				_Precision = ParameterInfo.GetInt16(PrecisionIndex);

			int ScaleIndex = ParameterInfo.GetOrdinal("NUMERIC_SCALE");
			if (ParameterInfo.IsDBNull(ScaleIndex))
				_Scale = 0;
			else
				_Scale = ParameterInfo.GetInt16(ScaleIndex);
		}
	}

	public class DbProcedureInfo
	{
		private DbDatabase _Database;
		private string _Schema;
		private string _ProcedureName;
		private int _ProcedureNumber;
		private DbProcedureParameter[] _Parameters;

		public string Schema
		{
			get
			{
				return _Schema;
			}
		}

		public string ProcedureName
		{
			get
			{
				return _ProcedureName;
			}
		}

		public int ProcedureNumber
		{
			get
			{
				return _ProcedureNumber;
			}
		}

		/// <summary>
		/// Loaded on first read and then cached. The getter takes no lock, so two threads can both
		/// run the query, and each publishes a complete array.
		/// </summary>
		public DbProcedureParameter[] Parameters
		{
			get
			{
				if (_Parameters == null)
				{
					using (TransactionScope txs = new TransactionScope(TransactionScopeOption.Suppress))
					{
						using (IDbConnection conn = DataConnectionManager.ConstructConnection(_Database))
						{
							conn.Open();
							IDbCommand cmd = conn.CreateCommand();

							cmd.CommandText = "sp_procedure_params_rowset";
							cmd.CommandType = CommandType.StoredProcedure;

							cmd.AddParameter("@procedure_name", DbType.String, ProcedureName, 256);
							// _ProcedureNumber is the number the constructor parsed from the ';'
							// suffix.
							cmd.AddParameter("@group_number", DbType.Int32, _ProcedureNumber, -1);
							cmd.AddParameter("@procedure_schema", DbType.String, Schema, 256);

							using (IDataReader rd = cmd.ExecuteKeyInfo(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
							{
								System.Collections.Generic.List<DbProcedureParameter> Params = 
									new System.Collections.Generic.List<DbProcedureParameter>();

								while (rd.Read())
									Params.Add(new DbProcedureParameter(rd));

								// Filled before it is published, so another thread never sees empty slots.
								DbProcedureParameter[] parameters = new DbProcedureParameter[Params.Count];
								for (int i = 0; i < Params.Count; i++)
									parameters[i] = Params[i];
								_Parameters = parameters;
							}
						}
						// Complete is reached only when the read succeeded. An exception skips it
						// and leaves _Parameters null, so the next read retries.
						txs.Complete();
					}
				}
				return _Parameters;
			}
		}

		/// <summary>
		/// ProcedureName must contain ';' followed by an integer: "Orders;1" gives the name Orders
		/// and the number 1. A name without ';' makes s[1] throw, and a suffix that is not a number
		/// makes int.Parse throw.
		/// </summary>
		public DbProcedureInfo(DbDatabase Database, string Schema, string ProcedureName)
		{
			_Database = Database;
			_Schema = Schema;

			string[] s = ProcedureName.Split(';');

			_ProcedureName = s[0];
			_ProcedureNumber = int.Parse(s[1]);
		}
	}
}
