using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using Phoenix.ReflectionExtensions;

namespace Phoenix.DataAccess
{
    /// <summary>
    /// Implementation for abstract database operation.
    /// </summary>
    public class Database : IDisposable
    {
        /// <summary>
        /// The DbConnection object to access the database connection
        /// </summary>
        private DbConnection _connection;
        /// <summary>
        /// The DbTransaction object to maintain a transaction
        /// </summary>
        private DbTransaction _transaction;
        /// <summary>
        /// Indicates whether the connection object is being disposed or not, used internally.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// The database connection string
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Used internally to store and lookup database table schema to complete query.
        /// </summary>
        private Dictionary<string, string> _tableSchemas = new Dictionary<string, string>();

        /// <summary>
        /// Constructor to set database connection string and transaction settings.
        /// </summary>
        /// <param name="connectionString">
        /// The database connection string
        /// </param>
        /// <param name="useTransaction">
        /// True to enable transaction all have queries, false to disable.
        /// Default is false if not set.
        /// </param>
        internal Database(string connectionString, bool useTransaction = false)
        {
            ConnectionString = connectionString;
            UseTransaction = useTransaction;

            // This runs a query during construction, so it opens the connection. ConnectionString
            // must already be set. With UseTransaction set first, this query also begins the
            // transaction.
            BuildTableSchema();
        }

        /// <summary>
        /// Wraps up all query execution in a transaction. Commits on success.
        /// Default is false.
        /// </summary>
        internal bool UseTransaction { get; set; }

        /// <summary>
        /// Database connection retrieved by creating instance when first consulted.
        /// </summary>
        private DbConnection Connection
        {
            get
            {
                if (_connection == null)
                    _connection = new SqlConnection(ConnectionString);

                // Each access reopens the connection if it is not open, so callers never open it
                // themselves.
                if (_connection != null && _connection.State != ConnectionState.Open)
                    _connection.Open();

                return _connection;
            }
        }

        /// <summary>
        /// Builds all databse tables schema available, uses information schema of SQL server.
        /// </summary>
        internal void BuildTableSchema()
        {
            var reader = Execute("SELECT TABLE_NAME, TABLE_SCHEMA FROM INFORMATION_SCHEMA.TABLES");
            
            var list = BuildList(reader);

            foreach (dynamic item in list)
                 _tableSchemas[item.TABLE_NAME.ToLower()] = item.TABLE_SCHEMA;
        }

        /// <summary>
        /// Retrieves the table name with its corrresponding schema to complete the query,
        /// i.e. [dbo].[customers]
        /// </summary>
        /// <param name="tableName">
        /// The table name to retrieve schema for e.g. customers
        /// </param>
        /// <returns>
        /// A string that should be a complete table name with schema name and table name,
        /// throws if the table is not found.
        /// </returns>
        internal string GetTableNameWithSchema(string tableName)
        {
            // The key is matched without case, but the name keeps the caller's casing. For
            // example, "Customers" in dbo gives "[dbo].[Customers]". An unknown table throws
            // KeyNotFoundException.
            return string.Format("[{0}].[{1}]", _tableSchemas[tableName.ToLower()], 
                tableName);
        }

        /// <summary>
        /// Uses the passed reader to create an IEnumerable of object as a dynamic object.
        /// </summary>
        /// <param name="reader">
        /// The IDataReader object to read data from database.
        /// </param>
        /// <returns>
        /// IEnumerable of object i.e. dynamic object, use the dynamic object name to 
        /// access it's data i.e MyDynamicResult.<column_name>
        /// </returns>
        private IEnumerable<object> GetDynamicObjects(IDataReader reader)
        {
            // This is lazy: rows are read only as the caller enumerates, and only while the reader
            // stays open.
            while (reader.Read())
            {
                dynamic obj = new DynamicPropertyBag();
                var count = reader.FieldCount;
                
                for (int i = 0; i < count; i++)
                {
                    var name = reader.GetName(i);
                    var value = reader[name];

                    // DBNull becomes null so callers can test for null. A duplicated column name
                    // resolves to its first occurrence, and the bag holds it once.
                    obj[name] = value == DBNull.Value ? null : value;
                }
                
                yield return obj;
            }
        }

        /// <summary>
        /// Maps each member for entity of type <see cref "T" /> of the generated query data
        /// reader to the corresponding entity of type <see cref "T" />.
        /// </summary>
        /// <typeparam name="T">
        /// The entity type to try mapping each member for.<br />
        /// Must of type <code>class</code>; must be within the same assembly .This is
        /// because members of <see cref "T" /> are of access level internal.
        /// </typeparam>
        /// <param name="reader">
        /// The data reader to extract data from.
        /// </param>
        /// <remarks>
        /// Mapping starts with each column against each members of entity of type 
        /// <see cref "T" />.
        /// </remarks>
        /// <returns>
        /// List of entities in an IEnumerable with mapped properties.
        /// </returns>
        private IEnumerable<T> GetPOCOEntity<T>(IDataReader reader)
            where T : class
        {
            var type = typeof(T);

            while (reader.Read())
            {
                T obj = ILHelper.New<T>();
               
                var count = reader.FieldCount;

                for (int i = 0; i < count; i++)
                {
                    var name = reader.GetName(i);

                    // Columns with no matching property are skipped. Properties with no matching
                    // column keep the values New<T> gave them.
                    PropertyInfo propertyInfo = type.GetPropertyEx(name);

                    if (propertyInfo == null)
                        continue;

                    object value = reader[name];
                    value = value == DBNull.Value ? null : value;

                    propertyInfo.SetValueEx(obj, value);
                }

                yield return obj;
            }
        }

        /// <summary>
        /// Executes a database query, the query is passed as an IDbCommand object
        /// with passed text to generate IDataReader.
        /// </summary>
        /// <param name="query">
        /// The database query to execute to generate IDataReader.
        /// </param>
        /// <returns>
        /// IDataReader with the data set that is yielded by the query.
        /// </returns>
        internal IDataReader Execute(string query)
        {
            return DoWork(() => {
                // The command is disposed as soon as the reader is returned. The reader belongs to
                // the caller and must be closed before the next call, because all commands share
                // one connection.
                using (IDbCommand command = Connection.CreateCommand())
                {
                    // SqlClient rejects a command on a connection with a pending transaction
                    // unless the command carries it, so every command copies _transaction. Without
                    // one it keeps its default of no transaction.
                    command.Transaction = _transaction ?? command.Transaction;

                    command.CommandText = query;

                    return ExecuteCommand(command);
                }
            });
        }

        /// <summary>
        /// Executes a command as passed and returns an IDataReader.
        /// </summary>
        /// <param name="command">IDbCommand object to execute and generate IDataReader.

        /// </param>
        /// <returns>
        /// IDataReader with the result set.
        /// </returns>
        private IDataReader ExecuteCommand(IDbCommand command)
        {
            return command.ExecuteReader();
        }

        /// <summary>
        /// Builds dynamic data set from the IDataReader passed.
        /// Multiple data sets can be handled individually.
        /// Each enumerable until disposed represents a data set.
        /// When disposed if more results are available, the resultset's enumerable
        /// will be availbale, this continues until all resultsets are exhausted,
        /// and another dispose would close the IDataReader passed.
        /// </summary>
        /// <param name="reader">
        /// The IDataReader object to read data from database and build list
        /// of objects as IEnumerable<IEnumerable<object>>.
        /// </param>
        /// <returns>
        /// IEnumerable of objects as IEnumerable<IEnumerable<object>>
        /// </returns>
        internal IEnumerable<IEnumerable<object>> BuildDynamicList(IDataReader reader)
        {
            // Each inner sequence reads the current result set and must be consumed before the
            // outer sequence moves on, since moving on calls NextResult.
            do
            {
                if (reader.IsClosed)
                    break;

                yield return GetDynamicObjects(reader);

            } while (reader.NextResult());

            // The reader is closed only when the outer sequence runs past the last result set.
            reader.Close();
        }

        /// <summary>
        /// Builds dynamic object list as IEnumerable of object from the data reader
        /// like IEnumerable<dynamic>.
        /// </summary>
        /// <param name="reader">
        /// The IDataReader object to read data from database and build list
        /// of objects as IEnumerable<dynamic>.
        /// </param>
        /// <returns>
        /// IEnumerable of type object representing a dynamic object with resultset tableset.
        /// </returns>
        internal IEnumerable<object> BuildList(IDataReader reader)
        {
            // Nothing runs until enumeration starts. The finally block closes the reader even when
            // the caller stops early, because disposing the enumerator runs it.
            try
            {
                foreach (var item in GetDynamicObjects(reader))
                    yield return item;
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Builds plain data entity of type <see cref "T" /> from list of all members 
        /// of <see cref "T" />.
        /// </summary>
        /// <typeparam name="T">
        /// The entity type to try mapping each member for.<br />
        /// Must of type <code>class</code>; must be within the same assembly, as members
        /// of entity <see cref "T" /> are of access level internal.
        /// </typeparam>
        /// <param name="reader">
        /// The data reader to extract data from.
        /// </param>
        /// <returns>
        /// Data list in an IEnumerable of type <see cref "T" />, with mapped entities.
        /// </returns>
        internal IEnumerable<T> BuildList<T>(IDataReader reader)
            where T : class
        {
            try
            {
                foreach (var item in GetPOCOEntity<T>(reader))
                    yield return item;
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Calls the specified stored procedure with parameters.
        /// ADO.NET must detect parameter details and throws exception saying it did not 
        /// succeed if parameters are invalid.
        /// Otherwise returns the data as generated by stored procedure.
        /// </summary>
        /// <param name="procName">
        /// The stored procedure name as string to call (without schema name).
        /// </param>
        /// <param name="params">
        /// Parameters as Dictionary<string, object> hash where key is parameter name
        /// </param>
        /// <returns>
        /// Data reader if successful, throws exception if detection fails.
        /// </returns>
        internal IDataReader ExecuteSP(string procName, 
            Dictionary<string, object> @params)
        {
            return DoWork(() => {
                using (IDbCommand command = Connection.CreateCommand())
                {
                    command.Transaction = _transaction ?? command.Transaction;

                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = procName;

                    // Each key gets an "@" prefix, so keys are given without it. A null value is
                    // sent as DBNull, and a null dictionary throws here.
                    @params.ToList().ForEach(x => command.Parameters.Add(
                            new SqlParameter("@" + x.Key, x.Value ?? DBNull.Value)));

                    return ExecuteCommand(command);
                }
            });
        }

        /// <summary>
        /// Executes the given query against database, taking the parameters from the
        /// public properties of the passed object.
        /// </summary>
        /// <param name="query">
        /// The query string to execute against database.
        /// </param>
        /// <param name="value">
        /// The object whose properties supply the parameters by name.
        /// </param>
        /// <returns>
        /// IDataReader that can be used further by builders.
        /// </returns>
        internal IDataReader Execute(string query, object value)
        {
            return DoWork(() =>
            {
                using (IDbCommand command = Connection.CreateCommand())
                {
                    command.Transaction = _transaction ?? command.Transaction;

                    command.CommandText = query;

                    // Every property returned by GetPropertiesEx becomes a parameter named "@"
                    // plus the property name. The query's placeholders must use those names, and a
                    // null value is sent as DBNull.
                    value.GetType().GetPropertiesEx().ToList().ForEach(
                            x => command.Parameters.Add(new SqlParameter("@" + x.Name,
                                x.GetValueEx(value) ?? DBNull.Value)));

                    return ExecuteCommand(command);
                }
            });
        }

        /// <summary>
        /// Executes the given query aginst database, with supplied parameters.
        /// </summary>
        /// <param name="query">
        /// The query to execute against the database.
        /// </param>
        /// <param name="params">
        /// The parameter list.
        /// </param>
        /// <returns>
        /// IDataReader that can be used further by builders.
        /// </returns>
        internal IDataReader Execute(string query, Dictionary<string, object> @params)
        {
            return DoWork(() =>
            {
                using (IDbCommand command = Connection.CreateCommand())
                {
                    command.Transaction = _transaction ?? command.Transaction;

                    command.CommandText = query;

                    @params.ToList().ForEach(x => command.Parameters.Add(
                            new SqlParameter("@" + x.Key, x.Value ?? DBNull.Value)));

                    return ExecuteCommand(command);
                }
            });
        }

        /// <summary>
        /// Executes an SP without knowing outcome.
        /// </summary>
        /// <param name="procName">
        /// Name of the stored procedure to call.
        /// </param>
        /// <param name="params">
        /// Any parameter values that are passed on to the SP, in order.
        /// </param>
        /// <returns>
        /// IDataReader with the result set.
        /// </returns>
        internal IDataReader ExecuteSP(string procName, params object[] @params)
        {
            return DoWork(() =>
            {
                using (IDbCommand command = Connection.CreateCommand())
                {
                    command.Transaction = _transaction ?? command.Transaction;

                    var names = @params.Select((item, index) => "@p" + index);
                    // Parameters are positional. With procName "usp_x" and two values, the text is
                    // "exec usp_x @p0,@p1;". With none, it is "exec usp_x ;".
                    string query = "exec " + procName + " " + string.Join(",", names) + ";";
                    command.CommandText = query;

                    for (int i = 0; i < @params.Length; i++)
                        command.Parameters.Add(new SqlParameter("@p" + i, @params[i] ?? DBNull.Value));

                    return ExecuteCommand(command);
                }
            });
        }

        /// <summary>
        /// Proeprly invoke the @return either via a transaction or in a simple call
        /// based on UseTransaction.
        /// </summary>
        /// <typeparam name="TReturn">
        /// The return type as specified by the implicit caller.
        /// </typeparam>
        /// <param name="func">
        /// The function to invoke to get the expected return value.
        /// </param>
        /// <returns></returns>
        private TReturn DoWork<TReturn>(Func<TReturn> func) where TReturn : IDataReader
        {
            TReturn ret = default(TReturn);

            if (UseTransaction)
            {
                // The transaction is begun lazily on the first call and reused by every later call
                // until Commit. It must exist before func runs so the command created inside func
                // can pick it up.
                if (this._transaction == null)
                    this._transaction = Connection.BeginTransaction();

                ret = func();
            }
            else
                ret = func();

            return ret;
        }

        /// <summary>
        /// Commits the transaction that UseTransaction opened, once all the work is done.
        /// </summary>
        internal void Commit()
        {
            // _transaction is cleared even when there was none, so the next call under
            // UseTransaction begins a fresh transaction. If Commit throws, _transaction is left
            // set.
            if (_transaction != null)
                _transaction.Commit();
            _transaction = null;
        }

        /// <summary>
        /// Destructor clears all active connections and resources.
        /// </summary>
        ~Database()
        {
            Dispose(false);
        }

        /// <summary>
        /// Indicates whetehr the object is being Disposed or not.
        /// </summary>
        internal bool IsClosed { get { return _disposed; } }

        /// <summary>
        /// Used to free up all resources.
        /// Gets called only by the delegated Dispose method.
        /// </summary>
        /// <param name="isDisposing">
        /// Specified true when called form within Dispose, delegate indicating the 
        /// type of call.
        /// </param>
        protected void Dispose(bool isDisposing)
        {
            // This makes repeated Dispose calls, or the finalizer after Dispose, do nothing.
            if (_disposed)
                return;

            // The finalizer is suppressed only on an explicit Dispose. From the finalizer this is
            // already the final pass.
            if (isDisposing)
                GC.SuppressFinalize(this);

            // Disposing an uncommitted SqlTransaction rolls it back. Errors here are swallowed, so
            // disposal never throws.
            try
            {
                //Dispose artifcacts and connection
                if (_transaction != null)
                    _transaction.Dispose();
                if (_connection != null && _connection.State != ConnectionState.Closed)
                {
                    _connection.Dispose();
                    _connection.Close();
                }
            }
            catch
            {
            }
            finally
            {
                // The fields are cleared and the object is marked disposed even when the cleanup
                // above failed.
                _connection = null;
                _transaction = null;

                _disposed = true;
            }
        }

        /// <summary>
        /// The Dispose method calls only then method that frees resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
