// The example: what a caller of the four libraries does with one invoice, in order. It reads the
// invoice from the database and checks it (EINVOICE.VALIDATION), builds its XML
// (HoaDonBangKeToXML), validates that XML (EVTARO.ValidXML) and sends its queued e-mail (PEmail),
// printing what each step returned.
// Usage: mono Example.exe <database server, e.g. 127.0.0.1,1433> <folder of EINVOICENET.CONFIG>
// example/run.sh starts it with the SQL Server stand-in (db/schema.sql and example/sample.sql)
// and a local SMTP server.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using EINVOICE.VALIDATION;
using EINVOICE.VALIDATION.Entities;
using EVTARO.ValidXML;
using HoaDonBangKeToXML;
using PEmail;

static class Program
{
    const decimal DHoaDonId = 1;
    const string MaDv = "0101234567";

    static void Main(string[] args)
    {
        using (SqlConnection connection = new SqlConnection("Data Source=" + args[0] + ";Initial Catalog=EINVOICENET;User ID=sa;Password=x;"))
        {
            DataSet dsHoaDon = Select(connection, "SELECT a.*, dt.TRANG_THAI_DIEU_CHINH FROM DHOADON a JOIN DHOADON_DIEN_TU dt ON a.DHOADONID = dt.DHOADONID WHERE a.DHOADONID = @id;"
                + "SELECT * FROM DHOADON_HANG WHERE DHOADONID = @id ORDER BY STT");
            ExecuteValidation.SetType(VALID_TYPE.LUU_HOA_DON);
            ErrorMessage loi = ExecuteValidation.ValidHoaDon(dsHoaDon) ?? ExecuteValidation.ValidHoaDonHang(dsHoaDon.Tables[1].Rows);
            Console.WriteLine("1. EINVOICE.VALIDATION, ExecuteValidation.ValidHoaDon / ValidHoaDonHang: " + (loi == null ? "no error" : loi.CODE + " " + loi.VN_DESCRIPTION));

            MsgError error = new MsgError();
            string xml = XmlHoaDonDienTu_TT68.CreateHDDTXML_LorneRen_TT123(DHoaDonId, ref error, connection, "", false);
            Console.WriteLine("2. HoaDonBangKeToXML, XmlHoaDonDienTu_TT68.CreateHDDTXML_LorneRen_TT123: " + (xml == "" ? "error " + error.Description : xml));

            string strError = "";
            bool hopLe = clsValidXML.ValidationXML(xml, ref strError);
            Console.WriteLine("3. EVTARO.ValidXML, clsValidXML.ValidationXML: " + hopLe + " " + strError);

            new Mail().SendEmailByID("", MaDv, DHoaDonId.ToString(), new List<byte[]>(), args[1]);
            DataRow email = Select(connection, "SELECT EMAIL_TO, EMAIL_ISSEND, EMAIL_COUNTSEND, EMAIL_ERRORSEND FROM DHOADON_EMAIL WHERE DHOADONID = @id").Tables[0].Rows[0];
            Console.WriteLine("4. PEmail, Mail.SendEmailByID: e-mail to " + email["EMAIL_TO"] + ", EMAIL_ISSEND " + email["EMAIL_ISSEND"]
                + " (2 sent, 5 failed), tries " + email["EMAIL_COUNTSEND"] + " " + email["EMAIL_ERRORSEND"]);
        }
    }

    static DataSet Select(SqlConnection connection, string sql)
    {
        DataSet ds = new DataSet();
        using (SqlDataAdapter adapter = new SqlDataAdapter(sql, connection))
        {
            adapter.SelectCommand.Parameters.AddWithValue("@id", DHoaDonId);
            adapter.Fill(ds);
        }
        return ds;
    }
}
