using Microsoft.Data.SqlClient;
using TelteFen.Tools.StandIn;

namespace TelteFen.Tools.Tests;

/// <summary>
/// One SQL Server stand-in for the test run, on a free port; each test takes its own database.
/// </summary>
static class StandIn
{
    static readonly TdsStandIn Server = new(0, "sa", "StandIn1", Path.Combine(Path.GetTempPath(), "tds-standin-" + Guid.NewGuid()));

    public static string ConnString(string database, string password = "StandIn1")
        => new SQLServerConn("localhost", Server.Port, AuthType.SQLServer, "sa", password, 30).ConnectionString(database) + "Encrypt=False;";

    /// <summary>A database holding dbo.Items with rows (1, 'a') and (2, 'b').</summary>
    public static string WithItems(string database)
    {
        string conn = ConnString(database);
        SQLData.SQLExecute(conn, "CREATE TABLE dbo.[Items] (Id INT, Name NVARCHAR(50)); INSERT INTO dbo.[Items] VALUES (1, 'a'), (2, 'b')");
        return conn;
    }

    /// <summary>Hands each request's log line to onRequest, before the stand-in runs it.</summary>
    public static void OnRequest(Action<string>? onRequest) => Server.Log = onRequest;

    /// <summary>
    /// Holds a write lock (or a read lock, which stops others committing) on the table from
    /// another connection for about one and a half seconds, longer than the stand-in waits for a
    /// lock.
    /// </summary>
    public static Task LockForAWhile(string conn, string table, bool read = false)
    {
        var locker = new SqlConnection(conn);
        locker.Open();
        SQLData.SQLExecute(locker, "BEGIN TRANSACTION; " + (read ? $"SELECT COUNT(*) FROM {table}" : $"INSERT INTO {table} VALUES (0, 'lock')"));
        return Task.Delay(1500).ContinueWith(_ =>
        {
            SQLData.SQLExecute(locker, "COMMIT");
            locker.Dispose();
        });
    }
}
