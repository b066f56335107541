/*
 * Tests the payment import: the private CSV parser, the CSV escaper and the date normalizer are
 * reached by reflection, and ExcelPaymentReader is fed tiny workbooks built on the spot. Rows come
 * back as lists of strings, with the header row first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using WelnoRio.Form6252;
using Xunit;

public class ImportTests : IsolatedProfile
{
    static List<List<string>> ParseCsv(string text) { return (List<List<string>>)Call(typeof(MainWindow), "ParseCsv", text); }
    static string NormalizeDate(string raw) { return (string)Call(typeof(MainWindow), "NormalizeImportedDate", raw); }

    [Fact]
    public void CsvKeepsQuotedCommasAndQuotesAndRefusesAnUnclosedQuote()
    {
        // Four input lines go in: a header, a row whose quoted last field holds a comma and
        // doubled quotes, a blank line that is dropped, and a plain row. That makes three rows
        // out.
        var rows = ParseCsv("date,principal,description\r\n\"2026-01-01\",100.50,\"Lot 4, \"\"north\"\"\"\r\n\r\n2026-02-01,5,last");
        Assert.Equal(3, rows.Count);
        Assert.Equal(new[] { "2026-01-01", "100.50", "Lot 4, \"north\"" }, rows[1]);
        Assert.Equal(new[] { "2026-02-01", "5", "last" }, rows[2]);
        // A quote that is opened and never closed must raise an error instead of returning a
        // partial row.
        Assert.ThrowsAny<Exception>(() => ParseCsv("date\n\"2026-01-01"));
    }

    [Fact]
    public void ExportedFieldsReadBackUnchanged()
    {
        // Escaping and then parsing must round-trip: quotes and commas survive, and a null field
        // comes back as an empty string.
        string line = Call(typeof(MainWindow), "CsvEscape", "Note \"A\", part 2") + "," + Call(typeof(MainWindow), "CsvEscape", new object[] { null });
        Assert.Equal(new[] { "Note \"A\", part 2", "" }, ParseCsv(line)[0]);
    }

    [Fact]
    public void ImportedDatesBecomeIso()
    {
        Assert.Equal("2026-03-04", NormalizeDate("2026-03-04"));
        Assert.Equal("2026-01-01", NormalizeDate("46023"));
        // Slash dates are read month first, so 03/04/2026 is 4 March.
        Assert.Equal("2026-03-04", NormalizeDate("03/04/2026"));
        Assert.ThrowsAny<Exception>(() => NormalizeDate("someday"));
    }

    /// <summary>
    /// Writes a minimal .xlsx zip holding a workbook, relationships, shared strings and one sheet.
    /// Passing withSheet false leaves the workbook's sheet list empty.
    /// </summary>
    static string Workbook(string sheetData, bool withSheet = true)
    {
        string path = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".xlsx");
        Directory.CreateDirectory(Root);
        const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
        // Shared string 1 is split into two runs, so the reader must join "prin" and "cipal" into
        // "principal".
        var parts = new Dictionary<string, string> {
            { "xl/workbook.xml", "<workbook " + ns + "><sheets>" + (withSheet ? "<sheet name=\"Payments\" sheetId=\"1\" r:id=\"rId1\"/>" : "") + "</sheets></workbook>" },
            { "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>" },
            { "xl/sharedStrings.xml", "<sst " + ns + "><si><t>date</t></si><si><r><t>prin</t></r><r><t>cipal</t></r></si></sst>" },
            { "xl/worksheets/sheet1.xml", "<worksheet " + ns + "><sheetData>" + sheetData + "</sheetData></worksheet>" } };
        // Each part is written as UTF-8 with no byte-order mark, straight into its zip entry.
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var part in parts)
                using (var writer = new StreamWriter(zip.CreateEntry(part.Key).Open(), new UTF8Encoding(false))) writer.Write(part.Value);
        return path;
    }

    [Fact]
    public void WorkbookRowsReadSharedAndInlineStringsAndDropBlankRows()
    {
        // Row 2 holds only an empty cell and is dropped. Row 1 and row 3 have no C cell, so the
        // gap between B and D is filled with an empty string.
        var rows = ExcelPaymentReader.ReadRows(Workbook(
            "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c><c r=\"D1\" t=\"inlineStr\"><is><t>status</t></is></c></row>" +
            "<row r=\"2\"><c r=\"A2\"><v></v></c></row>" +
            "<row r=\"3\"><c r=\"A3\"><v>46023</v></c><c r=\"B3\"><v>100.5</v></c><c r=\"D3\" t=\"inlineStr\"><is><t>received</t></is></c></row>"));
        Assert.Equal(2, rows.Count);
        Assert.Equal(new[] { "date", "principal", "", "status" }, rows[0]);
        Assert.Equal(new[] { "46023", "100.5", "", "received" }, rows[1]);
    }

    [Fact]
    public void WorkbooksWithoutASheetOrWithABadStringAreRefused()
    {
        Assert.Throws<InvalidDataException>(() => ExcelPaymentReader.ReadRows(Workbook("", false)));
        // Index 9 points past the only two shared strings.
        Assert.Throws<InvalidDataException>(() => ExcelPaymentReader.ReadRows(Workbook("<row r=\"1\"><c r=\"A1\" t=\"s\"><v>9</v></c></row>")));
    }
}
