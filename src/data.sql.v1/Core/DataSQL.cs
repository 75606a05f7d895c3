/*
 * Runs SQL Server statements over one connection, binding the name/value items of a DBRequest as
 * @name parameters. Results come back as DBResponse objects that carry rows, counts and error
 * messages; most failures are recorded there instead of thrown. Any statement can run at once or,
 * with Task set, be queued in a private list that ExecuteTask later runs in order inside one
 * transaction, committing only when no response reported errors. The rule-driven RunQuery overload
 * and EmailData first fetch the real SQL text from a configured rules query through a second
 * instance and turn {name} placeholders into parameters. They then either wrap that text with
 * filtering and pagination or render its rows into an HTML email sent by SMTP or SendGrid.
 * InsertData and UpdateData take their statement text from SqlCommandBuilder over a zero-row
 * select, and MasiveSaveData bulk-copies a table.
 */
using Newtonsoft.Json;
using SendGrid;
using SendGrid.Helpers.Mail;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using @global.helper;
using HtmlAgilityPack;
using data.sql.v1.DB;

namespace data.sql.v1.Core
{
    /// <summary>
    /// Each public method opens and closes the shared connection around its own work, except when a
    /// caller-supplied SqlTransaction is in use; then the connection is left open for the
    /// transaction's owner.
    /// </summary>
    public class DataSQL
    {
        /// <summary>
        /// Built in the constructor from the configured connection string; if the constructor fails
        /// before that step it stays null.
        /// </summary>
        private SqlConnection _conection;
        /// <summary>
        /// Set to true only when the constructor's probe open succeeds; nothing later updates it,
        /// so it reflects reachability at construction time only.
        /// </summary>
        private bool _conectionState = false;
        /// <summary>
        /// Passed as the first argument to every action method called through EvaluateAction;
        /// nothing in this class adds to it.
        /// </summary>
        public List<DBRequest> _dBRequests = new List<DBRequest>();
        /// <summary>
        /// Collects messages from the constructor, ExecuteTask and MasiveSaveData; the other
        /// methods report their errors on the returned DBResponse instead.
        /// </summary>
        private List<string> _errors = new List<string>();

        /// <summary>
        /// Each call to the string-based RunQuery fills a new table here, named by that response's
        /// token. The rules overload and EmailData read the fetched SQL text back out of the helper
        /// instance's copy of this set.
        /// </summary>
        private DataSet _dataset = new DataSet();
        /// <summary>
        /// Default rules query and result column used by RunQuery(DBRequest, ...) and EmailData
        /// when the caller passes empty strings; both come from the server configuration.
        /// </summary>
        private string _SQLTransactRules = "";
        private string _SQLTransactField = "";
        private string _databaseName = "";
        private string _serverName = "";
        private string _userName = "";
        /// <summary>
        /// Deferred statements appended by any method called with Task = true; ExecuteTask runs
        /// them in insertion order.
        /// </summary>
        private List<TaskScript> _taskScript = new List<TaskScript>();
        private DataConfig.Server _configServer = new DataConfig.Server("");

        /// <summary>
        /// One deferred statement: the SQL text, the request whose items supply its parameter
        /// values, and the command type to use.
        /// </summary>
        private class TaskScript
        {
            public string _script = "";
            /// <summary>
            /// Supplies parameter values when the statement finally runs; a type of 7 on this
            /// request makes ExecuteTask treat the entry as an email.
            /// </summary>
            public DBRequest _request = new DBRequest();
            /// <summary>
            /// Only RunCommand and the string-based RunQuery pass a caller's type here; every other
            /// place that queues an entry leaves it at Text.
            /// </summary>
            public CommandType _type = CommandType.Text;
        }

        #region Constructor
        /// <summary>
        /// The parameter shadows the field of the same name; the field is only assigned at the end
        /// of the try block, so on any failure ConfigServer keeps its initial empty-server value
        /// and the message goes to Errors.
        /// </summary>
        public DataSQL(DataConfig.Server _configServer)
        {
            SqlConnectionStringBuilder Conection_String = new SqlConnectionStringBuilder();
            try
            {
                // ConnectionStrings returns null for an unknown name, so a missing entry throws
                // here and is caught below with ConectionState left false.
                Conection_String = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings[_configServer.name_connectionStrings].ConnectionString);
                // Credentials from configuration replace those in the connection string only when
                // both user and password are non-empty.
                if (_configServer._user.Length != 0 && _configServer._pwd.Length!=0)
                {
                    Conection_String.UserID = _configServer._user;
                    Conection_String.Password = _configServer._pwd;
                }
                if (_configServer._machineName.Length!=0)
                {
                    Conection_String.WorkstationID = _configServer._machineName;
                }
                _SQLTransactRules = _configServer._transactRules;
                _SQLTransactField = _configServer._transactField;
                // Sets the culture of the calling thread, not just of this object: every later
                // date and number formatting or parsing on that thread uses day/month/year dates,
                // "." as decimal separator and "," as group separator, so 1234.5 prints as
                // "1,234.5".
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-PE");
                Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy";
                Thread.CurrentThread.CurrentCulture.DateTimeFormat.LongDatePattern = "dd/MM/yyyy";
                Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyDecimalSeparator = ".";
                Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyGroupSeparator = ",";
                Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator = ".";
                Thread.CurrentThread.CurrentCulture.NumberFormat.NumberGroupSeparator = ",";


                _conection = new SqlConnection(Conection_String.ConnectionString);

                // Opens and closes once only to test reachability; later methods open the
                // connection again for each use.
                _conection.Open();
                if (_conection.State == ConnectionState.Open)
                {
                    _conectionState = true;
                }
                _conection.Close();

                // Read back from the builder after the overrides above, so UserName reflects the
                // configured user when one replaced the connection string's own.
                _databaseName = Conection_String.InitialCatalog;
                _serverName = Conection_String.DataSource;
                _userName = Conection_String.UserID;
                this._configServer = _configServer;
            }
            catch (Exception Ex)
            {
                _errors.Add(Ex.Message.ToString());
            }

        }
        #endregion

        #region Properties
        public bool ConectionState { get => _conectionState; }
        public List<string> Errors { get => _errors; }

        private List<TaskScript> TaskScripts { get => _taskScript; set => _taskScript = value; }

        public string DatabaseName { get => _databaseName; }

        public string ServerName { get => _serverName; }

        public string UserName { get => _userName; set => _userName = value; }

        public DataConfig.Server ConfigServer { get => _configServer; set => _configServer = value; }
        #endregion
        #region Methods
        /// <summary>
        /// Runs every queued statement on one transaction. Email entries (request type 7) go
        /// through EmailData and all others through RunCommand, so queued queries return only
        /// affected-row counts, not rows. Each response gets the token and origin of its request
        /// and is added in queue order. If the queue is empty the connection is not touched and an
        /// empty list is returned.
        /// </summary>
        public List<DBResponse> ExecuteTask()
        {
            List<DBResponse> response = new List<DBResponse>();
            int error = 0;

            #region SQL execute
            try
            {
                if (_taskScript.Count != 0)
                {
                    // Resets any open state so that Open and BeginTransaction start from a closed
                    // connection.
                    if (_conection.State == ConnectionState.Open)
                    {
                        _conection.Close();
                    }

                    _conection.Open();
                    SqlTransaction tran = _conection.BeginTransaction();
                    foreach (TaskScript item in _taskScript)
                    {
                        DBResponse SQL = new DBResponse();
                        // EmailData runs its rules and format lookups on a separate instance and
                        // connection, so only its final data query joins this transaction.
                        if (item._request.type == 7) //type = email mandar a enviar
                        {
                            SQL = EmailData(item._request, _SQLTransactRules, _SQLTransactField, false, tran);
                        }
                        // The two conditions are complementary, so exactly one branch runs for
                        // each entry.
                        if (item._request.type != 7)//otro request diferente a email
                        {
                            SQL = RunCommand(item._script, item._request, tran, item._type);
                        }
                        // The request's token replaces the one the response generated, so callers
                        // can match each response to the request that produced it.
                        SQL.token = item._request.token;
                        SQL.requestOrigin = item._request;
                        response.Add(SQL);
                        error += SQL.Errors.Count();

                    }
                    // Example: three entries where only the second reports one error give error =
                    // 1, so the whole batch is rolled back, including the first entry's changes;
                    // an email already sent by a type 7 entry is not recalled.
                    if (error == 0)
                    {
                        tran.Commit(); //se confirma todo
                    }
                    if (error != 0)
                    {
                        tran.Rollback(); //se cancela todo
                    }

                    _conection.Close();
                }

            }
            catch (Exception e)
            {
                // Reached when opening, committing or rolling back throws; the message goes to the
                // instance Errors list and the responses gathered so far are still returned.
                if (_conection.State == ConnectionState.Open)
                {
                    _conection.Close();
                }
                string parseEx = e.Message;
                Errors.Add(parseEx);
            }
            #endregion

            return response;


        }
        /// <summary>
        /// Creates a fresh DataActions object and asks Utils.CallByName to invoke the method named
        /// by the item's action, passing the shared request list, the whole request, the item and
        /// this instance. The returned value becomes the item's new value in RunCommand. Any
        /// failure is rethrown as a new Exception carrying only the original message, which
        /// RunCommand then records on its response.
        /// </summary>
        public object EvaluateAction(DBRequest SQLFormRequest, DBRequest.ItemDBRequest SQLFormRequestItem)
        {
            DataActions _act = new DataActions();
            object response = new object();
            try
            {
                response = Utils.CallByName(_act, SQLFormRequestItem.action.name, CallByType.Method, new object[] { _dBRequests, SQLFormRequest, SQLFormRequestItem, this });
            }
            catch (Exception Ex)
            {

                throw new Exception(Ex.Message);
            }


            return response;
        }

        /// <summary>
        /// Executes a non-query and returns the affected-row count in result.rowsCount; ADO.NET
        /// reports -1 for statements that affect no rows. An empty SQL string skips all work and
        /// returns an empty response stamped with endTime.
        /// </summary>
        public DBResponse RunCommand(string SQLTransact = "", DBRequest SQLFormRequest = null, SqlTransaction SQLTransaction = null,CommandType SQLType = CommandType.Text, bool Task = false)
        {
            DBResponse result = new DBResponse();
            SqlCommand SQLCmmnd = new SqlCommand();
            int SQLResult = 0;

            if (SQLTransact.Length != 0)
            {
                try
                {
                    // Queuing returns before parameters are built and before endTime is set; item
                    // actions are evaluated later, when ExecuteTask calls this method again
                    // without Task.
                    if (Task)
                    {
                        _taskScript.Add(new TaskScript { _script = SQLTransact, _request = SQLFormRequest, _type = SQLType });
                        return result;
                    }

                    // A CommandTimeout of 0 removes the time limit on the command.
                    SQLCmmnd = new SqlCommand(SQLTransact, _conection)
                    {
                        CommandTimeout = 0,
                        CommandType = SQLType
                    };

                    if (SQLFormRequest != null)
                    {
                        foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
                        {
                            // The action's result is written back into item.value on the caller's
                            // request object, so the request itself changes and later readers see
                            // the computed value.
                            if (item.action != null)
                            {
                                if (item.action.name.Length != 0)
                                {
                                    item.value = EvaluateAction(SQLFormRequest, item);
                                }
                            }

                            // Items of type "file" are bound as SqlDbType.Image so their bytes are
                            // sent as binary rather than having the type inferred from the value.
                            if (item.type == "file")
                            {
                                SQLCmmnd.Parameters.Add("@" + item.name, SqlDbType.Image).Value = item.value;
                            }
                            else if (item.value == null)
                            {
                                SQLCmmnd.Parameters.AddWithValue("@" + item.name, DBNull.Value);
                            }
                            else
                            {
                                SQLCmmnd.Parameters.AddWithValue("@" + item.name, item.value);
                            }

                        }
                    }

                    // Without a transaction the method owns the connection: it clears any open
                    // state, opens, executes and closes.
                    if (SQLTransaction == null)
                    {
                        if (_conection.State == ConnectionState.Open)
                        {
                            _conection.Close();
                        }

                        _conection.Open();
                        SQLResult = SQLCmmnd.ExecuteNonQuery();
                        _conection.Close();
                    }
                    else
                    {
                        // With a transaction the command joins it and the connection stays open,
                        // because ExecuteTask still needs it for the following entries and the
                        // commit.
                        SQLCmmnd.Transaction = SQLTransaction;
                        SQLResult = SQLCmmnd.ExecuteNonQuery();
                    }


                    result.result.rowsCount = SQLResult;

                }
                catch (Exception Ex)
                {
                    // Any failure, including one from an item action, closes an open connection
                    // and lands in result.Errors rather than propagating.
                    if (_conection.State == ConnectionState.Open)
                    {
                        _conection.Close();
                    }
                    result.Errors.Add(Ex.Message.ToString());

                }
            }


            result.endTime = DateTime.Now;

            return result;
        }

        /// <summary>
        /// Fills a table from SQL text or a stored procedure into the shared DataSet under the
        /// response's token and hands it to result.TableToJson. With SQLScriptGen it also returns
        /// the INSERT, UPDATE and DELETE texts that SqlCommandBuilder derives from the select;
        /// InsertData and UpdateData depend on that. Empty SQL returns an empty response with only
        /// endTime set.
        /// </summary>
        public DBResponse RunQuery(string SQLTransact = "", DBRequest SQLFormRequest = null, CommandType SQLType = CommandType.Text, bool SQLScriptGen = false, bool Task = false, SqlTransaction SQLTransaction = null)
        {
            DBResponse result = new DBResponse();
            DataTable ResultData = new DataTable();
            DataTable SchemaData = new DataTable();
            bool isStoredProcedure = false;

            if (SQLTransact.Length != 0)
            {
                try
                {
                    if (Task)
                    {
                        _taskScript.Add(new TaskScript { _script = SQLTransact, _request = SQLFormRequest, _type = SQLType });
                        return result;
                    }

                    SqlCommand SQLCmmnd = new SqlCommand(SQLTransact, _conection)
                    {
                        CommandTimeout = 0,
                        CommandType = SQLType
                    };

                    SqlCommandBuilder SQLCmmndBuilder;
                    if (SQLFormRequest != null)
                    {
                        // For stored procedures the declared parameters are read first, so that
                        // request items the procedure does not declare can be left out of the
                        // command.
                        if (SQLType == CommandType.StoredProcedure)
                        {
                            isStoredProcedure = true;
                            _conection.Open();
                            // The restriction array filters ProcedureParameters by its third
                            // restriction only, the procedure name; the connection is opened just
                            // for this read and closed again.
                            SchemaData = _conection.GetSchema("ProcedureParameters", new string[] { null, null, SQLTransact });
                            _conection.Close();
                        }

                        foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
                        {
                            // Null values are replaced with DBNull.Value on the request item
                            // itself, so the caller's request is changed as well.
                            if (item.value == null)
                            {
                                item.value = DBNull.Value;
                            }

                            if (!isStoredProcedure)
                            {
                                SQLCmmnd.Parameters.AddWithValue("@" + item.name, item.value);
                            }

                            // Example: an item named id is bound only if the schema has a row with
                            // PARAMETER_NAME = '@id'; quotes in the name are doubled so they
                            // cannot break the DataTable filter expression.
                            if (isStoredProcedure && SchemaData.Select(string.Format("{0} = '@{1}'", "PARAMETER_NAME", item.name.Replace("'", "''"))).Length != 0)
                            {
                                SQLCmmnd.Parameters.AddWithValue("@" + item.name, item.value);
                            }

                        }
                    }

                    if (SQLTransaction != null)
                    {
                        SQLCmmnd.Transaction = SQLTransaction;
                    }

                    // SqlDataAdapter.Fill opens a closed connection and closes it again
                    // afterwards, so no explicit Open is needed; when a transaction is attached
                    // its connection is already open.
                    SqlDataAdapter SQLAdap = new SqlDataAdapter(SQLCmmnd);
                    SQLCmmndBuilder = new SqlCommandBuilder(SQLAdap);
                    SQLAdap.Fill(_dataset, result.token);
                    ResultData = _dataset.Tables[result.token];
                    result.TableToJson(ResultData);

                    // These Get...Command calls throw when the select has no key column
                    // information or spans several tables; the message then lands in result.Errors
                    // and the callers stop.
                    if (SQLScriptGen)
                    {
                        result.SQLScriptInsert = SQLCmmndBuilder.GetInsertCommand().CommandText;
                        result.SQLScriptUpdate = SQLCmmndBuilder.GetUpdateCommand().CommandText;
                        result.SQLScriptDelete = SQLCmmndBuilder.GetDeleteCommand().CommandText;
                    }
                }
                catch (Exception Ex)
                {
                    result.Errors.Add(Ex.Message);
                }
            }

            result.endTime = DateTime.Now;
            return result;
        }
        /// <summary>
        /// Looks up the real SQL text by running the rules query, then either pages and filters it
        /// (_type 1) or executes it as a command (_type 2). Any other _type value returns an empty
        /// response with no error. The request's items supply both the rules query's parameters and
        /// the final statement's parameters.
        /// </summary>
        public DBResponse RunQuery(DBRequest SQLFormRequest = null,string SQLTransactRules = "", string SQLTransactField = "",int _type = 1, bool Task = false, SqlTransaction SQLTransaction = null)
        {
            DBResponse result = new DBResponse();
            DBResponse resultScript = new DBResponse();

            string SQLScriptTransact = "";
            string SQLScriptColumnsNames = "";
            string SQLScriptColumnMethodOrder = "";
            string SQLScriptRowsOnPage = "0";
            string SQLScriptCurrentPage = "0";
            bool SQLScriptUsePagination = false;
            string SQLScriptOnlyColumns = "";
            string SQLScriptTotalRows = "";
            int TotalRows = 0;
            bool lockPaginable = false;

            // Empty arguments fall back to the rules query and field configured for this instance.
            if (SQLTransactRules.Length == 0)
            {
                SQLTransactRules = _SQLTransactRules;
            }
            if (SQLTransactField.Length == 0)
            {
                SQLTransactField = _SQLTransactField;
            }


            // The quoted form is replaced first so that a placeholder written inside quotes
            // becomes a bare parameter: "where CODE='{code}'" turns into "where CODE=@code" rather
            // than "where CODE='@code'".
            foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
            {
                SQLTransactRules = SQLTransactRules.Replace("'{" + item.name + "}'", "@" + item.name);
                SQLTransactRules = SQLTransactRules.Replace("{" + item.name + "}", "@" + item.name);
            }

            // A separate instance runs the rules query on its own connection, so it never joins
            // the SQLTransaction passed in here.
            DataSQL identifier = new DataSQL(new DataConfig.Server(""));
            resultScript = identifier.RunQuery(SQLTransactRules, SQLFormRequest,CommandType.Text, false,false,null);
            // A row count of zero covers both a missing rule and a failed lookup; the helper's
            // errors are not copied, and the else branch reports the same message for both.
            if (resultScript.result.rowsCount != 0)
            {
                SQLScriptTransact = identifier._dataset.Tables[resultScript.token].Rows[0][SQLTransactField].ToString();
                // Prefixes the fetched SQL with a block comment holding the serialized request
                // items and a line with the session user name. Comment delimiters inside the JSON
                // are split apart so the values cannot end the comment early, and line breaks in
                // the user name are flattened so it stays on the comment line.
                SQLScriptTransact = "/*" + JsonConvert.SerializeObject(SQLFormRequest.items).Replace("/*", "/ *").Replace("*/", "* /") + "*/" + "\n" + "--Usuario>> " + SQLFormRequest.UserNameSession?.Replace("\r", " ").Replace("\n", " ") + "\n" + "\n" + SQLScriptTransact;
                // Besides substituting placeholders, this pass reads the grid items: the presence
                // of pagesize alone turns pagination on, and lockPaginable turns it off whatever
                // its value.
                foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
                {
                    SQLScriptTransact = SQLScriptTransact.Replace("'{" + item.name + "}'", "@" + item.name);
                    SQLScriptTransact = SQLScriptTransact.Replace("{" + item.name + "}", "@" + item.name);

                    if (item.name == "sortdatafield")
                    {
                        SQLScriptColumnsNames = item.value.ToString();
                    }

                    if (item.name == "sortorder")
                    {
                        SQLScriptColumnMethodOrder = item.value.ToString();
                    }

                    if (item.name == "pagesize")
                    {
                        SQLScriptUsePagination = true;
                        SQLScriptRowsOnPage = item.value.ToString();
                    }

                    if (item.name == "pagenum")
                    {
                        SQLScriptCurrentPage = item.value.ToString();
                    }

                    if (item.name == "lockPaginable")
                    {
                        lockPaginable = true;
                    }
                }

                if (_type == 1)
                {
                    //se paginara la consulta
                    if (SQLScriptUsePagination && !lockPaginable)
                    {
                        //----------------------------------------------------
                        if (SQLScriptColumnsNames == "")
                        {
                            SQLScriptOnlyColumns = "select top 0 * from (\n" + SQLScriptTransact + "\n) as TableDefCol";
                            resultScript = RunQuery(SQLScriptOnlyColumns, SQLFormRequest,CommandType.Text, false, false, SQLTransaction);
                            if (resultScript.result.colsName.Count != 0)
                            {
                                SQLScriptColumnsNames = resultScript.result.colsName[0];
                            }
                        }

                        //----------------------------------------------------
                        SQLScriptTotalRows = "select count(0) as TotalRows from (\n" + GetFilteringScript(SQLScriptTransact, SQLFormRequest.filters) + "\n) as TableTotalRows";
                        resultScript = RunQuery(SQLScriptTotalRows, SQLFormRequest, CommandType.Text, false, false, SQLTransaction);
                        if (resultScript.result.rowsCount != 0)
                        {
                            TotalRows = Convert.ToInt32(resultScript.result.rows[0]["TotalRows"].ToString());
                        }

                        //----------------------------------------------------
                        if (SQLScriptColumnsNames == "")
                        {
                            SQLScriptColumnsNames = "1";
                        }
                        // The sort direction defaults to ascending when the request gives none.
                        if (SQLScriptColumnMethodOrder == "")
                        {
                            SQLScriptColumnMethodOrder = "asc";
                        }

                        //se aplicara filtros pre paginacion, para devolver solo el cant registros de la paginas configuradas
                        SQLScriptTransact = GetFilteringScript(SQLScriptTransact, SQLFormRequest.filters);
                        SQLScriptTransact = GetPaginationScript(SQLScriptTransact, SQLScriptColumnsNames, SQLScriptColumnMethodOrder, SQLScriptRowsOnPage, SQLScriptCurrentPage);
                        //se ejecuta el query con la paginacion de datos
                    }
                    else //se trae todos los datos sin paginacion
                    {
                        // No filter list is passed here, so GetFilteringScript returns the text
                        // unchanged and request filters are ignored when paging is off.
                        SQLScriptTransact = GetFilteringScript(SQLScriptTransact);
                    }

                    if (!Task)//Ejecucion directa
                    {
                        result = RunQuery(SQLScriptTransact, SQLFormRequest,CommandType.Text,false,false,SQLTransaction);
                    }

                    // Queued text is stored with the default Text type and will run later through
                    // RunCommand in ExecuteTask.
                    if (Task)//se envia a procesar todo en conjunto despues
                    {
                        _taskScript.Add(new TaskScript { _script = SQLScriptTransact, _request = SQLFormRequest });
                    }
                    //se completa la info del paginado
                    if (TotalRows != 0)
                    {
                        result.result.rowsCount = TotalRows;
                    }
                }

                // _type 2 runs the fetched text as a non-query, returning only the affected-row
                // count.
                if (_type == 2)
                {
                    if (!Task)//Ejecucion directa
                    {
                        result = RunCommand(SQLScriptTransact, SQLFormRequest, SQLTransaction, CommandType.Text, false);
                    }

                    if (Task)//se envia a procesar todo en conjunto despues
                    {
                        _taskScript.Add(new TaskScript { _script = SQLScriptTransact, _request = SQLFormRequest });
                    }
                }

            }
            else
            {
                result.Errors.Add("No existe el query en la base de datos.");
            }


            return result;
        }

        public DBResponse RunQuery(DBRequest SQLFormRequest = null)
        {
            DBResponse result = new DBResponse();
            object tabla = SQLFormRequest.search_item_value("table", SQLFormRequest.items);
            object condicion = SQLFormRequest.search_item_value("condition", SQLFormRequest.items);
            // A missing item and an item with an empty value are reported with different messages
            // and return before any SQL runs.
            if (tabla==null || condicion == null)
            {
                result.Errors.Add("Falta definir la variable [table] o [condition].");
                return result;
            }
            if (tabla.ToString().Length==0 || condicion.ToString().Length==0)
            {
                result.Errors.Add("Las variables [table] o [condition] deben tener un valor.");
                return result;
            }
            result = RunQuery(string.Format(@"SELECT * FROM {0} WHERE {1}", GetQuotedName(tabla.ToString()),condicion),SQLFormRequest);
            return result;
        }

        /// <summary>
        /// Metodo general para insertar
        /// </summary>
        /// <param name="SQLFormRequest">Peticion con la tabla y las columnas mas sus valores a insertar</param>
        /// <param name="Task">TRUE: se procesara en conjunto con otras consultas. FALSE: se ejecutara inmediatamente</param>
        /// <returns></returns>
        public DBResponse InsertData(DBRequest SQLFormRequest = null, bool Task = false)
        {
            DBResponse result = new DBResponse();
            DBResponse resultScript = new DBResponse();
            string SQLScriptColumnMin = "";
            List<string> ColumnName = new List<string>();
            int _Count = 0;

            string SQLInsert = "";

            // Both a table name and at least one item are required; otherwise the response carries
            // an error and nothing runs.
            if (SQLFormRequest.table.Length != 0 && SQLFormRequest.items.Count != 0)
            {

                foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
                {
                    ColumnName.Add(item.name);
                }

                // The zero-row select names exactly the requested columns, so a column that does
                // not exist makes RunQuery fail and that error is returned instead of an insert.
                SQLScriptColumnMin = ("select top 0 " + string.Join(",", ColumnName.Select(GetQuotedName)) + " from " + GetQuotedName(SQLFormRequest.table));
                resultScript = RunQuery(SQLScriptColumnMin,null,CommandType.Text,true,false,null);

                if (resultScript.Errors.Count() == 0)
                {
                    // SqlCommandBuilder numbers its parameters @p1, @p2 and so on, following the
                    // order of the columns in the select, which is the order of the request items.
                    SQLInsert = resultScript.SQLScriptInsert;

                    // Items are renamed in order to match that numbering: items Name and Age
                    // become p1 and p2. An item whose bracketed name does not appear in the
                    // generated text keeps its name. The renaming changes the caller's request
                    // items.
                    foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
                    {
                        if (SQLInsert.ToUpper().Contains(string.Format("[{0}]", item.name.ToUpper())))
                        {
                            _Count++;
                            item.name = string.Format("p{0}", _Count);
                        }
                    }

                    if (!Task)
                    {
                        result = RunCommand(SQLInsert, SQLFormRequest, null, CommandType.Text, false);
                    }

                    if (Task)
                    {
                        _taskScript.Add(new TaskScript { _script = SQLInsert, _request = SQLFormRequest });
                    }
                }
                else
                {
                    // The error list object from the column check is handed over as is, not
                    // copied.
                    result.Errors = resultScript.Errors;
                }

            }
            else
            {
                result.Errors.Add("La peticion no tiene tabla o items para procesar.");
            }
            return result;
        }

        /// <summary>
        /// Requires a table, at least one item and a condition. The statement text is built from
        /// SqlCommandBuilder's UPDATE, keeping its SET clause and replacing its generated WHERE
        /// with the caller's condition. Items named in the SET clause are renamed to match the
        /// builder's numbered parameters.
        /// </summary>
        public DBResponse UpdateData(DBRequest SQLFormRequest = null, bool Task = false)
        {
            DBResponse result = new DBResponse();
            DBResponse resultScript = new DBResponse();
            string SQLScriptColumnMin = "";
            List<string> ColumnName = new List<string>();
            int _Count = 0;

            string SQLUpdate = "";
            int WhereIndex;
            string SQLUpdateFinal = "";

            if (SQLFormRequest.table.Length != 0 && SQLFormRequest.items.Count != 0 && SQLFormRequest.condition.Length != 0)
            {
                foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
                {
                    ColumnName.Add(item.name);
                }

                // The caller's condition is part of this zero-row select and the request is passed
                // in, so the condition's @name parameters are bound here as well. GetUpdateCommand
                // needs key column information from this select; without it an error is returned
                // and nothing runs.
                SQLScriptColumnMin = ("select top 0 " + string.Join(",", ColumnName.Select(GetQuotedName)) + " from " + GetQuotedName(SQLFormRequest.table) + " where " + SQLFormRequest.condition);
                resultScript = RunQuery(SQLScriptColumnMin, SQLFormRequest, CommandType.Text, true, false, null);

                if (resultScript.Errors.Count() == 0)
                {
                    SQLUpdate = resultScript.SQLScriptUpdate;
                    // IndexOf is case-sensitive and finds the first occurrence; the builder writes
                    // the keyword in upper case, and everything from it onward is discarded.
                    WhereIndex = SQLUpdate.IndexOf("WHERE");
                    SQLUpdateFinal = SQLUpdate.Substring(0, WhereIndex);
                    // Example: "UPDATE [T] SET [A] = @p1, [B] = @p2 WHERE ((...))" becomes "UPDATE
                    // [T] SET [A] = @p1, [B] = @p2  WHERE " followed by the caller's condition.
                    SQLUpdateFinal = SQLUpdateFinal + " WHERE " + SQLFormRequest.condition;

                    foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
                    {
                        // Only the SET part is searched, so the p-numbering follows the SET
                        // parameters, and items used only by the condition keep their names.
                        if (SQLUpdate.Substring(0, WhereIndex).ToUpper().Contains(string.Format("[{0}]", item.name.ToUpper())))
                        {
                            _Count++;
                            item.name = string.Format("p{0}", _Count);
                        }
                    }

                    if (!Task)
                    {
                        result = RunCommand(SQLUpdateFinal, SQLFormRequest, null, CommandType.Text, false);
                    }

                    if (Task)
                    {
                        _taskScript.Add(new TaskScript { _script = SQLUpdateFinal, _request = SQLFormRequest });
                    }
                }
                else
                {
                    result.Errors = resultScript.Errors;
                }
            }
            else
            {
                result.Errors.Add("La peticion no tiene tabla o items para procesar.");
            }
            return result;
        }

        /// <summary>
        /// Builds DELETE FROM the quoted table WHERE the caller's condition as SQL text; items are
        /// not required, but any present are bound as parameters that the condition may use.
        /// </summary>
        public DBResponse DeleteData(DBRequest SQLFormRequest = null,bool Task = false)
        {
            DBResponse result = new DBResponse();

            string SQLDelete = "";

            if (SQLFormRequest.table.Length != 0 && SQLFormRequest.condition.Length != 0)
            {
                SQLDelete = ("DELETE FROM " + GetQuotedName(SQLFormRequest.table) + " WHERE " + SQLFormRequest.condition);

                if (!Task)
                {
                    result = RunCommand(SQLDelete, SQLFormRequest, null, CommandType.Text, false);
                }

                if (Task)
                {
                    _taskScript.Add(new TaskScript { _script = SQLDelete, _request = SQLFormRequest });
                }
            }
            else
            {
                result.Errors.Add("La peticion no tiene tabla o items para procesar.");
            }

            return result;

        }

        /// <summary>
        /// Fetches the data query from the rules query and an email template from W_FORMATOS by the
        /// codigo_formato item, both through a separate instance outside any transaction. With Task
        /// false it runs the data query, fills the template from its rows and sends the message.
        /// With Task set it only queues the data query, and ExecuteTask later calls this method
        /// again for type 7 requests. The returned response is the data query's, with any sending
        /// error added to it.
        /// </summary>
        public DBResponse EmailData(DBRequest SQLFormRequest = null,string SQLTransactRules = "",string SQLTransactField = "",bool Task = false, SqlTransaction SQLTransaction = null)
        {
            DBResponse result = new DBResponse();
            DBResponse result_format = new DBResponse();
            DBResponse sendingDB = new DBResponse();

            string SQLScriptTransact = "";
            if (SQLTransactRules.Length == 0)
            {
                SQLTransactRules = _SQLTransactRules;
            }
            if (SQLTransactField.Length == 0)
            {
                SQLTransactField = _SQLTransactField;
            }

            foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
            {
                SQLTransactRules = SQLTransactRules.Replace("'{" + item.name + "}'", "@" + item.name);
                SQLTransactRules = SQLTransactRules.Replace("{" + item.name + "}", "@" + item.name);
            }

            DataSQL identifier = new DataSQL(new DataConfig.Server(""));
            result = identifier.RunQuery(SQLTransactRules, SQLFormRequest, CommandType.Text, false, false, null);
            // The request must contain an item named codigo_formato; the template row supplies
            // DESCRIPCION as the subject and CONTENIDO as the body.
            result_format = identifier.RunQuery("select * from W_FORMATOS where CODIGO=@codigo_formato", SQLFormRequest, CommandType.Text, false, false, null);

            // Both the rule and the template must return a row; otherwise nothing runs and one
            // combined error is returned.
            if (result.result.rowsCount != 0 && result_format.result.rowsCount != 0)
            {
                SQLScriptTransact = identifier._dataset.Tables[result.token].Rows[0][SQLTransactField].ToString();
                foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
                {
                    SQLScriptTransact = SQLScriptTransact.Replace("'{" + item.name + "}'", "@" + item.name);
                    SQLScriptTransact = SQLScriptTransact.Replace("{" + item.name + "}", "@" + item.name);
                }

                // No filter list is passed, so this leaves the text unchanged.
                SQLScriptTransact = GetFilteringScript(SQLScriptTransact);

                if (!Task)//Ejecucion directa
                {
                    // The data query runs on this instance's connection and joins SQLTransaction
                    // when ExecuteTask supplies one.
                    sendingDB = RunQuery(SQLScriptTransact, SQLFormRequest, CommandType.Text, false, false, SQLTransaction);
                    if (sendingDB.result.rowsCount != 0)
                    {
                        string Subject = result_format.result.rows[0]["DESCRIPCION"].ToString();
                        string Body = result_format.result.rows[0]["CONTENIDO"].ToString();
                        object email = SQLFormRequest.search_item_value("email", SQLFormRequest.items);
                        object email_cc = SQLFormRequest.search_item_value("cc", SQLFormRequest.items);
                        object email_attachment = SQLFormRequest.search_item_value("attachment", SQLFormRequest.items);
                        object email_tableDetail = SQLFormRequest.search_item_value("tableDetail", SQLFormRequest.items);//tabla de emails para detallar
                        // Top-level placeholders use double braces and take values from the first
                        // data row only: a column Total of 120 turns "{{Total}}" into "120" in
                        // both body and subject.
                        foreach (KeyValuePair<string,object> item in sendingDB.result.rows[0])
                        {
                            Body = Body.Replace("{{" + item.Key.ToString() + "}}", item.Value.ToString());
                            Subject = Subject.Replace("{{" + item.Key.ToString() + "}}", item.Value.ToString());
                        }
                        //procesar deltalle
                        var formBody = new HtmlDocument();
                        formBody.LoadHtml(Body);//mapeando tabla principal
                        if (formBody.DocumentNode.Descendants("table").Any() && email_tableDetail != null)
                        {
                            var formBodyTable = formBody.DocumentNode.SelectSingleNode("//table[@id='" + email_tableDetail + "']");
                            if (formBodyTable != null && formBodyTable.Descendants("tbody").Any()) //solo procesara la tabla si existe
                            {
                                var tablerow_source = formBodyTable.Descendants("tbody").First();
                                if (tablerow_source != null)
                                {
                                    // The template cells are captured before the row is cleared so
                                    // they can still be cloned after being removed from the
                                    // document.
                                    var columnSources = tablerow_source.SelectNodes("tr")[0].SelectNodes("td");
                                    int rowNumber = 0;
                                    if (columnSources != null)
                                    {
                                        // RemoveAll strips the template row's children and
                                        // attributes but leaves the empty tr element in the tbody,
                                        // ahead of the generated rows.
                                        formBody.DocumentNode.SelectSingleNode(string.Format("//table[@id='{0}']/tbody/tr", email_tableDetail)).RemoveAll();
                                        foreach (Dictionary<string,object> rowitem in sendingDB.result.rows)//se procesaran los registros del query email
                                        {
                                            //creando la fila para la tabla destino o generacion automatica
                                            rowNumber += 1;
                                            // Row ids fila-1, fila-2 and so on let the next
                                            // selection find the row just appended; three data
                                            // rows give three rows, each holding clones of the
                                            // template cells.
                                            var RowID = string.Format("fila-{0}", rowNumber);
                                            //fila
                                            var newrow = formBody.CreateElement("tr");
                                            newrow.Attributes.Add("id", RowID);
                                            formBody.DocumentNode.SelectSingleNode(string.Format("//table[@id='{0}']/tbody", email_tableDetail)).AppendChild(newrow);

                                            //columnas y datos
                                            foreach (var columnSource in columnSources)
                                            {
                                                var columnHTML = columnSource.InnerHtml;
                                                //reemplaza {ejemplo} por su valor respectivo
                                                foreach (KeyValuePair<string, object> item in rowitem)
                                                {
                                                    // The double-brace pass already ran over the whole
                                                    // body, so a {{column}} placeholder inside a
                                                    // template cell carries the first row's value, not
                                                    // this row's.
                                                    columnHTML = columnHTML.Replace("{" + item.Key + "}", item.Value.ToString());
                                                }
                                                {
                                                    // Cloning keeps each template cell's attributes;
                                                    // only its inner HTML is replaced with the filled
                                                    // text.
                                                    HtmlNode newcolumn = columnSource.Clone();
                                                    newcolumn.InnerHtml = columnHTML;
                                                    formBody.DocumentNode.SelectSingleNode(string.Format("//table[@id='{1}']/tbody/tr[@id='{0}']", RowID, email_tableDetail)).AppendChild(newcolumn);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The rendered HTML is entity-decoded as a whole before sending.
                        Body = System.Web.HttpUtility.HtmlDecode(formBody.DocumentNode.OuterHtml);
                        // ServicePointManager is process-wide, so this protocol choice also
                        // applies to every other connection the process opens afterwards.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                        //----------------------------------------------------------------------
                        //configuracion del email
                        //----------------------------------------------------------------------
                        try
                        {
                            string SMTPServer = ConfigurationManager.AppSettings["serversmtp"];
                            string SMTPUser = ConfigurationManager.AppSettings["usersmtp"];
                            string SMTPPwd = ConfigurationManager.AppSettings["pwdsmptp"];
                            string SMTPSender = ConfigurationManager.AppSettings["sendersmtp"];

                            // Convert.ToBoolean returns false for a missing setting, so SMTP is
                            // used unless the setting is present and true.
                            bool useSendGrid = Convert.ToBoolean(ConfigurationManager.AppSettings["useSengrid"]);
                            string SendGridKey = ConfigurationManager.AppSettings["apiSengrid"];

                            // Recipient lists may be separated by comma, semicolon, pipe or colon;
                            // empty pieces, such as after a trailing separator, are skipped for To
                            // and Cc.
                            char[] charSeparators = new char[] { ',', ';', '|', ':' };

                            if (!useSendGrid)
                            {
                                // Port 25 with EnableSsl set; the message is sent with the
                                // configured user credentials, not the default ones.
                                using (SmtpClient smtp = new SmtpClient(SMTPServer, 25))
                                {
                                    smtp.EnableSsl = true; //true en deploy
                                    smtp.UseDefaultCredentials = false;
                                    smtp.Credentials = new NetworkCredential(SMTPUser, SMTPPwd);
                                    using (MailMessage message = new MailMessage())
                                    {
                                        // The configured user is the From address and the sender
                                        // setting its display name; SendGrid uses the same pair
                                        // below.
                                        message.From = new MailAddress(SMTPUser, SMTPSender);
                                        if (email != null)
                                        {
                                            foreach (string emailItem in email.ToString().Split(charSeparators))
                                            {
                                                if (emailItem.Length != 0)
                                                {
                                                    message.To.Add(new MailAddress(emailItem));
                                                }
                                            }
                                        }
                                        if (email_cc != null)
                                        {
                                            foreach (string emailItem in email_cc.ToString().Split(charSeparators))
                                            {
                                                if (emailItem.Length != 0)
                                                {
                                                    message.CC.Add(new MailAddress(emailItem));
                                                }
                                            }
                                        }
                                        if (email_attachment!=null)
                                        {
                                            // Each attachment piece is fetched with
                                            // DataUtils.DownloadFile; unlike recipients, empty
                                            // pieces are not skipped here.
                                            foreach (string item in email_attachment.ToString().Split(charSeparators))
                                            {
                                                DBFileResult DBFileResult = DataUtils.DownloadFile(item, "SRVSQL_FILE", "dbo.W_ARCHIVO");
                                                message.Attachments.Add(new System.Net.Mail.Attachment(DBFileResult.GetStream(), DBFileResult.nameFile));
                                            }
                                        }
                                        

                                        message.Subject = Subject;
                                        message.Body = Body;
                                        message.IsBodyHtml = true;
                                        smtp.Send(message);
                                    }
                                }
                            }
                            else
                            {
                                // All To and Cc addresses go into personalization 0, so SendGrid
                                // sends one message to every recipient together.
                                var client = new SendGridClient(SendGridKey);
                                var SGMessage = new SendGridMessage()
                                {
                                    From = new EmailAddress(SMTPUser, SMTPSender),
                                    Subject = Subject                              
                                };

                                SGMessage.AddContent(MimeType.Html, Body);

                                if (email != null)
                                {
                                    foreach (string emailItem in email.ToString().Split(charSeparators))
                                    {
                                        if (emailItem.Length != 0)
                                        {
                                            SGMessage.AddTo(new EmailAddress(emailItem), 0);
                                        }
                                    }
                                }
                                if (email_cc != null)
                                {
                                    foreach (string emailItem in email_cc.ToString().Split(charSeparators))
                                    {
                                        if (emailItem.Length != 0)
                                        {
                                            SGMessage.AddCc(new EmailAddress(emailItem), 0);
                                        }
                                    }
                                }
                                if (email_attachment!=null)
                                {
                                    string[] itemFiles = email_attachment.ToString().Split(charSeparators);
                                    List<SendGrid.Helpers.Mail.Attachment> SGAttachament = new List<SendGrid.Helpers.Mail.Attachment>();
                                    foreach (string item in itemFiles)
                                    {
                                        DBFileResult DBFileResult = DataUtils.DownloadFile(item, "SRVSQL_FILE", "dbo.W_ARCHIVO");
                                        // SendGrid takes attachment content as Base64 text, so the
                                        // downloaded bytes are encoded here.
                                        SGAttachament.Add(new SendGrid.Helpers.Mail.Attachment {Content = Convert.ToBase64String(DBFileResult.content),Filename = DBFileResult.nameFile, Disposition = "attachment"});
                                    }
                                    SGMessage.Attachments = SGAttachament;
                                }
                                // Waits synchronously on the send; a non-success status is turned
                                // into an exception carrying the response body, which is then
                                // recorded below.
                                var response = client.SendEmailAsync(SGMessage).Result;
                                if (!response.IsSuccessStatusCode)
                                {
                                    throw new Exception(response.Body.ReadAsStringAsync().Result);
                                }
                            }

                        }
                        catch (Exception Ex)
                        {
                            // A sending failure is recorded on the returned response, which still
                            // holds the data query's rows.
                            sendingDB.Errors.Add(Ex.Message);
                        }
                    }
                    else
                    {
                        sendingDB.Errors.Add("El query asociado no tiene registros para enviar.");
                    }
                }


                if (Task)//se envia a procesar todo en conjunto despues
                {
                    // Only the data query is queued; the template lookup and the send happen again
                    // when ExecuteTask calls back into this method.
                    _taskScript.Add(new TaskScript { _script = SQLScriptTransact, _request = SQLFormRequest });
                }
            }
            else
            {
                sendingDB.Errors.Add("No existe el query o formato en la base de datos.");
            }

            return sendingDB;
        }

        /// <summary>
        /// Wraps the text in a ROW_NUMBER query that returns one page and adds a _rowNum column to
        /// the result. Page numbers start at 0, and -1 is treated as 0. Example: pagesize 10 and
        /// pagenum 2 give PageNum 3, rows_start 21 and rows_end 30.
        /// </summary>
        public string GetPaginationScript(string SQLScriptTransact, string SQLColToOrder = "", string SQLColMethodOrder = "asc", string SQLPageSize = "1", string SQLPageNum = "0")
        {
            if (SQLPageNum == "-1")
            {
                SQLPageNum = "0";
            }
            int PageSize = Convert.ToInt32(SQLPageSize);
            int PageNum = Convert.ToInt32(SQLPageNum) + 1;
            int rows_start = (PageSize * PageNum) - (PageSize - 1);
            int rows_end = PageSize * PageNum;

            string SQLScriptTransactPager = "SELECT * FROM( SELECT ROW_NUMBER() OVER (ORDER BY {{order_columns_method}}) AS _rowNum, *  from (\n {{script}} \n) as PagA) PagB where _rowNum BETWEEN {{rowsstart}} AND {{rowsend}}";

            // Columns and directions are paired by position; any direction other than "desc",
            // after trimming and ignoring case, becomes asc, so "Name,Date" with "asc,DESC" gives
            // "[Name] asc,[Date] desc".
            string[] columns = SQLColToOrder.Split(',');
            string[] methods = SQLColMethodOrder.Split(',');//asc,asc,
            int index = 0;
            string cols_methods = "";
            foreach (string item in columns)
            {
                if (cols_methods.Length != 0)
                {
                    cols_methods += ",";
                }
                // Closing brackets in column names are doubled so each name stays one bracketed
                // identifier.
                cols_methods += "[" + item.Replace("]", "]]") + "] " + (methods[index].Trim().ToLower() == "desc" ? "desc" : "asc");
                index++;
            }
            SQLScriptTransactPager = SQLScriptTransactPager.Replace("{{order_columns_method}}", cols_methods);
            SQLScriptTransactPager = SQLScriptTransactPager.Replace("{{script}}", SQLScriptTransact);
            SQLScriptTransactPager = SQLScriptTransactPager.Replace("{{rowsstart}}", rows_start.ToString());
            SQLScriptTransactPager = SQLScriptTransactPager.Replace("{{rowsend}}", rows_end.ToString());

            return SQLScriptTransactPager;
        }

        /// <summary>
        /// Returns the text unchanged when filters is null or empty. Otherwise it wraps the text as
        /// a derived table and ANDs one LIKE '%value%' test per filter, with closing brackets
        /// doubled in names and quotes doubled in values: a filter code = A'1 gives "[code] like
        /// '%A''1%'". A null value yields like '%%', which matches every non-null value.
        /// </summary>
        public string GetFilteringScript(string SQLScriptTransact, List<DBRequest.ItemDBFilter> SQLScriptFilters = null)
        {
            string SQLScriptTransactFilter = "SELECT * FROM (\n" + SQLScriptTransact + "\n) as PagFilter";
            string WhereQuery = "";
            string result = "";
            //Filtros dinamicos como where
            if (SQLScriptFilters != null)
            {
                foreach (DBRequest.ItemDBFilter filter in SQLScriptFilters)
                {
                    if (WhereQuery.Length != 0)
                    {
                        WhereQuery += " AND ";
                    }
                    WhereQuery += "[" + filter.name?.Replace("]", "]]") + "] like '%" + filter.value?.ToString().Replace("'", "''") + "%'";
                }
                if (SQLScriptFilters.Count != 0)
                {
                    result = SQLScriptTransactFilter + " WHERE " + WhereQuery;
                }
                else
                {
                    result = SQLScriptTransact;
                }
            }
            else
            {
                result = SQLScriptTransact;
            }

            return result;
        }

        //nombre de tabla o columna entre corchetes, por partes (esquema.tabla)
        public static string GetQuotedName(string SQLName)
        {
            // Example: "dbo.My]Table" becomes "[dbo].[My]]Table]"; every dot starts a new part.
            return string.Join(".", SQLName.Split('.').Select(part => "[" + part.Replace("]", "]]") + "]"));
        }

        /// <summary>
        /// Builds a DataTable whose columns come from the first dictionary's keys, typed from
        /// ColumnsType or as string, then bulk-copies it with mappings by column name. An empty
        /// list fails on DataToSave[0]. A later row with a key that the first row lacks throws
        /// because the column does not exist, and a missing key leaves that cell at its default.
        /// </summary>
        public string MasiveSaveData(string NameOfTable, List<Dictionary<string,object>> DataToSave, Dictionary<string,Type> ColumnsType = null)
        {
            DataTable _TableToSave = new DataTable();
            foreach (string item in DataToSave[0].Keys)
            {
                Type _Type = typeof(string);
                if (ColumnsType!=null && ColumnsType.Keys.Contains(item))
                {
                    _Type = ColumnsType[item];
                }
                _TableToSave.Columns.Add(item, _Type);
            }
            foreach (Dictionary<string,object> row in DataToSave)
            {
                DataRow _row = _TableToSave.NewRow();
                foreach (KeyValuePair<string, object> item in row)
                {
                    _row[item.Key] = item.Value;
                }

                _TableToSave.Rows.Add(_row);
            }

            return MasiveSaveData(NameOfTable, _TableToSave, true);
        }

        /// <summary>
        /// Bulk-copies the table into the named destination and returns "OK", or the error message,
        /// which is also added to Errors. Open throws if the connection is already open. Without
        /// SetMappingWithTable, SqlBulkCopy maps columns by ordinal position.
        /// </summary>
        public string MasiveSaveData(string NameOfTable, DataTable TableToSave, bool SetMappingWithTable = false)
        {
            string result = "";

            _conection.Open();
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(_conection))
            {
                bulkCopy.DestinationTableName = NameOfTable;
                // A BulkCopyTimeout of 0 means the copy has no time limit.
                bulkCopy.BulkCopyTimeout = 0;

                if (SetMappingWithTable)
                {
                    foreach (DataColumn item in TableToSave.Columns)
                    {
                        bulkCopy.ColumnMappings.Add(item.ColumnName, item.ColumnName);
                    }
                }

                try
                {
                    bulkCopy.WriteToServer(TableToSave);
                    result = "OK";
                }
                catch (Exception Ex)
                {
                    result = Ex.Message;
                    _errors.Add(result);
                    if (_conection.State == ConnectionState.Open)
                    {
                        _conection.Close();
                    }
                }
            }

            // Close on a connection already closed in the catch block has no effect.
            _conection.Close();

            return result;

        }

        #region Destructors
        /// <summary>
        /// Releases the shared DataSet and the connection and clears the instance error list; the
        /// queued statements are left as they are.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disponsing)
        {
            if (disponsing)
            {
                _dataset.Dispose();
                _conection.Dispose();
                _errors.Clear();
            }
        }
        #endregion
        #endregion
    }
}
