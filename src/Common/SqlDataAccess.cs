/*
 * Static pass-throughs that take the Database as an argument and return that Database's result
 * unchanged. Under the Database shown, each execute call opens its own connection for that one
 * command.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace IL.Common
{
    public static class SqlDataAccess
    {
        public static DbCommand GetSqlStringCommand(Database db, string sql)
        {
            return db.GetSqlStringCommand(sql);
        }

        public static void AddInParameter(Database db, DbCommand command, string name, DbType dbType, object value)
        {
            db.AddInParameter(command, name, dbType, value);
        }

        public static object ExecuteScalar(Database db, DbCommand command)
        {
            return db.ExecuteScalar(command);
        }

        /// <summary>
        /// The Database builds the command from the type and text, so the caller never holds the
        /// DbCommand or adds parameters.
        /// </summary>
        public static object ExecuteScalar(Database db, CommandType commandType, string commandText)
        {
            return db.ExecuteScalar(commandType, commandText);
        }

        public static int ExecuteNonQuery(Database db, DbCommand command)
        {
            return db.ExecuteNonQuery(command);
        }
    }
}
