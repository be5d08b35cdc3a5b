/*
 * Enumerations shared by the database layer: table versus view, join modes and column value types.
 */
using System.Data.Common;

namespace Cydemex.TalroZa.Server.DbCore
{
	public enum DbTableType { Table, View }
	public enum DbJoinTypeEnum {Default, IncludeAllSpecifiedColumns, JoinOnPrimary}
	public enum ColumnTypes { DbString, DbInteger, DbDouble, DbDateTime, DbBinary, DbObject, DbBoolean, DbByte };
}
