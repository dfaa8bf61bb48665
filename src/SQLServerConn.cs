namespace TelteFen.Tools;
using System.Data.Common;
using System.Text;
/// <summary>
/// SQL Server Helper Class.
/// </summary>
public class SQLServerConn
{
	/// <summary>
	/// Unique identifier of this connection definition.
	/// </summary>
	public string ID { get; set; } = Guid.NewGuid().ToString();
	/// <summary>
	/// Server port.
	/// </summary>
	public int ServerPort { get; set; } = 1433;
	/// <summary>
	/// Type of authentication.  SQL Serrver or Windows.
	/// </summary>
	public AuthType AuthenticationType { get; set; } = AuthType.Windows;
	/// <summary>
	/// Connection timeout.
	/// </summary>
	public int ConnectionTimeOut { get; set; } =30;
	/// <summary>
	/// Application Name.
	/// </summary>
	public string ApplicationName { get; set; } =  "UnAssigned";
	/// <summary>
    /// Base constructor.
    /// </summary>
	public SQLServerConn()
	{

	}
	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="sqlserverName"></param>
	/// <param name="serverPort"></param>
	/// <param name="authenticationType"></param>
	/// <param name="userName"></param>
	/// <param name="password"></param>
	/// <param name="connectionTimeOut"></param>
	public SQLServerConn(string sqlserverName, int serverPort, AuthType authenticationType, string userName, string password, int connectionTimeOut)
	{
		// The parameterless constructor leaves SQLServerName null, which yields "Server = TCP:;".
		SQLServerName = sqlserverName;
		ServerPort = serverPort;
		AuthenticationType = authenticationType;
		UserName = userName;
		Password = password;
		ConnectionTimeOut = connectionTimeOut;
	}
	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="sqlserverName"></param>
	/// <param name="serverPort"></param>
	/// <param name="authenticationType"></param>
	/// <param name="userName"></param>
	/// <param name="password"></param>
	/// <param name="connectionTimeOut"></param>
	/// <param name="appName"></param>
	public SQLServerConn(string sqlserverName, int serverPort, AuthType authenticationType, string userName, string password, int connectionTimeOut, string appName)
	{
		// Unlike the six-argument constructor, this one also replaces the "UnAssigned" application
		// name.
		SQLServerName = sqlserverName;
		ServerPort = serverPort;
		AuthenticationType = authenticationType;
		UserName = userName;
		Password = password;
		ConnectionTimeOut = connectionTimeOut;
		ApplicationName = appName;
	}
	/// <summary>
	/// Name of sql server.
	/// </summary>
	public string? SQLServerName { get; set; }
	/// <summary>
	/// If is SQL Server authentication then contains user name for login.
	/// </summary>
	public string? UserName { get; set; }
	/// <summary>
	/// If SQL Server authentication then contains password for login.
	/// </summary>
	public string? Password { get; set; }
	/// <summary>
	/// Provide for a connection string for SqlConnection.
	/// </summary>
	/// <param name="DatabaseName">Initial instance catalog</param>
	/// <returns></returns>
	public string ConnectionString(string? DatabaseName = default)
	{
		StringBuilder sb = new();
		// The "TCP:" prefix forces the TCP protocol.
		sb.Append($"Server = TCP:{SQLServerName},{ServerPort};");

		// A null name leaves out the Database keyword, so the server's default database for the
		// login is used.
		if (DatabaseName != default)
		{
			DbConnectionStringBuilder.AppendKeyValuePair(sb, "Database", DatabaseName);
			sb.Append(';');
		}

		// Any value other than Windows, including AuthType.None, falls through to SQL Server
		// sign-in with UserName and Password.
		if (AuthenticationType == AuthType.Windows)
		{
			sb.Append("Trusted_Connection = True;");
		}
		else
		{
			// Values are quoted where needed, so a name or password holding ';' or '=' stays one
			// value.
			DbConnectionStringBuilder.AppendKeyValuePair(sb, "User ID", UserName);
			DbConnectionStringBuilder.AppendKeyValuePair(sb, "Password", Password);
			sb.Append(';');
			sb.Append("Trusted_Connection = False;");
		}

		// Value is in seconds; with the default of 30 this yields "Connect Timeout=30;".
		sb.Append($"Connect Timeout={ConnectionTimeOut};");
		sb.Append($"Application Name={ApplicationName};");
		
		sb.Append("MultipleActiveResultSets = true;");
		return sb.ToString();
	}
	
}

public enum AuthType
{
	None,Windows,SQLServer
}
