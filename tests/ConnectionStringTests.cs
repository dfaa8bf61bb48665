using Xunit;

namespace TelteFen.Tools.Tests;

public class ConnectionStringTests
{
    [Fact]
    public void ConnectionString_FollowsTheDefinition()
    {
        var sql = new SQLServerConn("db1", 14330, AuthType.SQLServer, "sa", "pw", 30);
        Assert.Equal("Server = TCP:db1,14330;Database = Sales;User ID = sa;Password = pw;Trusted_Connection = False;"
            + "Connect Timeout=30;Application Name=UnAssigned;MultipleActiveResultSets = true;", sql.ConnectionString("Sales"));

        var windows = new SQLServerConn("db2", 1433, AuthType.Windows, "sa", "pw", 15, "Reports");
        string s = windows.ConnectionString();
        Assert.Equal("Server = TCP:db2,1433;Trusted_Connection = True;Connect Timeout=15;Application Name=Reports;MultipleActiveResultSets = true;", s);
    }
}
