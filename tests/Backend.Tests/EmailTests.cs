/*
 * Checks email sending through DataHelper end to end: a type 7 request names a script whose rows
 * fill a stored format, and each test then reads the message file that appeared under MAIL_DIR.
 * The static constructor seeds the order rows, script, format and attachment once for the class,
 * and each test counts the files first so that only the new one is inspected.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using data.sql.v1.DB;
using MimeKit;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    public class EmailTests
    {
        static EmailTests()
        {
            // In the format, {{C_PEDIDO}} and {{NOMBRE}} appear once, while the table row holding
            // {PRODUCTO} and {CANTIDAD} is the part the first test expects repeated for each of
            // the two P1 rows.
            Db.Run("CREATE TABLE MAIL_PEDIDO (C_PEDIDO VARCHAR(10), NOMBRE NVARCHAR(50), PRODUCTO NVARCHAR(50), CANTIDAD INT);"
                + "insert into MAIL_PEDIDO values ('P1', 'Ana', 'Pan', 2), ('P1', 'Ana', 'Leche', 1);"
                + "insert into W_SCRIPTS values ('M1', 'correo_pedido', 'select * from MAIL_PEDIDO where C_PEDIDO = ''{pedido}''');"
                + "insert into W_FORMATOS values ('F_PEDIDO', 'Pedido {{C_PEDIDO}}', '<p>Hola {{NOMBRE}}</p><table id=\"detalle\"><tbody><tr><td>{PRODUCTO}</td><td>{CANTIDAD}</td></tr></tbody></table>');"
                + "insert into W_ARCHIVO (C_ARCHIVO, NOMBRE_ARCHIVO, ARCHIVO) values ('M-ADJUNTO', 'nota.txt', X'686F6C61')");
        }

        private static DBRequest Email(string pedido, string formato = "F_PEDIDO")
        {
            return Db.Request(7, "", "", "script", "correo_pedido", "codigo_formato", formato, "pedido", pedido, "email", "cliente@ejemplo.pe",
                "cc", "ventas@ejemplo.pe;jefe@ejemplo.pe", "attachment", "M-ADJUNTO", "tableDetail", "detalle");
        }

        private static string[] Received(string extension)
        {
            // Names sort by the four-digit counter the mail host writes, so after counting 3 files
            // before a send, Skip(3) leaves just the files written since.
            return Directory.GetFiles(Environment.GetEnvironmentVariable("MAIL_DIR"), "*" + extension).OrderBy(f => f).ToArray();
        }

        private static void UseSendGrid(bool use, string key = "SG.prueba")
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Saves the change into the test host's own config file and refreshes appSettings so
            // the next read in this process sees it; the SendGrid test puts SMTP back in its
            // finally block.
            config.AppSettings.Settings["useSengrid"].Value = use.ToString();
            config.AppSettings.Settings["apiSengrid"].Value = key;
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        [Fact]
        public void SmtpSendsTheFormatFilledWithTheScriptRows()
        {
            int before = Received(".eml").Length;

            List<DBResponse> responses = Db.Execute(out _, Email("P1"));

            Assert.Empty(responses[0].Errors);
            MimeMessage message = MimeMessage.Load(Received(".eml").Skip(before).Single());
            Assert.Equal("Pedido P1", message.Subject);
            Assert.Contains("Hola Ana", message.HtmlBody);
            Assert.Contains("<tr id=\"fila-1\"><td>Pan</td><td>2</td></tr><tr id=\"fila-2\"><td>Leche</td><td>1</td></tr>", message.HtmlBody);
            Assert.Equal("cliente@ejemplo.pe", message.To.Mailboxes.Single().Address);
            Assert.Equal(new[] { "ventas@ejemplo.pe", "jefe@ejemplo.pe" }, message.Cc.Mailboxes.Select(m => m.Address));
            MimePart attachment = (MimePart)message.Attachments.Single();
            Assert.Equal("nota.txt", attachment.FileName);
            MemoryStream content = new MemoryStream();
            attachment.Content.DecodeTo(content);
            Assert.Equal("hola", System.Text.Encoding.ASCII.GetString(content.ToArray()));
        }

        [Fact]
        public void SendGridSendsInsideABatchTransactionAndReportsARefusedKey()
        {
            int before = Received(".json").Length;
            DBRequest request = Email("P1");
            // With transaction set, both the helper's own error list and the last response's
            // errors must come back empty.
            request.transaction = true;
            UseSendGrid(true);
            try
            {
                List<DBResponse> responses = Db.Execute(out List<string> errors, request);
                // The mail host's proxy accepts only the key it was started with, which these
                // tests expect to be SG.prueba, so SG.revocada is answered 401 and its error text
                // must come back as the single error.
                UseSendGrid(true, "SG.revocada");
                List<DBResponse> refused = Db.Execute(out _, Email("P1"));

                Assert.Empty(errors);
                Assert.Empty(responses.Last().Errors);
                Assert.Contains("clave de API no valida", Assert.Single(refused[0].Errors));
            }
            finally
            {
                UseSendGrid(false);
            }
            // This is read after the finally block so the setting is restored first; only the
            // accepted send leaves a .json file, because the refused one is never kept.
            JObject message = JObject.Parse(File.ReadAllText(Received(".json").Skip(before).Single()));
            Assert.Equal("Pedido P1", (string)message["subject"]);
            Assert.Equal("cliente@ejemplo.pe", (string)message["personalizations"][0]["to"][0]["email"]);
            Assert.Contains("<td>Leche</td>", (string)message["content"][0]["value"]);
            Assert.Equal("nota.txt", (string)message["attachments"][0]["filename"]);
        }

        [Fact]
        public void NoRowsOrUnknownFormatGiveTheirMessages()
        {
            List<DBResponse> responses = Db.Execute(out _, Email("P9"));
            List<DBResponse> unknown = Db.Execute(out _, Email("P1", "F_NO_EXISTE"));

            // P9 matches no MAIL_PEDIDO rows, and F_NO_EXISTE names no stored format, so each
            // request gets its own single message.
            Assert.Equal("El query asociado no tiene registros para enviar.", Assert.Single(responses[0].Errors));
            Assert.Equal("No existe el query o formato en la base de datos.", Assert.Single(unknown[0].Errors));
        }
    }
}
