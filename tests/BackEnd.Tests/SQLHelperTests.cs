/*
 * Checks the SQL text that SQLHelper builds from anonymous objects. The property order gives the
 * column order and null properties are left out. Strings are quoted with apostrophes doubled,
 * booleans become 1 or 0, and dates get a fixed format with milliseconds. One test switches the
 * culture to German to show that numbers and dates are written the same under any culture.
 */
using System;
using System.Globalization;
using Phoenix.DataAccess;
using Xunit;

namespace BackEnd.Tests
{
    public class SQLHelperTests
    {
        [Fact]
        public void InsertQuotesStringsGuidsAndDatesWritesBoolAsBitAndSkipsNulls()
        {
            var id = Guid.NewGuid();
            var entity = new { Name = "O'Brien", Key = id, On = new DateTime(2012, 3, 4), Active = true, Off = false, Age = 42, Note = (string)null };

            var sql = SQLHelper.GenerateInsertScript("[dbo].[People]", entity);

            // Note is null, so it appears in neither the column list nor VALUES. Age, 42, is
            // written unquoted.
            Assert.Equal(string.Format("INSERT INTO [dbo].[People]([Name],[Key],[On],[Active],[Off],[Age]) VALUES('O''Brien','{0}','2012-03-04T00:00:00.000',1,0,42);", id), sql);
        }

        [Fact]
        public void ValuesAreWrittenAlikeUnderAnyCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, 1.5m formats as "1,5", so the expected "1.5" shows the output does not
            // follow the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var entity = new { Price = 1.5m, Grade = 'A', Day = DayOfWeek.Friday, Span = TimeSpan.FromMinutes(90), At = new DateTimeOffset(2012, 3, 4, 5, 6, 7, TimeSpan.FromHours(1)), On = new DateTime(2012, 3, 4) };

                // Friday is written as its number, 5. Ninety minutes becomes '01:30:00', and the
                // offset is kept as +01:00.
                Assert.Equal("INSERT INTO t([Price],[Grade],[Day],[Span],[At],[On]) VALUES(1.5,'A',5,'01:30:00','2012-03-04T05:06:07.000+01:00','2012-03-04T00:00:00.000');", SQLHelper.GenerateInsertScript("t", entity));
                Assert.Equal("UPDATE p SET [Price] = 1.5,[Grade] = 'A',[Day] = 5,[Span] = '01:30:00',[At] = '2012-03-04T05:06:07.000+01:00',[On] = '2012-03-04T00:00:00.000' FROM t p", SQLHelper.GenerateUpdateScript("t", "p", entity));
            }
            finally
            {
                // Restored in finally so that a failed assert does not leave German culture on the
                // thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void InsertAsksForTheIdentityOnlyWhenIncluded()
        {
            // Passing true appends a query for the new identity value, with no trailing semicolon
            // after it.
            Assert.Equal("INSERT INTO t([A]) VALUES(1);SELECT CONVERT(int, SCOPE_IDENTITY()) AS [IDENTITY]", SQLHelper.GenerateInsertScript("t", new { A = 1 }, true));
            Assert.Equal("INSERT INTO t([A]) VALUES(1);", SQLHelper.GenerateInsertScript("t", new { A = 1 }));
        }

        [Fact]
        public void UpdateSetsEachNonNullValueThroughTheAlias()
        {
            var sql = SQLHelper.GenerateUpdateScript("[dbo].[People]", "p", new { Name = "it's", Active = false, Age = 7, Note = (string)null });

            // Each column is set as [Name] = value through the alias, and the alias is bound in
            // the FROM clause.
            Assert.Equal("UPDATE p SET [Name] = 'it''s',[Active] = 0,[Age] = 7 FROM [dbo].[People] p", sql);
        }
    }
}
