namespace Cydemex.TalroZa.Server.DbCore
{
	public static class DbConsts
	{
		/// <summary>
		/// The identity column index that stands for no identity column.
		/// </summary>
		public const int NO_ID = -1;
	}
}
