// Stand-in for the platform's Excel export (ExcelHelper): it hands the rows on to the Open XML SDK
// (DocumentFormat.OpenXml), which writes a real xlsx workbook of one sheet.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Kingdee.BOS.ExcelToolHelper
{
    public enum ExcelSaveFileType { xls, xlsx }

    public partial class ExcelHelper : IDisposable
    {
        // The sheet's rows by index; each row is its cells' texts.
        private readonly SortedDictionary<int, List<string>> rows = new SortedDictionary<int, List<string>>();

        public void BeginExport() { rows.Clear(); }

        /// <summary>The column names as the row rowIndex (0-based).</summary>
        public void FillColumnName(List<string> columnNames, int rowIndex)
        {
            rows[rowIndex] = new List<string>(columnNames);
        }

        /// <summary>The table's rows after the rows already filled.</summary>
        public void ExportToFile(DataTable table)
        {
            TableToExcel(table, false, rows.Count == 0 ? 0 : LastRow() + 1);
        }

        /// <summary>The table from row startRow on, with its column names first when withColumnNames.</summary>
        public void TableToExcel(DataTable table, bool withColumnNames, int startRow)
        {
            int r = startRow;
            if (withColumnNames)
            {
                var names = new List<string>();
                foreach (DataColumn c in table.Columns) names.Add(c.ColumnName);
                rows[r++] = names;
            }
            foreach (DataRow dr in table.Rows)
            {
                var cells = new List<string>();
                foreach (DataColumn c in table.Columns) cells.Add(dr[c] == null || dr[c] is DBNull ? string.Empty : Convert.ToString(dr[c]));
                rows[r++] = cells;
            }
        }

        public void EndExport(string path, ExcelSaveFileType type)
        {
            if (type != ExcelSaveFileType.xlsx) throw new NotSupportedException("The stand-in writes xlsx only");
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite)) Write(fs);
        }

        public bool ExportExcelToStream(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                Write(ms);
                ms.Position = 0;
                ms.CopyTo(stream);
            }
            return true;
        }

        private int LastRow() { int last = -1; foreach (int k in rows.Keys) last = k; return last; }

        private void Write(Stream stream)
        {
            using (var doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart wb = doc.AddWorkbookPart();
                wb.Workbook = new Workbook();
                WorksheetPart ws = wb.AddNewPart<WorksheetPart>();
                var data = new SheetData();
                foreach (var pair in rows)
                {
                    var row = new Row { RowIndex = (uint)(pair.Key + 1) };
                    for (int i = 0; i < pair.Value.Count; i++)
                    {
                        row.Append(new Cell
                        {
                            CellReference = ColumnName(i) + (pair.Key + 1),
                            DataType = CellValues.InlineString,
                            InlineString = new InlineString(new Text(pair.Value[i] ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve })
                        });
                    }
                    data.Append(row);
                }
                ws.Worksheet = new Worksheet(data);
                Sheets sheets = wb.Workbook.AppendChild(new Sheets());
                sheets.Append(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "Sheet1" });
                wb.Workbook.Save();
            }
        }

        private static string ColumnName(int index)
        {
            string name = string.Empty;
            for (int n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
            return name;
        }

        public void Dispose() { rows.Clear(); }
    }
}
