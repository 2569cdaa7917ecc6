// Stand-in for MySqlBackup.NET (not served by the package registry): the members the database
// backup's MySQL manager calls. ExportToFile writes an SQL dump of the command's connection
// database through that open connection: each table's CREATE statement and its rows as INSERTs.
using System.Globalization;
using System.Text;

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
        using var writer = new StreamWriter(filePath, false, new UTF8Encoding(false));
        writer.WriteLine($"-- Dump of database {Quote(_command.Connection.Database)}");
        writer.WriteLine("SET FOREIGN_KEY_CHECKS=0;");

        var tables = new List<string>();
        // Only base tables are dumped here. MySqlBackup.NET also exports views and stored routines
        // by default.
        _command.CommandText = "SHOW FULL TABLES WHERE Table_type = 'BASE TABLE'";
        using (var reader = _command.ExecuteReader())
            while (reader.Read())
                tables.Add(reader.GetString(0));

        foreach (var table in tables)
        {
            _command.CommandText = $"SHOW CREATE TABLE {Quote(table)}";
            using (var reader = _command.ExecuteReader())
            {
                reader.Read();
                writer.WriteLine($"DROP TABLE IF EXISTS {Quote(table)};");
                writer.WriteLine(reader.GetString(1) + ";");
            }

            _command.CommandText = $"SELECT * FROM {Quote(table)}";
            using (var reader = _command.ExecuteReader())
                while (reader.Read())
                {
                    var values = Enumerable.Range(0, reader.FieldCount).Select(i => Literal(reader.GetValue(i)));
                    // Each row gets its own INSERT. MySqlBackup.NET by default packs several rows
                    // into each INSERT.
                    writer.WriteLine($"INSERT INTO {Quote(table)} VALUES ({string.Join(", ", values)});");
                }
        }

        writer.WriteLine("SET FOREIGN_KEY_CHECKS=1;");
    }

    private static string Quote(string identifier) => "`" + identifier.Replace("`", "``") + "`";

    private static string Literal(object value) => value switch
    {
        DBNull => "NULL",
        bool flag => flag ? "1" : "0",
        byte[] bytes => bytes.Length == 0 ? "''" : "0x" + Convert.ToHexString(bytes),
        DateTime date => $"'{date:yyyy-MM-dd HH:mm:ss.ffffff}'",
        string text => "'" + MySqlHelper.EscapeString(text) + "'",
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => "'" + MySqlHelper.EscapeString(value.ToString()) + "'"
    };

    public void Dispose()
    {
    }
}
