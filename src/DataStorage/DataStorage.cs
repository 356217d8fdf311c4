/*
 * Keeps terminal requests, their responses and successful transactions in a SQLite file through
 * DatabaseManager. AddRequest first stores a Base64 request row keyed by terminal id and request
 * id. AddResponse later fills that row's Response and, for a successful result that carries
 * transaction data, adds a Batch row in the same database transaction. The Get methods read back
 * by the same two keys and decode Base64 JSON into Result or ResponseDTO objects. Every database
 * call opens a fresh connection inside a lock on one shared object, and failures are logged and
 * returned as null or false.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using POSServer.Interface;
using Serilog;

namespace POSServer.DataStorage
{
    public class DataStorage
    {
        private readonly Dictionary<string, TerminalResponse> dataStorage = new Dictionary<string, TerminalResponse>();
        private readonly string storageFilePath = "response.json";
        /// <summary>
        /// If building the configured path in the constructor throws, this relative file name is
        /// what the instance keeps using.
        /// </summary>
        private readonly string connectionString = "Data Source=response.db;Version=3;";

        /// <summary>
        /// Serialises every connection opened by this instance. The lock belongs to the instance,
        /// so two DataStorage objects can still reach the same file at the same time.
        /// </summary>
        private object lockConnect = new object();

        public DataStorage()
        {
            try
            {
                // The database file sits in the folder stored under defConsts.pathDB. If that
                // lookup throws, the default connection string stays, InitializeStorage is not
                // reached and only a Fatal log entry remains.
                connectionString = "Data Source=" + Path.Combine(Program.Consts[defConsts.pathDB],"response.db") + ";Version=3;";
                InitializeStorage();
            }
            catch (Exception e)
            {
                Log.Fatal(e.Message ?? "");
            }
        }

        /// <summary>
        /// Creates the Responses and Batch tables and their lookup indexes, and IF NOT EXISTS makes
        /// this repeatable on every start. Returns true only when the script ran, and false after
        /// logging any error.
        /// </summary>
        private bool InitializeStorage()
        {
            var result = false;
            lock (lockConnect)
            {
                try
                {
                    using (var dbManager = new DatabaseManager(connectionString))
                    {
                        // Create the Responses table if it doesn't already exist
                        var createTableQuery = @"CREATE TABLE IF NOT EXISTS Responses (
                                                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                                        Id_Request VARCHAR(36),
                                                        Id_Terminal VARCHAR(36),
                                                        Request TEXT,
                                                        Response TEXT,
                                                        DateCreate DATETIME,
                                                        DateUpdate DATETIME
                                                    );
                                                    CREATE INDEX IF NOT EXISTS idx_Id_Request ON Responses (Id_Request);
                                                    CREATE INDEX IF NOT EXISTS idx_Id_Terminal ON Responses (Id_Terminal);
                                                    
                                                    CREATE TABLE IF NOT EXISTS Batch (
                                                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                                        Id_Request VARCHAR(36),
                                                        Id_Terminal VARCHAR(36),
                                                        TxnTypeCode INTEGER,
                                                        TxnType VARCHAR(25),
                                                        TransactionData TEXT,
                                                        TransactionDate DATETIME
                                                    );
                                                    CREATE INDEX IF NOT EXISTS idx_Batch_Id_Request ON Batch (Id_Request);
                                                    CREATE INDEX IF NOT EXISTS idx_Batch_Id_Terminal ON Batch (Id_Terminal);
                                                   ";
                        dbManager.ExecuteNonQuery(createTableQuery);
                    }
                    result = true;
                }
                catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
            }

            return result;
        }

        /// <summary>
        /// Decodes a Base64 column value back to UTF-8 text; null or empty input returns null
        /// without decoding.
        /// </summary>
        public string GetData(string base64Data)
        {
            if (string.IsNullOrEmpty(base64Data)) return null;
            return ConverData.GetData(base64Data);
        }

        /// <summary>
        /// Returns the raw Responses row for the pair, with Request and Response still Base64.
        /// Returns null when the request id is empty or no row matches.
        /// </summary>
        public TerminalResponse GetRequest(string id_terminal, string id_request)
        {
            if (string.IsNullOrEmpty(id_request)) return null;
            return GetRequestResponse(id_terminal, id_request);
        }

        /// <summary>
        /// Returns the decoded stored response for the pair, as either a success Result or an error
        /// Result, or null.
        /// </summary>
        public Result GetResponse(string id_terminal, string id_request)
        {
            if (string.IsNullOrEmpty(id_request)) return null;
            return GetResponseData(id_terminal, id_request);
        }
        
        /// <summary>
        /// Returns the transaction saved in Batch for the pair, which exists only after AddResponse
        /// stored a successful result.
        /// </summary>
        public ResponseDTO GetTransaction(string id_terminal, string id_request)
        {
            if (string.IsNullOrEmpty(id_request)) return null;
            return GetTransactionData(id_terminal, id_request);
        }

        /// <summary>
        /// Returns the response of the newest request row for the terminal, whatever its request
        /// id.
        /// </summary>
        public Result GetLastResult(string id_terminal)
        {
            return GetLastResultData(id_terminal);
        }

        /// <summary>
        /// Stores data as Base64 UTF-8 and returns the request id that was used. An empty
        /// id_request keeps the GUID that TerminalResponse generates, so the new id reaches the
        /// caller through the return value. Null comes back only when AddRequestData fails, and
        /// null data makes GetBytes throw here.
        /// </summary>
        public string AddRequest(string id_terminal, string id_request, string data)
        {
            var value = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data));
            var terminalResponse = new TerminalResponse()
            {
                Id_Terminal = id_terminal,
                Request = value
            };
            if (!string.IsNullOrEmpty(id_request))
            {
                terminalResponse.Id_Request = id_request;
            }
            return AddRequestData(terminalResponse) ? terminalResponse.Id_Request : null;
        }

        
        /// <summary>
        /// Writes data as the response of an existing request row and, when it describes a
        /// successful transaction, records that transaction in Batch. Returns false for an empty
        /// request id or any logged error.
        /// </summary>
        public bool AddResponse(string id_terminal, string id_request, object data)
        {
            // Taken once so the Response update and the Batch row share one timestamp.
            var dateCreate = DateTime.Now;
            if (string.IsNullOrEmpty(id_request)) return false;
            Log.Information("Update request '" + id_request + "' to database ...");
            try
            {
                // A Result is read as Result<BaseResponseDTO>; any other Result leaves
                // terminalResponse null, so only the response text is saved. Non-Result data is
                // cast to BaseResponseDTO, and any other type throws and ends in the outer catch
                // with false.
                var terminalResponse = data is Result ? (data as Result<BaseResponseDTO>)?._data : (BaseResponseDTO)data;

                // The whole object, wrapper included, is stored as JSON, which GetResponseData
                // deserialises back into Result<BaseResponseDTO> or Result<ErrorResponse>.
                var value = JsonConvert.SerializeObject(data);
                ResponseDTO terminalTransaction = terminalResponse?.result;
                
                var parameters = new Dictionary<string, object>
                {
                    { "@id_request", id_request },
                    { "@id_terminal", id_terminal }
                };
                // Only the row matching both ids is updated. If AddRequest never stored one, this
                // changes nothing, yet the Batch insert below still runs.
                var query = $@"UPDATE Responses SET
                                                             Response='{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value))}',
                                                             DateUpdate='{dateCreate.ToString("yyyy-MM-dd HH:mm:ss")}'
                                                         WHERE
                                                             Id_Request=@id_request AND Id_Terminal=@id_terminal;
                                       ";
                // Batch gets a row only when success is set and result is present. For example, a
                // response with success false updates Responses alone.
                if (terminalResponse != null && terminalResponse.success && terminalTransaction != null)
                {
                    value = JsonConvert.SerializeObject(terminalTransaction);
                    // TxnTypeCode keeps the raw code and TxnType the enum name from
                    // ConverData.GetTransactionType; an undeclared code gives 'undefined'.
                    // TransactionData holds only the ResponseDTO as Base64 JSON.
                    query += $@"

                                     INSERT OR IGNORE INTO Batch
                                                            (Id_Request, Id_Terminal, TxnTypeCode, TxnType, TransactionData, TransactionDate)
                                                           VALUES
                                                            (
                                                             @id_request,
                                                             @id_terminal,
                                                             '{terminalTransaction.txn_type}',
                                                             '{ConverData.GetTransactionType(terminalTransaction.txn_type)}',
                                                             '{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value))}',
                                                             '{dateCreate.ToString("yyyy-MM-dd HH:mm:ss")}'
                                                            );
                                    ";
                }
                
                lock (lockConnect)
                {
                    try
                    {
                        using (var dbManager = new DatabaseManager(connectionString))
                        {
                            // Both statements run in one transaction, so the response update and
                            // the Batch row are committed together or not at all.
                            dbManager.ExecuteNonQuery(query, parameters, true);
                        }
                        return true;
                    }
                    catch (Exception e)
                    {
                        Log.Fatal(e.Message ?? "");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Fatal(e.Message ?? "");
            }
            return false;
        }

        /// <summary>
        /// Inserts the request row only when no row with the same request id and terminal id
        /// exists, so repeating AddRequest with the same ids keeps the first Request and
        /// DateCreate. It still returns true in that case; false means a database error.
        /// </summary>
        private bool AddRequestData(TerminalResponse terminalResponse)
        {
            Log.Information("Add request'" + terminalResponse.Id_Request + "' to database ...");
            var parameters = new Dictionary<string, object>
            {
                { "@id_request", terminalResponse.Id_Request },
                { "@id_terminal", terminalResponse.Id_Terminal }
            };
            // DateCreate is the time the TerminalResponse was built in AddRequest, written as
            // local time in yyyy-MM-dd HH:mm:ss text.
            var insertQuery =
                $"INSERT OR IGNORE INTO Responses (Id_Request, Id_Terminal, Request, DateCreate) VALUES (@id_request, @id_terminal, '{terminalResponse.Request}', '{terminalResponse.DateCreate.ToString("yyyy-MM-dd HH:mm:ss")}');";

            lock (lockConnect)
            {
                try
                {
                    using (var dbManager = new DatabaseManager(connectionString))
                    {
                        // The existence check and the insert share one connection under the lock,
                        // so no other call on this instance can insert in between.
                        var values = dbManager.ExecuteQueryReader(
                                                                  "SELECT *\r\n                                                            FROM Responses" +
                                                                  "\r\n                                                            WHERE Responses.Id_Request = @id_request" +
                                                                  "\r\n                                                                  AND Responses.Id_Terminal = @id_terminal", parameters);
                        if(values.Count == 0)
                            dbManager.ExecuteNonQuery(insertQuery, parameters, true);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
            }
            return false;
        }

        private void UpdateRequestResponses(TerminalResponse terminalResponse)
        {
        }

        /// <summary>
        /// Reads through GetRequestsByCondition; if several rows match, the first one returned is
        /// used.
        /// </summary>
        private TerminalResponse GetRequestResponse(string id_terminal, string id_request)
        {
            Log.Information("Get request'" + id_request + "' from database ...");
            if (string.IsNullOrEmpty(id_request)) return null;
            
            TerminalResponse result = null;
            lock (lockConnect)
            {
                try
                {
                    using (var dbManager = new DatabaseManager(connectionString))
                    {
                        // Only parameter names appear in the condition text, and DatabaseManager
                        // binds the values.
                        var condition = "Id_Terminal=@id_terminal AND Id_Request=@id_request";
                        var parameters = new Dictionary<string, object>
                        {
                            { "@id_request", id_request },
                            { "@id_terminal", id_terminal }
                        };
                        var records = dbManager.GetRequestsByCondition(condition, parameters);
                        if (records.Count > 0)
                        {
                            result = records[0];
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the matching rows under the lock, then decodes them outside it. Each row
        /// overwrites result, so with duplicate rows the last one read wins.
        /// </summary>
        private Result GetResponseData(string id_terminal, string id_request)
        {
            Result result = null;
            var records = new List<Dictionary<string, object>>();
            lock (lockConnect)
            {
                try
                {
                    using (var dbManager = new DatabaseManager(connectionString))
                    {
                        var parameters = new Dictionary<string, object>
                        {
                            { "@id_request", id_request },
                            { "@id_terminal", id_terminal }
                        };
                        records = dbManager.ExecuteQueryReader(
                                                               "SELECT *\r\n                                                              FROM Responses" +
                                                               "\r\n                                                              WHERE Responses.Id_Request = @id_request" +
                                                               "\r\n                                                                 AND Responses.Id_Terminal = @id_terminal", parameters);
                    }
                }
                catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
            }

            foreach (var record in records)
            {
                try
                {
                    // A row with no response yet holds NULL, which reaches GetData as an empty
                    // string and yields null JSON. Both deserialisation attempts then fail, the
                    // outer catch logs it, and result stays as it was.
                    if (record.TryGetValue("Response", out object? value))
                    {
                        var json = GetData(value.ToString());
                        try
                        {
                            // The success shape is tried first; if Json.NET throws, the same text
                            // is read as Result<ErrorResponse>.
                            result = JsonConvert.DeserializeObject<Result<BaseResponseDTO>>(json);
                        }
                        catch
                        {
                            result = JsonConvert.DeserializeObject<Result<ErrorResponse>>(json);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
            }

            return result;
        }
        
        /// <summary>
        /// Joins each Responses row with its Batch rows on both ids and decodes TransactionData.
        /// With several Batch rows for one request, the last one read wins.
        /// </summary>
        private ResponseDTO GetTransactionData(string id_terminal, string id_request)
        {
            ResponseDTO result = null;
            var records = new List<Dictionary<string, object>>();
            lock (lockConnect)
            {
                try
                {
                    using (var dbManager = new DatabaseManager(connectionString))
                    {
                        var parameters = new Dictionary<string, object>
                        {
                            { "@id_request", id_request },
                            { "@id_terminal", id_terminal }
                        };
                        // Both tables have Id, Id_Request and Id_Terminal columns.
                        // ExecuteQueryReader keeps the first of each duplicate name, so those keys
                        // hold the Responses values.
                        records = dbManager.ExecuteQueryReader(
                                                               @"SELECT *
                                                              FROM Responses
                                                              INNER JOIN Batch
                                                              ON Responses.Id_Request = Batch.Id_Request
                                                                 AND Responses.Id_Terminal = Batch.Id_Terminal
                                                              WHERE Responses.Id_Request = @id_request
                                                                 AND Responses.Id_Terminal = @id_terminal", parameters);
                    }
                }
                catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
            }

            foreach (var record in records)
            {
                try
                {
                    if (record.TryGetValue("TransactionData", out object? value))
                    {
                        result = JsonConvert.DeserializeObject<ResponseDTO>(GetData(value.ToString()));
                    }
                }
                catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
            }

            return result;
        }

        /// <summary>
        /// Takes the single Responses row with the highest Id for the terminal, which is the most
        /// recently inserted request. Its response is decoded the same way as in GetResponseData.
        /// </summary>
        private Result GetLastResultData(string id_terminal)
        {
            Result result = null;
            var records = new List<Dictionary<string, object>>();
            lock (lockConnect)
            {
                try
                {
                    using (var dbManager = new DatabaseManager(connectionString))
                    {
                        var parameters = new Dictionary<string, object>
                        {
                            { "@id_terminal", id_terminal }
                        };
                        // SQLite column names are case-insensitive, so 'id' sorts by the Id
                        // primary key.
                        records = dbManager.ExecuteQueryReader(
                                                               "SELECT *\r\n" +
                                                               "                                                              FROM Responses" +
                                                               "\r\n                                                              WHERE Responses.Id_Terminal = @id_terminal" +
                                                               "\r\n" +
                                                               "                                                              ORDER BY id DESC\r\n" +
                                                               "                                                              LIMIT 1", parameters);
                    }
                }
                catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
            }

            foreach (var record in records)
            {
                try
                {
                    if (record.TryGetValue("Response", out object? value))
                    {
                        var json = GetData(value.ToString());
                        try
                        {
                            result = JsonConvert.DeserializeObject<Result<BaseResponseDTO>>(json);
                            // Overwrites the id in the stored JSON with the row's Id_Request, so
                            // the returned result carries the request id of that row. If _data is
                            // null, this throws and the text is then read as
                            // Result<ErrorResponse>.
                            if (record.TryGetValue("Id_Request", out object? valueIdRequest))
                            {
                                (result as Result<BaseResponseDTO>)._data.id = valueIdRequest.ToString();
                            }
                        }
                        catch
                        {
                            result = JsonConvert.DeserializeObject<Result<ErrorResponse>>(json);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
            }

            return result;
        }
    }
}
