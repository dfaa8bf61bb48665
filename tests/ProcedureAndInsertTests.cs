/*
 * Tests stored procedures made and called through SQLData, and the row-by-row insert job
 * rInsertDataTableAsync. The procedure cases create the procedure on an opened connection and call
 * it on that same connection, with a Hashtable of "@"-prefixed parameters. The insert cases
 * round-trip several column types, an empty table and a table lock taken in the middle of a write.
 */
using System.Collections;
using System.Data;
using Microsoft.Data.SqlClient;
using Xunit;

namespace TelteFen.Tools.Tests;

public class ProcedureAndInsertTests
{
    [Fact]
    public void GetSQLReader_RunsAProcedureWithParameters()
    {
        using var SQLConn = new SqlConnection(StandIn.WithItems("procreader"));
        SQLConn.Open();
        // The procedure is created on the caller's connection, which must be open before it is
        // passed in.
        SQLData.SQLExecute(SQLConn, "CREATE PROCEDURE dbo.ItemsFrom @minId INT AS SELECT Name FROM dbo.[Items] WHERE Id >= @minId");
        using var reader = SQLData.GetSQLReader(SQLConn, "dbo.ItemsFrom", new Hashtable { ["@minId"] = 2 });
        Assert.True(reader.Read());
        // Only the seeded row with Id 2 passes Id >= 2, so exactly one row, "b", is expected.
        Assert.Equal("b", reader.GetString(0));
        Assert.False(reader.Read());
    }

    [Fact]
    public void SQLExecute_RunsAProcedureThatInserts()
    {
        string conn = StandIn.WithItems("procexecute");
        using var SQLConn = new SqlConnection(conn);
        SQLConn.Open();
        SQLData.SQLExecute(SQLConn, "CREATE PROCEDURE AddItem @id INT, @name NVARCHAR(50) AS INSERT INTO dbo.[Items] VALUES (@id, @name)");
        // A bare procedure name plus a Hashtable makes SQLExecute call AddItem with @id 3 and
        // @name "c", and the follow-up query reads that row back.
        SQLData.SQLExecute(SQLConn, "AddItem", new Hashtable { ["@id"] = 3, ["@name"] = "c" });
        Assert.Equal("c", SQLData.ExecuteScaler_String(conn, "SELECT Name FROM dbo.[Items] WHERE Id = 3"));
    }

    [Fact]
    public async Task rInsertDataTableAsync_WritesEveryRow()
    {
        string conn = StandIn.ConnString("insertrows");
        // "[Na]]me]" escapes the closing bracket, so the column is named "Na]me", matching the
        // DataTable column below.
        SQLData.SQLExecute(conn, "CREATE TABLE dbo.[People] (Id INT, [Na]]me] NVARCHAR(50), Big BIGINT, Score FLOAT, Ok BIT, Born DATETIME)");
        var dt = new DataTable();
        foreach (var (name, type) in new[] { ("Id", typeof(int)), ("Na]me", typeof(string)), ("Big", typeof(long)), ("Score", typeof(double)), ("Ok", typeof(bool)), ("Born", typeof(DateTime)) })
            dt.Columns.Add(name, type);
        // 5_000_000_000 does not fit an int, which checks that Big keeps a 64-bit value.
        dt.Rows.Add(1, "Ann", 5_000_000_000L, 1.5, true, new DateTime(2026, 12, 13, 10, 30, 0));
        dt.Rows.Add(2, DBNull.Value, 7L, 0.25, false, new DateTime(1999, 1, 2));

        await SQLData.rInsertDataTableAsync(dt, "People", conn);
        // A clone has the columns but no rows, so this call must succeed and add nothing.
        await SQLData.rInsertDataTableAsync(dt.Clone(), "People", conn);

        DataTable back = SQLData.GetDataTable(conn, "SELECT * FROM dbo.[People] ORDER BY Id");
        // The expected values show that the bit values come back as the ints 1 and 0, and each
        // DateTime comes back as text in "yyyy-MM-dd HH:mm:ss.fff" form.
        Assert.Equal(new object[] { 1, "Ann", 5_000_000_000L, 1.5, 1, "2026-12-13 10:30:00.000", 2, DBNull.Value, 7L, 0.25, 0, "1999-01-02 00:00:00.000" },
            back.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));
    }

    [Fact]
    public async Task rInsertDataTableAsync_ALockMidwayDoesNotWriteRowsTwice()
    {
        string conn = StandIn.ConnString("insertretry");
        SQLData.SQLExecute(conn, "CREATE TABLE Ledger (Id INT)");
        var dt = new DataTable();
        dt.Columns.Add("Id", typeof(int));
        for (int id = 1; id <= 3; id++)
            dt.Rows.Add(id);
        // Another connection starts reading the table as the second row is sent.
        Task? released = null;
        // The ??= makes only the first request that mentions Ledger and ends with "(@p0, 2)", the
        // second row's Id, start the read lock. Every later line leaves released unchanged.
        StandIn.OnRequest(line => released ??= line.Contains("Ledger") && line.EndsWith("(@p0, 2)") ? StandIn.LockForAWhile(conn, "Ledger", read: true) : null);
        try
        {
            await SQLData.rInsertDataTableAsync(dt, "Ledger", conn);
        }
        finally
        {
            // Clearing the hook in finally keeps it from seeing requests of other tests, even if
            // the insert throws.
            StandIn.OnRequest(null);
        }
        // If no request matched, released is still null and awaiting it throws, so this line also
        // proves that the lock was taken.
        await released!;
        // Exactly "1,2,3" means that the rows sent before the lock were not written a second time
        // when the insert carried on.
        Assert.Equal("1,2,3", SQLData.ExecuteScaler_String(conn, "SELECT group_concat(Id) FROM (SELECT Id FROM Ledger ORDER BY Id)"));
    }
}
