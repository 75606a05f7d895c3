/*
 * Holds the server settings and runs a batch of requests against one DataSQL connection.
 * DataHelper.Execute sends each DBRequest to the DataSQL operation chosen by its type, stamps each
 * response with the request's token and origin, and then adds the results of DataSQL.ExecuteTask
 * when no errors were counted. Callers fill dBRequests before calling Execute and read Errors
 * afterwards.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Collections.Generic;

namespace data.sql.v1.Core
{
    public class DataConfig
    {
        [DataContract]
        public class Server
        {
            [DataMember]
            public string name_connectionStrings = "SRVSQL";
            [DataMember]
            public string _transactField = "CADENA_SCRIPT";
            /// <summary>
            /// Query template with a {script} placeholder. Execute passes it together with
            /// _transactField to RunQuery and EmailData for request types 0, 4 and 7.
            /// </summary>
            [DataMember]
            public string _transactRules = "select*from [dbo].[W_SCRIPTS] where C_SCRIPT='{script}' or NOM_SCRIPT='{script}'";
            /// <summary>
            /// Captured once, when the Server object is constructed.
            /// </summary>
            [DataMember]
            public string _machineName = System.Environment.MachineName;
            [DataMember]
            public string _user = "";
            [DataMember]
            public string _pwd = "";


            /// <summary>
            /// A null or empty name keeps the default connection-string name.
            /// </summary>
            public Server(string name_connectionStrings = "")
            {
                if (name_connectionStrings != null && name_connectionStrings.Length > 0)
                    this.name_connectionStrings = name_connectionStrings;                
            }
        }
    }

    public class DataHelper
    {
        public string DatabaseName { get; set; }
        public string ServerName { get; set; }
        public string UserName { get; set; }

        public string UserNameSession { get; set; }
        public string UserPwdSession { get; set; }

        public List<string> Errors = new List<string>();
        public List<DB.DBRequest> dBRequests = new List<DB.DBRequest>();

        /// <summary>
        /// Returns one response per request of type 0 or 4–8 and per failed insert, update or
        /// delete. A type outside 0–8 still adds an empty DBResponse. No request runs when the
        /// connection state is false.
        /// </summary>
        public List<DB.DBResponse> Execute(DataConfig.Server _dataConfig)
        {
            var dbResponseList = new List<DB.DBResponse>();
            var dataSql = new DataSQL(_dataConfig);
            // The counter starts from the errors DataSQL already holds after construction, so a
            // failed connection also blocks ExecuteTask.
            var iCountErrors = dataSql.Errors.Count;

            // DataSQL receives this same list, not a copy.
            dataSql._dBRequests = this.dBRequests;

            if (dataSql.ConectionState)
            {
                foreach (DB.DBRequest dbRequest in dBRequests)
                {
                    DB.DBResponse dbResponse = new DB.DBResponse();

                    DatabaseName = dataSql.DatabaseName;
                    ServerName = dataSql.ServerName;
                    UserName = dataSql.UserName;

                    // Each type is tested in a separate if. Types 0 and 4 differ only in the mode
                    // number (1 or 2) given to RunQuery, and types 5 and 6 use the request's table
                    // as the stored-procedure name.
                    if (dbRequest.type == 0) { dbResponse = dataSql.RunQuery(dbRequest, _dataConfig._transactRules, _dataConfig._transactField, 1, dbRequest.transaction); }
                    if (dbRequest.type == 1) { dbResponse = dataSql.InsertData(dbRequest, true); }
                    if (dbRequest.type == 2) { dbResponse = dataSql.UpdateData(dbRequest, true); }
                    if (dbRequest.type == 3) { dbResponse = dataSql.DeleteData(dbRequest, true); }
                    if (dbRequest.type == 4) { dbResponse = dataSql.RunQuery(dbRequest, _dataConfig._transactRules, _dataConfig._transactField, 2, dbRequest.transaction); }
                    if (dbRequest.type == 5) { dbResponse = dataSql.RunQuery(dbRequest.table, dbRequest, System.Data.CommandType.StoredProcedure, Task: dbRequest.transaction); }
                    if (dbRequest.type == 6) { dbResponse = dataSql.RunCommand(dbRequest.table, dbRequest, null, System.Data.CommandType.StoredProcedure, Task: dbRequest.transaction); }
                    if (dbRequest.type == 7) { dbResponse = dataSql.EmailData(dbRequest, _dataConfig._transactRules, _dataConfig._transactField, Task:dbRequest.transaction); }
                    if (dbRequest.type == 8) { dbResponse = dataSql.RunQuery(dbRequest); }

                    // The request's token is carried over so callers can match each response to
                    // its request.
                    dbResponse.token = dbRequest.token;
                    dbResponse.requestOrigin = dbRequest;

                    iCountErrors += dbResponse.Errors.Count();
                    // Successful inserts, updates and deletes are left out of the result, so an
                    // empty list means these all succeeded.
                    if (dbRequest.type != 1 && dbRequest.type != 2 && dbRequest.type != 3) { dbResponseList.Add(dbResponse); }
                    if (dbRequest.type == 1 || dbRequest.type == 2 || dbRequest.type == 3)
                    {
                        if (dbResponse.Errors.Count() > 0)
                        {
                            dbResponseList.Add(dbResponse);
                        }
                    }
                }
            }

            // This test runs whether or not the loop ran.
            if (iCountErrors == 0)
            {
                foreach (var _event in dataSql.ExecuteTask())
                {
                    dbResponseList.Add(_event);
                }
            }
            // Errors is replaced by DataSQL's list, so any errors set before this call are
            // discarded.
            Errors = dataSql.Errors;

            return dbResponseList;
        }
    }
}
