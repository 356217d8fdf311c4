/*
 * Wraps one SQLite connection that is opened in the constructor and closed on Dispose; DataStorage
 * creates one per operation inside a using block. Statements take raw SQL plus an optional
 * name-to-value map that becomes command parameters. ExecuteQueryReader returns rows as
 * column-name dictionaries, while the ByCondition methods append a caller-written WHERE clause and
 * map rows onto TerminalResponse or TerminalTransaction. A row that fails to read is logged and
 * skipped, and the rest of the read continues.
 */
using Serilog;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace POSServer.DataStorage
{
    public class DatabaseManager : IDisposable
    {
        private readonly SQLiteConnection connection;

        public DatabaseManager(string connectionString)
        {
            connection = new SQLiteConnection(connectionString);
            connection.Open();
        }

        public void ExecuteNonQuery(string query, bool startTransaction = false)
        {
            ExecuteNonQuery(query, null, startTransaction);
        }

        /// <summary>
        /// With startTransaction, the command runs inside a transaction that is committed only
        /// after success. If ExecuteNonQuery throws, the transaction is disposed without a commit
        /// and its changes are rolled back.
        /// </summary>
        public void ExecuteNonQuery(string query, IDictionary<string, object>? parameters, bool startTransaction = false)
        {
            using var command = new SQLiteCommand(query, connection);
            AddParameters(command, parameters);
            using var transaction = startTransaction ? connection.BeginTransaction() : null;
            command.Transaction = transaction;
            command.ExecuteNonQuery();
            transaction?.Commit();
        }

        public List<Dictionary<string, object>> ExecuteQueryReader(string query)
        {
            return ExecuteQueryReader(query, null);
        }

        /// <summary>
        /// Every row becomes a dictionary from column name to value, with DBNull for NULL columns.
        /// When a join yields the same name twice, the first column wins, for example Responses.Id
        /// over Batch.Id.
        /// </summary>
        public List<Dictionary<string, object>> ExecuteQueryReader(string query, IDictionary<string, object>? parameters)
        {
            var records = new List<Dictionary<string, object>>();
            using var command = new SQLiteCommand(query, connection);
            AddParameters(command, parameters);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var record = new Dictionary<string, object>();
                try
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        if (!record.ContainsKey(reader.GetName(i)))
                            record.Add(reader.GetName(i), reader.GetValue(i));
                    }
                    records.Add(record);
                }catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
            }

            return records;
        }
        
        public List<TerminalResponse> GetRequestsByCondition(string condition)
        {
            return GetRequestsByCondition(condition, null);
        }

        /// <summary>
        /// condition is inserted as SQL text after WHERE, so values belong in parameters. NULL
        /// Response or date columns keep the TerminalResponse defaults: an empty Response and a
        /// DateCreate equal to the read time.
        /// </summary>
        public List<TerminalResponse> GetRequestsByCondition(string condition, IDictionary<string, object>? parameters)
        {
            var records = new List<TerminalResponse>();
            var query =
                        "SELECT * FROM Responses WHERE " + condition + ";";
            using var command = new SQLiteCommand(query, connection);
            AddParameters(command, parameters);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                try
                {
                    var record = new TerminalResponse()
                    {
                        Id_Request = reader["Id_Request"].ToString(),
                        Id_Terminal = reader["Id_Terminal"].ToString(),
                        Request = reader["Request"].ToString()
                    };
                    if (reader["Response"] != DBNull.Value) record.Response = reader["Response"].ToString();
                    if (reader["DateCreate"] != DBNull.Value) record.DateCreate = Convert.ToDateTime(reader["DateCreate"]);
                    if (reader["DateUpdate"] != DBNull.Value) record.DateUpdate = Convert.ToDateTime(reader["DateUpdate"]);
                    records.Add(record);
                }catch(Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
            }

            return records;
        }

        /// <summary>
        /// Takes no parameters, so the whole condition is literal SQL. NULL TxnType or
        /// TransactionDate columns keep the defaults: undefined and the read time.
        /// </summary>
        public List<TerminalTransaction> GetTransactionsByCondition(string condition)
        {
            var records = new List<TerminalTransaction>();
            var query =
                        "SELECT * FROM Batch WHERE " + condition + ";";
            using var command = new SQLiteCommand(query, connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                try
                {
                    var record = new TerminalTransaction()
                    {
                        Id_Request = reader["Id_Request"].ToString(),
                        Id_Terminal = reader["Id_Terminal"].ToString(),
                        TransactionData = reader["TransactionData"].ToString()
                    };
                    if (reader["TxnType"] != DBNull.Value) record.TxnType = ConverData.GetTransactionType(Convert.ToByte(reader["TxnType"]));
                    if (reader["TransactionDate"] != DBNull.Value) record.TransactionDate = Convert.ToDateTime(reader["TransactionDate"]);
                    records.Add(record);
                }catch(Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
            }

            return records;
        }

        /// <summary>
        /// A null value is bound as an empty string. For example, a null id_terminal matches rows
        /// whose Id_Terminal is '' but not rows where it is NULL.
        /// </summary>
        private static void AddParameters(SQLiteCommand command, IDictionary<string, object>? parameters)
        {
            if (parameters == null) return;
            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? string.Empty);
            }
        }

        public void Dispose()
        {
            connection.Close();
            connection.Dispose();
        }
    }
}
