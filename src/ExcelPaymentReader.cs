/*
 * Extracts the first worksheet of an .xlsx workbook as rows of text by opening it as a zip archive
 * and reading its XML parts directly. ReadRows follows the first sheet element through the
 * workbook relationships to a worksheet part, loads the shared-string table when one exists, and
 * then places each cell's text at its column index within its row. Rows whose values are all blank
 * are dropped, so list positions do not match worksheet row numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace WelnoRio.Form6252
{
    // Reads the first worksheet from an .xlsx workbook.
    public static class ExcelPaymentReader
    {
        /// <summary>
        /// X qualifies spreadsheet elements such as sheet, row, c, v and t; Rel qualifies the id
        /// attribute that links a sheet to a relationship; PkgRel qualifies Relationship elements
        /// in the .rels part.
        /// </summary>
        static readonly XNamespace X = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";

        static XDocument Doc(ZipArchive zip, string name)
        {
            ZipArchiveEntry e = zip.GetEntry(name);
            if (e == null) throw new InvalidDataException("Missing workbook component: " + name);
            using (Stream s = e.Open()) return XDocument.Load(s);
        }

        /// <summary>
        /// Reads the leading letters as a base-26 number with A=1, stopping at the first non-letter
        /// so the row digits are ignored; "AB12" gives 1*26+2=28 and returns index 27. An address
        /// with no leading letter gives 0 and is rejected, as is anything above 16384.
        /// </summary>
        static int Column(string address)
        {
            int v = 0;
            foreach (char ch in address.ToUpperInvariant())
            {
                if (ch < 'A' || ch > 'Z') break;
                v = v * 26 + (ch - 'A' + 1);
            }
            if (v == 0 || v > 16384) throw new InvalidDataException("Invalid worksheet cell: " + address);
            return v - 1;
        }

        public static List<List<string>> ReadRows(string file)
        {
            using (ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(file))
            {
                XDocument wb = Doc(zip, "xl/workbook.xml");
                XElement sheet = wb.Descendants(X + "sheet").FirstOrDefault();
                if (sheet == null) throw new InvalidDataException("The workbook has no worksheets.");
                string relationId = (string)sheet.Attribute(Rel + "id");
                if (string.IsNullOrEmpty(relationId)) throw new InvalidDataException("No worksheet relationship is present.");
                XDocument rels = Doc(zip, "xl/_rels/workbook.xml.rels");
                XElement relation = rels.Descendants(PkgRel + "Relationship").FirstOrDefault(e => (string)e.Attribute("Id") == relationId);
                if (relation == null) throw new InvalidDataException("Unable to locate the first worksheet.");
                string target = (string)relation.Attribute("Target") ?? "";
                // An absolute target like /xl/worksheets/sheet1.xml and a relative one like
                // worksheets/sheet1.xml both become xl/worksheets/sheet1.xml; any path containing
                // ".." is then rejected.
                string path = target.TrimStart('/').Replace('\\', '/');
                if (!path.StartsWith("xl/", StringComparison.OrdinalIgnoreCase)) path = "xl/" + path;
                if (path.Contains("..")) throw new InvalidDataException("Unsupported worksheet file path.");
                XDocument ws = Doc(zip, path);
                List<string> strings = new List<string>();
                if (zip.GetEntry("xl/sharedStrings.xml") != null)
                {
                    XDocument ss = Doc(zip, "xl/sharedStrings.xml");
                    // An si entry can hold several rich-text t runs; joining them makes each
                    // shared index map to the whole string.
                    foreach (XElement si in ss.Descendants(X + "si")) strings.Add(string.Concat(si.Descendants(X + "t").Select(t => (string)t)));
                }
                List<List<string>> rows = new List<List<string>>();
                foreach (XElement row in ws.Descendants(X + "sheetData").Elements(X + "row"))
                {
                    List<string> values = new List<string>();
                    foreach (XElement cell in row.Elements(X + "c"))
                    {
                        // The "r" attribute is optional. A cell without it takes the column after
                        // the previous cell.
                        int idx = cell.Attribute("r") == null ? values.Count : Column((string)cell.Attribute("r"));
                        if (idx >= 150) throw new InvalidDataException("Only the first 150 spreadsheet columns are supported.");
                        while (values.Count <= idx) values.Add("");
                        string type = (string)cell.Attribute("t") ?? "";
                        string v;
                        // Inline strings keep their text in t elements under the cell; every other
                        // type reads v as stored, and only type s turns it into a shared-string
                        // index.
                        if (type == "inlineStr") v = string.Concat(cell.Descendants(X + "t").Select(t => (string)t));
                        else
                        {
                            v = (string)cell.Element(X + "v") ?? "";
                            if (type == "s")
                            {
                                int id;
                                // An s cell in a workbook without a shared-string part always
                                // lands here, because the table stays empty.
                                if (!int.TryParse(v, out id) || id < 0 || id >= strings.Count) throw new InvalidDataException("Invalid shared string reference.");
                                v = strings[id];
                            }
                        }
                        values[idx] = v;
                    }
                    if (values.Any(v => !string.IsNullOrWhiteSpace(v))) rows.Add(values);
                    // The limit counts only kept rows and is checked after adding, so the
                    // 100,001st non-blank row stops the read.
                    if (rows.Count > 100000) throw new InvalidDataException("This version supports up to 100,000 worksheet rows.");
                }
                return rows;
            }
        }
    }
}
