/*
 * Holds the outcome of one request: its errors, start and end times, the originating request and
 * token, generated SQL scripts and a result table. TableToJson turns a DataTable into row
 * dictionaries, column metadata and a row count that callers read as result.rows, result.cols and
 * result.rowsCount.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Data;

namespace data.sql.v1.DB
{
    [DataContract]
    public class DBResponse
    {
        private List<string> _errors = new List<string>();
        public List<string> Errors
        {
            set { _errors = value; }
            get { return _errors; }
        }

        public DateTime endTime;

        /// <summary>
        /// A null table leaves an empty result with rowsCount 0, replacing any previous result.
        /// </summary>
        public void TableToJson(DataTable _table)
        {
            var _result = new ResultDBResponse();

            var rows = new List<Dictionary<string, object>>();
            var recordRow = new Dictionary<string, object>();
            var recordColums = new Dictionary<string, object>();
            var recordDetailColums = new Dictionary<string, object>();

            if (_table != null)
            {

                foreach (DataRow dr in _table.Rows)
                {
                    recordRow = new Dictionary<string, object>();
                    // Row keys are trimmed column names, so two columns that differ only by
                    // trailing spaces make Add throw. Database nulls are stored as DBNull.Value.
                    foreach (DataColumn cl in _table.Columns)
                        recordRow.Add(cl.ColumnName.Trim(), dr[cl.ColumnName]);

                    rows.Add(recordRow);
                }

                foreach (DataColumn cl in _table.Columns)
                {
                    recordDetailColums = new Dictionary<string, object>();
                    // The type is the lowercase CLR type name, for example "int32" or "string".
                    // cols keys keep the untrimmed column name.
                    recordDetailColums.Add("type", cl.DataType.Name.ToString().ToLower());
                    recordDetailColums.Add("name", cl.ColumnName.ToString());
                    recordColums.Add(cl.ColumnName, recordDetailColums);

                    _result.colsName.Add(cl.ColumnName.ToString());
                }

                _result.rows = rows;
                _result.cols = recordColums;
                _result.rowsCount = _table.Rows.Count;
                _result.tableOrigin = _table;
            }
            result = _result;
        }

        public class ResultDBResponse
        {
            [IgnoreDataMember]
            public DataTable tableOrigin;
            public int rowsCount = 0;
            public List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            public Dictionary<string, object> cols = new Dictionary<string, object>();
            public List<string> colsName = new List<string>();
        }
        /// <summary>
        /// The new GUID is replaced by the request's token in DataHelper.Execute.
        /// </summary>
        public string token = Guid.NewGuid().ToString();
        /// <summary>
        /// Set when the response is constructed. endTime is not set in this class.
        /// </summary>
        public DateTime startTime = DateTime.Now;

        public DBRequest requestOrigin = new DBRequest();
        public ResultDBResponse result = new ResultDBResponse();

        public string SQLScriptInsert = "";
        public string SQLScriptUpdate = "";
        public string SQLScriptDelete = "";
    }
}
