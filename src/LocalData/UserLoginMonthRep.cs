/*
 * Holds one user's monthly login summary. It can turn a list of these summaries into a DataTable
 * whose name and columns match T_BAS_USERLOGINMONTH, ready for a bulk insert, using row IDs
 * supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Kingdee.BOS.App.LogService.LocalData
{
    public class UserLoginMonthRep
    {
        public int FID { get; set; }
        public DateTime FMONTH { get; set; }
        public Int64 FUSERID { get; set; }

        public int FLOGINDAYS { get; set; }
        public int FTOTALDURATION { get; set; }

        /// <summary>
        /// Stays at DateTime.MinValue unless set, because the constructor does not assign it.
        /// </summary>
        public DateTime FEARLISTTIME { get; set; }

        public int FTOPCOUNTS { get; set; }

        public int FPUSHED { get; set; }

        public UserLoginMonthRep()
        {
            this.FLOGINDAYS = 0;
            this.FTOTALDURATION = 0;
            this.FTOPCOUNTS = 0;
            this.FPUSHED = 0;
        }

        /// <summary>
        /// 用户登录月报入库datatable
        /// </summary>
        /// <returns></returns>
        public DataTable PrepareDataTable()
        {
            // Column names and types mirror the properties one for one. ConvertToDataTable sets
            // values by column name, so renaming a column without renaming its property makes that
            // assignment throw.
            return new DataTable("T_BAS_USERLOGINMONTH")
            {
                Columns =
                {
                    new DataColumn("FID", typeof (int)),
                    new DataColumn("FMONTH", typeof (DateTime)),
                    new DataColumn("FUSERID", typeof (Int64)),
                    new DataColumn("FLOGINDAYS", typeof (int)),
                    new DataColumn("FTOTALDURATION", typeof (int)),
                    new DataColumn("FEARLISTTIME", typeof (DateTime)),
                    new DataColumn("FTOPCOUNTS", typeof (int)),
                    new DataColumn("FPUSHED", typeof (int)),
                }
            };
        }

        /// <summary>
        /// 转换成DataTable
        /// </summary>
        public DataTable ConvertToDataTable(List<UserLoginMonthRep> repItems, int[] fIds)
        {
            // This instance supplies only the empty schema; every value comes from repItems. fIds
            // is read by the same index, so it needs at least repItems.Count entries or the loop
            // throws IndexOutOfRangeException.
            DataTable tmpDt = this.PrepareDataTable();
            for (int i = 0; i < repItems.Count; i++)
            {
                DataRow dr = tmpDt.NewRow();
                tmpDt.Rows.Add(dr);
                UserLoginMonthRep rep = repItems[i];
              
                // Row i gets ID fIds[i], so the IDs follow the order of repItems.
                dr["FID"] = fIds[i];
                dr["FMONTH"] = rep.FMONTH;
                dr["FUSERID"] = rep.FUSERID;
                dr["FLOGINDAYS"] = rep.FLOGINDAYS;
                dr["FTOTALDURATION"] = rep.FTOTALDURATION;
                dr["FEARLISTTIME"] = rep.FEARLISTTIME;
                dr["FTOPCOUNTS"] = rep.FTOPCOUNTS;
                dr["FPUSHED"] = rep.FPUSHED;
            }
            return tmpDt;
        }
    }
}
