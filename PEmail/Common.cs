// Common: the logging and SQL-text helpers that Mail.cs calls (GhiLog, xoaNhay).
using System;
using System.IO;

namespace HCommon
{
    public static class Common
    {
        /// <summary>
        /// Serializes appends from this process's threads so lines of PEmail.log do not interleave.
        /// </summary>
        private static readonly object khoaLog = new object();

        public static void GhiLog(string sNoiGhi, string sNoiDung)
        {
            GhiLog(sNoiGhi, sNoiDung, null);
        }

        public static void GhiLog(string sNoiGhi, Exception ex)
        {
            GhiLog(sNoiGhi, "", ex);
        }

        /// <summary>
        /// Writes one line: local time as yyyy-MM-dd HH:mm:ss, then [sNoiGhi], sNoiDung and
        /// ex.ToString() when ex is given. Any failure is swallowed, so logging never throws to the
        /// caller.
        /// </summary>
        public static void GhiLog(string sNoiGhi, string sNoiDung, Exception ex)
        {
            try
            {
                string sFileLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PEmail.log");
                string sDong = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + sNoiGhi + "] " + sNoiDung;
                if (ex != null)
                {
                    sDong += (sNoiDung.Length > 0 ? " " : "") + ex.ToString();
                }
                lock (khoaLog)
                {
                    File.AppendAllText(sFileLog, sDong + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>
        /// Doubles every single quote so the text fits inside a '...' SQL literal, e.g. it's
        /// becomes it''s.
        /// </summary>
        public static string xoaNhay(string s)
        {
            return s.Replace("'", "''");
        }
    }
}
