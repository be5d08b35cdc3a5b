/*
 * Declares the row-reader callback and the contract for paged loading: a provider is initialised
 * with a page size and the query parts, then builds page, total-count and, where supported,
 * key-lookup queries.
 */
namespace Cydemex.TalroZa.Server.DbCore
{
	public delegate void ReadRowDelegate(System.Data.IDataReader ReaderWithRowData);
	public enum OBEnum { adcAsc, adcDesc }
	
	public interface IPageingProvider
	{
		void InitializeProvider(DbRecordFactory RecordFactory, int PageSize, string LoadedColumnList, string LoadedColumnListNotComplete, DbJoinTypeEnum joinType, string TableJoin, string PrimaryKey, string WhereSQL, string OrderBySQL, DbParam[] Params);
		DbSqlQuery GeneratePageingSQL(int PageNumber);
		int PageSize
		{ get; }
		DbSqlQuery GetTotalCountQuery();
		DbSqlQuery GetIndexFindQuery(object[] key);
		bool SupportsDirectIndexFinding{ get; }

	}
}
