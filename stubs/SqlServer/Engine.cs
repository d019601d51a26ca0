// Part of the SQL Server stand-in: runs T-SQL batches on SQLite (Mono.Data.Sqlite), the database
// file attached as schema dbo, rewriting only the T-SQL that Phoenix.DataAccess emits and SQLite lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
    enum ColumnType { Int, BigInt, Float, Bit, NVarChar }

    class Result
    {
        public string Command;
        public string[] Names;
        public ColumnType[] Types;
        public List<object[]> Rows;
        public int Count;
    }

    class Procedure
    {
        public List<string> Parameters;
        public string Body;
    }

    class Engine : IDisposable
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+([\w.\[\]]+)(.*?)\s+AS\s+(.*)$", Options);
        static readonly Regex Exec = new Regex(@"^\s*EXEC(?:UTE)?\s+([\w.\[\]]+)\s*(.*)$", Options);
        static readonly Regex Top = new Regex(@"\bTOP\s+(\d+)\s*", Options);
        static readonly Regex Delete = new Regex(@"^\s*DELETE\s+(\w+)\s+FROM\s+(\S+)\s+\1\b", Options);
        static readonly Regex Update = new Regex(@"^\s*UPDATE\s+(\w+)\s+SET\s+(.*)\s+FROM\s+(\S+)\s+\1\b", Options);
        readonly SqliteConnection _connection = new SqliteConnection("Data Source=:memory:");
        readonly Dictionary<string, Procedure> _procedures;

        public Engine(string databaseFile, Dictionary<string, Procedure> procedures)
        {
            _procedures = procedures;
            _connection.Open();
            Run("ATTACH DATABASE @file AS dbo", new Dictionary<string, object> { { "@file", databaseFile } });
        }

        public void Execute(string sql)
        {
            Run(sql, new Dictionary<string, object>());
        }

        /// <summary>Runs each statement of a batch in turn, giving its result as it comes.</summary>
        public IEnumerable<Result> Execute(string batch, IDictionary<string, object> parameters)
        {
            var create = CreateProcedure.Match(batch);
            if (create.Success)
            {
                // A second CREATE PROCEDURE with the same name replaces the first one here, while
                // SQL Server refuses it because the object already exists.
                lock (_procedures)
                    _procedures[Name(create.Groups[1].Value)] = new Procedure
                    {
                        Parameters = Regex.Matches(create.Groups[2].Value, @"@\w+").Cast<Match>().Select(m => m.Value).ToList(),
                        Body = create.Groups[3].Value
                    };
                yield return new Result { Command = "CREATE" };
                yield break;
            }
            // Statements break only at semicolons here, though T-SQL also allows statements to
            // follow one another without one.
            foreach (var statement in Split(batch, ';'))
            {
                var exec = Exec.Match(statement);
                if (!exec.Success)
                {
                    yield return Run(Rewrite(statement), parameters);
                    continue;
                }
                var procedure = Find(exec.Groups[1].Value);
                var values = new Dictionary<string, object>();
                var args = Split(exec.Groups[2].Value, ',');
                // Arguments beyond the procedure's parameter count are dropped, where SQL Server
                // reports too many arguments.
                for (var i = 0; i < args.Count && i < procedure.Parameters.Count; i++)
                    values[procedure.Parameters[i]] = Run("SELECT " + args[i], parameters).Rows[0][0];
                foreach (var result in Execute(procedure.Body, values))
                    yield return result;
            }
        }

        /// <summary>Runs a stored procedure called by name with named parameters.</summary>
        public IEnumerable<Result> Call(string name, IDictionary<string, object> parameters)
        {
            return Execute(Find(name).Body, parameters);
        }

        Procedure Find(string name)
        {
            Procedure procedure;
            lock (_procedures)
                if (_procedures.TryGetValue(Name(name), out procedure))
                    return procedure;
            // The message follows SQL Server's wording, but the exception is a SqliteException.
            throw new SqliteException(string.Format("Could not find stored procedure '{0}'.", name));
        }

        static string Name(string name)
        {
            return Regex.Replace(name, @"^(\[?dbo\]?\.)|[\[\]]", "", RegexOptions.IgnoreCase).ToLowerInvariant();
        }

        /// <summary>Splits at each separator outside quotes and brackets.</summary>
        static List<string> Split(string text, char separator)
        {
            var parts = new List<string>();
            var part = new StringBuilder();
            char quote = '\0';
            foreach (var c in text)
            {
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '[') quote = ']';
                else if (c == separator)
                {
                    if (part.ToString().Trim().Length > 0) parts.Add(part.ToString().Trim());
                    part.Clear();
                    continue;
                }
                part.Append(c);
            }
            if (part.ToString().Trim().Length > 0) parts.Add(part.ToString().Trim());
            return parts;
        }

        static string Rewrite(string sql)
        {
            // This view lists only tables and has only TABLE_NAME and TABLE_SCHEMA, while SQL
            // Server's also lists views and has catalog and type columns.
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.TABLES\b", "(SELECT name AS TABLE_NAME, 'dbo' AS TABLE_SCHEMA FROM dbo.sqlite_master WHERE type = 'table')", Options);
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\(\)", "last_insert_rowid()", Options);
            for (var convert = Regex.Match(sql, @"\bCONVERT\s*\(\s*(\w+)\s*,", Options); convert.Success; convert = Regex.Match(sql, @"\bCONVERT\s*\(\s*(\w+)\s*,", Options))
            {
                var end = convert.Index + convert.Length;
                for (var depth = 0; depth >= 0; end++)
                    depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
                var start = convert.Index + convert.Length;
                sql = sql.Substring(0, convert.Index) + "CAST(" + sql.Substring(start, end - 1 - start) + " AS " + convert.Groups[1].Value + ")" + sql.Substring(end);
            }
            // Only the first TOP is rewritten, and its LIMIT goes to the end of the whole
            // statement, not to the SELECT that held the TOP.
            var top = Top.Match(sql);
            if (top.Success)
                sql = sql.Remove(top.Index, top.Length) + " LIMIT " + top.Groups[1].Value;
            sql = Delete.Replace(sql, "DELETE FROM $2 AS $1");
            return Update.Replace(sql, "UPDATE $3 AS $1 SET $2");
        }

        Result Run(string sql, IDictionary<string, object> parameters)
        {
            using (var command = new SqliteCommand(sql, _connection))
            {
                foreach (var parameter in parameters)
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    var result = new Result { Command = sql.TrimStart().Split(' ', '\r', '\n', '\t')[0].ToUpperInvariant() };
                    if (reader.FieldCount == 0)
                    {
                        result.Count = reader.RecordsAffected;
                        return result;
                    }
                    result.Names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                    result.Rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        result.Rows.Add(row.Select(value => value == DBNull.Value ? null : value).ToArray());
                    }
                    result.Count = result.Rows.Count;
                    result.Types = Enumerable.Range(0, reader.FieldCount).Select(i => TypeOf(reader.GetDataTypeName(i), result.Rows.Select(row => row[i]))).ToArray();
                    return result;
                }
            }
        }

        /// <summary>The SQL Server type of a column: by its declared type, else by its values.</summary>
        static ColumnType TypeOf(string declared, IEnumerable<object> values)
        {
            declared = (declared ?? "").ToUpperInvariant();
            if (declared.Contains("BIGINT")) return ColumnType.BigInt;
            if (declared.Contains("INT")) return ColumnType.Int;
            if (declared.Contains("BIT") || declared.Contains("BOOL")) return ColumnType.Bit;
            if (new[] { "FLOA", "REAL", "DOUB", "DEC", "NUM", "MONEY" }.Any(declared.Contains)) return ColumnType.Float;
            // With no declared type, the type comes from the values read, so an expression column
            // with no rows comes back as NVarChar, unlike SQL Server, which types every
            // expression.
            if (declared.Length > 0 || values.Any(value => value is string)) return ColumnType.NVarChar;
            if (values.Any(value => value is double)) return ColumnType.Float;
            if (values.Any(value => value is long && ((long)value > int.MaxValue || (long)value < int.MinValue))) return ColumnType.BigInt;
            return values.Any(value => value is long) ? ColumnType.Int : ColumnType.NVarChar;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
