/*
 * Implements DMISQLInterface over one SQLite database file. The constructor opens a single
 * connection, and every Select, SelectInt and Exec call reuses it by building a fresh command on
 * it. Select loads all result rows into a DataTable, SelectInt reads the first value of the first
 * row, and Exec runs statements that return no rows.
 */
using System;
using System.Data;
using DMI;
using Microsoft.Data.Sqlite;

namespace AppContainer
{
    public class DMISQLiteInterface : DMISQLInterface
    {
        private readonly SqliteConnection _connection;

        public DMISQLiteInterface(string dataBaseFile)
        {
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dataBaseFile }.ToString());
            _connection.Open();
        }

        private SqliteCommand Command(string sql)
        {
            var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            return cmd;
        }

        public DataTable Select(string sql)
        {
            var table = new DataTable();
            using (var cmd = Command(sql))
            using (var reader = cmd.ExecuteReader())
            {
                table.Load(reader);
            }
            return table;
        }

        public int SelectInt(string sql)
        {
            using (var cmd = Command(sql))
            {
                object value = cmd.ExecuteScalar();
                // A query that returns no row and a NULL value both come back as 0, so a count or
                // maximum over an empty table reads as zero.
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
            }
        }

        public void Exec(string sql)
        {
            using (var cmd = Command(sql))
            {
                cmd.ExecuteNonQuery();
            }
        }
    }
}
