/*
 * Buffers collected behavior records in an in-memory table shaped like T_BAS_INFOCOLLECTION and
 * writes them to the database with one bulk insert. Call BeginCollect first to create the table,
 * then CollectInfoForSend once per record, then EndCollect. All three share the table field, which
 * is null until BeginCollect runs. Each record's content is DES-encrypted, GZip-compressed and
 * Base64-encoded before it is stored, or replaced by its byte count when it is larger than the
 * size limit.
 */
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.ServiceHelper.K3BD;
using System.Data;
using Kingdee.BOS;

namespace Kingdee.BOS.App.LogService.Collector
{
    internal class CollectorAssistant
    {
        /// <summary>
        /// Each call to BeginCollect replaces this with a new empty table.
        /// </summary>
        private System.Data.DataTable _curDT;
        private Context _ctx;
        public CollectorAssistant(Context ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// The table and column names mirror T_BAS_INFOCOLLECTION, and EndCollect passes the whole
        /// table to DBUtils.BulkInserts. FID holds a GUID string and FTYPE holds the collector enum
        /// as Int64.
        /// </summary>
        private DataTable PrepareDataTable()
        {
            DataTable dt = new DataTable("T_BAS_INFOCOLLECTION");
            DataColumn dcID = new DataColumn();
            dcID.DataType = System.Type.GetType("System.String");
            dcID.ColumnName = "FID";
            dt.Columns.Add(dcID);
            dcID = new DataColumn();
            dcID.DataType = System.Type.GetType("System.Int64");
            dcID.ColumnName = "FTYPE";
            dt.Columns.Add(dcID);
            dcID = new DataColumn();
            dcID.DataType = System.Type.GetType("System.DateTime");
            dcID.ColumnName = "FDATETIME";
            dt.Columns.Add(dcID);
            dcID = new DataColumn();
            dcID.DataType = System.Type.GetType("System.String");
            dcID.ColumnName = "FCONTENT";
            dt.Columns.Add(dcID);

            return dt;

        }

        public void BeginCollect(int count)
        {
            _curDT = PrepareDataTable();
        }

        /// <summary>
        /// When the content is null, the method returns before the row is added, so nothing is
        /// recorded. Content of any type other than string or the three JSON types is still added,
        /// with FCONTENT left as DBNull.
        /// </summary>
        public void CollectInfoForSend(UserBehavior userBehavior, long collectSize)
        {

            DataRow rowObj = InitObj(Convert.ToInt64(userBehavior.InfoCollector), _curDT);
            if (userBehavior.Content == null)
            {
                return;
            }
            if (userBehavior.Content is string)
            {
                SetContent(rowObj, userBehavior.Content as string, collectSize);
            }
            else if (userBehavior.Content is JSONObject
                || userBehavior.Content is JSONArray
                || userBehavior.Content is Newtonsoft.Json.Linq.JToken)
            {
                SetContent(rowObj, userBehavior.Content.ToString(), collectSize);
            }


            _curDT.Rows.Add(rowObj);
        }

        private void SetContent(DataRow rowObj, string content, long collectSize)
        {
            string strBase64 = Encrypt(content);

            // The size is the Encoding.Default byte count of the plain text. Above collectSize,
            // the encrypted value is discarded and only that count is stored; for example, 1500
            // bytes against a limit of 1000 stores "1500".
            if (Encoding.Default.GetByteCount(content) > collectSize)
            {
                strBase64 = Encoding.Default.GetByteCount(content).ToString();
            }

            rowObj["FCONTENT"] = strBase64;
        }

        private DataRow InitObj(long curTypeId, DataTable dt)
        {
            DataRow row = dt.NewRow();
            row["FID"] = System.Guid.NewGuid().ToString();
            row["FTYPE"] = curTypeId;
            row["FDATETIME"] = DateTime.Now;

            return row;
        }

        /// <summary>
        /// Nothing is written unless UserBehaviorServiceHelper.IsAgreed returns true, and the
        /// database call is skipped when no rows were collected.
        /// </summary>
        public void EndCollect()
        {
            if (!UserBehaviorServiceHelper.IsAgreed(_ctx))
            {
                return;
            }
            if (_curDT.Rows.Count == 0)
            {
                return;
            }

            DBUtils.BulkInserts(_ctx, _curDT);

        }

        #region 数据采集和压缩，用了DES算法加密信息
        /// <summary>
        /// DESCryptoServiceProvider defaults to CBC mode with PKCS7 padding, so the ciphertext is a
        /// multiple of 8 bytes long. If encryption throws, the plain UTF-8 bytes are compressed
        /// instead, so the stored format does not show whether a value was encrypted.
        /// </summary>
        private string Encrypt(string content)
        {
            try
            {
                Byte[] byKey = System.Text.UTF8Encoding.UTF8.GetBytes("KEY8BYTE");
                Byte[] byIV = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };
                Byte[] inputByteArray = System.Text.UTF8Encoding.UTF8.GetBytes(content);
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                using (MemoryStream ms = new MemoryStream())
                {
                    CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(byKey, byIV), CryptoStreamMode.Write);
                    cs.Write(inputByteArray, 0, inputByteArray.Length);
                    cs.FlushFinalBlock();
                    return GZipCompress(ms.ToArray());
                }
            }
            catch
            {
                return GZipCompress(System.Text.UTF8Encoding.UTF8.GetBytes(content));
            }
        }

        /// <summary>
        /// GZip压缩
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string GZipCompress(byte[] data)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    using (GZipStream gz = new GZipStream(stream, CompressionMode.Compress))
                    {
                        gz.Write(data, 0, data.Length);
                        // Closing the GZip stream writes its final block and footer before the
                        // buffer is read. MemoryStream.ToArray still works after the stream has
                        // been closed.
                        gz.Close();
                    }
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
            catch
            {
                // On failure, the raw bytes are Base64-encoded without compression.
                return Convert.ToBase64String(data);
            }
        }
        #endregion

    }
}
