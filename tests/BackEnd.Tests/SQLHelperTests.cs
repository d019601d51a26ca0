using System;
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

            Assert.Equal(string.Format("INSERT INTO [dbo].[People]([Name],[Key],[On],[Active],[Off],[Age]) VALUES('O''Brien','{0}','{1}',1,0,42);", id, new DateTime(2012, 3, 4)), sql);
        }

        [Fact]
        public void InsertAsksForTheIdentityOnlyWhenIncluded()
        {
            Assert.Equal("INSERT INTO t([A]) VALUES(1);SELECT CONVERT(int, SCOPE_IDENTITY()) AS [IDENTITY]", SQLHelper.GenerateInsertScript("t", new { A = 1 }, true));
            Assert.Equal("INSERT INTO t([A]) VALUES(1);", SQLHelper.GenerateInsertScript("t", new { A = 1 }));
        }

        [Fact]
        public void UpdateSetsEachNonNullValueThroughTheAlias()
        {
            var sql = SQLHelper.GenerateUpdateScript("[dbo].[People]", "p", new { Name = "it's", Active = false, Age = 7, Note = (string)null });

            Assert.Equal("UPDATE p SET [Name] = 'it''s',[Active] = 0,[Age] = 7 FROM [dbo].[People] p", sql);
        }
    }
}
