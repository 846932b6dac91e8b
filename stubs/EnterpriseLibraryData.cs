// Stand-in for Enterprise Library Data (Microsoft.Practices.EnterpriseLibrary.Data), which no registry here serves.
// It holds only what IxviTra.Adapter calls: a Database that runs each command on a connection of its own from
// an ADO.NET provider, and MapBuilder's row mapper, which fills every public settable property from its column.
// SqlDatabase stands in for SQL Server: it hands on to MariaDB (started by start-db.sh with --sql-mode=MSSQL)
// through MySqlConnector, and turns the three-part name HealthCare.dbo.X into MariaDB's HealthCare.X.
using System;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public abstract class Database
    {
        private readonly string connectionString;
        private readonly DbProviderFactory factory;

        protected Database(string connectionString, DbProviderFactory factory)
        {
            this.connectionString = connectionString;
            this.factory = factory;
        }

        public virtual DbCommand GetSqlStringCommand(string query)
        {
            var command = factory.CreateCommand();
            command.CommandText = query;
            return command;
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        // the connection closes with the reader
        public IDataReader ExecuteReader(DbCommand command)
        {
            Open(command);
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public object ExecuteScalar(DbCommand command)
        {
            using (Open(command))
                return command.ExecuteScalar();
        }

        public object ExecuteScalar(CommandType commandType, string commandText)
        {
            var command = GetSqlStringCommand(commandText);
            command.CommandType = commandType;
            return ExecuteScalar(command);
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            using (Open(command))
                return command.ExecuteNonQuery();
        }

        private DbConnection Open(DbCommand command)
        {
            var connection = factory.CreateConnection();
            connection.ConnectionString = connectionString;
            connection.Open();
            command.Connection = connection;
            return connection;
        }
    }

    public interface IRowMapper<T>
    {
        T MapRow(IDataRecord row);
    }

    public static class MapBuilder<T> where T : new()
    {
        public static IRowMapper<T> BuildAllProperties()
        {
            return new PropertyMapper();
        }

        private class PropertyMapper : IRowMapper<T>
        {
            // a column the row lacks is an error; DBNull gives the property's default
            public T MapRow(IDataRecord row)
            {
                var result = new T();
                foreach (var property in typeof(T).GetProperties())
                {
                    if (!property.CanWrite)
                        continue;
                    var value = row[property.Name];
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(result, value is DBNull ? null : Convert.ChangeType(value, type));
                }
                return result;
            }
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    public class SqlDatabase : Database
    {
        public SqlDatabase(string connectionString) : base(connectionString, MySqlConnectorFactory.Instance)
        {
        }

        public override DbCommand GetSqlStringCommand(string query)
        {
            return base.GetSqlStringCommand(query.Replace("HealthCare.dbo.", "HealthCare.", StringComparison.OrdinalIgnoreCase));
        }
    }
}
