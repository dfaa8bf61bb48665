/*
 * Checks that the r-prefixed SQLData calls retry a statement blocked by a table lock held from
 * another connection, and fail at once on a missing table. Each test uses its own database, and
 * awaits its background task so the lock is released before the test ends.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Xunit;

namespace TelteFen.Tools.Tests;

public class RetryTests
{
    [Fact]
    public async Task rSQLExecute_RetriesALockedTable()
    {
        string conn = StandIn.WithItems("retrylock");
        Task released = StandIn.LockForAWhile(conn, "dbo.[Items]");
        SQLData.rSQLExecute(conn, "INSERT INTO dbo.[Items] VALUES (3, 'c')");
        await released;
        // Two seeded rows, the locker's committed row and the retried insert make four.
        Assert.Equal(4, SQLData.ExecuteScaler_Int(conn, "SELECT COUNT(*) FROM dbo.[Items]"));
    }

    [Fact]
    public async Task rExecuteScaler_Int_DoesNotRetryAMissingTable()
    {
        string conn = StandIn.ConnString("retrymissing");
        // A retry would find this table once it is created; error 208 shows the call failed
        // without waiting.
        Task created = Task.Delay(300).ContinueWith(_ => SQLData.SQLExecute(conn, "CREATE TABLE Later (Id INT)"));
        var e = Assert.Throws<SqlException>(() => SQLData.rExecuteScaler_Int(conn, "SELECT COUNT(*) FROM Later"));
        Assert.Equal(208, e.Number);
        await created;
    }

    [Fact]
    public async Task rExecuteScalerAsync_Int_RetriesALockedTable()
    {
        string conn = StandIn.WithItems("retryasync");
        Task released = StandIn.LockForAWhile(conn, "dbo.[Items]");
        Assert.Equal(4, await SQLData.rExecuteScalerAsync_Int(conn, "INSERT INTO dbo.[Items] VALUES (3, 'c'); SELECT COUNT(*) FROM dbo.[Items]"));
        await released;
    }

    [Fact]
    public async Task AsyncStringAndDataTable_RetryALockedTable()
    {
        string conn = StandIn.WithItems("retryasyncread");
        Task released = StandIn.LockForAWhile(conn, "dbo.[Items]");
        // Both tasks start before either is awaited, so both wait on the lock together.
        Task<string> name = SQLData.rExecuteScalerAsync_String(conn, "INSERT INTO dbo.[Items] VALUES (3, 'c'); SELECT Name FROM dbo.[Items] WHERE Id = 3");
        Task<DataTable> table = SQLData.rGetDataTableAsync(conn, "INSERT INTO dbo.[Items] VALUES (4, 'd'); SELECT Name FROM dbo.[Items] WHERE Id = 4");
        Assert.Equal("c", await name);
        Assert.Equal("d", (await table).Rows.Cast<DataRow>().Single()["Name"]);
        await released;
    }
}
