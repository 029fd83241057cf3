// Stands in for ServiceStack.OrmLite's OrmLiteConnectionFactory, SqliteDialect and the Sqlite dialect provider (not served), on Microsoft.Data.Sqlite.
using System.Data;
using Microsoft.Data.Sqlite;
using ServiceStack.OrmLite.Sqlite;

namespace ServiceStack.OrmLite
{
    public interface IOrmLiteDialectProvider
    {
        IDbConnection CreateConnection(string path);
    }

    public static class SqliteDialect
    {
        public static IOrmLiteDialectProvider Provider { get; } = new SqliteOrmLiteDialectProvider();
    }

    public class OrmLiteConnectionFactory
    {
        private readonly string _path;
        private readonly IOrmLiteDialectProvider _provider;

        public OrmLiteConnectionFactory(string path, IOrmLiteDialectProvider provider)
        {
            _path = path;
            _provider = provider;
        }

        public IDbConnection Open()
        {
            var connection = _provider.CreateConnection(_path);
            connection.Open();
            return connection;
        }
    }
}

namespace ServiceStack.OrmLite.Sqlite
{
    public class SqliteOrmLiteDialectProvider : IOrmLiteDialectProvider
    {
        public IDbConnection CreateConnection(string path)
            => new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
    }
}
