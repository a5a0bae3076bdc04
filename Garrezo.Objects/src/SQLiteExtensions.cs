/*
 * Wraps ADO.NET calls for the data layer: it builds SQLite connection strings, creates parameters
 * and data adapters, and runs text or typed commands to return a DataSet, a row count or a single
 * value. Parameters and adapters get their concrete provider type by testing the connection
 * against the SQLite, SQL Server, OLE DB and ODBC classes. Each Execute method creates a command
 * on the given connection, attaches parameters through AddParametersToCommand, runs the command
 * and disposes it, so no command outlives a call. ToMarkList turns the current row of a marks
 * query reader into tick-based marks through MarksDatabaseShard.
 */
namespace Garrezo.Objects
{
    using System;
    using System.Data;
    using System.Data.SQLite;
    using System.Data.Common;
    using System.Xml.Serialization;
    using Garrezo.WaveformFile;
    using Garrezo.Logger;
    /// <summary>
    /// Holds no state: all members are static, and the connection passed to each method stays owned
    /// and disposed by the caller.
    /// </summary>
    public static class SQLiteExtensions
    {
        #region Connection Extensions
        /// <summary>
        /// Gets the connection string
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetConnectionString(string path)
        {
            // The path must have at least two characters, since Substring(0, 2) throws on shorter
            // input; a leading ".." gets a "." prepended, and any other path is used as given.
            path = (path.Substring(0, 2) == @"..") ? @"." + path : path;
            // DefaultTimeout sets the command timeout, in seconds, for connections opened with
            // this string, so 300 gives five minutes.
            return new SQLiteConnectionStringBuilder
            {
                DataSource = path,
                DefaultTimeout = 300
            }.ToString();
        }

        #endregion


        #region Helper Methods
        /// <summary>
        /// Adds the parameters to the quey command
        /// </summary>
        /// <param name="command"></param>
        /// <param name="sqlParams"></param>
        static void AddParametersToCommand(this IDbCommand command, params DbParameter[] sqlParams)
        {
            // A null array is skipped, and the single-argument ExecuteDataset passes exactly that;
            // a params call with no arguments passes an empty array instead, so the loop does not
            // run.
            if (sqlParams != null)
            {
                foreach (DbParameter param in sqlParams)
                {
                    // The returned index is discarded; array order matters for providers that bind
                    // by position, such as OLE DB and ODBC with "?" placeholders.
                    _ = command.Parameters.Add(param);
                }
            }
        }

        #region Create Parameteter
        /// <summary>
        /// Gets the parameter based on the connection
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DbParameter CreateParameter(this DbConnection connection,
                                                  String name,
                                                  Object value)
        {
            // DbConnection has no CreateParameter of its own, so this resolves to the
            // parameterless extension below, and the concrete parameter type follows the
            // connection's provider.
            DbParameter parameter = connection.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            return parameter;
        }

        /// <summary>
        /// Gets the parameter based on the connection
        /// </summary>
        /// <param name="db"></param>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DbParameter CreateParameter(this DbConnection db,
                                         string name,
                                         DbType type,
                                         Object value)
        {
            // Uses the same provider lookup as the overload above; setting DbType fixes the type
            // rather than leaving the provider to infer it from the value.
            DbParameter parameter = db.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = value;
            return parameter;
        }

        /// <summary>
        /// Gets the parameter based on the connection
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static DbParameter CreateParameter(this DbConnection connection)
        {
            DbParameter param = null;
            // The provider is chosen by the runtime type of the connection, checked in this order;
            // for any other connection type no branch matches and null is returned.
            if (connection is SQLiteConnection)
            {
                param = new SQLiteParameter();
            }
            else if (connection is System.Data.SqlClient.SqlConnection)
            {
                param = new System.Data.SqlClient.SqlParameter();
            }
            else if (connection is System.Data.OleDb.OleDbConnection)
            {
                param = new System.Data.OleDb.OleDbParameter();
            }
            else if (connection is System.Data.Odbc.OdbcConnection)
            {
                param = new System.Data.Odbc.OdbcParameter();
            }
            return param;
        }
        #endregion


        #region ExecuteDataset

        /// <summary>
        /// Executes the data set
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public static DataSet ExecuteDataset(this DbConnection connection,
                                             string commandText)
        {
            // The null literal binds to the params array itself rather than to one element, so
            // AddParametersToCommand receives null.
            DataSet it = connection.ExecuteDataset(commandText, null);
            return it;
        }
        /// <summary>
        /// Executes the data set
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandText"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static DataSet ExecuteDataset(this DbConnection connection,
                                             string commandText,
                                             params DbParameter[] parameters)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = commandText;
                command.AddParametersToCommand(parameters);
                // The adapter takes the command as its SelectCommand, and Fill opens a closed
                // connection and closes it again, so this method, unlike ExecuteNonQuery and
                // ExecuteScalar, also works on a closed connection.
                using (DbDataAdapter adapter = CreateDataAdapter(connection, command))
                {
                    DataSet ds = new DataSet();
                    int rows = adapter.Fill(ds);
                    // A command that yields no result set leaves ds with no tables; FillSchema
                    // then asks for the source schema of the select command and adds any tables it
                    // describes.
                    if (ds.Tables.Count == 0)
                    {
                        DataTable[] t = adapter.FillSchema(ds, SchemaType.Source);
                    }
                    // The DataSet holds detached data, so it stays usable after the adapter and
                    // the command are disposed on return.
                    return ds;
                }
            }
        }

        #endregion

        #region ExecuteNonQuery

        /// <summary>
        /// Executes the Query
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public static int ExecuteNonQuery(this DbConnection connection, String commandText)
        {
            // Runs as CommandType.Text with no parameters; the connection must already be open,
            // because DbCommand.ExecuteNonQuery does not open it.
            return connection.ExecuteNonQuery(CommandType.Text,
                                              commandText);
        }

        /// <summary>
        /// Executes a non query
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandType"></param>
        /// <param name="commandText"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static int ExecuteNonQuery(this DbConnection connection,
                                          CommandType commandType,
                                          String commandText,
                                          params DbParameter[] parameters)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = commandType;
                command.CommandText = commandText;
                command.AddParametersToCommand(parameters);
                // Returns the affected-row count reported by the provider.
                return command.ExecuteNonQuery();
            }
        }
        #endregion

        #region ExecuteScalar
        /// <summary>
        /// Executes the scaler
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public static object ExecuteScalar(this DbConnection connection,
                                           String commandText)
        {
            // Same as the full overload, using CommandType.Text and no parameters.
            return connection.ExecuteScalar(CommandType.Text,
                                            commandText);
        }
        /// <summary>
        /// Executes a scaler
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandType"></param>
        /// <param name="commandText"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static object ExecuteScalar(this DbConnection connection,
                                           CommandType commandType,
                                           String commandText,
                                           params DbParameter[] parameters)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandType = commandType;
                command.CommandText = commandText;
                command.AddParametersToCommand(parameters);
                // Yields the first column of the first row, null when there are no rows, and
                // DBNull.Value when that cell is null; the connection must already be open.
                return command.ExecuteScalar();
            }
        }

        #endregion

        #region CreateDataAdapter
        /// <summary>
        /// Creates a data adapter
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static DbDataAdapter CreateDataAdapter(this IDbConnection connection)
        {
            // Returns an adapter with no commands set, so callers must assign SelectCommand and
            // the other commands before Fill or Update; returns null for providers not listed.
            DbDataAdapter it = null;

            if (connection is SQLiteConnection)
            {
                it = new SQLiteDataAdapter();
            }
            else if (connection is System.Data.SqlClient.SqlConnection)
            {
                it = new System.Data.SqlClient.SqlDataAdapter();
            }
            else if (connection is System.Data.OleDb.OleDbConnection)
            {
                it = new System.Data.OleDb.OleDbDataAdapter();
            }
            else if (connection is System.Data.Odbc.OdbcConnection)
            {
                it = new System.Data.Odbc.OdbcDataAdapter();
            }

            return it;
        }

        public static DbDataAdapter CreateDataAdapter(this IDbConnection connection, IDbCommand selectCommand)
        {
            DbDataAdapter it = null;

            if (connection is SQLiteConnection)
            {
                // The "as" cast gives null when the command belongs to a different provider than
                // the connection, which leaves the adapter without a SelectCommand.
                it = new SQLiteDataAdapter(selectCommand as SQLiteCommand);
            }
            else if (connection is System.Data.SqlClient.SqlConnection)
            {
                it = new System.Data.SqlClient.SqlDataAdapter(selectCommand as System.Data.SqlClient.SqlCommand);
            }
            else if (connection is System.Data.OleDb.OleDbConnection)
            {
                it = new System.Data.OleDb.OleDbDataAdapter(selectCommand as System.Data.OleDb.OleDbCommand);
            }
            else if (connection is System.Data.Odbc.OdbcConnection)
            {
                it = new System.Data.Odbc.OdbcDataAdapter(selectCommand as System.Data.Odbc.OdbcCommand);
            }
            return it;
        }

        #endregion
        #endregion

        /// <summary>
        /// Decodes the cycle row of the marks query (tick, markData, cycleMarkIndex, ticksPerSample)
        /// into its marks in ticks, unset marks as long.MinValue.
        /// </summary>
        public static long[] ToMarkList(this SQLiteDataReader reader)
        {
            // Read first because the tick column is divided by it; a zero value makes the long
            // division throw DivideByZeroException.
            var ticksPerSample = Convert.ToInt64(reader["ticksPerSample"]);
            // A NULL markData column comes back as DBNull, which the "as" cast turns into null, so
            // an empty array is used instead.
            var markData = reader["markData"] as byte[] ?? new byte[0];
            // Turns the cycle's tick into a sample index by integer division: tick 1000 with 4
            // ticks per sample gives 250, and any remainder is dropped.
            var tickMark = Convert.ToInt64(reader[Resources.Utility_tickmark]) / ticksPerSample;
            // The marks are decompressed from that sample index and the cycle mark index, and the
            // result is passed with ticksPerSample to StretchByTicksPerSample to give the returned
            // tick values.
            return MarksDatabaseShard.StretchByTicksPerSample(
                MarksDatabaseShard.DecompressMarks(Convert.ToInt32(reader["cycleMarkIndex"]), tickMark, markData), ticksPerSample);
        }
    }


}
