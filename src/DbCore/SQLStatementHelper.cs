/*
 * Builds SQL text fragments as strings and fills command parameters. Value lists come out either
 * as inline literals, quoted when needed, or as generated parameter names whose values go into a
 * DbParamCollection. The date helpers return a condition testing whether a row's from/to interval
 * overlaps a given range. AddParameters maps each DbParam's column type to a DbType and hands it
 * to DbSqlFacade.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Cydemex.TalroZa.Server.Common;
using Cydemex.TalroZa.Server.Common.Exceptions;

namespace Cydemex.TalroZa.Server.DbCore
{
	/// <summary>
	/// Summary description for Statementhelper.
	/// </summary>
	public static class SQLStatementHelper
	{
		#region " Static Helper Methods "

		#region  Helper delegate

		/// <summary>
		/// Picks the value to write for one item; returning null, or something whose text is empty,
		/// makes the item be skipped.
		/// </summary>
		public delegate Object AssignValuePredicate<T>(T item);

		#endregion

		#region " Comma Sperated Strings "

		/// <summary>
		/// Joins non-null, non-empty values with ", "; the first such value decides quoting for the
		/// whole list, and a later value that is not a number is quoted too, so a mix like 5 then
		/// "A1" gives "5, 'A1'".
		/// </summary>
		public static string CreateCommaSeperatedString<T>(IEnumerable collection, AssignValuePredicate<T> itemValuePredicate, bool removeDuplicates)
		{
			StringBuilder builder = new StringBuilder();
			//determine if we should quote the values as strings
			bool? quoteItems = null;
			// Created only when duplicates are removed; it holds the texts after quoting, so two
			// items count as duplicates when their written forms match.
			List<String> str = null;

			foreach (T item in collection)
			{
				object o = itemValuePredicate(item);
				if ((o != null) && !String.IsNullOrEmpty(o.ToString()))
				{
					//we have an object
					if (quoteItems == null)
					{
						//ok try to determine if it's a number
						quoteItems = (o is String) || !(uCommonFunctions.IsNumeric(o.ToString()));
					}
					// Embedded single quotes are doubled, so it's is written as 'it''s'.
					if (quoteItems.Value || !uCommonFunctions.IsNumeric(o.ToString()))
					{
						//ok - it's a string
						o = "'" +  o.ToString().Replace("'", "''") + "'";
					}
					if (removeDuplicates)
					{
						if (str == null) str = new List<String>();
						if (!str.Contains(o.ToString()))
						{
							str.Add(o.ToString());
							if (builder.Length > 0)
							{
								builder.Append(", ");
							}
							builder.Append(o);
						}
					}
					else
					{
						if (builder.Length > 0)
						{
							builder.Append(", ");
						}
						builder.Append(o);
					}
				}
			}
			// Gives an empty string when the collection is empty or every item was skipped.
			return builder.ToString();
		}

		public static string CreateCommaSeperatedString<T>(IEnumerable collection, AssignValuePredicate<T> itemValuePredicate)
		{
			return CreateCommaSeperatedString(collection, itemValuePredicate, false);
		}

		public static string CreateCommaSeperatedString<T>(IEnumerable collection, ColumnTypes dbParamType, ref DbParamCollection dbParams, AssignValuePredicate<T> itemValuePredicate, string parameterKeyPrefix)
		{

			StringBuilder sb = new StringBuilder();
			IEnumerator collectionEnumerator = collection.GetEnumerator();
			string paramNamePrefix = "@" + parameterKeyPrefix;
			// The counter also advances for skipped items, so names can have gaps; a separator is
			// only written after a written item.
			int counter = 0;

			while (collectionEnumerator.MoveNext())
			{
				object o = itemValuePredicate((T)(collectionEnumerator.Current));

				if ((o != null) && !String.IsNullOrEmpty(o.ToString()))
				{
					//valid item
					if (sb.Length > 0)
					{
						sb.Append(", ");
					}
					string paramName = (paramNamePrefix + "_" + counter);
					sb.Append(paramName);
					dbParams.Add(new DbParam(paramName, dbParamType, o));
				}

				//incrementera
				counter++;
			}

			// The limit is checked against the whole collection, including parameters added before
			// this call, and only after the new ones were added, so on failure dbParams already
			// holds them.
			if (dbParams.Count >= 500)
			{
				throw new CydemexServerException(String.Format("Max antal parametrar, {0}, för en sql fråga uppnådd. Frågan genererade {1} paramterar.", 500, dbParams.Count));
			}
			return sb.ToString();
		}
	#endregion


		#region " Sql Datum Intervall med stöd för NULL"
		/// <summary>
		/// The values go into the template as raw text, so fromDate and toDate must already be SQL
		/// expressions, parameter names or quoted literals. NULL ends become the fixed low and high
		/// literals, and the branches match when either range end lies inside the row's interval or
		/// one interval holds the other, ends included, so a row 1..5 matches a range 5..9.
		/// </summary>
		public static string CreateDateBetweenStatment(string fromColumn, string fromDate, string toColumn, string toDate, bool validateForIsNull)
		{
			string sqlTemplate;
			// With validateForIsNull, NULLIF also treats an empty string in either column as
			// missing.
			if (validateForIsNull)
				sqlTemplate = @"
					(
						(ISNULL(NULLIF({0}, ''), '1753-01-01') <= {1} AND ISNULL(NULLIF({2}, ''), '9999-12-31') >= {1})
						OR (ISNULL(NULLIF({0}, ''), '1753-01-01') <= {3} AND ISNULL(NULLIF({2}, ''), '9999-12-31') >= {3})
						OR (ISNULL(NULLIF({0}, ''), '1753-01-01') >= {1} AND ISNULL(NULLIF({2}, ''), '9999-12-31') <= {3})
						OR (ISNULL(NULLIF({0}, ''), '1753-01-01') <= {1} AND ISNULL(NULLIF({2}, ''), '9999-12-31') >= {3})
					)
				";
			else
				sqlTemplate = @"
					(
						(ISNULL({0}, '1753-01-01') <= {1} AND ISNULL({2}, '9999-12-31') >= {1})
						OR (ISNULL({0}, '1753-01-01') <= {3} AND ISNULL({2}, '9999-12-31') >= {3})
						OR (ISNULL({0}, '1753-01-01') >= {1} AND ISNULL({2}, '9999-12-31') <= {3})
						OR (ISNULL({0}, '1753-01-01') <= {1} AND ISNULL({2}, '9999-12-31') >= {3})
					)
				";

			return String.Format(sqlTemplate, new Object[] { 
				fromColumn, fromDate, 
				toColumn, toDate});
		}
		public static string CreateDateBetweenStatment(string fromColumn, string fromDate, string toColumn, string toDate)
		{
			return CreateDateBetweenStatment(fromColumn, fromDate, toColumn, toDate, false);
		}
		/// <summary>
		/// Same as CreateDateBetweenStatment except that the first branch needs the row's end to be
		/// strictly after the range start, so a row 1..5 no longer matches a range 5..9.
		/// </summary>
		public static string CreateHistorikDateBetweenStatment(string fromColumn, string fromDate, string toColumn, string toDate, bool validateForIsNull)
		{
			string sqlTemplate;
			if (validateForIsNull)
				sqlTemplate = @"
					(
						(ISNULL(NULLIF({0}, ''), '1753-01-01') <= {1} AND ISNULL(NULLIF({2}, ''), '9999-12-31') > {1})
						OR (ISNULL(NULLIF({0}, ''), '1753-01-01') <= {3} AND ISNULL(NULLIF({2}, ''), '9999-12-31') >= {3})
						OR (ISNULL(NULLIF({0}, ''), '1753-01-01') >= {1} AND ISNULL(NULLIF({2}, ''), '9999-12-31') <= {3})
						OR (ISNULL(NULLIF({0}, ''), '1753-01-01') <= {1} AND ISNULL(NULLIF({2}, ''), '9999-12-31') >= {3})
					)
				";
			else
				sqlTemplate = @"
					(
						(ISNULL({0}, '1753-01-01') <= {1} AND ISNULL({2}, '9999-12-31') > {1})
						OR (ISNULL({0}, '1753-01-01') <= {3} AND ISNULL({2}, '9999-12-31') >= {3})
						OR (ISNULL({0}, '1753-01-01') >= {1} AND ISNULL({2}, '9999-12-31') <= {3})
						OR (ISNULL({0}, '1753-01-01') <= {1} AND ISNULL({2}, '9999-12-31') >= {3})
					)
				";

			return String.Format(sqlTemplate, new Object[] { 
				fromColumn, fromDate, 
				toColumn, toDate});
		}
		public static string CreateHistorikDateBetweenStatment(string fromColumn, string fromDate, string toColumn, string toDate)
		{
			return CreateHistorikDateBetweenStatment(fromColumn, fromDate, toColumn, toDate, false);
		}
		#endregion

		#region " Db Command helpers "
		public static Object CheckDbNull(bool isnull, Object value)
		{
			if (isnull) return DBNull.Value;
			return value;
		}
		/// <summary>
		/// A null array adds nothing; parameters are added in array order. Only strings pass their
		/// Length on; every other type passes -1, and any column type not listed goes in as
		/// DbType.Object.
		/// </summary>
		public static void AddParameters(IDbCommand cmd, DbParam[] prms)
		{
			if (prms != null)
			{
				for (int i = 0; i < prms.Length; i++)
				{
					DbParam p = prms[i];
					switch (p.ColumnType)
					{
						case ColumnTypes.DbString:
							DbSqlFacade.AddParameter(cmd, p.ParameterName, DbType.AnsiString, p.Value, p.Length);
							break;
						case ColumnTypes.DbInteger:
							DbSqlFacade.AddParameter(cmd, p.ParameterName, DbType.Int32, p.Value, -1);
							break;
						case ColumnTypes.DbDouble:
							DbSqlFacade.AddParameter(cmd, p.ParameterName, DbType.Double, p.Value, -1);
							break;
						case ColumnTypes.DbDateTime:
							DbSqlFacade.AddParameter(cmd, p.ParameterName, DbType.DateTime, p.Value, -1);
							break;
						case ColumnTypes.DbBinary:
							DbSqlFacade.AddParameter(cmd, p.ParameterName, DbType.Binary, p.Value, -1);
							break;
						case ColumnTypes.DbBoolean:
							DbSqlFacade.AddParameter(cmd, p.ParameterName, DbType.Boolean, p.Value, -1);
							break;
						default:
							DbSqlFacade.AddParameter(cmd, p.ParameterName, DbType.Object, p.Value, -1);
							break;
					}
				}
			}
		}
		#endregion
		#endregion
	}
}
