/*
 * Tests the bulk-copy jobs of SQLData against a seeded or freshly created table, then reads the
 * result back through ExecuteScaler_String. The cases cover a pre-query and post-query run around
 * the copy, column mappings that rename columns, and the error raised when the target table does
 * not exist.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Xunit;

namespace TelteFen.Tools.Tests;

public class BulkInsertTests
{
    /// <summary>
    /// Builds an empty DataTable whose "Id" column is int and every other column is string, so
    /// callers name only the columns they need.
    /// </summary>
    static DataTable Table(params string[] columns)
    {
        var dt = new DataTable();
        foreach (string column in columns)
            dt.Columns.Add(column, column == "Id" ? typeof(int) : typeof(string));
        return dt;
    }

    [Fact]
    public void BulkInsertDataTable_RunsPreQueryCopyAndPostQuery()
    {
        string conn = StandIn.WithItems("bulk");
        DataTable dt = Table("Id", "Name");
        dt.Rows.Add(5, "e");
        dt.Rows.Add(6, DBNull.Value);
        // The expected "5E,6-" shows the order of the steps. The DELETE pre-query removes the
        // seeded rows, the copy adds 5 and 6, and the post-query uppercases "e" to "E" and turns
        // 6's null Name into "-" through coalesce.
        SQLData.BulkInsertDataTable(dt, "dbo.Items", "DELETE FROM dbo.[Items]", conn, "UPDATE dbo.[Items] SET Name = coalesce(upper(Name), '-')");
        Assert.Equal("5E,6-", SQLData.ExecuteScaler_String(conn, "SELECT group_concat(Id || Name) FROM (SELECT * FROM dbo.[Items] ORDER BY Id)"));
    }

    [Fact]
    public async Task BulkInsertDataTableAsync_FollowsTheColumnMappings()
    {
        string conn = StandIn.ConnString("bulkmapped");
        SQLData.SQLExecute(conn, "CREATE TABLE Mapped (Id INT, Name NVARCHAR(50), Extra NVARCHAR(50))");
        DataTable dt = Table("Key", "Label", "Extra");
        dt.Rows.Add(7, "g", "x");
        // Key and Label are mapped to Id and Name. The expected "7|g|" shows that Extra is left
        // NULL even though it has the same name, so once a mapping dictionary is given, unmapped
        // columns are not copied.
        await SQLData.BulkInsertDataTableAsync(dt, "dbo.Mapped", connString: conn, dicColumnMappings: new() { ["Key"] = "Id", ["Label"] = "Name" });
        Assert.Equal("7|g|", SQLData.ExecuteScaler_String(conn, "SELECT Id || '|' || Name || '|' || coalesce(Extra, '') FROM Mapped"));
    }

    [Fact]
    public void BulkInsertDataTable_ThrowsForAMissingTable()
    {
        DataTable dt = Table("Id");
        dt.Rows.Add(1);
        // SqlBulkCopy wraps the server's error.
        var e = Assert.Throws<InvalidOperationException>(() => SQLData.BulkInsertDataTable(dt, "dbo.Missing", connString: StandIn.ConnString("bulkmissing")));
        // 208 is SQL Server's error number for an unknown object. The SqlException arrives as the
        // inner exception of the InvalidOperationException.
        Assert.Equal(208, Assert.IsType<SqlException>(e.InnerException).Number);
    }
}
