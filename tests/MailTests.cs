/*
 * Drives PEmail.Mail end to end against a SQL Server process started for each test and an
 * in-process netDumbster receiver. Each test seeds rows through SqlStandIn and writes
 * EINVOICENET.CONFIG so Mail can find that database. It then calls one of Mail's send methods and
 * checks both the messages netDumbster received and the status columns Mail wrote back. Mail's
 * SMTP settings point at ContentIdRelay, which forwards to netDumbster, or at ClosedPort to force
 * a failed send. The constructor builds the relay and the default config, and Dispose deletes the
 * config before stopping the relay, the SMTP server and the database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using netDumbster.smtp;
using PEmail;
using Xunit;

namespace Tests
{
    // PEmail.Mail, as a caller runs it: EINVOICENET.CONFIG beside the program points
    // at the SQL Server stand-in, the database says where to send, and netDumbster receives.
    // Mail reads the config file from one folder, so these tests stay in this one class, which
    // xunit runs one test at a time; each test has a new database.
    public class MailTests : IDisposable
    {
        /// <summary>
        /// Unit tax code used as MA_DV in every seeded row and as the config's Key_MADN unless a
        /// test rewrites it; the first test's subject ends with it.
        /// </summary>
        private const string MaDv = "0101234567";
        /// <summary>
        /// Default recipient of each queued invoice; several tests assert it is the only To
        /// address.
        /// </summary>
        private const string Khach = "mua@khachhang.vn";

        /// <summary>
        /// xunit builds a new class instance per test, so each test gets its own database process;
        /// Dispose stops it last.
        /// </summary>
        private readonly SqlStandIn db = new SqlStandIn();
        /// <summary>
        /// Tests read ReceivedEmail from this server, but Mail reaches it only through the relay.
        /// </summary>
        private readonly SimpleSmtpServer smtp = SimpleSmtpServer.Start();
        private readonly ContentIdRelay relay;
        /// <summary>
        /// Mail's default config location; the constructor writes it and Dispose deletes it, so
        /// Key_MADN or Bcc_email from one test does not carry into the next.
        /// </summary>
        private readonly string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EINVOICENET.CONFIG");

        public MailTests()
        {
            // The relay forwards to netDumbster's port, so settings that should deliver name
            // relay.Port rather than the SMTP server's own port.
            relay = new ContentIdRelay(smtp.Configuration.Port);
            // Default config: Key_MADN is MaDv and there is no Bcc; tests needing another unit or
            // a Bcc overwrite the same file.
            WriteConfig(AppDomain.CurrentDomain.BaseDirectory, MaDv, null);
        }

        public void Dispose()
        {
            // Removes the config before the servers it refers to are stopped.
            File.Delete(configFile);
            relay.Dispose();
            smtp.Dispose();
            db.Dispose();
        }

        [Fact]
        public void SendEmail_SendsQueuedInvoiceWithItsFiles_AndMarksItSent()
        {
            // The unit's SMTP settings point at the relay; {SO_HOA_DON} in the template becomes
            // the seven-digit invoice number, 0000001 here.
            UnitConfig(relay.Port, "mau.html", "<p>Hóa đơn số {SO_HOA_DON}</p>");
            Invoice(1);
            // File row 7 belongs to invoice 1, and its bytes sit in DHOADON_FILE_PARTITION under
            // the same file id; the test expects them as the second MIME part, named by FILE_NAME.
            db.Insert("DHOADON_FILE", new { DHOADON_FILEID = 7m, DHOADONID = 1m, FILE_NAME = "HD_0000001.pdf" });
            db.Insert("DHOADON_FILE_PARTITION", new { DHOADON_FILEID = 7m, FILE_DATA = Encoding.ASCII.GetBytes("%PDF-1.4") });

            // Processes the queue for the unit named in the config; only invoice 1 is queued, with
            // EMAIL_ISSEND 1.
            new Mail().SendEmail();

            SmtpMessage m = Assert.Single(smtp.ReceivedEmail);
            // The subject combines the invoice number, the seller name from BEN_BAN_TEN_DV and the
            // seller's tax code.
            Assert.Equal("Hóa đơn điện tử số 0000001 được gửi từ Công ty A - MST: " + MaDv, m.Subject);
            Assert.Equal("ban@congtya.vn", m.FromAddress.Address);
            Assert.Equal(Khach, Assert.Single(m.ToAddresses).Address);
            Assert.Contains("<p>Hóa đơn số 0000001</p>", m.MessageParts[0].BodyData);
            Assert.Contains("HD_0000001.pdf", m.MessageParts[1].HeaderData);
            Assert.Equal("%PDF-1.4", m.MessageParts[1].BodyData);
            // After a successful send, the e-mail row moves from 1 to 2, its count goes from null
            // to 1 and its error becomes the empty string; the invoice's TRAN_STATUS also goes
            // from 1 to 2.
            Assert.Equal(new object[] { 2, 1, "" }, Row("SELECT EMAIL_ISSEND, EMAIL_COUNTSEND, EMAIL_ERRORSEND FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = @id", 1));
            Assert.Equal(2, Row("SELECT TRAN_STATUS FROM DHOADON WHERE DHOADONID = @id", 1)[0]);
        }

        [Fact]
        public void SendEmailByID_SendsThatInvoiceOnly_WithTheUsersSettingsAndTheGivenFiles()
        {
            // A fresh temp folder holds a config with an empty Key_MADN. The unit therefore comes
            // only from the MaDv argument and the SMTP settings only from nv01's SYSPARA_USER
            // rows; this test inserts no DCONFIG_EMAIL row.
            string folder = Path.Combine(Path.GetTempPath(), "MailTests-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            WriteConfig(folder, "", null);
            foreach (var p in new Dictionary<string, object>
            {
                ["EMAIL_IS_SU_DUNG"] = "1", ["EMAIL_SMTP"] = "127.0.0.1", ["EMAIL_PORT"] = relay.Port.ToString(), ["EMAIL_EMAIL"] = "nv01@congtya.vn",
                ["EMAIL_ACCOUNT"] = "nv01", ["EMAIL_PASSWORD"] = "", ["EMAIL_ENABLE_SSL"] = "0", ["EEMAIL_TEMPLATE_FILE"] = "nv01.html", ["EEMAIL_TEMPLATE_DATA"] = "<p>{SO_HOA_DON} (nv01)</p>",
            })
            {
                // One SYSPARA_USER row per setting, keyed by unit, user name and PARA_NAME.
                db.Insert("SYSPARA_USER", new { MA_DV = MaDv, USERNAME = "nv01", PARA_NAME = p.Key, PARA_VALUE = p.Value });
            }
            Invoice(1);
            Invoice(2);
            try
            {
                // The third argument is the DHOADON_EMAILID as text. The two byte arrays become
                // attachments named Invoice_PDF.PDF and Invoice_ZIP.ZIP in that order, and the
                // last argument is the folder whose config is read.
                new Mail().SendEmailByID("nv01", MaDv, "2", new List<byte[]> { Encoding.ASCII.GetBytes("pdf"), Encoding.ASCII.GetBytes("zip") }, folder);
            }
            finally
            {
                // Runs in finally so the temp folder goes even if the send throws; the assertions
                // come afterwards.
                Directory.Delete(folder, true);
            }

            SmtpMessage m = Assert.Single(smtp.ReceivedEmail);
            Assert.Equal("nv01@congtya.vn", m.FromAddress.Address);
            Assert.Contains("<p>0000002 (nv01)</p>", m.MessageParts[0].BodyData);
            Assert.Equal(new[] { "pdf", "zip" }, m.MessageParts.Skip(1).Select(p => p.BodyData));
            Assert.Contains("Invoice_PDF.PDF", m.MessageParts[1].HeaderData);
            Assert.Contains("Invoice_ZIP.ZIP", m.MessageParts[2].HeaderData);
            // Only the requested row is marked 2; row 1, queued for the same unit, stays at 1.
            Assert.Equal(2, Row("SELECT EMAIL_ISSEND FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = @id", 2)[0]);
            Assert.Equal(1, Row("SELECT EMAIL_ISSEND FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = @id", 1)[0]);
        }

        [Fact]
        public void SendEmailByUser_SendsTheQueue_WithTheSettingsOfTheGivenUnit()
        {
            // The config names another unit, so a send for MaDv shows SendEmailByUser takes the
            // unit from its argument; nv02 has no SYSPARA_USER rows here and the unit's
            // DCONFIG_EMAIL row supplies the settings.
            WriteConfig(AppDomain.CurrentDomain.BaseDirectory, "0999999999", null);
            UnitConfig(relay.Port, "mau.html", "<p>{SO_HOA_DON}</p>");
            Invoice(1);

            new Mail().SendEmailByUser("nv02", MaDv);

            Assert.Equal(Khach, Assert.Single(Assert.Single(smtp.ReceivedEmail).ToAddresses).Address);
            Assert.Equal(2, Row("SELECT EMAIL_ISSEND FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = @id", 1)[0]);
        }

        [Fact]
        public void SendEmailOption_Returns2WhenSent_And5WhenNoRecipientIsValidOrTheSendFails()
        {
            // One attachment, reused by all three calls.
            var files = new List<byte[]> { Encoding.ASCII.GetBytes("pdf") };
            Mail mail = new Mail();

            // With one invalid and one valid recipient, the call returns 2: the valid address
            // alone appears in To and the Bcc argument gets a blind copy.
            Assert.Equal(2, mail.SendEmailOption("127.0.0.1", relay.Port, false, "", "", "ban@congtya.vn", "Hóa đơn", "khong-hop-le; " + Khach, "luu@congtya.vn", new StringBuilder("<p>x</p>"), files));
            SmtpMessage m = Assert.Single(smtp.ReceivedEmail);
            Assert.Equal(Khach, Assert.Single(m.ToAddresses).Address);
            Assert.Equal("luu@congtya.vn", Assert.Single(m.BccAddresses).Address);
            Assert.Equal("pdf", m.MessageParts[1].BodyData);
            Assert.Contains("Invoice_PDF.PDF", m.MessageParts[1].HeaderData);

            // With no valid recipient the call returns 5, and the final count shows nothing was
            // received.
            Assert.Equal(5, mail.SendEmailOption("127.0.0.1", relay.Port, false, "", "", "ban@congtya.vn", "Hóa đơn", "khong-hop-le", "", new StringBuilder("<p>x</p>"), files));
            // A port with no listener makes the send fail, which also returns 5.
            Assert.Equal(5, mail.SendEmailOption("127.0.0.1", ClosedPort(), false, "", "", "ban@congtya.vn", "Hóa đơn", Khach, "", new StringBuilder("<p>x</p>"), files));
            // Only the first call's message reached netDumbster.
            Assert.Equal(1, smtp.ReceivedEmailCount);
        }

        [Fact]
        public void XmlToHTMLString_AppliesTheXslt_AndThrowsWhenItCannot()
        {
            Mail mail = new Mail();

            // The stylesheet picks SHDon out of the invoice XML, and the transformed HTML comes
            // back as a string.
            Assert.Equal("<p>Số 0000001</p>", mail.XmlToHTMLString("<HDon><SHDon>0000001</SHDon></HDon>", Xslt));
            // An unclosed root makes loading the XML throw; ThrowsAny also accepts XmlException
            // subtypes.
            Assert.ThrowsAny<System.Xml.XmlException>(() => mail.XmlToHTMLString("<HDon>", Xslt));
        }

        // The HTML template's {COLUMN} placeholders take the row's values: dates dd/MM/yyyy, decimals
        // 1.234.567,5, the rest as text, HTML-encoded (the verification code URL-encoded first);
        // an other template is an XSLT applied to the invoice XML.
        [Fact]
        public void SendEmail_FillsTheHtmlTemplate_OrAppliesTheXsltToTheInvoiceXml()
        {
            // The placeholders cover a date column, a decimal, text that needs HTML encoding, the
            // verification code, the recipient list, the download link and a name with no column,
            // which stays as written.
            UnitConfig(relay.Port, "mau.html", "{NGAY_HOA_DON}|{TONG_THANH_TOAN}|{BEN_MUA_TEN_DV}|{MA_XAC_THUC}|{EMAIL_TO}|{LINK_DOWNLOAD}|{KHONG_CO}");
            // URL_WEB_POST is the base of LINK_DOWNLOAD, which becomes that base plus
            // /Download/guid/ plus GUID_DHOADON.
            db.Insert("DCONFIG_XACTHUC", new { MA_SO_THUE = MaDv, URL_WEB_POST = "https://hd.congtya.vn", IS_SU_DUNG_POST = 0 });
            Invoice(1, guid: "g-1");

            new Mail().SendEmail();

            // Traced from the seeded row: TONG_THANH_TOAN 1234567.5 becomes 1.234.567,5 with dots
            // for thousands and a comma for decimals, BEN_MUA_TEN_DV 'A & B' becomes 'A &amp; B',
            // and the link ends in GUID g-1.
            Assert.Contains("05/03/2024|1.234.567,5|A &amp; B|A+B%2bC|" + Khach + "|https://hd.congtya.vn/Download/guid/g-1|{KHONG_CO}", Assert.Single(smtp.ReceivedEmail).MessageParts[0].BodyData);

            // Clears netDumbster's store so the next Single sees only invoice 2's message.
            smtp.ClearReceivedEmail();
            // A template file name other than .html switches Mail to applying the template data as
            // XSLT to the invoice's NOI_DUNG XML, which for invoice 2 yields Số 0000002.
            Exec("UPDATE DCONFIG_EMAIL SET EMAIL_TEMPLATE_FILE = 'mau.xslt', EMAIL_TEMPLATE_DATA = @x", Xslt);
            // Invoice 1 is already marked 2, so only invoice 2 is queued for the second run.
            Invoice(2);

            new Mail().SendEmail();

            Assert.Contains("<p>Số 0000002</p>", Assert.Single(smtp.ReceivedEmail).MessageParts[0].BodyData);
        }

        // A failed send is marked 5 with the error and counted; a row marked 5 is tried again until
        // it has been tried five times.
        [Fact]
        public void SendEmail_MarksAFailedSendWithItsError_AndRetriesItUnderFiveTries()
        {
            // A closed port makes every send in the first run fail.
            UnitConfig(ClosedPort(), "mau.html", "<p>{SO_HOA_DON}</p>");
            Invoice(1);
            // Row 2 has already been tried five times, so it is past the retry limit and neither
            // run sends it.
            Invoice(2, isSend: 5, countSend: 5);

            new Mail().SendEmail();

            object[] failed = Row("SELECT EMAIL_ISSEND, EMAIL_COUNTSEND, EMAIL_ERRORSEND FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = @id", 1);
            Assert.Equal(new object[] { 5, 1 }, failed.Take(2));
            // The error column holds text describing the failure, starting with 'Message: '.
            Assert.StartsWith("Message: ", (string)failed[2]);
            // A failed send leaves the invoice's TRAN_STATUS at 1.
            Assert.Equal(1, Row("SELECT TRAN_STATUS FROM DHOADON WHERE DHOADONID = @id", 1)[0]);

            // A count of 4 puts row 1 one try under the limit, and pointing the unit at the relay
            // lets that try succeed.
            Exec("UPDATE DHOADON_EMAIL SET EMAIL_COUNTSEND = 4 WHERE DHOADON_EMAILID = @x", 1m);
            Exec("UPDATE DCONFIG_EMAIL SET PORT = @x", relay.Port);

            new Mail().SendEmail();

            Assert.Single(smtp.ReceivedEmail);
            // The success raises the count from 4 to 5 and marks the row 2.
            Assert.Equal(new object[] { 2, 5 }, Row("SELECT EMAIL_ISSEND, EMAIL_COUNTSEND FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = @id", 1));
            // Row 2 is unchanged by both runs.
            Assert.Equal(new object[] { 5, 5 }, Row("SELECT EMAIL_ISSEND, EMAIL_COUNTSEND FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = @id", 2));
        }

        // SYSPARA's eStrWhere narrows the whole queue, the rows marked 1 as well as those tried again.
        [Fact]
        public void SendEmailAndSendEmailByUser_SendOnlyTheRowsTheConfiguredFilterKeeps()
        {
            UnitConfig(relay.Port, "mau.html", "<p>{SO_HOA_DON}</p>");
            // The SYSPARA row holds a SQL fragment that Mail adds to its queue query; this one
            // keeps only rows of unit MaDv.
            db.Insert("SYSPARA", new { CODE = "eStrWhere", ECUSSTRING = " AND M.MA_DV = '" + MaDv + "'" });
            Invoice(1);
            Invoice(2);
            // Row 2 moves to another unit, so the filter drops it from both runs and it stays at
            // 1.
            Exec("UPDATE DHOADON_EMAIL SET MA_DV = '0999999999' WHERE DHOADON_EMAILID = @x", 2m);

            new Mail().SendEmail();
            // SendEmailByUser runs after SendEmail has sent row 1, so nothing the filter keeps is
            // left; the single message shows it sent nothing more.
            new Mail().SendEmailByUser("nv02", MaDv);

            Assert.Single(smtp.ReceivedEmail);
            Assert.Equal(2, Row("SELECT EMAIL_ISSEND FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = @id", 1)[0]);
            Assert.Equal(1, Row("SELECT EMAIL_ISSEND FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = @id", 2)[0]);
        }

        // Only valid addresses receive; with none the row is marked 5 and nothing is sent.
        [Fact]
        public void SendEmail_SkipsInvalidAddresses_AndMarksARowWithNoValidOne5WithoutSending()
        {
            UnitConfig(relay.Port, "mau.html", "<p>{SO_HOA_DON}</p>");
            // An address with no valid form leaves nobody to send to.
            Invoice(1, emailTo: "khong-hop-le");
            // Both , and ; separate addresses; 'sai@' is dropped and the other two keep their
            // order.
            Invoice(2, emailTo: "sai@;" + Khach + ", ke.toan@khachhang.vn");

            new Mail().SendEmail();

            SmtpMessage m = Assert.Single(smtp.ReceivedEmail);
            Assert.Equal(new[] { Khach, "ke.toan@khachhang.vn" }, m.ToAddresses.Select(a => a.Address));
            // The row with no valid address is marked 5 and counted once, with the format message
            // as its error.
            Assert.Equal(new object[] { 5, 1, "Đinh dạng E-Mail không đúng" }, Row("SELECT EMAIL_ISSEND, EMAIL_COUNTSEND, EMAIL_ERRORSEND FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = @id", 1));
            Assert.Equal(2, Row("SELECT EMAIL_ISSEND FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = @id", 2)[0]);
        }

        // An invoice without GUID_DHOADON gets a new one, written to its four tables and used in
        // the download link; one that has it keeps it.
        [Fact]
        public void SendEmail_GivesAnInvoiceWithoutGuidANewOneInItsFourTables()
        {
            UnitConfig(relay.Port, "mau.html", "{LINK_DOWNLOAD}");
            // Invoice 1 has a null GUID and a file row; invoice 2 already carries g-2.
            Invoice(1);
            Invoice(2, guid: "g-2");
            db.Insert("DHOADON_FILE", new { DHOADON_FILEID = 7m, DHOADONID = 1m, FILE_NAME = "a.pdf" });

            new Mail().SendEmail();

            // The cross join restricted to id 1 in each of the four tables returns one row holding
            // the four GUID columns.
            object[] guids = Row("SELECT h.GUID_DHOADON, d.GUID_DHOADON, e.GUID_DHOADON, f.GUID_DHOADON FROM DHOADON h, DHOADON_DIEN_TU d, DHOADON_EMAIL e, DHOADON_FILE f"
                + " WHERE h.DHOADONID = @id AND d.DHOADONID = @id AND e.DHOADONID = @id AND f.DHOADONID = @id", 1);
            // The new value parses as a Guid, and all four tables hold that same value.
            Assert.True(Guid.TryParse((string)guids[0], out _));
            Assert.All(guids, g => Assert.Equal(guids[0], g));
            Assert.Equal("g-2", Row("SELECT GUID_DHOADON FROM DHOADON WHERE DHOADONID = @id", 2)[0]);
            // One message per invoice; the checks do not depend on the order they arrive.
            var bodies = smtp.ReceivedEmail.Select(m => m.MessageParts[0].BodyData).ToList();
            Assert.Contains(bodies, b => b.Contains("/Download/guid/" + guids[0]));
            Assert.Contains(bodies, b => b.Contains("/Download/guid/g-2"));
        }

        // Bcc_email in EINVOICENET.CONFIG, split on , and ;, receives a blind copy of every e-mail.
        [Fact]
        public void SendEmail_SendsABlindCopyToEachBccOfTheConfig()
        {
            // Two Bcc addresses joined by ; in the config.
            WriteConfig(AppDomain.CurrentDomain.BaseDirectory, MaDv, "luu@congtya.vn;ke.toan@congtya.vn");
            UnitConfig(relay.Port, "mau.html", "<p>{SO_HOA_DON}</p>");
            Invoice(1);

            new Mail().SendEmail();

            SmtpMessage m = Assert.Single(smtp.ReceivedEmail);
            Assert.Equal(Khach, Assert.Single(m.ToAddresses).Address);
            // Sorted so the check does not depend on the order Mail adds them.
            Assert.Equal(new[] { "ke.toan@congtya.vn", "luu@congtya.vn" }, m.BccAddresses.Select(a => a.Address).OrderBy(a => a));
            // Bcc recipients appear only in the SMTP envelope, not as a header of the delivered
            // message.
            Assert.Null(m.Headers["Bcc"]);
        }

        /// <summary>
        /// Outputs the HDon root's SHDon inside a paragraph, so input numbered 0000001 yields
        /// &lt;p&gt;Số 0000001&lt;/p&gt;.
        /// </summary>
        private const string Xslt = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"html\"/>"
            + "<xsl:template match=\"/\"><p>Số <xsl:value-of select=\"HDon/SHDon\"/></p></xsl:template></xsl:stylesheet>";

        // A queued e-mail for invoice id (DHOADON, DHOADON_DIEN_TU, DHOADON_EMAIL with the same id).
        private void Invoice(int id, string emailTo = Khach, int isSend = 1, int? countSend = null, string guid = null)
        {
            // Ids go in as decimals. SO_HOA_DON is the id padded to seven digits, so 12 becomes
            // 0000012, and NOI_DUNG carries the same number for the XSLT path.
            db.Insert("DHOADON", new
            {
                DHOADONID = (decimal)id, BEN_BAN_MA_DV = MaDv, BEN_BAN_TEN_DV = "Công ty A", SO_HOA_DON = id.ToString("0000000"),
                NGAY_HOA_DON = new DateTime(2024, 3, 5), TONG_THANH_TOAN = 1234567.5m, BEN_MUA_TEN_DV = "A & B", GUID_DHOADON = guid, TRAN_STATUS = 1,
            });
            db.Insert("DHOADON_DIEN_TU", new { DHOADON_DIEN_TUID = (decimal)id, DHOADONID = (decimal)id, MA_XAC_THUC = "A B+CDEF", NOI_DUNG = "<HDon><SHDon>" + id.ToString("0000000") + "</SHDon></HDon>" });
            // EMAIL_ISSEND defaults to 1, queued; a null countSend leaves EMAIL_COUNTSEND null
            // until the first try.
            db.Insert("DHOADON_EMAIL", new { DHOADON_EMAILID = (decimal)id, DHOADONID = (decimal)id, MA_DV = MaDv, EMAIL_TO = emailTo, EMAIL_ISSEND = isSend, EMAIL_COUNTSEND = countSend });
        }

        private void UnitConfig(int port, string templateFile, string template)
        {
            // One DCONFIG_EMAIL row for MaDv with sending on, SSL off and an empty password; the
            // port decides whether sends reach the relay or fail.
            db.Insert("DCONFIG_EMAIL", new
            {
                MA_DV = MaDv, IS_SU_DUNG = 1, SMTP = "127.0.0.1", PORT = port, EMAIL = "ban@congtya.vn", USER_NAME = "ban", PASSWORD = "",
                ENABLE_SSL = 0, EMAIL_TEMPLATE_FILE = templateFile, EMAIL_TEMPLATE_DATA = template,
            });
        }

        // EINVOICENET.CONFIG: the stand-in's address and a password encrypted as eSecurity reads it.
        private void WriteConfig(string folder, string keyMaDn, string bcc)
        {
            byte[] key;
            // The Triple DES key is the 16-byte MD5 hash of a fixed passphrase; TripleDES accepts
            // a 16-byte key as a two-key key.
            using (var md5 = MD5.Create())
            {
                key = md5.ComputeHash(Encoding.UTF8.GetBytes("<TRIPLEDES_KEY>"));
            }
            string password;
            using (var des = TripleDES.Create())
            {
                des.Key = key;
                // Mode, padding, text encoding and Base64 must all match the reader's settings for
                // the password to decrypt to the same text.
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.PKCS7;
                byte[] plain = Encoding.UTF8.GetBytes("mat-khau");
                password = Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
            File.WriteAllText(Path.Combine(folder, "EINVOICENET.CONFIG"), "<Root><Login><DataBaseName>EINVOICENET</DataBaseName><DBServerName>"
                + new SqlConnectionStringBuilder(db.ConnectionString).DataSource + "</DBServerName><UserID>sa</UserID><txtDatabasePassword>" + password
                + "</txtDatabasePassword></Login><Key_MADN>" + keyMaDn + "</Key_MADN>" + (bcc == null ? "" : "<Email><Bcc_email>" + bcc + "</Bcc_email></Email>") + "</Root>");
        }

        private object[] Row(string sql, int id)
        {
            using (var connection = new SqlConnection(db.ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                // Decimal matches how Invoice writes the ids.
                command.Parameters.AddWithValue("@id", (decimal)id);
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    return values;
                }
            }
        }

        private void Exec(string sql, object x)
        {
            using (var connection = new SqlConnection(db.ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@x", x);
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Port 0 makes the OS pick a free port; stopping the listener leaves a port that refuses
        /// connections while nothing else takes it.
        /// </summary>
        private static int ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // netDumbster 3.1.1 reads each received attachment's ContentId, which Mono leaves null where
        // the .NET Framework makes one up, and then drops the connection. This relay, between Mail and
        // netDumbster, gives each attachment part a Content-ID header and changes nothing else.
        private sealed class ContentIdRelay : IDisposable
        {
            /// <summary>
            /// Port 0 lets the OS choose; Port reads the chosen number after Start.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly int target;

            public ContentIdRelay(int target)
            {
                this.target = target;
                listener.Start();
                // Accepts through callbacks; each callback starts the next accept.
                listener.BeginAcceptTcpClient(Accept, null);
            }

            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

            /// <summary>
            /// Ends the pending accept and starts the next one, then opens a connection to
            /// netDumbster and copies bytes both ways on two background threads.
            /// </summary>
            private void Accept(IAsyncResult ar)
            {
                TcpClient client;
                try
                {
                    client = listener.EndAcceptTcpClient(ar);
                    listener.BeginAcceptTcpClient(Accept, null);
                }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
                {
                    // Stop disposes the listener, which ends the pending accept with one of these
                    // exceptions; returning without starting another accept ends the loop.
                    return;
                }
                var server = new TcpClient("127.0.0.1", target);
                // Only the client-to-server direction is marked, so Content-ID lines go into
                // Mail's message and not into netDumbster's replies; background threads do not
                // keep the test process alive.
                new Thread(() => Pump(server.GetStream(), client.GetStream(), false)) { IsBackground = true }.Start();
                new Thread(() => Pump(client.GetStream(), server.GetStream(), true)) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Copies line by line until the source ends, then closes the destination so the far
            /// side sees the end too.
            /// </summary>
            private static void Pump(Stream from, Stream to, bool mark)
            {
                // Latin-1 maps each byte to one char and back, so 8-bit content passes through
                // unchanged.
                Encoding latin1 = Encoding.GetEncoding(28591);
                try
                {
                    var reader = new StreamReader(from, latin1);
                    // ReadLine strips the line ends, so they are written back as CRLF; AutoFlush
                    // sends each line at once, which keeps the SMTP exchange moving.
                    var writer = new StreamWriter(to, latin1) { NewLine = "\r\n", AutoFlush = true };
                    string line;
                    int n = 0;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // The ID goes in before the attachment's Content-Disposition line, inside
                        // the same part header; n counts per connection, giving <1@relay>,
                        // <2@relay> and so on.
                        if (mark && line.StartsWith("content-disposition: attachment", StringComparison.OrdinalIgnoreCase))
                        {
                            writer.WriteLine("Content-ID: <" + ++n + "@relay>");
                        }
                        writer.WriteLine(line);
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                // Also runs when either side drops mid-copy, since those exceptions are swallowed
                // above.
                to.Close();
            }

            public void Dispose()
            {
                // Stops accepting; open relay connections end when their streams close.
                listener.Stop();
            }
        }
    }
}
