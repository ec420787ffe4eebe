/*
 * Sends e-invoice emails over SMTP and records each attempt in the database. LoadApp reads
 * EINVOICENET.CONFIG from StartupPathConfig and opens the Dao connection. It then fills the shared
 * SMTP, template and link fields, taking them from per-user SYSPARA_USER values or the per-unit
 * DCONFIG_EMAIL row, and then from DCONFIG_XACTHUC. SendEmail, SendEmailByID and SendEmailByUser
 * read those fields after LoadApp succeeds. Each selects queued rows from DHOADON_EMAIL joined to
 * the invoice tables, builds an HTML body, attaches files and sends. UpdateEmail then marks each
 * row 2 on success or 5 on failure and bumps its send counter. SendEmailOption sends one message
 * from caller-supplied settings and touches neither the database nor the shared fields.
 */
using ESecurity;
using HCommon;
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Data;
using System.Collections;
using System.Net.Mail;
using System.Xml.Xsl;
using Microsoft.Win32;
using System.Web;
using System.Net;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace PEmail
{
    public class Mail
    {
        /// <summary>
        /// Row cap for the TOP clause of every queue query; LoadApp overwrites it with 10 before
        /// the send methods build their queries.
        /// </summary>
        private int selectCount = 50;
        /// <summary>
        /// Unit code used to look up email and post-server settings; LoadApp fills it from the
        /// config's Key_MADN node only when a caller has not already set it.
        /// </summary>
        private string MA_DV = "";
        /// <summary>
        /// Retry cap: a row in failed state 5 is picked again only while EMAIL_COUNTSEND is below
        /// this. With 5, a row whose counter has reached 5 is no longer selected.
        /// </summary>
        private int errMaxSend = 5;
        /// <summary>
        /// Base URL for the confirmation link, built in LoadApp as urlWebPost plus a fixed service
        /// path; if urlWebPost is empty it is just that relative path.
        /// </summary>
        private string UrlServer_WEB = "";
        /// <summary>
        /// Base URL for the download link; the invoice GUID is appended directly to it.
        /// </summary>
        private string Url_Link_File = "";
        /// <summary>
        /// Optional comma- or semicolon-separated list added as Bcc to every message sent from the
        /// queue; read from Root/Email/Bcc_email in the config file.
        /// </summary>
        private string Bcc_email = "";

        /// <summary>
        /// SMTP host, port, login, sender address, password and SSL flag, filled either by
        /// LoadEmailConfig_User or by LoadEmailConfig and copied into each SmtpClient.
        /// </summary>
        private string eSMTP = "";
        private int ePort = 587;
        private string eUser = "";
        private string eFromMail = "";
        private string ePassword = "";
        private bool eSSL = false;
        /// <summary>
        /// Set from DCONFIG_EMAIL.IS_SU_DUNG; when it is not "1", LoadEmailConfig fails and nothing
        /// is sent.
        /// </summary>
        private bool eIsSuDungEmail = false;
        /// <summary>
        /// Template text: an HTML body with {COLUMN} placeholders when eTemplateFile ends in
        /// ".html", otherwise an XSLT stylesheet applied to the invoice XML.
        /// </summary>
        private string eTemplate = "";
        /// <summary>
        /// Only its extension is read, to choose between placeholder replacement and XSLT.
        /// </summary>
        private string eTemplateFile = "";
        /// <summary>
        /// SQL fragment appended verbatim between the status condition and ORDER BY in every queue
        /// query. It therefore has to be empty or begin with a connector such as AND. Only
        /// LoadEmailConfig sets it, so the per-user path keeps whatever value the field already
        /// holds.
        /// </summary>
        private string eStrWhere = "";
        /// <summary>
        /// User whose SYSPARA_USER settings are consulted; empty for SendEmail, so the per-user
        /// flag is looked up with an empty name.
        /// </summary>
        private string UserName = "";
        /// <summary>
        /// True when the user's EMAIL_IS_SU_DUNG parameter is exactly "1"; it selects the per-user
        /// configuration branch in LoadApp.
        /// </summary>
        private bool isSendUser = false;
        /// <summary>
        /// Directory that must contain EINVOICENET.CONFIG; defaults to the application base
        /// directory, and SendEmailByID replaces it with the caller's folder.
        /// </summary>
        private string StartupPathConfig = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Web root for both generated links; LoadEmailConfig_User may set it, but
        /// LoadThongTinXacThuc runs afterwards and overwrites it whenever a DCONFIG_XACTHUC row
        /// exists.
        /// </summary>
        private string urlWebPost = "";
        private bool IsPost = false;
        const int Keysize = 256;
        const int Derivation = 1000;

        /// <summary>
        /// Loads all settings needed for sending and returns false, after logging, on any missing
        /// file, failed connection or failed sub-load. Any exception, including a missing XML node,
        /// is caught and also yields false. The send methods stop immediately when it returns
        /// false.
        /// </summary>
        private bool LoadApp()
        {
            try
            {
                // A missing directory is reported separately from a missing file so the log shows
                // which one is absent.
                string sPath = StartupPathConfig;
                if (!Directory.Exists(sPath))
                {
                    Common.GhiLog("LoadApp", "Không tồn tại thư mục "+sPath);
                    return false;
                }

                string sFileCauHinh = Path.Combine(sPath, "EINVOICENET.CONFIG");
                if (!File.Exists(sFileCauHinh))
                {
                    Common.GhiLog("LoadApp", "Không tồn tại file config " + sFileCauHinh);
                    return false;
                }

                XmlDocument setDoc = new XmlDocument();
                setDoc.Load(sFileCauHinh);

                // SelectSingleNode returns null for an absent node, so a missing Login element
                // throws here and lands in the catch; only empty text falls back to the default.
                string DatabaseName = DefaultIfNullOrEmpty(setDoc.SelectSingleNode("Root/Login/DataBaseName").InnerText, "EINVOICENET");
                string DatabaseIP = DefaultIfNullOrEmpty(setDoc.SelectSingleNode("Root/Login/DBServerName").InnerText, Environment.MachineName);
                string sUserID = DefaultIfNullOrEmpty(setDoc.SelectSingleNode("Root/Login/UserID").InnerText, "sa");
                eSecurity oSecurity = new eSecurity();
                // The stored database password is TripleDES-encrypted and is decrypted through
                // eSecurity before it goes into the connection string.
                string PASS_DATABASE = oSecurity.Decrypt_TripleDES(setDoc.SelectSingleNode("Root/Login/txtDatabasePassword").InnerText, "<TRIPLEDES_KEY>");
                string strConnection = "server=" + DatabaseIP + ";User ID=" + sUserID + ";database=" + DatabaseName + ";Pwd=" + PASS_DATABASE;
                
                string loi = "";
                // Dao keeps the connection for the later Get_Table and Exec_SQL calls; a failure
                // is logged with the message Dao returns through loi.
                bool bool_retVal = Dao.Get_Connect(strConnection, ref loi);
                if (bool_retVal == false)
                {
                    Common.GhiLog("LoadApp", loi);
                    return false;
                }

                // Callers such as SendEmailByID set MA_DV first, so the config file's unit code is
                // only a fallback.
                if (MA_DV == "")
                {
                    MA_DV = setDoc.SelectSingleNode("//Key_MADN").InnerText;
                }
                // Fixed overrides: at most 10 rows per run and up to 5 attempts per row, whatever
                // the field initialisers say.
                selectCount = 10;
                errMaxSend = 5;

                //lấy dữ liệu cấu hình email user
                isSendUser = CStringToBoolean(GetPARA_USER(MA_DV, UserName, "EMAIL_IS_SU_DUNG"));
                //nếu đọc cấu hình của EMAIL theo user
                if (isSendUser)
                {
                    // Per-user branch: every SMTP and template value comes from SYSPARA_USER for
                    // this unit and user.
                    bool value = LoadEmailConfig_User(MA_DV, UserName);
                    if (value == false) return value;
                }
                else
                {
                    // Per-unit branch: settings come from DCONFIG_EMAIL and the extra filter from
                    // SYSPARA.
                    bool value = LoadEmailConfig(MA_DV);
                    if (value == false) return value;
                }

                // Runs after either branch, so a DCONFIG_XACTHUC row takes priority for
                // urlWebPost; a missing row still counts as success.
                bool value_postServer = LoadThongTinXacThuc(MA_DV);
                if (value_postServer == false) return value_postServer;

                UrlServer_WEB = urlWebPost + "/Service/PostEmail/";
                Url_Link_File = urlWebPost + "/Download/guid/";

                // The Bcc node is optional, so it is null-checked here, unlike the Login nodes
                // above.
                if (setDoc.SelectSingleNode("Root/Email/Bcc_email") == null)
                {
                    Bcc_email = "";
                }
                else
                {
                    Bcc_email = setDoc.SelectSingleNode("Root/Email/Bcc_email").InnerText;
                }

                Common.GhiLog("bcc_email", Bcc_email);

                return true;
            }
            catch (Exception ex)
            {
                Common.GhiLog("LoadApp", ex);
                return false;
            }
        }//LoadApp

        /// <summary>
        /// Maps null and DBNull to an empty string and everything else to its ToString value.
        /// </summary>
        private string CheckNullString(object obj)
        {
            if (obj == null) { return ""; }
            else if (obj == System.DBNull.Value) { return ""; }
            else return obj.ToString();
        }

        /// <summary>
        /// Returns the first PARA_VALUE for the unit, user and parameter name, or "" when no row
        /// matches. The table query runs outside the try, so a database error propagates to the
        /// caller. Only the row read is guarded.
        /// </summary>
        private string GetPARA_USER(string MA_DV, string USER_NAME, string PARA_NAME)
        {
            string strGiaTri = "";
            string query_check = @" SELECT   [PARA_VALUE]   FROM   [SYSPARA_USER] WHERE MA_DV = '" + Common.xoaNhay(MA_DV ?? "") + @"'  and [PARA_NAME]=N'" + PARA_NAME + "' and [USERNAME]=N'" + Common.xoaNhay(USER_NAME ?? "") + "' ";
            DataTable dt_check = Dao.Get_Table(query_check);

            try
            {
                if (dt_check.Rows.Count > 0)
                {
                    strGiaTri = dt_check.Rows[0][0].ToString();
                }
            }
            catch { }
            return strGiaTri;
        }

        /// <summary>
        /// Fills the SMTP and template fields from per-user parameters. An empty or non-numeric
        /// EMAIL_PORT makes Int32.Parse throw, which is logged and returns false. Unlike
        /// LoadEmailConfig, it does not validate the sender address.
        /// </summary>
        private bool LoadEmailConfig_User(string strMA_DV, string strUserName)
        {
            bool bkq = false;
            try
            {
                //cấu hình email gửi theo người dùng
                eSMTP = GetPARA_USER(strMA_DV, strUserName, "EMAIL_SMTP");
                ePort = Int32.Parse(GetPARA_USER(strMA_DV, strUserName, "EMAIL_PORT"));
                eFromMail = GetPARA_USER(strMA_DV, strUserName, "EMAIL_EMAIL");
                eUser = GetPARA_USER(strMA_DV, strUserName, "EMAIL_ACCOUNT");
                ePassword = GetPARA_USER(strMA_DV, strUserName, "EMAIL_PASSWORD");
                eSSL = CStringToBoolean(GetPARA_USER(strMA_DV, strUserName, "EMAIL_ENABLE_SSL"));
                // The parameter names are read exactly as written; a user missing them gets empty
                // template values, which leads to the XSLT branch at send time.
                eTemplateFile = GetPARA_USER(strMA_DV, strUserName, "EEMAIL_TEMPLATE_FILE");
                eTemplate = GetPARA_USER(strMA_DV, strUserName, "EEMAIL_TEMPLATE_DATA");

                //add endpoint PostEmail 07/12/2022
                urlWebPost = GetPARA_USER(strMA_DV, strUserName, "URL_WEB_POST");

                bkq = true;
            }
            catch (Exception ex)
            {
                Common.GhiLog("LoadEmailConfig_User", ex);
            }
            return bkq;
        }

        /// <summary>
        /// Reads the first DCONFIG_EMAIL row for the unit. It returns false when no row exists,
        /// when IS_SU_DUNG is not "1", when PORT is not an integer, or when the sender address is
        /// empty or unparsable.
        /// </summary>
        private bool LoadEmailConfig(string MA_DV)
        {
            try
            {
                DataTable tbl = Dao.Get_Table("SELECT * FROM DCONFIG_EMAIL WHERE MA_DV = '" + Common.xoaNhay(MA_DV ?? "") + "'");
                if (tbl.Rows.Count == 0)
                {
                    Common.GhiLog("LoadEmailConfig", "Không tồn tại cấu hình email tại mã đơn vị: " + MA_DV);
                    return false;
                }

                DataRow rCauHinh = tbl.Rows[0];
                eIsSuDungEmail = rCauHinh["IS_SU_DUNG"].ToString().Equals("1");
                if (eIsSuDungEmail == false)
                {
                    Common.GhiLog("LoadEmailConfig", "Hệ thống hiện đang cấu hình IS_SU_DUNG = 0");
                    return false;
                }

                eSMTP = rCauHinh["SMTP"].ToString();
                ePort = Int32.Parse(rCauHinh["PORT"].ToString());
                eFromMail = rCauHinh["EMAIL"].ToString();
                eUser = rCauHinh["USER_NAME"].ToString();

                if (eFromMail.Trim().Length == 0)
                {
                    Common.GhiLog("LoadEmailConfig", "Email gửi không được để trống");
                    return false;
                }

                // Constructing a MailAddress is the validity test; the object itself is discarded.
                try
                {
                    MailAddress from = new MailAddress(eFromMail.Trim());
                }
                catch
                {
                    Common.GhiLog("tmr_Elapsed", "Email " + eFromMail.Trim() + " không hợp lệ");
                    return false;
                }

                ePassword = rCauHinh["PASSWORD"].ToString();
                eSSL = rCauHinh["ENABLE_SSL"].ToString() == "1";

                eTemplate = rCauHinh["EMAIL_TEMPLATE_DATA"].ToString();
                eTemplateFile = rCauHinh["EMAIL_TEMPLATE_FILE"].ToString();

                // The optional queue filter comes from the SYSPARA row with Code eStrWhere, column
                // ECUSString; when the row is absent the field keeps its previous value.
                DataTable tblK = Dao.Get_Table("SELECT * FROM SYSPARA WHERE Code = N'eStrWhere'");
                if (tblK.Rows.Count > 0)
                {
                    eStrWhere = tblK.Rows[0]["ECUSString"].ToString();
                }
                return true;
            }
            catch (Exception ex)
            {
                Common.GhiLog("LoadEmailConfig", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads post-server data keyed by MA_SO_THUE equal to the unit code. With no row,
        /// urlWebPost and IsPost stay as they were and the method still returns true.
        /// </summary>
        private bool LoadThongTinXacThuc(string MA_DV)
        {
            try
            {
                DataTable tbl = Dao.Get_Table("SELECT * FROM DCONFIG_XACTHUC WHERE MA_SO_THUE = '" + Common.xoaNhay(MA_DV) + "'");
                if (tbl.Rows.Count > 0)
                {
                    urlWebPost = tbl.Rows[0]["URL_WEB_POST"].ToString();
                    IsPost = tbl.Rows[0]["IS_SU_DUNG_POST"].ToString().Equals("1");
                }
                return true;
            }
            catch (Exception ex)
            {
                Common.GhiLog("LoadEmailConfig", ex);
                return false;
            }
        }

        /// <summary>
        /// Processes the shared queue using the config file in the application base directory and
        /// an empty user name. Each row is sent independently: a failure marks that row 5 and the
        /// loop continues. The loop stops early only if recording a failure itself throws.
        /// </summary>
        public void SendEmail()
        {
            if (!LoadApp()) return;

            // One client is built from the loaded fields and reused for every row in this run.
            SmtpClient client = new SmtpClient();
            client.Host = eSMTP;
            client.Port = ePort;
            client.EnableSsl = eSSL;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.Credentials = new NetworkCredential(eUser, ePassword);

            StringBuilder strSQL = new StringBuilder();
            // TOP plus ORDER BY DHOADON_EMAILID ASC means each run takes the oldest eligible rows
            // first, at most selectCount of them.
            strSQL.Append(" SELECT TOP " + selectCount + "  ");
            strSQL.Append(" M.DHOADON_EMAILID,M.MA_DV,M.EMAIL_TYPE,M.EMAIL_FROM,M.EMAIL_TO,M.EMAIL_SUBJECT,M.EMAIL_CONTENT,M.EMAIL_CC,M.EMAIL_BCC,M.EMAIL_ISSEND, ");
            strSQL.Append(" M.USER_CREATE,M.EMAIL_SENDTIME,M.EMAIL_REPLYTIME,M.EMAIL_REPLY_CONTENT,M.EMAIL_GUID,M.EMAIL_COUNTSEND,M.EMAIL_ERRORSEND, ");
            strSQL.Append(" H.*, ");
            // Only the first five characters of MA_XAC_THUC are selected, and that truncated value
            // is what fills the {MA_XAC_THUC} placeholder.
            strSQL.Append(" SUBSTRING(DT.MA_XAC_THUC,1,5) AS MA_XAC_THUC,DT.DHOADON_DIEN_TUID,DT.TRANG_THAI_DIEU_CHINH,DT.SO_XAC_THUC,DT.SO_XAC_THUC_GOC, ");
            strSQL.Append(" DT.MA_QR_CODE,DT.SIGN_PCD,DT.ERR_CODE,DT.ERR_DES,DT.NGAY_XAC_THUC,DT.PUBLICKEY,DT.MST_NGUOI_BAN,DT.MST_NGUOI_MUA,DT.TONG_TIEN_HOA_DON, ");
            strSQL.Append(" DT.TONG_TIEN_THUE,DT.NGAY_DIEU_CHINH,DT.NOI_DUNG_DIEU_CHINH,DT.DHOADONID_GOC,DT.NOI_DUNG,DT.TONG_TIEN_KHONG_THUE,DT.SOHO,DT.SOCONGTO, ");
            strSQL.Append(" DT.SOGCS,DT.PHIENGCS,DT.CHISOMOI,DT.CHISOCU,DT.HESONHAN,DT.EXTRA,DT.BILLTIME,DT.KINDOFSERVICE,DT.PAYMENTSTATUS,DT.KY,DT.COT,DT.ARISINGDATE, ");
            strSQL.Append(" DT.TU,DT.DEN,DT.TEN_NGUOI_BAN_HANG,DT.SO_HOA_DON_GOC,DT.KY_HIEU_GOC,DT.MAU_SO_GOC,DT.NGAY_HOA_DON_GOC,DT.GUID_DHOADON_GOC,DT.DEPOSIT, ");
            strSQL.Append(" DT.TONG_THANH_TOAN_GOC,DT.LEVEL_DEPOSIT,DT.TONG_TIEN_HANG_GOC,DT.Khoan,DT.TIEU_THU,DT.HE_THONG_NUOC  ");
            strSQL.Append(" FROM DHOADON_EMAIL as M join DHOADON as H on M.DHOADONID = H.DHOADONID join DHOADON_DIEN_TU DT on DT.DHOADONID = H.DHOADONID ");
            // Eligible rows are state 1, or state 5 whose counter is still under errMaxSend. State
            // 2, written after a successful send, drops a row out of the queue.
            DataTable emailTable = Dao.Get_Table(strSQL.ToString() + " WHERE  (M.EMAIL_ISSEND = 1 OR (M.EMAIL_ISSEND = 5 AND ISNULL(M.EMAIL_COUNTSEND, 0) < " + errMaxSend + ")) " + eStrWhere + " ORDER BY DHOADON_EMAILID ASC");

            foreach (DataRow dr in emailTable.Rows)
            {
                // Read before the try so the catch can still mark this row failed.
                string DHOADON_EMAILID = dr["DHOADON_EMAILID"].ToString();
                
                try
                {
                    string guid = dr["GUID_DHOADON"].ToString();
                    string key_id = dr["DHOADONID"].ToString();
                    string ben_ban_dv_ma = dr["BEN_BAN_MA_DV"].ToString();

                    string xml = dr["NOI_DUNG"].ToString();
                    string Subject = "Hóa đơn điện tử số " + dr["SO_HOA_DON"].ToString()+ " được gửi từ "+dr["BEN_BAN_TEN_DV"].ToString()+ " - MST: "+dr["MA_DV"].ToString();

                    // A GUID is created once per invoice and written to all four related tables so
                    // links and later runs reuse the same value. The GUID has to exist before the
                    // body is built, since both links embed it.
                    if (guid.Trim().Length == 0)
                    {
                        guid = Guid.NewGuid().ToString();
                        Dao.Exec_SQL("UPDATE DHOADON SET GUID_DHOADON = '" + guid + "' WHERE DHOADONID = " + key_id + "");
                        Dao.Exec_SQL("UPDATE DHOADON_DIEN_TU SET GUID_DHOADON = '" + guid + "' WHERE DHOADONID = " + key_id + "");
                        Dao.Exec_SQL("UPDATE DHOADON_EMAIL SET GUID_DHOADON = '" + guid + "' WHERE DHOADONID = " + key_id + "");
                        Dao.Exec_SQL("UPDATE DHOADON_FILE SET GUID_DHOADON = '" + guid + "' WHERE DHOADONID = " + key_id + "");
                    }

                    MailMessage email = new MailMessage();
                    email.Subject = Subject;
                    email.From = new MailAddress(eFromMail.Trim());
                    email.IsBodyHtml = true;// html mail  

                    StringBuilder sbBody = new StringBuilder(eTemplate);
                    // The comparison is exact and case-sensitive, so ".HTML", ".htm" or an empty
                    // file name all go to the XSLT branch.
                    if (System.IO.Path.GetExtension(eTemplateFile).Equals(".html"))
                    {
                        CultureInfo enUsCulture = new CultureInfo("en-US");
                        // Every non-null column of the row replaces its {COLUMN_NAME} token;
                        // tokens for null columns stay in the body unchanged. Dates become
                        // dd/MM/yyyy, decimals go through FormatNumber, and all values are
                        // HTML-encoded.
                        foreach (DataColumn col in dr.Table.Columns)
                        {
                            string _Value = string.Empty;
                            if (dr[col.ColumnName] != System.DBNull.Value)
                            {
                                if (col.DataType == typeof(System.DateTime))
                                {
                                    _Value = ((System.DateTime)dr[col.ColumnName]).ToString("dd/MM/yyyy", enUsCulture);
                                }
                                else if (col.DataType == typeof(System.Decimal))
                                {
                                    _Value = FormatNumber((System.Decimal)dr[col.ColumnName]);
                                }
                                else
                                {
                                    _Value = dr[col.ColumnName].ToString();
                                }
                                if (col.ColumnName.Equals("MA_XAC_THUC"))
                                {
                                    // MA_XAC_THUC is URL-encoded first and then HTML-encoded, so
                                    // it can sit inside a link in the template.
                                    _Value = HttpUtility.UrlEncode(_Value);
                                }
                                sbBody.Replace("{" + col.ColumnName + "}", HttpUtility.HtmlEncode(_Value));
                            }

                        }
                        //ngày 3-3-23
                        string linkXacNhan = UrlServer_WEB + "?data=" + clsSecurity.Encrypt(guid + "obvedexreplaceitem" + ben_ban_dv_ma + "obvedexreplaceitem4");
                        sbBody.Replace("{LINK_XAC_NHAN}", linkXacNhan);

                        //ngày 3-3-23
                        string urlDownload = Url_Link_File + guid;
                        sbBody.Replace("{LINK_DOWNLOAD}", urlDownload);

                        
                        email.Body = sbBody.ToString();
                    }
                    else
                    {
                        // In the non-HTML case the template is loaded as an XSLT stylesheet and
                        // applied to the invoice XML in NOI_DUNG; a bad stylesheet or bad XML
                        // throws and marks the row 5.
                        email.Body = XmlToHTMLString(xml, sbBody.ToString());
                    }

                    // attachment
                    DataTable fileTable = Dao.Get_Table("SELECT DHOADON_FILEID, FILE_NAME, FILE_PARTITION FROM DHOADON_FILE WHERE DHOADONID = " + key_id + "");
                    foreach (DataRow drf in fileTable.Rows)
                    {
                        string DHOADON_FILEID = drf["DHOADON_FILEID"].ToString();
                        string FILE_NAME = drf["FILE_NAME"].ToString();
                        DataTable tablePartition = Dao.Get_Table("SELECT FILE_DATA FROM DHOADON_FILE_PARTITION WHERE DHOADON_FILEID = " + DHOADON_FILEID + "");
                        if (tablePartition.Rows.Count > 0)
                        {
                            if (tablePartition.Rows[0]["FILE_DATA"] != System.DBNull.Value)
                            {
                                byte[] buffer = (byte[])tablePartition.Rows[0]["FILE_DATA"];
                                if (buffer != null)
                                {
                                    var attachment = new System.Net.Mail.Attachment(new System.IO.MemoryStream(buffer), FILE_NAME);
                                    email.Attachments.Add(attachment);
                                }
                            }
                        }
                    }


                    // add recipients
                    char[] charSeperators = new char[] { ',', ';' };
                    string[] strToAddress = dr["EMAIL_TO"].ToString().Trim().Split(charSeperators);
                    foreach (string address in strToAddress)
                    {
                        if (address.Trim().Length == 0) continue;
                        try
                        {
                            MailAddress toAddress = new MailAddress(address.Trim());
                        }
                        catch
                        { continue; }

                        email.To.Add(address.Trim());
                    }

                    // With no usable recipient the row is marked 5 with a format message. The
                    // counter still increases, so the row is retried only until it reaches
                    // errMaxSend.
                    if (email.To.Count == 0)
                    {
                        UpdateEmail(DHOADON_EMAILID, "5", "Đinh dạng E-Mail không đúng");
                        continue;
                    }

                    // Bcc entries are not test-parsed one by one; a malformed entry throws inside
                    // Bcc.Add, and the catch marks the whole row failed.
                    if (!string.IsNullOrEmpty(Bcc_email))
                    {
                        string[] BccEmail = Bcc_email.Trim().Split(charSeperators);
                        foreach (string address in BccEmail)
                        {
                            if (!string.IsNullOrEmpty(address))
                            {
                                email.Bcc.Add(address);
                            }
                        }
                    }

                    // The queue row is set to 2 only after Send returns. Only then is the
                    // invoice's TRAN_STATUS set to 2.
                    client.Send(email);
                    UpdateEmail(DHOADON_EMAILID, "2", "");

                    Dao.Exec_SQL("UPDATE DHOADON SET TRAN_STATUS = 2 WHERE DHOADONID = " + key_id + "");
                }
                catch (Exception ex)
                {
                    // Records the exception text; if that update throws, UpdateEmail rethrows and
                    // the exception leaves SendEmail, ending the loop for the remaining rows.
                    UpdateEmail(DHOADON_EMAILID, "5", ex);
                }
            }

            return;
        }

        /// <summary>
        /// Only the exact string "1" is true; null, "true", " 1" and everything else give false.
        /// </summary>
        bool CStringToBoolean(string Value)
        {
            bool bool_retVal = false;
            try
            {
                if (Value == "1") { bool_retVal = true; }
                else { bool_retVal = false; }
            }
            catch { }
            return bool_retVal;
        }//CStringToBoolean

        /// <summary>
        /// Sends the queued email rows of one invoice, attaching caller-supplied byte arrays
        /// instead of stored files. LoadApp runs only while eUser is still empty. Settings loaded
        /// by the first successful call on an instance are therefore reused by later calls, even
        /// when they pass a different folder or unit code.
        /// </summary>
        public void SendEmailByID(string strUserName, string strMA_DV, string strDHOADONID, List<byte[]> ListFile, string PathFolderConfig)
        {
            StartupPathConfig = PathFolderConfig;
            UserName = strUserName;
            MA_DV = strMA_DV;
            // If the loaded configuration has an empty account name, eUser stays empty and LoadApp
            // runs again on every call.
            if (eUser == "")
            {
                if (!LoadApp()) return;
            }

            SmtpClient client = new SmtpClient();
            client.Host = eSMTP;
            client.Port = ePort;
            client.EnableSsl = eSSL;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.Credentials = new NetworkCredential(eUser, ePassword);

            StringBuilder strSQL = new StringBuilder();
            strSQL.Append(" SELECT TOP " + selectCount + "  ").AppendLine();
            strSQL.Append(" M.DHOADON_EMAILID,M.MA_DV,M.EMAIL_TYPE,M.EMAIL_FROM,M.EMAIL_TO,M.EMAIL_SUBJECT,M.EMAIL_CONTENT,M.EMAIL_CC,M.EMAIL_BCC,M.EMAIL_ISSEND, ").AppendLine();
            strSQL.Append(" M.USER_CREATE,M.EMAIL_SENDTIME,M.EMAIL_REPLYTIME,M.EMAIL_REPLY_CONTENT,M.EMAIL_GUID,M.EMAIL_COUNTSEND,M.EMAIL_ERRORSEND, ").AppendLine();
            strSQL.Append(" H.*, ").AppendLine();
            strSQL.Append(" SUBSTRING(DT.MA_XAC_THUC,1,5) AS MA_XAC_THUC,DT.DHOADON_DIEN_TUID,DT.TRANG_THAI_DIEU_CHINH,DT.SO_XAC_THUC,DT.SO_XAC_THUC_GOC, ").AppendLine();
            strSQL.Append(" DT.MA_QR_CODE,DT.SIGN_PCD,DT.ERR_CODE,DT.ERR_DES,DT.NGAY_XAC_THUC,DT.PUBLICKEY,DT.MST_NGUOI_BAN,DT.MST_NGUOI_MUA,DT.TONG_TIEN_HOA_DON, ").AppendLine();
            strSQL.Append(" DT.TONG_TIEN_THUE,DT.NGAY_DIEU_CHINH,DT.NOI_DUNG_DIEU_CHINH,DT.DHOADONID_GOC,DT.NOI_DUNG,DT.TONG_TIEN_KHONG_THUE,DT.SOHO,DT.SOCONGTO, ").AppendLine();
            strSQL.Append(" DT.SOGCS,DT.PHIENGCS,DT.CHISOMOI,DT.CHISOCU,DT.HESONHAN,DT.EXTRA,DT.BILLTIME,DT.KINDOFSERVICE,DT.PAYMENTSTATUS,DT.KY,DT.COT,DT.ARISINGDATE, ").AppendLine();
            strSQL.Append(" DT.TU,DT.DEN,DT.TEN_NGUOI_BAN_HANG,DT.SO_HOA_DON_GOC,DT.KY_HIEU_GOC,DT.MAU_SO_GOC,DT.NGAY_HOA_DON_GOC,DT.GUID_DHOADON_GOC,DT.DEPOSIT, ").AppendLine();
            strSQL.Append(" DT.TONG_THANH_TOAN_GOC,DT.LEVEL_DEPOSIT,DT.TONG_TIEN_HANG_GOC,DT.Khoan,DT.TIEU_THU,DT.HE_THONG_NUOC  ").AppendLine();
            strSQL.Append(" FROM DHOADON_EMAIL as M join DHOADON as H on M.DHOADONID = H.DHOADONID join DHOADON_DIEN_TU DT on DT.DHOADONID = H.DHOADONID ").AppendLine();
            // Same eligibility rules as SendEmail, further limited to rows whose DHOADONID matches
            // the given id.
            string strSQL_Query = strSQL.ToString() + " WHERE M.DHOADONID ='" + Common.xoaNhay(strDHOADONID ?? "") + "' and  (M.EMAIL_ISSEND = 1 OR (M.EMAIL_ISSEND = 5 AND ISNULL(M.EMAIL_COUNTSEND, 0) < " + errMaxSend + ")) " + eStrWhere + " ORDER BY DHOADON_EMAILID ASC";
            DataTable emailTable = Dao.Get_Table(strSQL_Query);

            foreach (DataRow dr in emailTable.Rows)
            {
                string DHOADON_EMAILID = dr["DHOADON_EMAILID"].ToString();

                try
                {
                    string guid = dr["GUID_DHOADON"].ToString();
                    string key_id = dr["DHOADONID"].ToString();
                    string ben_ban_dv_ma = dr["BEN_BAN_MA_DV"].ToString();

                    string xml = dr["NOI_DUNG"].ToString();
                    string Subject = "Hóa đơn điện tử số " + dr["SO_HOA_DON"].ToString() + " được gửi từ " + dr["BEN_BAN_TEN_DV"].ToString() + " - MST: " + dr["MA_DV"].ToString();

                    if (guid.Trim().Length == 0)
                    {
                        guid = Guid.NewGuid().ToString();
                        Dao.Exec_SQL("UPDATE DHOADON SET GUID_DHOADON = '" + guid + "' WHERE DHOADONID = " + key_id + "");
                        Dao.Exec_SQL("UPDATE DHOADON_DIEN_TU SET GUID_DHOADON = '" + guid + "' WHERE DHOADONID = " + key_id + "");
                        Dao.Exec_SQL("UPDATE DHOADON_EMAIL SET GUID_DHOADON = '" + guid + "' WHERE DHOADONID = " + key_id + "");
                        Dao.Exec_SQL("UPDATE DHOADON_FILE SET GUID_DHOADON = '" + guid + "' WHERE DHOADONID = " + key_id + "");
                    }

                    MailMessage email = new MailMessage();
                    email.Subject = Subject;
                    email.From = new MailAddress(eFromMail.Trim());
                    email.IsBodyHtml = true;// html mail  

                    StringBuilder sbBody = new StringBuilder(eTemplate);
                    if (System.IO.Path.GetExtension(eTemplateFile).Equals(".html"))
                    {
                        CultureInfo enUsCulture = new CultureInfo("en-US");
                        foreach (DataColumn col in dr.Table.Columns)
                        {
                            string _Value = string.Empty;
                            if (dr[col.ColumnName] != System.DBNull.Value)
                            {
                                if (col.DataType == typeof(System.DateTime))
                                {
                                    _Value = ((System.DateTime)dr[col.ColumnName]).ToString("dd/MM/yyyy", enUsCulture);
                                }
                                else if (col.DataType == typeof(System.Decimal))
                                {
                                    _Value = FormatNumber((System.Decimal)dr[col.ColumnName]);
                                }
                                else
                                {
                                    _Value = dr[col.ColumnName].ToString();
                                }
                                if (col.ColumnName.Equals("MA_XAC_THUC"))
                                {
                                    _Value = HttpUtility.UrlEncode(_Value);
                                }
                                sbBody.Replace("{" + col.ColumnName + "}", HttpUtility.HtmlEncode(_Value));
                            }

                        }
                        //ngày 3-3-23
                        string linkXacNhan = UrlServer_WEB + "?data=" + clsSecurity.Encrypt(guid + "obvedexreplaceitem" + ben_ban_dv_ma + "obvedexreplaceitem4");
                        sbBody.Replace("{LINK_XAC_NHAN}", linkXacNhan);

                        //ngày 3-3-23
                        string urlDownload = Url_Link_File + guid;
                        sbBody.Replace("{LINK_DOWNLOAD}", urlDownload);


                        email.Body = sbBody.ToString();
                    }
                    else
                    {
                        email.Body = XmlToHTMLString(xml, sbBody.ToString());
                    }

                    // Attachment names depend only on position: index 0 is the PDF name and every
                    // later buffer gets the ZIP name. For example, three buffers give a PDF and
                    // then two ZIPs. A null ListFile throws inside the try, so the row is marked
                    // 5.
                    string FILE_NAME="";
                    for (int i = 0; i < ListFile.Count; i++)
                    {
                        // ToArray from LINQ produces a new array for each buffer, and each new
                        // array gets its own MemoryStream.
                        byte[] buffer = ListFile[i].ToArray();
                        if (buffer != null)
                        {
                            if(i==0)
                            { FILE_NAME = "Invoice_PDF.PDF"; }
                            else 
                            { FILE_NAME = "Invoice_ZIP.ZIP"; }

                            var attachment = new System.Net.Mail.Attachment(new System.IO.MemoryStream(buffer), FILE_NAME);
                            email.Attachments.Add(attachment);
                        }
                    }
                    // add recipients
                    char[] charSeperators = new char[] { ',', ';' };
                    string[] strToAddress = dr["EMAIL_TO"].ToString().Trim().Split(charSeperators);
                    foreach (string address in strToAddress)
                    {
                        if (address.Trim().Length == 0) continue;
                        try
                        {
                            MailAddress toAddress = new MailAddress(address.Trim());
                        }
                        catch
                        { continue; }

                        email.To.Add(address.Trim());
                    }

                    // Same handling as in SendEmail: no valid recipient means state 5 and a retry
                    // later, within the errMaxSend limit.
                    if (email.To.Count == 0)
                    {
                        UpdateEmail(DHOADON_EMAILID, "5", "Đinh dạng E-Mail không đúng");
                        continue;
                    }

                    if (!string.IsNullOrEmpty(Bcc_email))
                    {
                        string[] BccEmail = Bcc_email.Trim().Split(charSeperators);
                        foreach (string address in BccEmail)
                        {
                            if (!string.IsNullOrEmpty(address))
                            {
                                email.Bcc.Add(address);
                            }
                        }
                    }

                    // Success path identical to SendEmail: the queue row goes to 2, then the
                    // invoice TRAN_STATUS goes to 2.
                    client.Send(email);
                    UpdateEmail(DHOADON_EMAILID, "2", "");

                    Dao.Exec_SQL("UPDATE DHOADON SET TRAN_STATUS = 2 WHERE DHOADONID = " + key_id + "");
                }
                catch (Exception ex)
                {
                    UpdateEmail(DHOADON_EMAILID, "5", ex);
                }
            }

            return;
        }

        /// <summary>
        /// Sends one ad-hoc message with caller-supplied SMTP settings and touches neither the
        /// database nor any instance field. It returns 2 when sent and 5 when no recipient parses
        /// or anything throws, the same codes the queue uses for its rows.
        /// </summary>
        public int SendEmailOption(string Host, int Port, bool EnableSsl, string UserName, string Password, string MailFrom, string Subject, string MailTo, string MailBcc, StringBuilder NoiDungBodyHtml, List<byte[]> ListFile)
        {
            int KetQua = 0;
            SmtpClient client = new SmtpClient();
            client.Host = Host;
            client.Port = Port;
            client.EnableSsl = EnableSsl;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            // The client is built outside the try, so only errors raised while composing or
            // sending are turned into 5.
            client.Credentials = new NetworkCredential(UserName, Password);

            try
            {
                MailMessage email = new MailMessage();
                email.Subject = Subject;
                email.From = new MailAddress(MailFrom.Trim());
                email.IsBodyHtml = true;
                email.Body = NoiDungBodyHtml.ToString();

                string FILE_NAME = "";
                // Same positional naming as SendEmailByID: the first buffer is the PDF, the rest
                // are ZIPs.
                for (int i = 0; i < ListFile.Count; i++)
                {
                    byte[] buffer = ListFile[i].ToArray();
                    if (buffer != null)
                    {
                        if (i == 0)
                        { FILE_NAME = "Invoice_PDF.PDF"; }
                        else
                        { FILE_NAME = "Invoice_ZIP.ZIP"; }

                        var attachment = new System.Net.Mail.Attachment(new System.IO.MemoryStream(buffer), FILE_NAME);
                        email.Attachments.Add(attachment);
                    }
                }

                // add recipients
                char[] charSeperators = new char[] { ',', ';' };
                // A null MailTo throws here and is caught, returning 5 like any other failure.
                string[] strToAddress = MailTo.Trim().Split(charSeperators);
                foreach (string address in strToAddress)
                {
                    if (address.Trim().Length == 0) continue;
                    try
                    {
                        MailAddress toAddress = new MailAddress(address.Trim());
                    }
                    catch
                    { continue; }

                    email.To.Add(address.Trim());
                }

                // Returns 5 without sending when every recipient was empty or failed to parse.
                if (email.To.Count == 0)
                {
                    KetQua = 5;
                    return 5;
                }

                // Caller Bcc entries are added without a separate parse check; a malformed entry
                // throws and yields 5.
                if (!string.IsNullOrEmpty(MailBcc))
                {
                    string[] BccEmail = MailBcc.Trim().Split(charSeperators);
                    foreach (string address in BccEmail)
                    {
                        if (!string.IsNullOrEmpty(address))
                        {
                            email.Bcc.Add(address);
                        }
                    }
                }

                client.Send(email);
                KetQua = 2;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                Common.GhiLog("SendEmailOption", "Không gửi được email" + ex.Message);
                KetQua = 5;
            }
            return KetQua;
        }

        /// <summary>
        /// Processes the shared queue with the given user's or unit's settings. LoadApp runs on
        /// every call and uses the current StartupPathConfig. The row selection is the same as in
        /// SendEmail; the user only affects which SMTP and template settings LoadApp chooses.
        /// </summary>
        public void SendEmailByUser(string strUserName, string strMA_DV)
        {
            UserName = strUserName;
            MA_DV = strMA_DV;
            if (!LoadApp()) return;
            SmtpClient client = new SmtpClient();
            client.Host = eSMTP;
            client.Port = ePort;
            client.EnableSsl = eSSL;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.Credentials = new NetworkCredential(eUser, ePassword);

            StringBuilder strSQL = new StringBuilder();
            strSQL.Append(" SELECT TOP " + selectCount + "  ").AppendLine();
            strSQL.Append(" M.DHOADON_EMAILID,M.MA_DV,M.EMAIL_TYPE,M.EMAIL_FROM,M.EMAIL_TO,M.EMAIL_SUBJECT,M.EMAIL_CONTENT,M.EMAIL_CC,M.EMAIL_BCC,M.EMAIL_ISSEND, ").AppendLine();
            strSQL.Append(" M.USER_CREATE,M.EMAIL_SENDTIME,M.EMAIL_REPLYTIME,M.EMAIL_REPLY_CONTENT,M.EMAIL_GUID,M.EMAIL_COUNTSEND,M.EMAIL_ERRORSEND, ").AppendLine();
            strSQL.Append(" H.*, ").AppendLine();
            strSQL.Append(" SUBSTRING(DT.MA_XAC_THUC,1,5) AS MA_XAC_THUC,DT.DHOADON_DIEN_TUID,DT.TRANG_THAI_DIEU_CHINH,DT.SO_XAC_THUC,DT.SO_XAC_THUC_GOC, ").AppendLine();
            strSQL.Append(" DT.MA_QR_CODE,DT.SIGN_PCD,DT.ERR_CODE,DT.ERR_DES,DT.NGAY_XAC_THUC,DT.PUBLICKEY,DT.MST_NGUOI_BAN,DT.MST_NGUOI_MUA,DT.TONG_TIEN_HOA_DON, ").AppendLine();
            strSQL.Append(" DT.TONG_TIEN_THUE,DT.NGAY_DIEU_CHINH,DT.NOI_DUNG_DIEU_CHINH,DT.DHOADONID_GOC,DT.NOI_DUNG,DT.TONG_TIEN_KHONG_THUE,DT.SOHO,DT.SOCONGTO, ").AppendLine();
            strSQL.Append(" DT.SOGCS,DT.PHIENGCS,DT.CHISOMOI,DT.CHISOCU,DT.HESONHAN,DT.EXTRA,DT.BILLTIME,DT.KINDOFSERVICE,DT.PAYMENTSTATUS,DT.KY,DT.COT,DT.ARISINGDATE, ").AppendLine();
            strSQL.Append(" DT.TU,DT.DEN,DT.TEN_NGUOI_BAN_HANG,DT.SO_HOA_DON_GOC,DT.KY_HIEU_GOC,DT.MAU_SO_GOC,DT.NGAY_HOA_DON_GOC,DT.GUID_DHOADON_GOC,DT.DEPOSIT, ").AppendLine();
            strSQL.Append(" DT.TONG_THANH_TOAN_GOC,DT.LEVEL_DEPOSIT,DT.TONG_TIEN_HANG_GOC,DT.Khoan,DT.TIEU_THU,DT.HE_THONG_NUOC  ").AppendLine();
            strSQL.Append(" FROM DHOADON_EMAIL as M join DHOADON as H on M.DHOADONID = H.DHOADONID join DHOADON_DIEN_TU DT on DT.DHOADONID = H.DHOADONID ").AppendLine();
            // Same status, retry and eStrWhere filter as SendEmail, with no extra condition on
            // user or invoice.
            string strSQL_Query = strSQL.ToString() + " WHERE  (M.EMAIL_ISSEND = 1 OR (M.EMAIL_ISSEND = 5 AND ISNULL(M.EMAIL_COUNTSEND, 0) < " + errMaxSend + ")) " + eStrWhere + " ORDER BY DHOADON_EMAILID ASC";
            DataTable emailTable = Dao.Get_Table(strSQL_Query);

            foreach (DataRow dr in emailTable.Rows)
            {
                string DHOADON_EMAILID = dr["DHOADON_EMAILID"].ToString();

                try
                {
                    string guid = dr["GUID_DHOADON"].ToString();
                    string key_id = dr["DHOADONID"].ToString();
                    string ben_ban_dv_ma = dr["BEN_BAN_MA_DV"].ToString();

                    string xml = dr["NOI_DUNG"].ToString();
                    string Subject = "Hóa đơn điện tử số " + dr["SO_HOA_DON"].ToString() + " được gửi từ " + dr["BEN_BAN_TEN_DV"].ToString() + " - MST: " + dr["MA_DV"].ToString();

                    if (guid.Trim().Length == 0)
                    {
                        guid = Guid.NewGuid().ToString();
                        Dao.Exec_SQL("UPDATE DHOADON SET GUID_DHOADON = '" + guid + "' WHERE DHOADONID = " + key_id + "");
                        Dao.Exec_SQL("UPDATE DHOADON_DIEN_TU SET GUID_DHOADON = '" + guid + "' WHERE DHOADONID = " + key_id + "");
                        Dao.Exec_SQL("UPDATE DHOADON_EMAIL SET GUID_DHOADON = '" + guid + "' WHERE DHOADONID = " + key_id + "");
                        Dao.Exec_SQL("UPDATE DHOADON_FILE SET GUID_DHOADON = '" + guid + "' WHERE DHOADONID = " + key_id + "");
                    }

                    MailMessage email = new MailMessage();
                    email.Subject = Subject;
                    email.From = new MailAddress(eFromMail.Trim());
                    email.IsBodyHtml = true;// html mail  

                    StringBuilder sbBody = new StringBuilder(eTemplate);
                    if (System.IO.Path.GetExtension(eTemplateFile).Equals(".html"))
                    {
                        CultureInfo enUsCulture = new CultureInfo("en-US");
                        foreach (DataColumn col in dr.Table.Columns)
                        {
                            string _Value = string.Empty;
                            if (dr[col.ColumnName] != System.DBNull.Value)
                            {
                                if (col.DataType == typeof(System.DateTime))
                                {
                                    _Value = ((System.DateTime)dr[col.ColumnName]).ToString("dd/MM/yyyy", enUsCulture);
                                }
                                else if (col.DataType == typeof(System.Decimal))
                                {
                                    _Value = FormatNumber((System.Decimal)dr[col.ColumnName]);
                                }
                                else
                                {
                                    _Value = dr[col.ColumnName].ToString();
                                }
                                if (col.ColumnName.Equals("MA_XAC_THUC"))
                                {
                                    _Value = HttpUtility.UrlEncode(_Value);
                                }
                                sbBody.Replace("{" + col.ColumnName + "}", HttpUtility.HtmlEncode(_Value));
                            }

                        }
                        //ngày 3-3-23
                        string linkXacNhan = UrlServer_WEB + "?data=" + clsSecurity.Encrypt(guid + "obvedexreplaceitem" + ben_ban_dv_ma + "obvedexreplaceitem4");
                        sbBody.Replace("{LINK_XAC_NHAN}", linkXacNhan);

                        //ngày 3-3-23
                        string urlDownload = Url_Link_File + guid;
                        sbBody.Replace("{LINK_DOWNLOAD}", urlDownload);


                        email.Body = sbBody.ToString();
                    }
                    else
                    {
                        email.Body = XmlToHTMLString(xml, sbBody.ToString());
                    }

                    // attachment
                    DataTable fileTable = Dao.Get_Table("SELECT DHOADON_FILEID, FILE_NAME, FILE_PARTITION FROM DHOADON_FILE WHERE DHOADONID = " + key_id + "");
                    foreach (DataRow drf in fileTable.Rows)
                    {
                        string DHOADON_FILEID = drf["DHOADON_FILEID"].ToString();
                        string FILE_NAME = drf["FILE_NAME"].ToString();
                        DataTable tablePartition = Dao.Get_Table("SELECT FILE_DATA FROM DHOADON_FILE_PARTITION WHERE DHOADON_FILEID = " + DHOADON_FILEID + "");
                        if (tablePartition.Rows.Count > 0)
                        {
                            if (tablePartition.Rows[0]["FILE_DATA"] != System.DBNull.Value)
                            {
                                byte[] buffer = (byte[])tablePartition.Rows[0]["FILE_DATA"];
                                if (buffer != null)
                                {
                                    var attachment = new System.Net.Mail.Attachment(new System.IO.MemoryStream(buffer), FILE_NAME);
                                    email.Attachments.Add(attachment);
                                }
                            }
                        }
                    }


                    // add recipients
                    char[] charSeperators = new char[] { ',', ';' };
                    string[] strToAddress = dr["EMAIL_TO"].ToString().Trim().Split(charSeperators);
                    foreach (string address in strToAddress)
                    {
                        if (address.Trim().Length == 0) continue;
                        try
                        {
                            MailAddress toAddress = new MailAddress(address.Trim());
                        }
                        catch
                        { continue; }

                        email.To.Add(address.Trim());
                    }

                    // No valid recipient: the row is marked 5 and the loop moves on.
                    if (email.To.Count == 0)
                    {
                        UpdateEmail(DHOADON_EMAILID, "5", "Đinh dạng E-Mail không đúng");
                        continue;
                    }

                    if (!string.IsNullOrEmpty(Bcc_email))
                    {
                        string[] BccEmail = Bcc_email.Trim().Split(charSeperators);
                        foreach (string address in BccEmail)
                        {
                            if (!string.IsNullOrEmpty(address))
                            {
                                email.Bcc.Add(address);
                            }
                        }
                    }

                    // Sent: the queue row goes to 2 and the invoice TRAN_STATUS to 2; any earlier
                    // exception skips both and goes to the catch.
                    client.Send(email);
                    UpdateEmail(DHOADON_EMAILID, "2", "");

                    Dao.Exec_SQL("UPDATE DHOADON SET TRAN_STATUS = 2 WHERE DHOADONID = " + key_id + "");
                }
                catch (Exception ex)
                {
                    UpdateEmail(DHOADON_EMAILID, "5", ex);
                }
            }

            return;
        }

        /// <summary>
        /// Stamps the send time, sets the state and error text, and increments EMAIL_COUNTSEND.
        /// Success and failure both increment, so the counter tracks attempts, not failures. A
        /// database error is logged and rethrown to the caller.
        /// </summary>
        private void UpdateEmail(string DHOADON_EMAILID, string EMAIL_ISSEND, string EMAIL_ERRORSEND)
        {
            try
            {
                Dao.Exec_SQL("UPDATE DHOADON_EMAIL SET EMAIL_SENDTIME = GETDATE(), EMAIL_ISSEND = " + EMAIL_ISSEND + ", EMAIL_ERRORSEND = N'" + Common.xoaNhay(EMAIL_ERRORSEND) + "',EMAIL_COUNTSEND = ISNULL(EMAIL_COUNTSEND, 0) + 1 WHERE DHOADON_EMAILID = " + DHOADON_EMAILID);
            }
            catch (Exception ex)
            {
                Common.GhiLog("UpdateEmail", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Failure variant: the stored text joins the message and stack trace, adding the inner
        /// exception when there is one. If the update fails, the original send exception is
        /// rethrown rather than the database one.
        /// </summary>
        private void UpdateEmail(string DHOADON_EMAILID, string EMAIL_ISSEND, Exception ex)
        {
            try
            {
                string msg = ex.InnerException == null ? "Message: " + ex.Message + "; Stack: " + ex.StackTrace : "Message: " + ex.Message + "; Stack: " + ex.StackTrace + "; Inner: " + ex.InnerException;
                Dao.Exec_SQL("UPDATE DHOADON_EMAIL SET EMAIL_SENDTIME = GETDATE(), EMAIL_ISSEND = " + EMAIL_ISSEND + ", EMAIL_ERRORSEND = N'" + Common.xoaNhay(msg) + "',EMAIL_COUNTSEND = ISNULL(EMAIL_COUNTSEND, 0) + 1 WHERE DHOADON_EMAILID = " + DHOADON_EMAILID);
            }
            catch (Exception exx)
            {
                Common.GhiLog("UpdateEmail", exx);
                throw ex;
            }
        }

        /// <summary>
        /// Formats a decimal with dots between thousands and a comma before the decimals. The
        /// invariant format gives at least one integer digit and one to three decimal digits. The
        /// two separators are then swapped using "*" as a temporary marker. For example, 1234567.5
        /// gives "1,234,567.5", then "1.234.567,5". The value 0 gives "0,0", and 2.34567 gives
        /// "2,346".
        /// </summary>
        private string FormatNumber(decimal d)
        {
            try
            {
                string kq = d.ToString("###,###,###,##0.0##", CultureInfo.InvariantCulture);
                // Three replacements are needed because a direct comma-to-dot swap would turn
                // every separator into the same character.
                kq = kq.Replace(",", "*");
                kq = kq.Replace(".", ",");
                kq = kq.Replace("*", ".");
                return kq;
            }
            catch (Exception ex)
            {
                Common.GhiLog("FormatNumber", d.ToString(), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Loads the XSLT from a string and transforms the XML string with it, returning the output
        /// text. Errors are logged and rethrown unchanged, so the send loops record them as state
        /// 5.
        /// </summary>
        public string XmlToHTMLString(string inputXML, string xsltString)
        {
            try
            {
                XslCompiledTransform transform = new XslCompiledTransform();
                using (XmlReader reader = XmlReader.Create(new StringReader(xsltString)))
                {
                    transform.Load(reader);
                }
                StringWriter results = new StringWriter();
                using (XmlReader reader = XmlReader.Create(new StringReader(inputXML)))
                {
                    transform.Transform(reader, null, results);
                }
                return results.ToString();
            }
            catch (Exception ex)
            {
                Common.GhiLog("XmlToHTMLString", ex);
                throw;
            }
        }

        /// <summary>
        /// Reads a string value from the chosen registry hive and subkey, returning "" when the
        /// subkey is missing or anything fails. A missing value makes GetValue return null, so
        /// ToString throws and the catch returns "".
        /// </summary>
        private string RegReadRegistryWin(Microsoft.Win32.RegistryHive Hive, string SubKeyName, string ValueName)
        {
            try
            {
                // ClassesRoot is the starting value, so a hive value not listed in the switch
                // reads from ClassesRoot.
                RegistryKey rk = Registry.ClassesRoot;
                switch (Hive)
                {
                    case Microsoft.Win32.RegistryHive.ClassesRoot:
                        rk = Registry.ClassesRoot;
                        break;
                    case Microsoft.Win32.RegistryHive.CurrentConfig:
                        rk = Registry.CurrentConfig;
                        break;
                    case Microsoft.Win32.RegistryHive.CurrentUser:
                        rk = Registry.CurrentUser;
                        break;
                    case Microsoft.Win32.RegistryHive.DynData:
                        rk = Registry.DynData;
                        break;
                    case Microsoft.Win32.RegistryHive.LocalMachine:
                        rk = Registry.LocalMachine;
                        break;
                    case Microsoft.Win32.RegistryHive.PerformanceData:
                        rk = Registry.PerformanceData;
                        break;
                    case Microsoft.Win32.RegistryHive.Users:
                        rk = Registry.Users;
                        break;
                }
                RegistryKey subKey = rk.OpenSubKey(SubKeyName);
                string returnValue = "";
                if (subKey != null)
                {
                    returnValue = subKey.GetValue(ValueName).ToString();
                }
                return returnValue;
            }
            catch (Exception ex)
            {
                Common.GhiLog("RegReadRegistryWin", ex);
                return "";
            }
        }

        /// <summary>
        /// Reads a LocalMachine setting under a fixed vendor folder followed by the app name and
        /// section, and substitutes sDefault when the result is empty or whitespace.
        /// </summary>
        private string GetSetHLM(string sAppName, string sSection, string sKey, string sDefault)
        {
            try
            {
                string kq = RegReadRegistryWin(Microsoft.Win32.RegistryHive.LocalMachine, @"Software\EVTARO\" + sAppName + @"\" + sSection, sKey);
                if (kq.Trim().Length == 0) kq = sDefault;
                return kq;
            }
            catch (Exception ex)
            {
                Common.GhiLog("GetSetHLM", ex);
                return "";
            }
        }

        /// <summary>
        /// Whitespace-only input counts as empty; any other input is returned as given, untrimmed.
        /// </summary>
        private string DefaultIfNullOrEmpty(string inputStr, string defaultVal)
        {
            if (inputStr == null || inputStr.Trim().Length == 0) return defaultVal;
            return inputStr;
        }

        /// <summary>
        /// Rebuilds a path from its drive root, keeping all but the last right segments, each
        /// followed by a backslash. For example, "C:\a\b\c" with right 1 splits into four parts and
        /// appends segments 1 and 2, giving "C:\a\b\". With right 0 it gives "C:\a\b\c\".
        /// </summary>
        private string cutDir(string inputDir, int right)
        {
            string[] arrD = inputDir.Split('\\');
            StringBuilder p = new StringBuilder(Directory.GetDirectoryRoot(inputDir));
            for (int i = 1; i <= arrD.Length - right - 1; i++)
            {
                p.Append(arrD[i] + "\\");
            }
            return p.ToString();
        }

        /// <summary>
        /// True when the unit code contains the fixed digit string anywhere, so a longer code that
        /// includes it also matches. A null code throws.
        /// </summary>
        private bool CheckIsMideno(string MA_DV) 
        {
            if (MA_DV.Contains("0308808576"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
