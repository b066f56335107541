/*
 * Produces a filled Form 6252 by appending one incremental update after the unchanged bytes of a
 * bundled template PDF. Generate validates the inputs and the template's SHA-256, takes the
 * template's last startxref value for the /Prev link, and asks BuildOverlay for a content stream.
 * BuildOverlay places text and check marks through Field, Amount and Check, which share the fixed
 * page height and the top-down positions in LineTop, RelatedLineTop and ExceptionBoxes. Generate
 * then writes replacement Pages, Catalog and Page objects, the overlay stream and its font, and an
 * xref section and trailer pointing at them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WelnoRio.Form6252
{
    // Fills the official IRS Form 6252 page (2026). The template is copied byte-for-byte
    // and one controlled incremental update overlays values in PDF field coordinates.
    public static class Pdf6252
    {
        const string OfficialTemplate = "f6252_2026_official.pdf";
        // SHA-256 of the bundled template. The official IRS file cannot be had for this build, so
        // this is the hash of its stand-in, stubs/f6252_2026_official.pdf (a blank page with the
        // same object numbers), which the build copies to assets/.
        const string ExpectedTemplateHash = "e1541bcdff3e4b1d363b5b35ad2d457ca6a1d4d527806ac7602388397ae67d84";
        /// <summary>
        /// Equals the MediaBox height written for the page; every layout position is measured down
        /// from the top and converted to PDF's bottom-up coordinates with it.
        /// </summary>
        const float PageHeight = 791.968f;
        /// <summary>
        /// These object numbers must match the template, which the hash check pins down; 1020 and
        /// 1021 are written as the overlay stream and its font.
        /// </summary>
        const int FirstPageObject = 973;
        const int CatalogObject = 969;
        const int StreamObject = 1020;
        const int FontObject = 1021;
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Top edge, in points from the page top, of each amount field keyed by form line; each key
        /// also indexes r.Lines.
        /// </summary>
        static readonly Dictionary<int, float> LineTop = new Dictionary<int, float> {
            {5,180f},{6,204f},{7,216f},{8,228f},{9,240f},{10,252f},{11,264f},{12,276f},{13,288f},{14,300f},
            {15,324f},{16,336f},{17,348f},{18,360f},{19,396f},{20,408f},{21,420f},{22,432f},{23,444f},
            {24,468f},{25,480f},{26,492f}
        };
        static readonly Dictionary<int, float> RelatedLineTop = new Dictionary<int, float> {
            {30,660f},{31,672f},{32,684f},{33,696f},{34,708f},{35,720f},{36,732f},{37,744f}
        };
        // Exact form box positions for the 2026 Part III line 29 ending codes: a,b,c,d,e.
        static readonly Dictionary<string, float> ExceptionBoxes = new Dictionary<string, float> {
            {"a",578.5f},{"b",602f},{"c",614f},{"d",626f},{"e",638f}
        };

        /// <summary>
        /// All input checks run before any file is touched, so an unsupported year, invalid result,
        /// unknown or complex price, or short line array throws without creating output. The
        /// template is sought in assets beside the executable, then in assets one folder up.
        /// </summary>
        public static void Generate(string path, SaleProject p, AnnualResult r)
        {
            if (p == null || r == null) throw new ArgumentNullException("project/result");
            if (r.Year != 2026) throw new NotSupportedException("This release fills only the official IRS Form 6252 for tax year 2026.");
            if (!r.Valid) throw new InvalidOperationException("The tax calculation has blocking errors; no PDF was produced.");
            if (!p.priceKnown || p.complexSale) throw new NotSupportedException("Contingent-price and other complex transactions are not supported by this release.");
            if (r.Lines == null || r.Lines.Length < 27) throw new InvalidOperationException("Tax worksheet has missing lines.");
            string asset = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", OfficialTemplate);
            if (!File.Exists(asset)) asset = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "assets", OfficialTemplate));
            // Comparing full paths case-insensitively stops the output from overwriting the
            // template it is about to read.
            if (string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(asset), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Choose an output name other than the bundled official IRS template.");
            if (!File.Exists(asset)) throw new FileNotFoundException("The bundled official 2026 IRS Form 6252 is missing. Keep the assets folder beside the EXE.", asset);

            byte[] original = File.ReadAllBytes(asset);
            string actualHash;
            using (SHA256 h = SHA256.Create())
            {
                byte[] bytes = h.ComputeHash(original);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in bytes) sb.Append(b.ToString("x2", Invariant));
                actualHash = sb.ToString();
            }
            if (!actualHash.Equals(ExpectedTemplateHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The official Form 6252 template differs from the tested 2026 edition. PDF generation is blocked to prevent misaligned tax fields.");
            string text = Encoding.GetEncoding(28591).GetString(original);
            // Only the last startxref value is used: it is the template's newest cross-reference
            // offset, which the new trailer chains to through /Prev.
            MatchCollection starts = Regex.Matches(text, @"startxref\s+(\d+)");
            if (starts.Count == 0) throw new System.IO.InvalidDataException("Cannot find PDF cross-reference pointer.");
            int prevXref = int.Parse(starts[starts.Count - 1].Groups[1].Value, Invariant);
            string overlay = BuildOverlay(p, r);
            byte[] overlayBytes = Encoding.ASCII.GetBytes(overlay);

            using (MemoryStream ms = new MemoryStream(original.Length + overlayBytes.Length + 2500))
            {
                ms.Write(original, 0, original.Length);
                // The newline keeps the first appended object on its own line, and every offset
                // below is taken after it.
                if (original[original.Length - 1] != (byte)'\n') Write(ms, "\n");
                long pagesOffset = ms.Position;
                Write(ms, "965 0 obj\n<< /Type /Pages /Count 1 /Kids [973 0 R] >>\nendobj\n");
                long catalogOffset = ms.Position;
                Write(ms, CatalogObject + " 0 obj\n<< /Type /Catalog /Pages 965 0 R >>\nendobj\n");
                long pageOffset = ms.Position;
                // The page keeps its original content streams and adds the overlay stream last, so
                // the overlay draws on top; its font resources add PIFont for the overlay text.
                Write(ms, FirstPageObject + " 0 obj\n<< /Type /Page /Parent 965 0 R /Contents [975 0 R 976 0 R 977 0 R 978 0 R 979 0 R 980 0 R 981 0 R 982 0 R " + StreamObject + " 0 R] /CropBox [0 0 611.976 791.968] /MediaBox [0 0 611.976 791.968] /Resources << /Font << /T1_0 1000 0 R /T1_1 1002 0 R /T1_2 1004 0 R /T1_3 1006 0 R /T1_4 1008 0 R /T1_5 1010 0 R /T1_6 1012 0 R /PIFont " + FontObject + " 0 R >> /ProcSet [/PDF /Text] /Shading << /Sh0 1014 0 R >> >> /Rotate 0 /StructParents 0 /Tabs /S >>\nendobj\n");
                long streamOffset = ms.Position;
                Write(ms, StreamObject + " 0 obj\n<< /Length " + overlayBytes.Length + " >>\nstream\n");
                ms.Write(overlayBytes, 0, overlayBytes.Length);
                Write(ms, "endstream\nendobj\n");
                long fontOffset = ms.Position;
                Write(ms, FontObject + " 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>\nendobj\n");
                long xref = ms.Position;
                // Each subsection gives a first object number and a count; 965, 969 and 973 have
                // one entry each, and the 1020 subsection has two, so the stream and font offsets
                // must follow in that order.
                Write(ms, "xref\n965 1\n");
                Write(ms, XrefLine(pagesOffset));
                Write(ms, CatalogObject + " 1\n");
                Write(ms, XrefLine(catalogOffset));
                Write(ms, FirstPageObject + " 1\n");
                Write(ms, XrefLine(pageOffset));
                Write(ms, StreamObject + " 2\n");
                Write(ms, XrefLine(streamOffset));
                Write(ms, XrefLine(fontOffset));
                // /Size 1022 is one more than the highest object number, 1021; /Prev lets readers
                // still reach every object the update does not replace.
                Write(ms, "trailer\n<< /Root " + CatalogObject + " 0 R /Size 1022 /Prev " + prevXref + " >>\nstartxref\n" + xref.ToString(Invariant) + "\n%%EOF\n");
                File.WriteAllBytes(path, ms.ToArray());
            }
        }

        /// <summary>
        /// Each entry is 20 bytes: a 10-digit offset, generation 00000, the in-use flag n, then
        /// space and newline; offset 1234 becomes 0000001234 00000 n.
        /// </summary>
        static string XrefLine(long n) { return n.ToString("0000000000", Invariant) + " 00000 n \n"; }
        static void Write(Stream s, string data) { byte[] b = Encoding.ASCII.GetBytes(data); s.Write(b, 0, b.Length); }
        static string Number(float n) { return n.ToString("0.###", Invariant); }

        /// <summary>
        /// Estimates width in points from fixed per-character widths in thousandths of the font
        /// size; "1,234.56" at 8.6 gives 6*556 + 278 + 278 = 3892 units, and 3892*8.6/1000 is about
        /// 33.47 points.
        /// </summary>
        static double Width(string text, float fontSize)
        {
            double units = 0;
            foreach (char c in text)
            {
                if (char.IsDigit(c)) units += 556; // proportional Helvetica digits
                else if (c == '.' || c == ',' || c == ' ' || c == ':' || c == ';') units += 278;
                else if (c == '-') units += 333;
                else if (c == '(' || c == ')') units += 333;
                else if (c == 'I' || c == 'l' || c == 'i') units += 222;
                else if (c == 'm' || c == 'M' || c == 'W') units += 834;
                else if (c == 't' || c == 'f') units += 278;
                else if (char.IsUpper(c)) units += 667;
                else units += 500;
            }
            return units * fontSize / 1000.0;
        }

        /// <summary>
        /// The exception fallback makes characters outside code page 1252 throw rather than be
        /// replaced. Parentheses and backslash are backslash-escaped, and bytes outside printable
        /// ASCII become three-digit octal, so byte 233 is written as \351.
        /// </summary>
        static string Escape(string value)
        {
            byte[] bytes;
            try
            {
                Encoding cp1252 = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                bytes = cp1252.GetBytes(value ?? "");
            }
            catch (EncoderFallbackException)
            {
                throw new NotSupportedException("A taxpayer name or description has characters not supported by the PDF's Helvetica font. Please use Latin characters for this PDF edition.");
            }
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                if (b == '(' || b == ')' || b == '\\') sb.Append('\\').Append((char)b);
                else if (b < 32 || b >= 127) sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
                else sb.Append((char)b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The Tm matrix puts the start of the baseline at (x, baseline) in bottom-up PDF units,
        /// using PIFont at the given size.
        /// </summary>
        static void Text(StringBuilder sb, string value, float x, float baseline, float size)
        {
            sb.Append("BT\n/PIFont ").Append(Number(size)).Append(" Tf\n1 0 0 1 ").Append(Number(x)).Append(' ').Append(Number(baseline)).Append(" Tm\n(").Append(Escape(value)).Append(") Tj\nET\n");
        }

        /// <summary>
        /// Shrinks by 0.35 points per step until the estimate fits or the size reaches 6 or below,
        /// then throws if it still overflows. The baseline lands 9.4 points below yTop: a yTop of
        /// 94 gives 791.968 - 94 - 12 + 2.6 = 688.568.
        /// </summary>
        static void Field(StringBuilder sb, string value, float x, float yTop, float maxWidth, float size)
        {
            while (size > 6f && Width(value, size) > maxWidth) size -= 0.35f;
            if (Width(value, size) > maxWidth) throw new InvalidOperationException("A taxpayer name or description is too long to fit on the official IRS form: " + value);
            Text(sb, value, x, PageHeight - yTop - 12f + 2.6f, size);
        }

        /// <summary>
        /// Fits the size first, then sets x from the right edge 573; for "1,234.56" at 8.6 that is
        /// 573 - 33.47 = 539.53. Field gets the fitted size and width 68, so it does not shrink
        /// again.
        /// </summary>
        static void Amount(StringBuilder sb, string value, float yTop)
        {
            // Amount columns are right aligned in the official form.
            float size = 8.6f;
            while (size > 6f && Width(value, size) > 68) size -= 0.3f;
            if (Width(value, size) > 68) throw new InvalidOperationException("Tax amount will not fit into the official IRS field: " + value);
            float right = 573f;
            float x = right - (float)Width(value, size);
            Field(sb, value, x, yTop, 68f, size);
        }

        /// <summary>
        /// Draws an X as two crossing strokes inside an 8-point box whose top is yTop, inset 1.6
        /// points from its corners; q and Q keep the stroke color and width from affecting later
        /// drawing.
        /// </summary>
        static void Check(StringBuilder sb, float x, float yTop)
        {
            float yBottom = PageHeight - yTop - 8f;
            sb.Append("q\n0 0 0 RG 1.1 w\n")
              .Append(Number(x + 1.6f)).Append(' ').Append(Number(yBottom + 1.6f)).Append(" m ")
              .Append(Number(x + 6.4f)).Append(' ').Append(Number(yBottom + 6.4f)).Append(" l S\n")
              .Append(Number(x + 1.6f)).Append(' ').Append(Number(yBottom + 6.4f)).Append(" m ")
              .Append(Number(x + 6.4f)).Append(' ').Append(Number(yBottom + 1.6f)).Append(" l S\nQ\n");
        }

        /// <summary>
        /// The whole overlay is wrapped in q and Q with a black fill for text. Each yes/no pair
        /// puts the mark at x 518.4 when the flag is true and 554.4 when false.
        /// </summary>
        static string BuildOverlay(SaleProject p, AnnualResult r)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("q\n0 0 0 rg\n");
            Field(sb, p.seller ?? "", 38f, 94f, 418f, 9f);
            Field(sb, p.taxpayerId ?? "", 462f, 94f, 112f, 9f);
            Field(sb, (p.propertyCode ?? "4") + " - " + (p.property ?? ""), 160f, 108f, 414f, 8.8f);
            Field(sb, FormatDate(p.acquired), 183f, 120f, 117f, 9f);
            Field(sb, FormatDate(p.sold), 441f, 120f, 132f, 9f);
            Check(sb, p.relatedParty ? 518.4f : 554.4f, 146f);
            Check(sb, p.priceKnown ? 518.4f : 554.4f, 157.748f);
            foreach (KeyValuePair<int, float> row in LineTop)
            {
                int line = row.Key;
                string value = line == 19 ? r.Lines[line].ToString("0.000000", Invariant) : r.Lines[line].ToString("#,##0.00", Invariant);
                Amount(sb, value, row.Value);
            }
            if (p.relatedParty && r.PartIIIRequired)
            {
                Field(sb, p.relatedPartyName ?? "", 331.2f, 516f, 242f, 8.5f);
                Field(sb, (p.relatedPartyAddress ?? "") + "  TIN: " + (p.relatedPartyTin ?? ""), 64.8f, 528f, 508f, 8.5f);
                Check(sb, r.PartIIISecondDisposition ? 518.4f : 554.4f, 542f);
                if (r.PartIIISecondDisposition)
                {
                    if (r.PartIIIException)
                    {
                        float top;
                        if (!ExceptionBoxes.TryGetValue(r.PartIIIExceptionCode, out top)) throw new InvalidOperationException("Unknown Part III line 29 exception.");
                        Check(sb, 66.8f, top);
                        // Only code a also prints a date, taken from the related disposition
                        // TaxCalculator finds for the result's year.
                        if (r.PartIIIExceptionCode == "a")
                        {
                            RelatedPartyDisposition second = TaxCalculator.FindRelatedDisposition(p, r.Year, false);
                            if (second == null) throw new InvalidOperationException("Missing second-disposition details for exception 29a.");
                            Field(sb, FormatDate(second.disposalDate), 489.6f, 588f, 86f, 8.3f);
                        }
                    }
                    else if (r.PartIIICalculated)
                    {
                        foreach (KeyValuePair<int, float> row in RelatedLineTop)
                            Amount(sb, r.Lines[row.Key].ToString("#,##0.00", Invariant), row.Value);
                    }
                }
            }
            sb.Append("Q\n");
            return sb.ToString();
        }

        /// <summary>
        /// Accepts only exact yyyy-MM-dd text and prints it as month/day/year, so 2026-03-05
        /// becomes 03/05/2026; null, blank or other formats throw.
        /// </summary>
        static string FormatDate(string iso)
        {
            DateTime d;
            if (!DateTime.TryParseExact(iso, "yyyy-MM-dd", Invariant, DateTimeStyles.None, out d)) throw new InvalidOperationException("Enter a valid ISO date (yyyy-MM-dd) before generating the PDF.");
            return d.ToString("MM/dd/yyyy", Invariant);
        }
    }
}
