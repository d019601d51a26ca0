/*
 * Runs Phoenix.DataAccess against SqlServer.Server, which serves a temporary database file on a
 * free loopback port. DatabaseFixture is built once for DataAccessTests and is disposed after the
 * class's last test. It creates the Person and Pet tables, three people, three pets and the
 * OlderThan procedure. Every test goes through Run, which wraps Model.Execute, and all tests share
 * that data. A test that adds rows removes them again, so the counts of 3 people and 3 pets that
 * other tests assert still hold.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using Phoenix.DataAccess;
using Xunit;

namespace BackEnd.Tests
{
    public class Person
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Internal, yet reading rows into Person below expects it filled (Age 45 for Cy).
        /// </summary>
        internal int Age { get; set; }
        public bool Active { get; set; }
        public double Score { get; set; }
        /// <summary>
        /// dbo.Person has no Born column; Born appears only in Where clauses that are turned into
        /// text with ToString, never read from a row.
        /// </summary>
        public DateTime? Born { get; set; }
    }

    public class Pet
    {
        /// <summary>
        /// Only OwnerId is declared, as the join predicates need no other Pet member.
        /// </summary>
        public int OwnerId { get; set; }
    }

    public class DatabaseFixture : IDisposable
    {
        readonly SqlServer.Server _server;
        readonly string _file = Path.GetTempFileName();
        public readonly string ConnectionString;

        public DatabaseFixture()
        {
            var port = Loopback.FreePort();
            _server = new SqlServer.Server(port, _file);
            _server.Start();
            // Encrypt=false matches the server's PRELOGIN answer, which offers no encryption.
            ConnectionString = string.Format("Data Source=127.0.0.1,{0};User ID=tests;Password=tests;Encrypt=false", port);
            // Id INTEGER PRIMARY KEY lets SQLite, which runs the server's SQL, assign Ids 1, 2 and
            // 3 to Ann, Bob and Cy. Ann owns two identical Rex rows and Bob one, which the join
            // counts rely on.
            Model.Execute(m => m.Query(@"CREATE TABLE dbo.Person (Id INTEGER PRIMARY KEY, Name NVARCHAR(50), Age INT, Active BIT, Score FLOAT);
                CREATE TABLE dbo.Pet (OwnerId INT, Name NVARCHAR(50));
                INSERT INTO dbo.Person (Name, Age, Active, Score) VALUES ('Ann', 25, 1, 1.5), ('Bob', 35, 0, 2.5), ('Cy', 45, 1, 3.5);
                INSERT INTO dbo.Pet VALUES (1, 'Rex'), (1, 'Rex'), (2, 'Tom')").ToList(), ConnectionString);
            // The procedure returns two result sets: the names older than @Age, then the number of
            // people.
            Model.Execute(m => m.Query("CREATE PROCEDURE dbo.OlderThan @Age int AS SELECT Name FROM dbo.Person WHERE Age > @Age ORDER BY Name; SELECT COUNT(*) AS N FROM dbo.Person").ToList(), ConnectionString);
        }

        public void Dispose()
        {
            // The server is stopped, closing its client connections, before the database file is
            // deleted.
            _server.Dispose();
            File.Delete(_file);
        }
    }

    public class DataAccessTests : IClassFixture<DatabaseFixture>
    {
        readonly string _connectionString;

        public DataAccessTests(DatabaseFixture fixture)
        {
            _connectionString = fixture.ConnectionString;
        }

        /// <summary>
        /// Model.Execute takes a callback without a result, so the lambda stores func's value in a
        /// captured local that Run returns; useTransaction is passed through.
        /// </summary>
        T Run<T>(Func<Model, T> func, bool useTransaction = false)
        {
            var result = default(T);
            Model.Execute(m => result = func(m), _connectionString, useTransaction);
            return result;
        }

        [Fact]
        public void FluentSelectReadsDynamicProjectedAndPocoRows()
        {
            var minimum = 30;
            // Age > 30 leaves Bob (35) and Cy (45), and descending by name gives Cy, Bob; the
            // captured minimum must reach the SQL as its value 30.
            var names = Run(m => m.From(p => "Person").Where<Person>(p => p.Age > minimum).OrderBy<Person>(p => p.Name, OrderByOptions.DESC).Select().Select(row => (string)row.Name).ToList());
            Assert.Equal(new[] { "Cy", "Bob" }, names);

            // Ascending by Age, Top(2) keeps Ann (25, Active 1) and Bob (35, Active 0), and Active
            // must come back as bool.
            var projected = Run(m => m.From(p => "Person").OrderBy<Person>(p => p.Age, OrderByOptions.ASC).Top(2).Select(row => new { row.Name, row.Active }).ToList());
            Assert.Equal(new[] { "Ann", "Bob" }, projected.Select(x => (string)x.Name));
            Assert.Equal(new[] { true, false }, projected.Select(x => (bool)x.Active));

            // Reading into Person must fill the internal Age (45) as well as the FLOAT Score
            // (3.5).
            var people = Run(m => m.From<Person>("x").Where<Person>(x => x.Name == "Cy").Select<Person>().ToList());
            Assert.Equal(45, people.Single().Age);
            Assert.Equal(3.5, people.Single().Score);

            // a query left part read releases the connection for the next
            Assert.Equal(3, Run(m => { m.From(p => "Person").Select().First(); m.From<Person>("x").Select<Person>().First(); return m.From(p => "Person").Select().Count(); }));
        }

        [Fact]
        public void JoinsDistinctCountAndUnion()
        {
            // Ann matches two Pet rows and Bob one, giving 3 rows. Distinct folds Ann's two
            // identical Rex rows into one, giving 2. The left join also keeps Cy, who has no pet,
            // giving 4.
            Assert.Equal(3, Run(m => m.From(p => "Person").Join<Person, Pet>(x => "Pet", (p, x) => p.Id == x.OwnerId).Select().Count()));
            Assert.Equal(2, Run(m => m.From(p => "Person").Join<Person, Pet>(x => "Pet", (p, x) => p.Id == x.OwnerId).Distinct().Select().Count()));
            Assert.Equal(4, Run(m => m.From(p => "Person").LeftJoin<Person, Pet>(x => "Pet", (p, x) => p.Id == x.OwnerId).Select().Count()));

            // Count() yields one row whose Count member holds 3. Count<Person>(p => p.Name) over
            // Pet counts its three non-null names, read back as member p.
            Assert.Equal(3, Run(m => (int)m.From(p => "Person").Count().Select().Single().Count));
            Assert.Equal(3, Run(m => (int)m.From(p => "Pet").Count<Person>(p => p.Name).Select().Single().p));

            // Age < 30 gives Ann and Age > 40 gives Cy, so the union has 2 rows.
            var both = Run(m => m.From(a => "Person").Where<Person>(a => a.Age < 30).Union(m.From(b => "Person").Where<Person>(b => b.Age > 40)).Select().Count());
            Assert.Equal(2, both);
        }

        [Fact]
        public void RawSqlAndStoredProceduresGiveEachResultSet()
        {
            // Each result set of the batch comes back as its own sequence: names older than 30
            // (Bob, Cy), then the Pet count 3.
            var sets = Run(m => m.Query("SELECT Name FROM dbo.Person WHERE Age > @Age ORDER BY Name; SELECT COUNT(*) AS N FROM dbo.Pet", new { Age = 30 }).Select(set => set.ToList()).ToList());
            Assert.Equal(new[] { "Bob", "Cy" }, sets[0].Select(row => (string)row.Name));
            Assert.Equal(3, (int)sets[1].Single().N);

            var byName = Run(m => m.Query("SELECT Age FROM dbo.Person WHERE Name = @Name", new Dictionary<string, dynamic> { { "Name", "Bob" } }).First().ToList());
            Assert.Equal(35, (int)byName.Single().Age);

            // A null value, from an anonymous object or a dictionary, must reach the server as SQL
            // NULL so that @Name IS NULL holds on all 3 rows. Sent as a DEFAULT parameter,
            // SqlServer.Server would instead fail the call as not supplied.
            Assert.Equal(3, Run(m => (int)m.Query("SELECT COUNT(*) AS N FROM dbo.Person WHERE @Name IS NULL", new { Name = (string)null }).First().Single().N));
            Assert.Equal(3, Run(m => (int)m.Query("SELECT COUNT(*) AS N FROM dbo.Person WHERE @Name IS NULL", new Dictionary<string, dynamic> { { "Name", null } }).First().Single().N));

            Assert.Equal(3, Run(m => (int)m.Query("SELECT COUNT(*) AS N FROM dbo.Person").First().Single().N));

            // The positional 30 binds to @Age; the dictionary form binds by name, and Age 40
            // leaves only Cy.
            var positional = Run(m => m.ExecuteSP("OlderThan", 30).Select(set => set.ToList()).ToList());
            Assert.Equal(new[] { "Bob", "Cy" }, positional[0].Select(row => (string)row.Name));
            Assert.Equal(3, (int)positional[1].Single().N);

            var named = Run(m => m.ExecuteSP("OlderThan", new Dictionary<string, dynamic> { { "Age", 40 } }).First().ToList());
            Assert.Equal("Cy", (string)named.Single().Name);
        }

        [Fact]
        public void InsertUpdateAndDelete()
        {
            // Ids 1 to 3 are taken, so Dee's returned id exceeds 3; without the third argument
            // Insert returns 0.
            var id = Run(m => m.Insert("Person", new { Name = "Dee", Age = 50, Active = true }, true));
            Assert.True(id > 3);
            Assert.Equal(0, Run(m => m.Insert("Person", new { Name = "Eve", Age = 51 })));

            // Age > 49 matches Dee (50) and Eve (51). Both are renamed Old and then both deleted,
            // bringing dbo.Person back to the 3 rows other tests count.
            Assert.Equal(2, Run(m => m.Update<Person>(x => "Person", x => x.Age > 49, new { Name = "Old", Active = false })));
            Assert.Equal(2, Run(m => m.Delete<Person>(x => "Person", x => x.Name == "Old")));
            Assert.Equal(3, Run(m => m.From(p => "Person").Select().Count()));
        }

        [Fact]
        public void TransactionCommitsOnSuccessAndRollsBackOnFailure()
        {
            var seen = Run(m =>
            {
                // Inside the transaction the select sees the update, giving 61; the later delete
                // of exactly one Fay shows that the work was kept.
                m.Insert("Person", new { Name = "Fay", Age = 60 }, true);
                m.Update<Person>(x => "Person", x => x.Name == "Fay", new { Age = 61 });
                return m.From(p => "Person").Where<Person>(p => p.Name == "Fay").Select<Person>().Single().Age;
            }, true);
            Assert.Equal(61, seen);

            // The exception escapes Model.Execute and the delete is rolled back. Fay is still
            // there for the next delete, which removes exactly 1 row and restores the 3-row table.
            Assert.Throws<InvalidOperationException>(() => Model.Execute(m =>
            {
                m.Delete<Person>(x => "Person", x => x.Name == "Fay");
                throw new InvalidOperationException();
            }, _connectionString, true));
            Assert.Equal(1, Run(m => m.Delete<Person>(x => "Person", x => x.Name == "Fay")));
        }

        [Fact]
        public void UnknownTablesAndSqlErrorsThrow()
        {
            // An unknown table name throws KeyNotFoundException, while an error reported by the
            // server comes back as SqlException.
            Assert.Throws<KeyNotFoundException>(() => Run(m => m.From(x => "Nowhere")));
            Assert.Throws<SqlException>(() => Run(m => m.Query("SELECT * FROM dbo.Nowhere")));
        }

        [Fact]
        public void WhereClausesWriteOperatorsConstantsAndCapturedValues()
        {
            var name = "O'Neil";
            var limit = 7;
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, 1.5 formats as 1,5, so the expected '1.5' shows numbers are written
            // independently of culture; the finally restores the culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The captured name becomes 'O''Neil' with the quote doubled and limit becomes the
                // literal 7. false is written 0, and every binary operation gets its own
                // parentheses.
                var sql = Run(m => m.From(p => "Person").Where<Person>(p => (p.Age + 1) * 2 >= 10 && p.Name != name || p.Active == false && p.Score <= 1.5 || p.Name == "x" && p.Id < limit).ToString());
                Assert.Equal("SELECT   * FROM [dbo].[Person] p \nWHERE ((((((p.Age + 1) * 2) >= 10) AND (p.Name <> 'O''Neil')) OR ((p.Active = 0) AND (p.Score <= 1.5))) OR ((p.Name = 'x') AND (p.Id < 7)))", sql);

                var born = new DateTime(2012, 3, 4, 5, 6, 7);
                var other = new Person { Name = "Ann" };
                string none = null;
                // -limit is written -7 and the DateTime as '2012-03-04T05:06:07.000'. other.Name
                // is evaluated to 'Ann'. A comparison with null, literal or from a null variable,
                // becomes IS NULL or IS NOT NULL.
                sql = Run(m => m.From(p => "Person").Where<Person>(p => !(p.Age > -limit) && p.Born == born || p.Name == other.Name && p.Born == null && p.Name != none).ToString());
                Assert.Equal("SELECT   * FROM [dbo].[Person] p \nWHERE ((NOT (p.Age > -7) AND (p.Born = '2012-03-04T05:06:07.000')) OR (((p.Name = 'Ann') AND (p.Born IS NULL)) AND (p.Name IS NOT NULL)))", sql);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
