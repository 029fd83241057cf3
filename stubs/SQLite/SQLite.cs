// Stands in for System.Data.SQLite (its package does not restore here): SQLiteConnection, SQLiteCommand and SQLiteDataReader, on Microsoft.Data.Sqlite.
using Microsoft.Data.Sqlite;

namespace System.Data.SQLite
{
    public class SQLiteConnection : IDisposable
    {
        internal readonly SqliteConnection connection;

        public SQLiteConnection(string connectionString)
        {
            connection = new SqliteConnection(connectionString);
        }

        public ConnectionState State => connection.State;

        public void Open() => connection.Open();

        public void Close() => connection.Close();

        public void Dispose() => connection.Dispose();
    }

    public class SQLiteCommand : IDisposable
    {
        private readonly SqliteCommand command;

        public SQLiteCommand(string commandText, SQLiteConnection connection)
        {
            command = new SqliteCommand(commandText, connection.connection);
        }

        public string CommandText
        {
            get => command.CommandText;
            set => command.CommandText = value;
        }

        public SQLiteDataReader ExecuteReader() => new SQLiteDataReader(command.ExecuteReader());

        public object ExecuteScalar() => command.ExecuteScalar();

        public void Dispose() => command.Dispose();
    }

    public class SQLiteDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;

        internal SQLiteDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool HasRows => reader.HasRows;

        public object this[int ordinal] => reader[ordinal];

        public bool Read() => reader.Read();

        public void Close() => reader.Close();

        public void Dispose() => reader.Dispose();
    }
}
