/*
 * Tests the query and execute jobs of SQLData: scalars, DataTable loading, readers on the caller's
 * connection or on their own, and the synchronous, async and r-prefixed variants. Most cases start
 * from the Items table that StandIn.WithItems returns. The assertions expect that table to hold
 * the rows (1, "a") and (2, "b").
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Xunit;

namespace TelteFen.Tools.Tests;

public class QueryJobTests
{
    [Fact]
    public void ExecuteScaler_Int_ReadsACount()
    {
        string conn = StandIn.WithItems("scalarint");
        // The two seeded rows give a count of 2.
        Assert.Equal(2, SQLData.ExecuteScaler_Int(conn, "SELECT COUNT(*) FROM dbo.[Items]"));
    }

    [Fact]
    public void ExecuteScaler_String_ReadsAValue()
    {
        string conn = StandIn.WithItems("scalarstring");
        Assert.Equal("b", SQLData.ExecuteScaler_String(conn, "SELECT Name FROM dbo.[Items] WHERE Id = 2"));
    }

    [Fact]
    public void GetDataTable_LoadsTheRows()
    {
        string conn = StandIn.WithItems("datatable");
        DataTable dt = SQLData.GetDataTable(conn, "SELECT Id, Name FROM dbo.[Items] ORDER BY Id");
        // Id comes back as int and Name as string, in Id order.
        Assert.Equal(new object[] { 1, "a", 2, "b" }, dt.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));
    }

    [Fact]
    public void GetSQLReader_ReadsOnTheCallersConnection()
    {
        using var SQLConn = new SqlConnection(StandIn.WithItems("reader"));
        SQLConn.Open();
        // Here the reader uses the already opened connection passed in. The using declarations
        // dispose the reader before the connection.
        using var reader = SQLData.GetSQLReader(SQLConn, "SELECT Name FROM dbo.[Items] ORDER BY Id");
        var names = new List<string>();
        while (reader.Read())
            names.Add(reader.GetString(0));
        Assert.Equal(new[] { "a", "b" }, names);
    }

    [Fact]
    public async Task GetSQLReader_ReadsOnItsOwnConnection()
    {
        string conn = StandIn.WithItems("ownreader");
        var names = new List<string>();
        // Given only a connection string, GetSQLReader opens a connection of its own. The second
        // block repeats the read through the async variant, so the names list ends as "a", "b"
        // twice.
        using (var reader = SQLData.GetSQLReader(conn, "SELECT Name FROM dbo.[Items] ORDER BY Id"))
            while (reader.Read())
                names.Add(reader.GetString(0));
        using (var reader = await SQLData.GetSQLReaderAsync(conn, "SELECT Name FROM dbo.[Items] ORDER BY Id"))
            while (await reader.ReadAsync())
                names.Add(reader.GetString(0));
        Assert.Equal(new[] { "a", "b", "a", "b" }, names);
    }

    [Fact]
    public async Task rExecuteScalerAsync_Int_FiveArguments_ReadsAnInt()
    {
        string conn = StandIn.WithItems("asyncint");
        // This case pins the five-argument overload, which must give the same count as
        // ExecuteScaler_Int.
        Assert.Equal(2, await SQLData.rExecuteScalerAsync_Int(conn, "SELECT COUNT(*) FROM dbo.[Items]", 120, 3, 750));
    }

    [Fact]
    public void SQLExecute_InsertsRows()
    {
        string conn = StandIn.WithItems("execute");
        SQLData.SQLExecute(conn, "INSERT INTO dbo.[Items] VALUES (3, 'c')");
        // rSQLExecute runs after SQLExecute on the same table, so both inserts must be present for
        // "a,b,c,d" to match.
        SQLData.rSQLExecute(conn, "INSERT INTO dbo.[Items] VALUES (4, 'd')");
        // Ordering inside the subquery makes group_concat join the names in Id order.
        Assert.Equal("a,b,c,d", SQLData.ExecuteScaler_String(conn, "SELECT group_concat(Name) FROM (SELECT Name FROM dbo.[Items] ORDER BY Id)"));
    }

    [Fact]
    public async Task Scalers_NoRowsAndNull()
    {
        string conn = StandIn.WithItems("scalarrules");
        // These three calls pin how the scalars handle missing values. With no matching row, the
        // int scalar throws NullReferenceException and the async string scalar returns null, while
        // a row holding SQL NULL gives "" from the string scalar.
        Assert.Throws<NullReferenceException>(() => SQLData.ExecuteScaler_Int(conn, "SELECT Id FROM dbo.[Items] WHERE Id = 9"));
        Assert.Null(await SQLData.ExecuteScalerAsync_String(conn, "SELECT Name FROM dbo.[Items] WHERE Id = 9"));
        Assert.Equal("", SQLData.ExecuteScaler_String(conn, "SELECT NULL"));
    }

    [Fact]
    public void WrongPassword_IsRefused()
    {
        // 18456 is SQL Server's number for a failed login. The second argument of ConnString gives
        // a password the server refuses.
        var e = Assert.Throws<SqlException>(() => SQLData.ExecuteScaler_Int(StandIn.ConnString("login", "wrong"), "SELECT 1"));
        Assert.Equal(18456, e.Number);
    }
}
