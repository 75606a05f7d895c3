/*
 * Supplies values for request items whose action generates a value before an insert: a correlative
 * number from a server script, the next numeric id of a column, a value copied from another
 * request in the same batch, or a column read from a query. Each method takes the whole batch
 * (SQLForm), the request being built, the item being filled and the active DataSQL. Each returns
 * either the generated value or throws an Exception that stops the operation. GetNumberCorrelative
 * and GetQueryId run through DataHelper.Execute, while GetNextId runs its SQL directly on a new
 * DataSQL built from the caller's server settings.
 */
using data.sql.v1.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace data.sql.v1.Core
{
    public class DataActions
    {
        /// <summary>
        /// Asks the server for a correlative number and returns the NUMERO column of the first row
        /// as a string. It throws when the helper reports any error or the script returns no rows.
        /// </summary>
        public static object GetNumberCorrelative(List<DBRequest> SQLForm, DBRequest SQLFormRequest, DBRequest.ItemDBRequest SQLFormRequestItem, DataSQL SQLObject)
        {
            var _returnValue = string.Empty;
            var Helper = new DataHelper();
            var dbRequest = new DBRequest();
            var dbConfig = new DataConfig.Server("");
            var dbResponse = new List<DBResponse>();


            // Type 1 is the code DataHelper.Execute sends to InsertData, so a value is generated
            // only for inserts; for any other request type the item's current value is passed back
            // unchanged.
            if (SQLFormRequest.type != 1)
            {
                return SQLFormRequestItem.value;
            }

            // The new request keeps type 0, so Execute routes it to RunQuery with the server's
            // script lookup rules. The action's args are appended after the script item and are
            // shared with the source item, not copied.
            dbRequest.add_item("script", "gbl_obtener_numero_correlativo_por_tipo");
            dbRequest.add_item(SQLFormRequestItem.action.args);
            Helper.dBRequests.Add(dbRequest);

            // The empty name passed to DataConfig.Server keeps its default connection-string name,
            // so this call does not use SQLObject's connection.
            dbResponse = Helper.Execute(dbConfig);

            if (Helper.Errors.Count > 0)
            {
                throw (new Exception("Ocurrió un problema al generar correlativo, la operación no se puede continuar."));
            }

            if (dbResponse[0].result.rowsCount > 0)
            {
                _returnValue = dbResponse[0].result.rows[0]["NUMERO"].ToString();
            }
            else
            {
                throw (new Exception("La operación generar correlativo no genero ningún resultado."));
            }

            return _returnValue;
        }

        /// <summary>
        /// Computes the next id as the largest value of the item's column cast to INT, plus one.
        /// The optional columns arg limits the count to rows matching the current request's values,
        /// and the optional max_length arg pads the result with zeros.
        /// </summary>
        public static object GetNextId(List<DBRequest> SQLForm, DBRequest SQLFormRequest, DBRequest.ItemDBRequest SQLFormRequestItem, DataSQL SQLObject)
        {
            object max_length = SQLFormRequest.search_item_value("max_length", SQLFormRequestItem.action.args);
            object ref_union = SQLFormRequest.search_item_value("columns", SQLFormRequestItem.action.args);

            // With ISNULL an empty table or filtered set yields 0+1, so the first id is 1; with an
            // existing maximum of 41 the result is 42.
            var  output = $"SELECT ISNULL(MAX(CAST({DataSQL.GetQuotedName(SQLFormRequestItem.originalName)} AS INT)),0)+1 as NUMERO from {DataSQL.GetQuotedName(SQLFormRequest.table)} WITH (NOLOCK)";
            var  _returnValue = new object();

            var dataSQL = new DataSQL(SQLObject.ConfigServer);
            var dbResponse = new DBResponse();
            var iLength = 0;

            if (SQLFormRequest.type != 1)
            {
                return SQLFormRequestItem.value;
            }

            var filter = "";
            if (ref_union == null)
                ref_union = "";
            // The columns arg may separate names with ',', ';', '|' or '-'. For example "EMP,YEAR"
            // becomes two equality tests joined by AND, and each test takes the value from the
            // item of the same name in this request. A listed name with no matching item throws.
            if (((string)ref_union).Length > 0)
            {
                foreach (var item in ((string)ref_union).Split(new char[] { ',', ';', '|', '-' }))
                {
                    if (filter.Length > 0)
                    {
                        filter += " AND ";
                    }
                    var _sitem = SQLFormRequest.search_item_value(item, null);
                    if (_sitem == null)
                    {
                        throw (new Exception($"La columna de referencia [{item}] no existe en la petición."));
                    }
                    // Single quotes inside the value are doubled, so a value such as O'Neil stays
                    // inside its string literal.
                    filter += $"{DataSQL.GetQuotedName(item)}='{_sitem.ToString().Replace("'", "''")}'";
                }

                output = $"{output} where {filter}";
            }

            dbResponse = dataSQL.RunQuery(output, null, System.Data.CommandType.Text, false, false, null);

            // All error texts are joined with no separator into a single message.
            if (dbResponse.Errors.Count > 0)
            {
                var errs = "";
                foreach (var item in dbResponse.Errors)
                {
                    errs += item;
                }
                throw (new Exception($"Ocurrió un problema al generar correlativo, la operación no puede continuar [{errs}]."));
            }

            if (dbResponse.result.rowsCount > 0)
            {
                _returnValue = dbResponse.result.rows[0]["NUMERO"].ToString();

                // A max_length that is missing, not an integer or not positive leaves the number
                // unpadded. Otherwise twenty zeros are put in front of it and the string is cut to
                // iLength by GetRight.
                if (max_length != null)
                {
                    try
                    {
                        if (int.TryParse(max_length.ToString(), out iLength) && (iLength > 0))
                        {
                            _returnValue = global.helper.Utils.GetRight(string.Format("00000000000000000000{0}", _returnValue), iLength);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw (new Exception(ex.Message));
                    }
                }

                return _returnValue;
            }
            else
            {
                throw (new Exception("La operación generar correlativo no genero ningún resultado."));
            }
        }

        /// <summary>
        /// Copies a value from another request in the same batch, found by its token, which lets a
        /// child row take a value such as an id from its parent. Both the token and column args are
        /// required. The method returns null when no request in SQLForm has that token.
        /// </summary>
        public static object GetParentId(List<DBRequest> SQLForm, DBRequest SQLFormRequest, DBRequest.ItemDBRequest SQLFormRequestItem, DataSQL SQLObject)
        {
            object _token = SQLFormRequest.search_item_value("token", SQLFormRequestItem.action.args);
            object _column = SQLFormRequest.search_item_value("column", SQLFormRequestItem.action.args);

            if (_token == null)
            {
                throw (new Exception("No se ha indicado el parametro [token]."));
            }

            if (_column == null)
            {
                throw (new Exception("No se ha indicado el parametro [column]."));
            }


            foreach (DBRequest sqlfr in SQLForm)
            {
                if (sqlfr.token == (string)_token)
                {
                    // The column is looked up case-insensitively by current or original item name.
                    // A missing column gives null.
                    object _value = sqlfr.search_item_value((string)_column, sqlfr.items);
                    if (_token == null)
                    {
                        throw (new Exception("La columna indicada en el parametro [column] no existe."));
                    }
                    return (string)_value;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs a query built from the action's args and returns one column of its first row, or
        /// the item's own value when no column arg is given.
        /// </summary>
        public static object GetQueryId(List<DBRequest> SQLForm, DBRequest SQLFormRequest, DBRequest.ItemDBRequest SQLFormRequestItem, DataSQL SQLObject)
        {
            object _column = SQLFormRequest.search_item_value("column", SQLFormRequestItem.action.args);
            object _refers = SQLFormRequest.search_item_value("refers", SQLFormRequestItem.action.args);

            var _returnValue = string.Empty;
            var Helper = new DataHelper();
            var dbRequest = new DBRequest();
            var dbConfig = SQLObject.ConfigServer;
            var dbResponse = new List<DBResponse>();

            dbRequest.add_item(SQLFormRequestItem.action.args);

            if (_refers == null)
                _refers = "";
            // Items named in refers (same separators as in GetNextId) are copied from the current
            // request as parameters. Names with no matching item are skipped without an error.
            if (((string)_refers).Length > 0)
            {
                foreach (var item in ((string)_refers).Split(new char[] { ',', ';', '|', '-' }))
                {
                    if (SQLFormRequest.search_item(item, SQLFormRequest.items) != null)
                    {
                        var _sitem = SQLFormRequest.search_item(item, SQLFormRequest.items);
                        dbRequest.add_item(item, _sitem.value);
                    }
                }
            }

            Helper.dBRequests.Add(dbRequest);

            dbResponse = Helper.Execute(dbConfig);
            // When the query reports exactly one error, its own text becomes the exception
            // message. Any other helper error produces the generic message below.
            if (dbResponse[0].Errors.Count == 1)
            {
                throw (new Exception(dbResponse[0].Errors[0].ToString()));
            }

            if (Helper.Errors.Count > 0)
            {
                throw (new Exception("Ocurrió un problema al generar correlativo, la operación no se puede continuar."));
            }

            if (_column != null)
            {
                if (dbResponse[0].result.rowsCount > 0)
                {
                    // When the rows come from DBResponse.TableToJson, keys are trimmed column
                    // names compared with the dictionary's default case-sensitive comparer, so the
                    // column arg must match exactly.
                    if (dbResponse[0].result.rows[0].ContainsKey((string)_column) == true)
                    {
                        _returnValue = dbResponse[0].result.rows[0][(string)_column].ToString();
                    }
                    else
                    {
                        throw (new Exception(string.Format("La columna [{0}] no existe en el query solicitado.", _column)));
                    }
                }
                else
                {
                    throw (new Exception("La operación generar correlativo no genero ningún resultado."));
                }
            }
            else
            {
                _returnValue = SQLFormRequestItem.value.ToString();
            }

            return _returnValue;
        }
    }
}
