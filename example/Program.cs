// Runs each job of TelteFen.Tools once against the SQL Server stand-in on localhost:1433 (start it
// first, see README.md).
using System.Collections;
using System.Data;
using Microsoft.Data.SqlClient;
using TelteFen.Tools;

// The builder's string already ends with ';', so this key needs no separator. Encrypt=False turns
// off the client's default encryption for this local connection.
string connString = new SQLServerConn("localhost", 1433, AuthType.SQLServer, "sa", "StandIn1", 30, "TelteFen.Tools example")
    .ConnectionString("Example") + "Encrypt=False;";
string Count() => $"{SQLData.ExecuteScaler_Int(connString, "SELECT COUNT(*) FROM dbo.[Items]")} rows";

// Dropping first lets the example run again and still start from two rows.
SQLData.SQLExecute(connString, "DROP TABLE IF EXISTS dbo.[Items]; CREATE TABLE dbo.[Items] (Id INT, Name NVARCHAR(50)); INSERT INTO dbo.[Items] VALUES (1, 'apple'), (2, 'pear')");
Console.WriteLine("SQLExecute: created dbo.Items with two rows");
Console.WriteLine($"ExecuteScaler_Int: {Count()}");
Console.WriteLine($"ExecuteScaler_String: {SQLData.ExecuteScaler_String(connString, "SELECT Name FROM dbo.[Items] WHERE Id = 2")}");

DataTable dt = SQLData.GetDataTable(connString, "SELECT Id, Name FROM dbo.[Items] ORDER BY Id");
Console.WriteLine($"GetDataTable: {string.Join(", ", dt.Rows.Cast<DataRow>().Select(r => $"{r["Id"]} {r["Name"]}"))}");

using (SqlDataReader reader = SQLData.GetSQLReader(connString, "SELECT Name FROM dbo.[Items] ORDER BY Id"))
    while (reader.Read())
        Console.WriteLine($"GetSQLReader: {reader.GetString(0)}");

using (SqlConnection SQLConn = new SqlConnection(connString))
{
    SQLConn.Open();
    SQLData.SQLExecute(SQLConn, "CREATE OR ALTER PROCEDURE dbo.ItemsFrom @minId INT AS SELECT Name FROM dbo.[Items] WHERE Id >= @minId");
    using SqlDataReader reader = SQLData.GetSQLReader(SQLConn, "dbo.ItemsFrom", new Hashtable { ["@minId"] = 2 });
    while (reader.Read())
        Console.WriteLine($"GetSQLReader, procedure dbo.ItemsFrom @minId = 2: {reader.GetString(0)}");
}

var bulk = new DataTable();
bulk.Columns.Add("Id", typeof(int));
bulk.Columns.Add("Name", typeof(string));
bulk.Rows.Add(3, "plum");
bulk.Rows.Add(4, "fig");
// Clone copies only the columns, so rows starts empty with Id and Name.
var rows = bulk.Clone();
SQLData.BulkInsertDataTable(bulk, "dbo.Items", connString: connString);
// Count queries afresh on each call: 2 seeded plus 2 copied gives 4 here, and 6 after the insert
// below.
Console.WriteLine($"BulkInsertDataTable: {Count()}");

rows.Rows.Add(5, "kiwi");
rows.Rows.Add(6, DBNull.Value);
await SQLData.rInsertDataTableAsync(rows, "Items", connString);
Console.WriteLine($"rInsertDataTableAsync: {Count()}");
