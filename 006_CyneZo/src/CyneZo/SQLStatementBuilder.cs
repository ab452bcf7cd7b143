/*
 * Builds SQL statement text for SELECT, DELETE, UPDATE and INSERT by piling up clause strings in
 * private fields, which ToString or GetSQL joins into the result. A caller first picks the kind of
 * statement with SelectAll, Select or one of the Start_* methods, then adds conditions, SET items,
 * insert fields and sort keys in any order. Conditions gather in _where through AndToWhere_Simple
 * or OrToWhere_Simple, and nothing ever clears them, so each statement needs a fresh builder.
 * Values are put straight into the text as literals, quoted through SurroundSingleQuote or
 * formatted by FormatDate, and no parameters are used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MqUtilsNET;

namespace CyneZo
{
	public class SQLStatementBuilder
	{
		/// <summary>
		/// Condition text with no WHERE keyword; the Where property adds the keyword when this is
		/// not empty.
		/// </summary>
		private string _where;
		/// <summary>
		/// Sort list made by Sort, held without the ORDER BY keyword, which ToString adds.
		/// </summary>
		private string _orderBy;
		/// <summary>
		/// Holds the " FROM " keyword together with the table, so ToString can append it directly
		/// after a newline.
		/// </summary>
		private string _from;
		private string _select;
		private string _set;
		/// <summary>
		/// Head of a DELETE, UPDATE or INSERT statement; FinishInsert also appends the insert lists
		/// here.
		/// </summary>
		private string _sqlStatement;
		private string _insertFields;
		private string _insertValues;
        /// <summary>
        /// Picks which fields ToString joins; it stays Select until a Start_* method is called.
        /// </summary>
        private SQLStatement.StatementType _statementType = SQLStatement.StatementType.Select;

		public void SelectAll(string table)
		{
			_statementType = SQLStatement.StatementType.Select;

            _select = "SELECT  * ";
			
			_from = " FROM "+MqCenUtils.BracketString(table);
		}

        public void Select(string field, string table)
        {
            Select(field, table, 0);
        }

		public void Select(string field, string table, int top)
		{
			string[] fields = new[] {field};
            Select(fields, table, top);
		}

		public void Select(string[] fields, string mainDataTable)
		{
			Select(fields,mainDataTable,0);
		}

		/// <summary>
		/// A top of zero or less adds no TOP clause, so the two-argument overloads mean no row
		/// limit; an empty fields array leaves the select list blank.
		/// </summary>
		public void Select(string[] fields, string table, int top)
		{
			_statementType = SQLStatement.StatementType.Select;
			var sbSelect = new StringBuilder();
			sbSelect.Append("SELECT ");
			if (top > 0)
			{
                sbSelect.Append(" TOP " + top + " ");
			}
			// The counter finds the last field so that no comma follows it; for example {"A","B"}
			// gives "SELECT A, B" after each name passes through BracketString.
			var count = fields.Count();
			var ix = 0;
			foreach (var field in fields)
			{
				ix++;
				if (ix == count)
				{
					sbSelect.Append(MqCenUtils.BracketString(field));
				}
				else
				{
					sbSelect.Append(MqCenUtils.BracketString(field) + ", ");
				}
			}

		    _select = sbSelect.ToString();
			_from = " FROM " + MqCenUtils.BracketString(table);
		}

		/// <summary>
		/// An empty list adds nothing. Values that parse as a decimal with invariant culture and
		/// only a sign and a point allowed are written bare, and the rest are quoted with inner
		/// quotes doubled: "12", "-3.5" and "O'Brien" give IN ( 12,-3.5,'O''Brien'). "1,000" and "
		/// 12" fail the parse and are quoted.
		/// </summary>
		public void AddINCondition(string field, List<string> values)
		{
			if (values.Count > 0)
			{
				var inCondition = MqCenUtils.BracketString(field) + " IN ( ";
				for (var i = 0; i < values.Count; i++)
				{
					var value = values[i];
					if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _))
					{
						value = value.Replace("'", "''").SurroundSingleQuote();
					}
					if (i == values.Count - 1)
					{
						inCondition = inCondition + value;
					}
					else {
						inCondition = inCondition + value + ",";
					}
				}
				inCondition = inCondition + ")";
				
                AndToWhere_Simple(inCondition);
			}
		}

		/// <summary>
		/// Every value goes through SurroundSingleQuote with no numeric check, so numbers are
		/// quoted as well; an empty list adds nothing.
		/// </summary>
		public void AddNotINCondition(string field, IList<string> values)
		{
			if (values.Count > 0)
			{
                var inCondition = MqCenUtils.BracketString(field) + " NOT IN ( ";
                for (var i = 0; i < values.Count; i++)
				{
				    var value = values[i];
				    inCondition += value.SurroundSingleQuote();
					if (i != values.Count-1)
					{
						inCondition = inCondition + ",";
					}
				}
				inCondition = inCondition + ")";
				
                AndToWhere_Simple(inCondition);
			}
		}

		public void AddCondition_IsNull(string field)
		{
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " IS NULL ");
		}

        public void AddCondition_IsNull(DeclaredDtsField field)
        {
            AddCondition_IsNull(field.Name);
        }

        public void AddCondition_IsNotNull(string field)
        {
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " IS NOT NULL ");
        }

        public void AddCondition_IsNotNull(DeclaredDtsField field)
        {
            AddCondition_IsNotNull(field.Name);
        }

		/// <summary>
		/// Joining the builder to a string calls its ToString, so the whole sub-statement goes
		/// inside the parentheses, newlines and its own WHERE included; a null builder adds
		/// nothing.
		/// </summary>
		public void AddINCondition(string field, SQLStatementBuilder subQuery)
		{
			if (subQuery != null)
			{
                var inCondition = MqCenUtils.BracketString(field) + " IN ( " + subQuery + ")";
				
                AndToWhere_Simple(inCondition);
			}
		}

		/// <summary>
		/// With addWildcards, "abc" becomes '%abc%' and matches the text anywhere; without it the
		/// value is used as given, including any wildcards the caller put in.
		/// </summary>
		public void AddLikeCondition(string field, string value, bool addWildcards)
		{
			if (addWildcards)
			{
				value = "%" + value + "%";
			}

            AndToWhere_Simple(MqCenUtils.BracketString(field) + " Like " + value.SurroundSingleQuote());
		}

		public void AddNotLikeCondition(string field, string value, bool addWildcards)
		{
			if (addWildcards)
			{
				value = "%" + value + "%";
			}

            AndToWhere_Simple(MqCenUtils.BracketString(field) + " NOT Like " + value.SurroundSingleQuote());
		}

        public void AddEqualCondition(string field, string value)
        {
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " = " + value.SurroundSingleQuote());
        }

        public void AddEqualCondition(string field, DateTime value)
        {
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " = " + FormatDate(value));
        }

        public void AddEqualCondition(string field, int value)
        {
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " = " + value);
        }

		public void AddEqualConditionOR(string field, int value)
		{
			OrToWhere_Simple(MqCenUtils.BracketString(field) + " = " + value);
		}

		public void AddNotEqualConditionOR(string field, int value)
		{
			OrToWhere_Simple(MqCenUtils.BracketString(field) + " <> " + value);
		}

		public void AddNotEqualConditionOR(string field, string value)
		{
			AddNotEqualConditionOR_Special(MqCenUtils.BracketString(field), value.SurroundSingleQuote());
		}

		/// <summary>
		/// Field and value are used exactly as given, with no bracketing or quoting, so the caller
		/// has to supply both in SQL form; the string overload above does this for it.
		/// </summary>
		public void AddNotEqualConditionOR_Special(string field, string value)
		{
            OrToWhere_Simple(field + " <> " + value);
		}

        public void AddEqualCondition(DeclaredDtsField field, string value)
        {
            AddEqualCondition(field.Name, value);
        }

        public void AddEqualCondition(DeclaredDtsField field, int value)
        {
            AddEqualCondition(field.Name, value);
        }

        public void AddNotEqualCondition(string field, int value)
        {
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " <> " + value);
        }

        public void AddNotEqualCondition(string field, string value)
        {
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " <> " + value.SurroundSingleQuote());
        }

		public void AddLTCondition(string field, DateTime value)
        {
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " < " + FormatDate(value));
        }

		public void AddLTECondition(string field, DateTime value)
        {
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " <= " + FormatDate(value));
        }

		public void AddLTECondition(DeclaredDtsField field, DateTime value)
        {
            AddLTECondition(field.Name, value);
        }

		public void AddGTCondition(string field, int value)
        {
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " > " + value);
        }

		public void AddGTCondition(string field, DateTime value)
        {
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " > " + FormatDate(value));
        }

		public void AddGTECondition(string field, int value)
		{
			AndToWhere_Simple(MqCenUtils.BracketString(field) + " >= " + value);
		}

		public void AddGTECondition(string field, DateTime value)
        {
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " >= " + FormatDate(value));
        }

		public void AddLTCondition(string field, int value)
        {
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " < " + value);
        }

		public void AddLTECondition(string field, int value)
        {
            AndToWhere_Simple(MqCenUtils.BracketString(field) + " <= " + value);
        }

        /// <summary>
        /// The first condition goes in bare and later ones are joined with AND, so the result stays
        /// valid whatever order the Add* methods are called in.
        /// </summary>
        private void AndToWhere_Simple(string appendToWhere)
		{
            if (!string.IsNullOrEmpty(_where))
            {
			    _where += " AND ";
            }
			_where += appendToWhere;
		}

		/// <summary>
		/// Only the new term gets parentheses. After an AND condition, adding an OR gives "a AND b
		/// OR (c)", which SQL evaluates as (a AND b) OR c.
		/// </summary>
		private void OrToWhere_Simple(string appendToWhere)
		{
            if (!string.IsNullOrEmpty(_where))
            {
                _where += " OR ";
            }
			_where +=  "(" + appendToWhere + ")";
		}

		/// <summary>
		/// Opens the clause with " SET " on the first item and adds a comma before each later one;
		/// the same pattern opens the insert field and value lists below.
		/// </summary>
		private void PrepareSetClause()
		{
			if (!string.IsNullOrEmpty(_set))
			{
				_set += ", ";
		    }
		    else {
			
				_set = " SET ";
		    }
		}

		private void PrepareInsertFieldClause()
		{
			if (!string.IsNullOrEmpty(_insertFields))
			{
				_insertFields +=  ", ";
		    }
		    else {
			
				_insertFields = " ( ";
		    }
		}

		private void PrepareInsertValuesClause()
		{
		    if (!string.IsNullOrEmpty(_insertValues))
		    {
			    _insertValues +=  ", ";
		    }
		    else {
				_insertValues = " VALUES ( ";
		    }
		}

		public void Start_Delete(string table)
		{
			_statementType = SQLStatement.StatementType.Delete;

			_sqlStatement = "DELETE  FROM  " + MqCenUtils.BracketString(table);
		}

		public void Start_Update(string table)
		{
			_statementType = SQLStatement.StatementType.Update;

			_sqlStatement = "UPDATE  " + MqCenUtils.BracketString(table);
		}

		public void Start_Insert(string table)
		{
			_statementType = SQLStatement.StatementType.Insert;

			// Any fields and values are added only when FinishInsert runs, so it must be called
			// once, after the last AddInsertField and before ToString.
			_sqlStatement = "INSERT  " + MqCenUtils.BracketString(table);
		}

		/// <summary>
		/// Each overload calls both Prepare methods, so the field list and the value list grow in
		/// step and their positions match.
		/// </summary>
		public void AddInsertField(string field, int value)
		{
			PrepareInsertFieldClause();
			_insertFields = _insertFields + MqCenUtils.BracketString(field);

			PrepareInsertValuesClause();

			_insertValues = _insertValues + value;
		}

		public void AddInsertField(string field, string value)
		{
		    // A null value adds neither the field nor a value, so the column is left out of the
		    // INSERT rather than set to NULL.
		    if (value != null)
		    {
			    PrepareInsertFieldClause();
			    _insertFields = _insertFields + MqCenUtils.BracketString(field);

			    PrepareInsertValuesClause();

			    _insertValues = _insertValues + value.SurroundSingleQuote();
		    }
		}

		public void AddInsertField(string field, bool value)
		{
			var iVal = 0;
			if (value)
			{
				iVal = 1;
			}
			PrepareInsertFieldClause();
			
            _insertFields = _insertFields + MqCenUtils.BracketString(field);

			PrepareInsertValuesClause();

			_insertValues = _insertValues + iVal;
		}

		public void FinishInsert()
		{
			// Closes both lists. For example, fields A set to 1 and B set to true give "INSERT  T
			// ( A, B)  VALUES ( 1, 1) ", with names as BracketString writes them.
			_sqlStatement = _sqlStatement + _insertFields + ") " + _insertValues + ") ";
		}

		public void AddUpdateSet(string field, string value)
		{
		    // A null string skips the column; the one-argument AddUpdateSet is what writes an
		    // explicit NULL.
		    if (value != null)
		    {
			    PrepareSetClause();
			
                _set = _set + MqCenUtils.BracketString(field) + " = " + value.SurroundSingleQuote();
		    }
		}

		public void AddUpdateSet(string field, int value)
		{
			PrepareSetClause();
			
			_set = _set + MqCenUtils.BracketString(field) + " = " + value;
		}

		public void AddUpdateSet(string field, DateTime value)
		{
		    PrepareSetClause();

		    var date = FormatDate(value);
			_set = _set + MqCenUtils.BracketString(field) + " = " + date;
		}

		/// <summary>
		/// Booleans are stored as 1 or 0 through the int overload.
		/// </summary>
		public void AddUpdateSet(string field, bool value)
		{
			int val = 0;
			if (value)
			{
				val = 1;
			}
			
            AddUpdateSet(field, val);
		}

        /// <summary>
        /// Seconds are the finest unit kept, so fractions of a second are dropped, and the text is
        /// wrapped in the ODBC timestamp escape {ts '...'}.
        /// </summary>
        private string FormatDate(DateTime value)
        {
            var dateFormat = "yyyy-MM-dd HH:mm:ss";
            var sVal = value.ToString(dateFormat, CultureInfo.InvariantCulture);
            return "{ts '%1' }".Replace("%1", sVal);
        }

		public void AddUpdateSet(string field)
		{
			PrepareSetClause();
			
			_set = _set + MqCenUtils.BracketString(field) + " = NULL";
		}

		/// <summary>
		/// A Select uses _select and _from and ignores _sqlStatement; Delete, Update and Insert
		/// start from _sqlStatement. The Where text, an empty string when there are no conditions,
		/// always follows a newline.
		/// </summary>
		public override string ToString()
		{
		    var sLine = _sqlStatement;
			if (_statementType == SQLStatement.StatementType.Select)
			{
				sLine = _select + "\n" + _from;
			}
			if (_statementType == SQLStatement.StatementType.Update && !string.IsNullOrEmpty(_set))
			{
				sLine = sLine + "\n" + _set;
			}

			sLine = sLine + "\n" + Where;

			if (!string.IsNullOrEmpty(_orderBy))
			{
				sLine = sLine + "\n" +"ORDER BY " + _orderBy;
			}

			return sLine;
		}

		/// <summary>
		/// The result is always created as a Select and receives only the select, from, where and
		/// order parts; SET items, insert lists and _sqlStatement are not carried over.
		/// </summary>
		public SQLStatement GetSQL()
		{
			var statement = new SQLStatement(SQLStatement.StatementType.Select);

			statement.Select = _select;
			statement.From = _from;
			statement.Where = Where;

			statement.OrderBy = _orderBy;

			return statement;
		}

		public string Where
		{
		    get {
			    var sWhere = "";
			    if (!string.IsNullOrEmpty(_where))
			    {
				    sWhere = "WHERE " + _where;
			    }
			    return sWhere;
		    }
		}

		/// <summary>
		/// Holds the raw condition text with no WHERE keyword; it is null when no condition was
		/// added.
		/// </summary>
		public string WhereCondition
		{
			get { return _where; }
		}

		/// <summary>
		/// A leading "WHERE", found case-insensitively at index 0 to 4, is cut out first: "WHERE
		/// a=1" becomes " a=1". The existing conditions and the new ones are then kept as separate
		/// parenthesised groups joined by AND.
		/// </summary>
		public void AndToAllWhere(string whereToAppend)
		{
			if (!string.IsNullOrEmpty(whereToAppend))
			{
				var sWhere = " WHERE ".Trim();
				var idxFound = whereToAppend.IndexOf(sWhere, StringComparison.OrdinalIgnoreCase);
				if ((idxFound >= 0) && (idxFound < 5))
				{
					whereToAppend = whereToAppend.Remove(idxFound, sWhere.Length);
                }
                if (string.IsNullOrEmpty(_where))
                {
                    _where = whereToAppend.AddParentheses();
                }
                else {
                    _where = _where.AddParentheses() + " AND (" + whereToAppend + ") ";
				}
			}
		}

		/// <summary>
		/// The first key starts with a space and later keys are joined by ", "; only Descending
		/// adds " DESC ". Sort("A") followed by Sort("B", Descending) gives " A, B DESC ".
		/// </summary>
		public void Sort(string field, OrderDirection direction)
		{
			var sDir = "";
		    if (direction == OrderDirection.Descending)
		    {
			    sDir = " DESC ";
		    }

		    if (!string.IsNullOrEmpty(_orderBy))
		    {
			    _orderBy +=  ", ";
		    }
		    else {
				_orderBy = " ";
		    }

		    _orderBy = _orderBy + MqCenUtils.BracketString(field) + sDir;
		}

		public void Sort(string field)
		{
			Sort(field, OrderDirection.Ascending);
		}
	}
}
