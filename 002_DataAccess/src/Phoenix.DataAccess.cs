/*
 * Builds SQL text from lambda expressions and entity objects and runs it through a shared Database
 * object. Model is the entry point: Execute connects, can turn on a transaction, runs the caller's
 * action, commits and disposes. Each query call on Model makes a fresh EntityModel that shares
 * Model's Database. EntityModel collects FROM, JOIN and WHERE fragments in call order, plus
 * separate DISTINCT, TOP, COUNT and ORDER BY state, and BuildQuery joins them into one SELECT when
 * Select or ToString runs. SQLHelper writes an object's non-null property values into INSERT or
 * UPDATE text as inline literals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Data;
using System.Reflection;
using System.Linq.Expressions;
using Phoenix.ReflectionExtensions;

namespace Phoenix.DataAccess
{
    /// <summary>
    /// Its constructor is internal, so code outside this assembly gets an instance only through
    /// Execute.
    /// </summary>
    public class Model : IDisposable
    {
        /// <summary>
        /// Read whenever the Database property builds a new Database, including after the old one
        /// closes.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// If action throws, Commit is skipped and the using block still disposes the Database.
        /// </summary>
        public static void Execute(Action<Model> action, string connectionString, bool useTransaction = false)
        {
            using (var db = new Model())
            {
                // Connect must come first: it sets the connection string that the lazy Database
                // property needs before it builds its instance.
                db.Connect(connectionString);
                db.Database.UseTransaction = useTransaction;
                action(db);
                // Called whether or not useTransaction was set.
                db.Database.Commit();
            }
        }

        internal Model()
        {
        }

        private Database _database;
        /// <summary>
        /// Built lazily. If the current instance reports IsClosed, a new Database replaces it
        /// rather than being reopened, and only the UseTransaction flag is carried over.
        /// </summary>
        internal Database Database
        {
            get
            {
                if (_database == null)
                    _database = new Database(_connectionString);

                //If connection is closed Rebuild connection
                if (_database != null && _database.IsClosed)
                    _database = new Database(_connectionString, _database.UseTransaction);

                return _database;
            }
        }

        internal void Connect(string connectionString)
        {
            _connectionString = connectionString;
            // Reading Database here builds the instance with the string just set. If Database was
            // read before Connect, that earlier instance keeps its old connection string until it
            // closes.
            Database.BuildTableSchema();
        }

        public EntityModel From(Expression<Func<dynamic, string>> expression)
        {
            // Each call gets its own EntityModel, so builders started from one Model share a
            // connection but not query state.
            return new EntityModel { Database = this.Database }.From(expression);
        }

        public EntityModel From<TEntity>(string alias) where TEntity : class
        {
            return new EntityModel { Database = this.Database }.From<TEntity>(alias);
        }

        public IEnumerable<IEnumerable<dynamic>> ExecuteSP(string procName, params dynamic[] @params)
        {
            // The reader is turned into nested sequences of dynamic rows by BuildDynamicList.
            return Database.BuildDynamicList(Database.ExecuteSP(procName, @params));
        }

        public IEnumerable<IEnumerable<dynamic>> ExecuteSP(string procName, Dictionary<string, dynamic> @params)
        {
            return Database.BuildDynamicList(Database.ExecuteSP(procName, @params));
        }

        public IEnumerable<IEnumerable<dynamic>> Query(string query, object value)
        {
            return Database.BuildDynamicList(Database.Execute(query, value));
        }

        public IEnumerable<IEnumerable<dynamic>> Query(string query, Dictionary<string, dynamic> @params)
        {
            return Database.BuildDynamicList(Database.Execute(query, @params));
        }

        public IEnumerable<IEnumerable<dynamic>> Query(string query)
        {
            return Database.BuildDynamicList(Database.Execute(query));
        }

        public int Insert(string table, object value, bool includeID = false)
        {
            // Returns the new identity only when includeID is true; otherwise it returns 0.
            return new EntityModel { Database = this.Database }.Insert(table, value, includeID);
        }

        public int Delete<T>(Expression<Func<dynamic, string>> expression, Expression<Func<T, bool>> predicate)
        {
            // The expression's lambda parameter name becomes the SQL alias, and its body gives the
            // table name.
            return new EntityModel { Database = this.Database }.Delete(expression, predicate);
        }

        public int Update<T>(Expression<Func<dynamic, string>> expression, Expression<Func<T, bool>> predicate, object updateValue)
        {
            return new EntityModel { Database = this.Database }.Update(expression, predicate, updateValue);
        }

        /// <summary>
        /// Dispose of Database context
        /// </summary>
        public void Dispose()
        {
            // This goes through the Database property, so a null or closed instance is first
            // replaced by a new one, which is then disposed.
            Database.Dispose();
        }
    }

    /// <summary>
    /// Values are written into the SQL as escaped literals, not as command parameters.
    /// </summary>
    public static class SQLHelper
    {
        public static string GenerateInsertScript<TEntity>(string tableName, TEntity entity, bool includeID = false) where TEntity : class
        {
            // Properties come from the runtime type of entity, not from TEntity, so an object
            // passed as object still yields its own properties.
            var properties = entity.GetType().GetPropertiesEx();

            var values = new List<string>();
            var columns = new List<string>();

            foreach (PropertyInfo prop in properties)
            {
                object value = prop.GetValueEx(entity);

                // Null properties are left out, so their columns do not appear in the statement at
                // all.
                if (value == null)
                    continue;

                // The type is captured before the conversions below, so quoting is decided by the
                // original type. A bool turned into "1" stays unquoted, and an enum is written as
                // its unquoted number.
                Type type = value.GetType();
                
                if (type == typeof(bool))
                    value = ((bool) value) ? "1" : "0";
                else if (type.IsEnum)
                    value = Convert.ChangeType(value, Enum.GetUnderlyingType(type));
                else if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
                    value = ((IFormattable)value).ToString(type == typeof(DateTime) ? "yyyy-MM-ddTHH:mm:ss.fff" : "yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
                
                // Numbers, bools and enums are written bare; dates, time spans, chars, strings and
                // Guids are wrapped in single quotes.
                bool requiresQuote = new Type[] { typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(char), typeof(string), typeof(Guid) }.Contains(type);

                columns.Add(string.Format("[{0}]", prop.Name));
                // The invariant culture keeps decimal points as "." and doubling single quotes
                // escapes them. For example, Name "O'Neil" and Age 30 become 'O''Neil' and 30.
                values.Add(string.Format("{0}{1}{0}", requiresQuote ? "'" : "", Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''")));
            }

            // With includeID, the identity query runs in the same batch, so the returned reader
            // holds one row with an IDENTITY column.
            string query = string.Format("INSERT INTO {0}({1}) VALUES({2});{3}"
                , tableName, string.Join(",", columns.ToArray()), string.Join(",", values.ToArray())
                , includeID ? "SELECT CONVERT(int, SCOPE_IDENTITY()) AS [IDENTITY]" : string.Empty);

            return query;
        }

        /// <summary>
        /// Writes only the SET part; for example, alias u with Age 3 on table Users gives "UPDATE u
        /// SET [Age] = 3 FROM Users u". Update then appends the WHERE.
        /// </summary>
        public static string GenerateUpdateScript<TEntity>(string tableName, string alias, TEntity entity) where TEntity : class
        {
            var properties = entity.GetType().GetPropertiesEx();

            var values = new List<string>();

            foreach (PropertyInfo prop in properties)
            {
                if (!prop.CanRead)
                    continue;

                object value = prop.GetValueEx(entity);

                if (value == null)
                    continue;

                Type type = value.GetType();

                if (type == typeof(bool))
                    value = ((bool)value) ? "1" : "0";
                else if (type.IsEnum)
                    value = Convert.ChangeType(value, Enum.GetUnderlyingType(type));
                else if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
                    value = ((IFormattable)value).ToString(type == typeof(DateTime) ? "yyyy-MM-ddTHH:mm:ss.fff" : "yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture);

                bool requiresQuote = new Type[] { typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(char), typeof(string), typeof(Guid) }.Contains(type);

                values.Add(string.Format("[{0}] = {1}{2}{1}", prop.Name, requiresQuote ? "'" : "", Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''")));
            }

            // The alias form "UPDATE alias ... FROM table alias" lets the appended WHERE use the
            // same alias as the lambda.
            string query = string.Format("UPDATE {0} SET {1} FROM {2} {0}", alias, string.Join(",", values.ToArray()), tableName);

            return query;
        }
    }

    public class EntityModel
    {
        #region <-- Properties -->

        private string _distinctExpression;
        
        private string _countExpression;

        private string _topExpression;

        /// <summary>
        /// Holds fragments in the order the builder methods were called. BuildQuery joins them with
        /// newlines, so From has to be called before Join or Where.
        /// </summary>
        public List<string> _queryList;

        public Database Database { get; internal set; }

        /// <summary>
        /// Keyed by column text; ordering the same column again replaces its direction instead of
        /// adding a second term.
        /// </summary>
        private Dictionary<string, OrderByOptions> _orderBys = new Dictionary<string, OrderByOptions>();

        #endregion

        #region <-- Constructors -->

        internal EntityModel()
        {
            _queryList = new List<string>();
        }
        #endregion

        #region <-- Parsing Functions -->

        private void Append(string format, params dynamic[] args)
        {
            // Callers pass raw text as an argument to "{0}" so that braces inside it are not read
            // as format placeholders.
            _queryList.Add(string.Format(format, args));
        }

        private EntityModel EntityJoin<T1, T2>(string type, Expression<Func<dynamic, string>> expression, Expression<Func<T1, T2, bool>> predicate)
        {
            StringBuilder sb = new StringBuilder();

            // With type null the clause starts with plain "JOIN"; with "LEFT" it starts "LEFT
            // JOIN". For o => "Orders" the table is the schema-qualified Orders and the alias is
            // o.
            sb.AppendFormat("{0}JOIN {1} {2} ON ", string.IsNullOrWhiteSpace(type) ? string.Empty : type + " ", Database.GetTableNameWithSchema(ExpressionValue(expression)), ExpressionParameter(expression));
            // The ON condition is whatever WalkExpression writes for the predicate body.
            sb.Append(Parse(predicate));

            Append("{0}", sb.ToString());

            return this;
        }
        #endregion

        #region <-- Query Functions -->

        public EntityModel From(Expression<Func<dynamic, string>> expression)
        {
            string tableName = ExpressionValue(expression);

            // The alias is the lambda's parameter name, so x => "Users" gives alias x.
            Append("FROM {0} {1} ", Database.GetTableNameWithSchema(tableName), ExpressionParameter(expression));
            return this;
        }

        /// <summary>
        /// Get Data From Table
        /// </summary>
        /// <typeparam name="TEntity">Type of Object</typeparam>
        /// <param name="alias">Alias of Table</param>
        public EntityModel From<TEntity>(string alias) where TEntity : class
        {
            if (string.IsNullOrWhiteSpace(alias))
                throw new Exception("Alias for table cannot be null or empty");

            var type = typeof(TEntity);
            // The table name is the CLR type's short name, without its namespace.
            Append("FROM {0} {1} ", Database.GetTableNameWithSchema(type.Name), alias);
            return this;
        }

        /// <summary>
        /// Join one table on another
        /// </summary>
        /// <typeparam name="T1">Tuple object</typeparam>
        /// <typeparam name="T2">Tuple object</typeparam>
        /// <param name="expression">Alias of table name</param>
        /// <param name="predicate">Predicate used for constructing query</param>
        public EntityModel LeftJoin<T1, T2>(Expression<Func<dynamic, string>> expression, Expression<Func<T1, T2, bool>> predicate)
        {
            return EntityJoin("LEFT", expression, predicate);
        }

        public EntityModel RightJoin<T1, T2>(Expression<Func<dynamic, string>> expression, Expression<Func<T1, T2, bool>> predicate)
        {
            return EntityJoin("RIGHT", expression, predicate);
        }

        public EntityModel Join<T1, T2>(Expression<Func<dynamic, string>> expression, Expression<Func<T1, T2, bool>> predicate)
        {
            return EntityJoin<T1, T2>(null, expression, predicate);
        }

        public EntityModel Where<T>(Expression<Func<T, bool>> predicate)
        {
            // Each call adds its own WHERE fragment; predicates from separate calls are not
            // combined with AND.
            Append("WHERE {0}", Parse(predicate));
            return this;
        }

        private string BuildQuery()
        {
            // A count expression replaces the whole select list, so Distinct and Top are ignored
            // once Count is set. Without it, Distinct().Top(5) gives "SELECT DISTINCT TOP 5 * ".
            string query = string.IsNullOrWhiteSpace(_countExpression)
                        ? string.Format("SELECT {0} {1} * ", _distinctExpression, _topExpression)
                        : string.Format("SELECT {0} ", _countExpression);

            query += string.Join("\n", _queryList);

            if (_orderBys.Count > 0)
                query += "\n ORDER BY " + string.Join(",", _orderBys.Select(orderBy => string.Format("{0} {1}", orderBy.Key, orderBy.Value)));

            return query;
        }

        public IEnumerable<dynamic> Select()
        {
            // The query runs as soon as Select is called, not when the result is enumerated.
            IDataReader reader = Database.Execute(BuildQuery());
            return this.Database.BuildList(reader);
        }

        public IEnumerable<TResult> Select<TResult>(Func<dynamic, TResult> expression) where TResult : class
        {
            IDataReader reader = Database.Execute(BuildQuery());
            // The projection is applied through LINQ over the rows that BuildList returns.
            return this.Database.BuildList(reader).Select(expression);
        }

        public IEnumerable<TResult> Select<TResult>() where TResult : class
        {
            IDataReader reader = Database.Execute(BuildQuery());
            return this.Database.BuildList<TResult>(reader);
        }

        public EntityModel Distinct()
        {
            _distinctExpression = "DISTINCT";
            return this;
        }

        public EntityModel Count<T>(Expression<Func<T, dynamic>> expression)
        {
                // For u => u.Id, a value-type property arrives wrapped in a conversion, so
                // ExpressionValue takes the operand text and this produces "COUNT(u.Id) AS u".
                _countExpression = string.Format("COUNT({0}) AS {1}", ExpressionValue(expression), ExpressionParameter(expression));
                return this;
        }

        private string ParseExpression(Expression expression){
            StringBuilder sb = new StringBuilder();
            // The SQL text comes from the WalkExpression extension, which writes into the builder.
            expression.WalkExpression(sb);

            return sb.ToString();
        }

        private string Parse<T>(Expression<Func<T, bool>> expression)
        {
            return ParseExpression(expression.Body);
        }

        private string Parse<T1, T2>(Expression<Func<T1, T2, bool>> expression)
        {
            return ParseExpression(expression.Body);
        }

        #region <-- Other Helper Functions -->

        /// <summary>
        /// Turns a lambda body into text. A string constant gives its value, a field access is
        /// evaluated, a property access gives its expression text such as "u.Name", and a unary
        /// node gives its operand's text. Any other body gives its ToString.
        /// </summary>
        private string ExpressionValue(Expression expression)
        {
            string tableName = string.Empty;

            LambdaExpression rootExpression = expression as LambdaExpression;

            ConstantExpression valueExpression = rootExpression.Body as ConstantExpression;

            if (valueExpression != null)
                tableName = valueExpression.Value as string;
            else
            {
                MemberExpression memberExpression = rootExpression.Body as MemberExpression;

                if (memberExpression != null)
                {
                    // A captured local variable is a field access on a closure, so x => tableVar
                    // is compiled and invoked to read its current value.
                    if (memberExpression.Member.MemberType != MemberTypes.Property)
                        tableName = Expression.Lambda(memberExpression).Compile().DynamicInvoke() as string;
                    else
                        tableName = memberExpression.ToString();
                }
                else
                {
                    UnaryExpression unaryExpression = rootExpression.Body as UnaryExpression;

                    if (unaryExpression != null)
                        tableName = unaryExpression.Operand.ToString();
                    else
                        tableName = rootExpression.Body.ToString();
                }
            }

            return tableName;
        }

        private string ExpressionParameter(Expression expression)
        {
            // Lambda parameter names become SQL aliases, so they must match the aliases used in
            // the other clauses.
            return ((LambdaExpression)expression).Parameters[0].Name;
        }
        #endregion

        public EntityModel Count(string alias = "[Count]")
        {
            // Shares the field with Count<T>, so whichever is called last wins; a blank alias
            // leaves a bare "COUNT(*)".
            _countExpression = "COUNT(*)" + (string.IsNullOrWhiteSpace(alias) ? string.Empty : " AS " + alias);
            return this;
        }

        public EntityModel Top(int limit)
        {
            _topExpression = string.Format("TOP {0}", limit);
            return this;
        }

        public EntityModel OrderBy<T>(Expression<Func<T, dynamic>> expression, OrderByOptions option)
        {
            // For u => u.Name the key is "u.Name", the expression text rather than a bracketed
            // column name.
            _orderBys[ExpressionValue(expression)] = option;
            return this;
        }

        public EntityModel GroupBy(params Func<dynamic, dynamic>[] expressions)
        {
            return this;
        }

        public EntityModel Having(Expression<Func<dynamic, bool>> expression)
        {
            return this;
        }
        #endregion

        #region <-- Insert Execution Functions -->

        public int Insert(string table, object value, bool includeID = false)
        {
            int identity = 0;
            // Resolves the schema-qualified name before generating the script, so callers pass
            // only the bare table name.
            string tableName = Database.GetTableNameWithSchema(table);

            IDataReader reader = Database.Execute(SQLHelper.GenerateInsertScript(tableName, value, includeID));

            if(includeID)
            {
                var result = Database.BuildList(reader).ToList();
                // Reads the IDENTITY column of the first row returned by the batch's trailing
                // SELECT.
                identity = Convert.ToInt32(((dynamic)result.First()).IDENTITY);
            }
            else
                reader.Close();

            return identity;
        }
        #endregion

        #region <-- Delete Execution Functions -->

        internal int Delete<T>(Expression<Func<dynamic, string>> expression, Expression<Func<T, bool>> predicate)
        {
            // For u => "Users" this gives "DELETE u FROM <qualified Users> u WHERE …", so the
            // predicate can refer to the alias u.
            string delSQL = string.Format("DELETE {0} FROM {1} {0} WHERE {2}", ExpressionParameter(expression), Database.GetTableNameWithSchema(ExpressionValue(expression)), Parse(predicate));
             
            IDataReader reader = Database.Execute(delSQL);

            // RecordsAffected gives the number of rows the statement changed. It is read before
            // the reader is closed.
            int result = reader.RecordsAffected;
            reader.Close();

            return result;
        }
        #endregion

        #region <-- Update Execution Functions -->

        internal int Update<T>(Expression<Func<dynamic, string>> expression, Expression<Func<T, bool>> predicate, object updateValue)
        {
            string tableName = Database.GetTableNameWithSchema(ExpressionValue(expression));

            string updateSQL = SQLHelper.GenerateUpdateScript(tableName, ExpressionParameter(expression), updateValue);
            // The WHERE goes after the "FROM table alias" tail, so the predicate can use the same
            // alias.
            updateSQL += string.Format(" WHERE {0}", Parse(predicate));

            IDataReader reader = Database.Execute(updateSQL);

            int result = reader.RecordsAffected;
            reader.Close();

            return result;
        }
        #endregion

        #region <-- Join / Nested Select Query -->

        public EntityModel Union(EntityModel model)
        {
            Append("\r\nUNION\r\n");
            // The other model's complete SELECT, including its own ORDER BY, is copied as text
            // now, so later changes to that model are not seen. This model's ORDER BY is still
            // added at the very end.
            Append("{0}", model.ToString());
            return this;
        }
        #endregion

        #region <-- Globalization Override Functions -->

        public override string ToString()
        {
            // Returns the SQL text without running it; Union relies on this to embed another
            // query.
            return BuildQuery();
        }
        #endregion
    }
}
