namespace Cydemex.TalroZa.Server.DbCore
{
	public static class DbConsts
	{
		/// <summary>
		/// Matches the -1 that DbRecordSaver uses for no identity column.
		/// </summary>
		public const int NO_ID = -1;
	}
}
