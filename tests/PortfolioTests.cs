/*
 * Tests that portfolios, older single-sale project files and autosave recovery files read back
 * through JavaScriptSerializer. A portfolio holds several sales plus the index of the active one.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using WelnoRio.Form6252;
using Xunit;

public class PortfolioTests : IsolatedProfile
{
    /// <summary>
    /// Lifts the serializer's default length limit so that large ledgers are not refused.
    /// </summary>
    static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

    [Fact]
    public void SavedPortfolioOpensWithEveryField()
    {
        SaleProject related = TaxCalculator.Sample();
        related.relatedParty = true; related.relatedPartyName = "R"; related.relatedPartyAddress = "A"; related.relatedPartyTin = "T"; related.selectedTaxYear = 2025;
        related.relatedDispositions.Add(new RelatedPartyDisposition { year = 2026, secondDisposition = true, disposalDate = "2026-06-01", cumulativeAmountRealized = 1m, exceptionCode = "e", explanation = "x", line36Ordinary = 2m });
        TaxCalculator.SetLine25(related, 2026, 3m);
        var saved = new PortfolioFile { activeIndex = 1, sales = new List<SaleProject> { new SaleProject { seller = "First" }, related } };
        string json = Serializer().Serialize(saved);

        PortfolioFile opened = Serializer().Deserialize<PortfolioFile>(json);
        Assert.Equal("POI-6252-PORTFOLIO", opened.product);
        Assert.Equal(2, opened.sales.Count);
        Assert.Equal(json, Serializer().Serialize(opened));
    }

    [Fact]
    public void OlderSingleSaleFileStillReads()
    {
        string json = Serializer().Serialize(new ProjectFile { state = TaxCalculator.Sample() });
        // The product marker tells the two formats apart: an old project file read as a portfolio
        // does not carry the portfolio marker.
        Assert.NotEqual("POI-6252-PORTFOLIO", Serializer().Deserialize<PortfolioFile>(json).product);
        ProjectFile legacy = Serializer().Deserialize<ProjectFile>(json);
        Assert.Equal("POI-6252", legacy.product);
        // 61 payments are the closing row and 60 monthly installments.
        Assert.Equal(61, legacy.state.payments.Count);
    }

    [Fact]
    public void AutosaveWritesARecoveryFileThatReadsBackAsThePortfolio()
    {
        string recovery = Path.Combine(Root, "data", "WelnoRio", "Form6252Manager", "Edition2026", "autosave.poi6252");
        if (File.Exists(recovery)) File.Delete(recovery);
        try
        {
            // WindowWith adds the sample after the window's own starting sale, so the snapshot has
            // two sales with the sample active at index 1.
            using (MainWindow window = WindowWith(TaxCalculator.Sample()))
            {
                // Autosave waits for the window to be shown and the recovery offer to be answered.
                System.Windows.Forms.Timer timer = Field<System.Windows.Forms.Timer>(window, "autosaveTimer");
                // The timer must stay off until the window has been shown and its events
                // processed.
                Assert.False(timer.Enabled);
                window.Show();
                System.Windows.Forms.Application.DoEvents();
                Assert.True(timer.Enabled);
                window.Hide();
                Assert.True((bool)Call(window, "TryAutoSave", false));
            }
            PortfolioFile snapshot = Serializer().Deserialize<PortfolioFile>(File.ReadAllText(recovery, Encoding.UTF8));
            Assert.Equal("POI-6252-PORTFOLIO", snapshot.product);
            Assert.Equal(2, snapshot.sales.Count);
            Assert.Equal(1, snapshot.activeIndex);
            Assert.Equal("Sample Taxpayer", snapshot.sales[1].seller);
            Assert.Equal(61, snapshot.sales[1].payments.Count);
        }
        finally { Directory.Delete(Path.Combine(Root, "data"), true); }
    }
}
