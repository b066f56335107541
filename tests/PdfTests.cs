/*
 * Tests PDF output for the 2026 form. The filled form must be written as an incremental update
 * appended to the bundled template, and must be refused for other years or for results with
 * errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WelnoRio.Form6252;
using Xunit;

public class PdfTests : IsolatedProfile
{
    /// <summary>
    /// The template is read from an assets folder beside the test binaries.
    /// </summary>
    static readonly string Template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "f6252_2026_official.pdf");

    static string Generate(SaleProject sale, AnnualResult result)
    {
        string path = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".pdf");
        Directory.CreateDirectory(Root);
        Pdf6252.Generate(path, sale, result);
        // Code page 28591 maps each byte to one char, so the PDF can be compared and searched as
        // text byte for byte.
        return Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(path));
    }

    [Fact]
    public void ValidSaleAppendsAnUpdateToTheUnchangedTemplate()
    {
        SaleProject sale = TaxCalculator.Sample();
        string template = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(Template));
        string pdf = Generate(sale, TaxCalculator.Calculate(sale, 2026));

        Assert.StartsWith(template, pdf);
        string update = pdf.Substring(template.Length);
        // The update's trailer must point back with /Prev to the template's last cross-reference
        // offset, so readers chain the two sections.
        string templateXref = Regex.Matches(template, @"startxref\s+(\d+)").Cast<Match>().Last().Groups[1].Value;
        Assert.Contains("/Prev " + templateXref + " >>", update);
        Assert.EndsWith("%%EOF\n", update);
        Assert.Contains("(Sample Taxpayer) Tj", update);
        // Parentheses inside a PDF string are escaped with backslashes.
        Assert.Contains("(4 - Seller-financed investment property \\(sample\\)) Tj", update);
        Assert.Contains("(350,000.00) Tj", update);
        Assert.Contains("(0.385714) Tj", update);
    }

    [Fact]
    public void OtherYearsAndResultsWithErrorsAreRefused()
    {
        SaleProject sale = TaxCalculator.Sample();
        Assert.Throws<NotSupportedException>(() => Generate(sale, TaxCalculator.Calculate(sale, 2025)));
        sale.depreciation = sale.basis + 1;
        Assert.Throws<InvalidOperationException>(() => Generate(sale, TaxCalculator.Calculate(sale, 2026)));
    }

    [Fact]
    public void RelatedPartySecondDispositionFillsPartIII()
    {
        SaleProject sale = PartIIITests.Related();
        AnnualResult result = TaxCalculator.Calculate(sale, 2026);
        Assert.True(result.Valid, string.Join("; ", result.Errors));

        string pdf = Generate(sale, result);
        Assert.Contains("(Related Buyer LLC) Tj", pdf);
        // Address and TIN share one field, joined by two spaces.
        Assert.Contains("(1 Main St  TIN: 12-3456789) Tj", pdf);
        Assert.Contains("(200,000.00) Tj", pdf);
        Assert.Contains("(150,000.00) Tj", pdf);
        Assert.Equal(2, Regex.Matches(pdf, @"\(57,857\.14\) Tj").Count);
    }
}
