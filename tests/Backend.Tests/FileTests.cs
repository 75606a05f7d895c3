/*
 * Checks file storage and retrieval. Each test writes a W_ARCHIVO row through Store, then reads it
 * back through DataUtils by its token. DownloadsFromEachPlace covers rows that hold only a local
 * path, stored bytes, or a blob URL, and AssertSameBytes checks every way a DBFileResult exposes
 * its bytes. The other tests cover removal, a missing token, and an Excel workbook kept as stored
 * file bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Azure.Storage.Blobs;
using ClosedXML.Excel;
using data.sql.v1.Core;
using Xunit;

namespace Backend.Tests
{
    public class FileTests
    {
        /// <summary>
        /// Writes one W_ARCHIVO row keyed by token. The bytes go in as a "file" item, and the
        /// single response must carry no errors. The path, content and blob arguments may each be
        /// null, which is how a test chooses where the bytes live.
        /// </summary>
        private static void Store(string token, string name, string path = null, byte[] content = null, string blob = null)
        {
            var request = Db.Request(1, "dbo.W_ARCHIVO", "", "C_ARCHIVO", token, "NOMBRE_ARCHIVO", name, "PATH_LOCAL", path, "URL_BLOB", blob);
            request.add_item("ARCHIVO", content, "file");
            Assert.Empty(Assert.Single(Db.Execute(out _, request)).Errors);
        }

        private static void AssertSameBytes(DBFileResult file, byte[] expected, string name)
        {
            Assert.Equal(expected, file.content);
            Assert.Equal(name, file.nameFile);
            Assert.Equal(expected.Length, file.length);
            string saved = file.SaveTemporal();
            // SaveTemporal writes into a folder under Temporal that differs per save, so only the
            // tail Temporal/<folder>/<name> is fixed. The folder name is therefore taken from the
            // returned path itself.
            Assert.EndsWith(Path.Combine("Temporal", Path.GetFileName(Path.GetDirectoryName(saved)), name), saved);
            Assert.Equal(expected, File.ReadAllBytes(saved));
            Assert.Equal(expected, file.GetStream().ToArray());
        }

        [Fact]
        public void DownloadsFromEachPlace()
        {
            byte[] local = { 1, 2, 3 }, stored = { 4, 5 }, remote = { 6, 7, 8, 9 };
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, local);
            BlobContainerClient container = new BlobServiceClient("UseDevelopmentStorage=true").GetBlobContainerClient("archivos");
            container.CreateIfNotExists();
            BlobClient blob = container.GetBlobClient("remoto.bin");
            // Overwrite is true, so repeated runs against the same container don't fail on an
            // existing blob.
            blob.Upload(new BinaryData(remote), true);
            Store("F-LOCAL", "local.bin", path);
            // This row has both a path and stored bytes, and the download must return the stored
            // {4, 5}, not the file's {1, 2, 3}.
            Store("F-SQL", "sql.bin", path, stored);
            // The path here names no file on disk, yet the stored bytes still come back.
            Store("F-SQL-MOVIDO", "sql.bin", path + ".movido", stored);
            Store("F-BLOB", "remoto.bin", null, null, blob.Uri.ToString());

            AssertSameBytes(DataUtils.DownloadFile("F-LOCAL"), local, "local.bin");
            AssertSameBytes(DataUtils.DownloadFile("F-SQL"), stored, "sql.bin");
            Assert.Equal(stored, DataUtils.DownloadFile("F-SQL-MOVIDO").content);
            DBFileResult fromBlob = DataUtils.DownloadFile("F-BLOB");
            AssertSameBytes(fromBlob, remote, "remoto.bin");
            Assert.Equal(blob.Uri.ToString(), fromBlob.blobUrl);
        }

        [Fact]
        public void UnknownTokenAndRemovedFile()
        {
            Store("F-BORRAR", "b.bin", null, new byte[] { 1 });

            DataUtils.RemoveFile("F-BORRAR");

            Assert.Empty(Db.Rows("W_ARCHIVO", "C_ARCHIVO = 'F-BORRAR'"));
            Assert.Equal("El archivo solicitado no existe.", Assert.Throws<Exception>(() => DataUtils.DownloadFile("F-BORRAR")).Message);
        }

        [Fact]
        public void ReadsTheFirstSheetKeyedByItsHeader()
        {
            MemoryStream book = new MemoryStream();
            using (XLWorkbook workbook = new XLWorkbook())
            {
                IXLWorksheet sheet = workbook.AddWorksheet("Datos");
                sheet.Cell(1, 1).Value = "CODIGO";
                sheet.Cell(1, 2).Value = "NOMBRE ";
                sheet.Cell(2, 1).Value = 10;
                sheet.Cell(2, 2).Value = "Ana";
                sheet.Cell(3, 1).Value = 20;
                sheet.Cell(3, 2).Value = "Luis";
                workbook.SaveAs(book);
            }
            Store("F-EXCEL", "datos.xlsx", null, book.ToArray());

            List<Dictionary<string, object>> rows = DataUtils.ReadExcelFromFile("F-EXCEL");

            Assert.Equal(2, rows.Count);
            // The header cell "NOMBRE " is found as the key "NOMBRE", so header keys are trimmed.
            // The numeric cell 10 comes back as the string "10". Row 1 is the header, which leaves
            // two data rows.
            Assert.Equal("10", rows[0]["CODIGO"]);
            Assert.Equal("Luis", rows[1]["NOMBRE"]);
            Assert.Equal("El archivo solicitado no existe.", Assert.Throws<Exception>(() => DataUtils.ReadExcelFromFile("F-NO-EXISTE")).Message);
        }
    }
}
