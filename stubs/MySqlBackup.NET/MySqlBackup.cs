// Stand-in for MySqlBackup.NET (not served by the package registry): the members the database
// backup's MySQL manager calls. ExportToFile writes a full SQL dump of the command's connection
// database by running the mysqldump client with that connection's server, port and credentials.
using System.Diagnostics;

namespace MySql.Data.MySqlClient;

public class MySqlBackup : IDisposable
{
    private readonly MySqlCommand _command;

    public MySqlBackup(MySqlCommand command)
    {
        _command = command;
    }

    public void ExportToFile(string filePath)
    {
        var connection = new MySqlConnectionStringBuilder(_command.Connection.ConnectionString);
        var startInfo = new ProcessStartInfo("mysqldump")
        {
            RedirectStandardError = true,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add($"--host={connection.Server}");
        startInfo.ArgumentList.Add($"--port={connection.Port}");
        startInfo.ArgumentList.Add($"--user={connection.UserID}");
        startInfo.ArgumentList.Add("--single-transaction");
        startInfo.ArgumentList.Add("--routines");
        startInfo.ArgumentList.Add($"--result-file={filePath}");
        startInfo.ArgumentList.Add(connection.Database);
        // The password goes through the environment, not the command line.
        startInfo.Environment["MYSQL_PWD"] = connection.Password;

        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"mysqldump failed ({process.ExitCode}): {error.Trim()}");
    }

    public void Dispose()
    {
    }
}
