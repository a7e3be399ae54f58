// Stand-in for the platform's Excel export (ExcelHelper): it hands the rows on to the Open XML SDK
// (DocumentFormat.OpenXml), which makes a real xlsx workbook of one sheet (the rows streamed into its worksheet part).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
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

        // The Open XML SDK makes the package and its parts; the sheet's rows are streamed into the worksheet part,
        // so that large exports stay quick and small in memory.
        private void Write(Stream stream)
        {
            const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            using (var doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                doc.CompressionOption = System.IO.Packaging.CompressionOption.SuperFast;
                WorkbookPart wb = doc.AddWorkbookPart();
                WorksheetPart ws = wb.AddNewPart<WorksheetPart>();
                using (Stream part = ws.GetStream(FileMode.Create))
                using (XmlWriter w = XmlWriter.Create(part, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    w.WriteStartDocument();
                    w.WriteStartElement("worksheet", ns);
                    w.WriteStartElement("sheetData", ns);
                    foreach (var pair in rows)
                    {
                        w.WriteStartElement("row", ns);
                        w.WriteAttributeString("r", (pair.Key + 1).ToString());
                        foreach (string value in pair.Value)
                        {
                            w.WriteStartElement("c", ns);
                            w.WriteAttributeString("t", "inlineStr");
                            w.WriteStartElement("is", ns);
                            w.WriteStartElement("t", ns);
                            w.WriteAttributeString("xml", "space", null, "preserve");
                            w.WriteString(value ?? string.Empty);
                            w.WriteEndElement();
                            w.WriteEndElement();
                            w.WriteEndElement();
                        }
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                wb.Workbook = new Workbook(new Sheets(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "Sheet1" }));
                wb.Workbook.Save();
            }
        }

        public void Dispose() { rows.Clear(); }
    }
}
