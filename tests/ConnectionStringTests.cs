/*
 * Checks the exact text SQLServerConn builds for SQL Server and Windows sign-in. It also parses a
 * hostile definition back, to prove that separators inside values cannot add keys.
 */
using Microsoft.Data.SqlClient;
using Xunit;

namespace TelteFen.Tools.Tests;

public class ConnectionStringTests
{
    [Fact]
    public void ConnectionString_FollowsTheDefinition()
    {
        // When no application name is passed, the expected text carries "Application
        // Name=UnAssigned".
        var sql = new SQLServerConn("db1", 14330, AuthType.SQLServer, "sa", "pw", 30);
        Assert.Equal("Server = TCP:db1,14330;Database=Sales;User ID=sa;Password=pw;Trusted_Connection = False;"
            + "Connect Timeout=30;Application Name=UnAssigned;MultipleActiveResultSets = true;", sql.ConnectionString("Sales"));

        // With Windows sign-in, and with no database given to ConnectionString(), the string has
        // no Database, User ID or Password keys.
        var windows = new SQLServerConn("db2", 1433, AuthType.Windows, "sa", "pw", 15, "Reports");
        string s = windows.ConnectionString();
        Assert.Equal("Server = TCP:db2,1433;Trusted_Connection = True;Connect Timeout=15;Application Name=Reports;MultipleActiveResultSets = true;", s);

        // A ';' or '=' in a name or password stays part of that value.
        var odd = new SQLServerConn("db1", 1433, AuthType.SQLServer, "sa;Server=other", "p;w=\"1'", 30);
        // Reading the string back through SqlConnectionStringBuilder shows that each odd value
        // survives whole. IntegratedSecurity also stays false even though the database name
        // contains "Trusted_Connection=True".
        var parsed = new SqlConnectionStringBuilder(odd.ConnectionString("Sales;Trusted_Connection=True"));
        Assert.Equal(("sa;Server=other", "p;w=\"1'", "Sales;Trusted_Connection=True", "TCP:db1,1433", false),
            (parsed.UserID, parsed.Password, parsed.InitialCatalog, parsed.DataSource, parsed.IntegratedSecurity));
    }
}
