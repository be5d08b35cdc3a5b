/*
 * Declares a VARCHAR temp-table column of the given length with zero precision and scale; the
 * two-argument constructor makes it nullable.
 */
namespace Cydemex.TalroZa.Server.TempTables
{
	/// <summary>
	/// Temporary VarChar Column
	/// </summary>
	public class TempTableColumnVarChar:TempDataColumnBase
	{
		public TempTableColumnVarChar(string columnName, int maxLength, bool allowDBNull):base(columnName, TempTableDataTypes.dtVarchar, maxLength, 0, 0, allowDBNull)
		{
		}

		public TempTableColumnVarChar(string columnName, int maxLength):this(columnName, maxLength,true)
		{
		}
	}
}
