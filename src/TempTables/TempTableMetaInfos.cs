/*
 * Enumerations for temp tables: column data types, with unknown at zero, and six kinds of table
 * placement, each paired with a unique variant.
 */
using Cydemex.TalroZa.Server;
using Cydemex.TalroZa.Server.DbCore;
using Cydemex.TalroZa.Server.TempTables;

namespace Cydemex.TalroZa.Server.TempTables
{
	public enum TempTableDataTypes
	{
		dtUnknown = 0,
		dtVarchar = 1,
		dtChar = 2,
		dtInt = 3,
		dtSmallInt = 4,
		dtDecimal = 5,
		dtDateTime = 6
	}

	public enum TempTableEnum
	{
		legacyTableInDb = 0,
		legacyTableInDbUnique = 1,
		tableInTempDbPrivate = 2,
		tableInTempDbPrivateUnique = 3,
		legacyTableInTempDbGlobal = 4,
		legacyTableInTempDbGlobalUnique = 5
	}
}
