using System;
using System.Linq;

namespace Cydemex.TalroZa.Server.DbCore
{
    #region SQL Query class

    /// <summary>
    /// Innehåller data för att definiera resultatet av en databasfrågan.
    /// </summary>
    public partial class DbSqlStatement
    {
        private string _sqlText;
        private string _tableName;

        /// <summary>
        /// SQL Query som ska representeras av denna klass 
        /// </summary>
        /// <param name="query">SQL Queryn som ska anropas</param>
        /// <param name="parameters">Parametrar för den SQL query som ska anropas</param>
        public DbSqlStatement(string query, DbParam[] parameters)
        {
            _sqlText = query;
            m_Params = parameters;            
           
        }
        
        ///<summary>
        ///SQL Sats som ska representeras av denna klass
        ///</summary>
        ///<param name="sqlStatement">SQL-satsen/queryn som ska anropas</param>
        public DbSqlStatement(string sqlStatement)
                                :this(sqlStatement,new DbParam[0])
        {
        }



        /// <summary>
        /// SQL Query i textform.
        /// </summary>
        public string SqlText
        {
            get
            {
                if (_sqlText == null)
                    throw new Exception("Den angivna SQL frågan kunde inte hittas.");
                else
                    return _sqlText;
            }
            set
            {
                _sqlText = value;
            }
        }

        /// <summary>
        /// Parametrar som ska skickas med förfrågningarna. I denna array skrivs samtliga parametrar för den angivna SQL-frågan.
        /// </summary>
        public DbParam[] Parameters
        {
            get
            {
                return m_Params;
            }
            set
            {
                m_Params = value;
            }
        }

        /// <summary>
        /// Ger möjlighet att kontrollera om SQL-Frågan ändrar data i den relaterade databasen
        /// </summary>
        public virtual bool IsModifyStatement
        {
            get
            {
                // When a ModifyStatementsWithoutLogging scope with enable=true is innermost on
                // this thread, every statement reports false here, so no INSERT, UPDATE or DELETE
                // is treated as modifying.
                if (!ModifyStatementsWithoutLogging.ModifyStatementsEnabled)
                {
                    // Only the first six characters after any leading blanks are compared, so one
                    // starting with WITH or MERGE is never classed as modifying.
                    string s = Tools.Misc.StringTools.Left(this.SqlText.TrimStart(), 6).ToUpper();

                    if ((s == "INSERT") || (s == "UPDATE") || (s == "DELETE"))
                        return true;
                }
                return false;
            }
        }

      
        /// <summary>
        /// Databastabell(namn) som tillhör SQL-satsen. Ev parenteser ska inkluderas. 
        /// </summary>
        public virtual string TableName
        {
            get
            {
                if (_tableName == null)
                {

                    // Only the keyword that the statement itself starts with, after any leading
                    // blanks, names the table.
                    string s = this.SqlText.ToUpper();
                    int iStart, iStop;
                    iStart = s.Length - s.TrimStart().Length;
                    if (s.IndexOf("UPDATE", iStart) == iStart)
                        iStart += 6;
                    else if (s.IndexOf("INSERT INTO", iStart) == iStart || s.IndexOf("DELETE FROM", iStart) == iStart)
                        iStart += 11;
                    else
                        iStart = -1;

                    if (iStart >= 0)
                    {
                        // Skips two characters past the keyword so the space right after it isn't
                        // taken as the end of the name, which ends at a space or "("; with neither
                        // the text runs to its end.
                        iStop = s.IndexOfAny(new char[] { ' ', '(' }, iStart + 2);
                        if (iStop < 0)
                            iStop = s.Length - 1;
                        // Keeps only letters, digits, brackets, dots, underscores and the '#' of a
                        // temp table, so quotes are dropped: "UPDATE [dbo].[T] SET" gives "[dbo].[T]".
                        this._tableName = (from x in this.SqlText.Substring(iStart + 1, iStop - iStart)
                                           where
                                       (char.IsLetterOrDigit(x) || x == '[' || x == ']' || x == '.' || x == '_' || x == '#')
                                           select x).SelectToString();
                    }
                    else
                        this._tableName = string.Empty;
                   
                }
               
                // The result is cached on first read, so changing SqlText afterwards does not
                // change TableName.
                return this._tableName;
            }
        }
    }

    #endregion

    public static class ExtensionMethodsDbSqlQueryString
    {
        /// <summary>
        /// Wraps the string as a statement with an empty parameter array.
        /// </summary>
        public static DbSqlStatement ToSqlStatement(this string expresion)
        {
            return new DbSqlStatement(expresion);
        }

        /// <summary>
        /// Joins the characters into one string.
        /// </summary>
        public static string SelectToString(this System.Collections.Generic.IEnumerable<char> characters)
        {
            return new string(characters.ToArray());
        }
    }

}
