/*
 * Stores and retrieves files recorded in a SQL table under a C_ARCHIVO token: it can delete a
 * file's row, load one file's bytes, or parse a spreadsheet file into rows. DownloadFile reads the
 * first matching row and fills a DBFileResult from a local path, a binary column or an Azure blob.
 * ReadExcelFromFile builds on DownloadFile using the default connection and table. Each call
 * creates its own DataSQL from the named connection string, so no state is shared between calls.
 */
using ClosedXML.Excel;
using data.sql.v1.Core;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace data.sql.v1.Core
{
    public static class DataUtils
    {
        public static void RemoveFile(string token, String dbConnection = "SRVSQL_FILE", String dbTable = "dbo.W_ARCHIVO")
        {
            data.sql.v1.Core.DataSQL dataSQL = new DataSQL(new DataConfig.Server("")
            {
                name_connectionStrings = dbConnection
            });

            // A null token is treated as empty and single quotes are doubled, so a token like a'b
            // is matched as the literal a'b; any error reported by the delete becomes an
            // exception.
            if (dataSQL.DeleteData(new data.sql.v1.DB.DBRequest
            {
                table = dbTable,
                condition = String.Format("C_ARCHIVO='{0}'", (token ?? "").Replace("'", "''"))
            }).Errors.Count != 0)
            {
                throw new Exception("No se pudo remove el archivo solicitado.");
            }
        }
        public static DBFileResult DownloadFile(string token, String dbConnection = "SRVSQL_FILE", String dbTable = "dbo.W_ARCHIVO")
        {
            DBFileResult dBFileResult = new DBFileResult();
            data.sql.v1.Core.DataSQL dataSQL = new DataSQL(new DataConfig.Server("")
            {
                name_connectionStrings = dbConnection
            });
            var response = dataSQL.RunQuery(String.Format("SELECT*FROM {0} WHERE C_ARCHIVO='{1}'", dbTable, (token ?? "").Replace("'", "''")));
            byte[] content = null;


            // A missing token fails here instead of returning an empty result, and only the first
            // returned row is used after this check.
            if(response.result.rows.Count == 0)
            {
                throw new Exception("El archivo solicitado no existe.");
            }

            // SI EL ARCHIVO NO ESTA EN FORMATO BINARIO NI EN BLOB EL SISTEMA TOMA DE DIRECTORIO
            if (!String.IsNullOrEmpty(response.result.rows[0]["PATH_LOCAL"].ToString()) && String.IsNullOrEmpty(response.result.rows[0]["ARCHIVO"].ToString()) && String.IsNullOrEmpty(response.result.rows[0]["URL_BLOB"].ToString()))
            {
                content = File.ReadAllBytes(response.result.rows[0]["PATH_LOCAL"].ToString());
            }

            if (!String.IsNullOrEmpty(response.result.rows[0]["ARCHIVO"].ToString()))
            {
                // prioriza binario en SQL
                content = (byte[])response.result.rows[0]["ARCHIVO"];
            }

            // The three checks run in order and each later one overwrites content, so when ARCHIVO
            // and URL_BLOB are both filled, the blob download is what gets returned.
            if (!String.IsNullOrEmpty(response.result.rows[0]["URL_BLOB"].ToString()))
            {
                // necesita conexion a internet
                try
                {
                    // The storage account comes from the serverblob app setting, and the stored
                    // URL is resolved through that account's blob client with a five-minute
                    // download timeout.
                    CloudStorageAccount storageAccount = CloudStorageAccount.Parse(System.Configuration.ConfigurationManager.AppSettings["serverblob"]);
                    MemoryStream memoryStream = new MemoryStream();
                    dBFileResult.blobUrl = response.result.rows[0]["URL_BLOB"].ToString();
                    var blobClient = storageAccount.CreateCloudBlobClient();
                    CloudBlob blobData = new CloudBlob(dBFileResult.blobUrl, blobClient);
                    blobData.DownloadToStream(memoryStream, new BlobRequestOptions() { Timeout = TimeSpan.FromMinutes(5) });
                    content = memoryStream.ToArray();

                }catch(Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }

            // generando archivo resultante
            dBFileResult.content = content;
            dBFileResult.nameFile = response.result.rows[0]["NOMBRE_ARCHIVO"].ToString();
            dBFileResult.length = content.Length;
            dBFileResult.token = token;

            return dBFileResult;
        }
        public static List<Dictionary<String, Object>> ReadExcelFromFile(String token)
        {
            List<Dictionary<String, Object>> data = new List<Dictionary<String, Object>>();
            // Always reads from the default connection and table.
            DBFileResult dBFileResult = DownloadFile(token);
            MemoryStream memoryStream = new MemoryStream(dBFileResult.content);
            var workbook = new XLWorkbook(memoryStream);
            var worksheet = workbook.Worksheet(1);
            List<String> headers = new List<string>();
            Int32 index = 0;
            bool first = true;
            foreach (var row in worksheet.Rows())
            {
                if (first)
                {
                    // headers
                    foreach (var cel in row.Cells())
                    {
                        // The first row supplies the keys, and header i is later paired with
                        // column i of each data row.
                        headers.Add(cel.Value.ToString());
                    }
                    first = false;
                    continue;
                }
                Dictionary<String, Object> item = new Dictionary<string, object>();
                index = 0;
                foreach (var header in headers)
                {
                    index++;
                    // Keys are trimmed headers and values are cell text: headers "Id" and " Name "
                    // give keys Id and Name, read from columns 1 and 2. Two headers that trim to
                    // the same text make Add throw.
                    item.Add(header.Trim(), row.Cell(index).Value.ToString());
                }

                data.Add(item);
            }
            return data;
        }
    }
}
