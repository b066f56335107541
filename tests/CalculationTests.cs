using System;
using System.Linq;
using WelnoRio.Form6252;
using Xunit;

public class CalculationTests : IsolatedProfile
{
    /// <summary>
    /// Makes one change to a fresh sample and joins that year's errors with newlines. An unchanged
    /// sample therefore yields an empty string, and Contains can look for a single message.
    /// </summary>
    static string Errors(Action<SaleProject> change, int year = 2026)
    {
        SaleProject sale = TaxCalculator.Sample();
        change(sale);
        return string.Join("\n", TaxCalculator.Calculate(sale, year).Errors);
    }

    [Fact]
    public void SampleGivesLinesFiveToTwentySix()
    {
        AnnualResult r = TaxCalculator.Calculate(TaxCalculator.Sample(), 2026);
        Assert.True(r.Valid, string.Join("; ", r.Errors));
        Assert.Equal(350000m, r.Lines[5]);
        Assert.Equal(215000m, r.Lines[13]);
        Assert.Equal(135000m, r.Lines[16]);
        Assert.Equal(350000m, r.Lines[18]);
        Assert.Equal(0.385714m, Math.Round(r.Lines[19], 6));
        Assert.Equal(50000m, r.Lines[21]);
        Assert.Equal(19285.71m, r.Lines[24]);
        Assert.Equal(19285.71m, r.Lines[26]);
    }

    [Fact]
    public void AssumedDebtOverBasisIsADeemedPaymentInTheSaleYearOnly()
    {
        var sale = new SaleProject { sold = "2024-03-01", salePrice = 300000m, assumedDebt = 150000m, basis = 100000m };
        AnnualResult saleYear = TaxCalculator.Calculate(sale, 2024), later = TaxCalculator.Calculate(sale, 2025);
        Assert.Equal(50000m, saleYear.Lines[17]);
        Assert.Equal(200000m, saleYear.Lines[18]);
        Assert.Equal(50000m, saleYear.Lines[20]);
        Assert.Equal(0m, saleYear.Lines[23]);
        Assert.Equal(0m, later.Lines[20]);
        Assert.Equal(50000m, later.Lines[23]);
    }

    [Fact]
    public void ValidationRulesReportEachFault()
    {
        Assert.Equal("", Errors(s => { }));
        Assert.Contains("Money fields cannot be negative", Errors(s => s.expenses = -1m));
        Assert.Contains("Buyer-assumed debt cannot exceed selling price", Errors(s => s.assumedDebt = 400000m));
        // The sample basis is 200,000, so one dollar more of depreciation trips the rule.
        Assert.Contains("Depreciation exceeds basis", Errors(s => s.depreciation = 200001m));
        Assert.Contains("supports tax years 2023 through 2026", Errors(s => { }, 2027));
        // The sample sale falls in 2026, so 2025 comes before the sale year.
        Assert.Contains("Choose a tax year from the sale year", Errors(s => { }, 2025));
        Assert.Contains("must explicitly be planned or received", Errors(s => s.payments[1].status = "pending"));
        Assert.Contains("scheduled date precedes sale", Errors(s => s.payments[1].date = "2025-12-01"));
        Assert.Contains("planned entries cannot have an actual receipt date", Errors(s => s.payments[1].receivedDate = "2026-02-15"));
        Assert.Contains("receipt date is in the future", Errors(s => { s.payments[1].status = "received"; s.payments[1].receivedDate = DateTime.Today.AddDays(3).ToString("yyyy-MM-dd"); }));
        // A payoff row that carries only one installment's principal leaves the note unpaid.
        Assert.Contains("Payoff does not settle", Errors(s => { s.payments[1].status = "received"; s.payments[1].receivedDate = "2026-02-15"; s.payments[1].type = "payoff"; }));
        // 300,001 of received principal plus the 50,000 closing payment goes past the 350,000
        // contract price.
        Assert.Contains("received principal plus deemed payments exceeds contract price",
            Errors(s => s.payments.Add(new PaymentRecord { date = "2026-03-01", receivedDate = "2026-03-01", status = "received", principal = 300001m })));
    }

    [Fact]
    public void PlannedRowsAndDuplicatesAreWarnings()
    {
        SaleProject sale = TaxCalculator.Sample();
        // Adds a planned copy of row 1 with the same date, amounts and description, which the test
        // expects as a duplicate warning rather than an error.
        sale.payments.Add(new PaymentRecord { date = sale.payments[1].date, principal = sale.payments[1].principal, interest = sale.payments[1].interest, description = sale.payments[1].description });
        AnnualResult r = TaxCalculator.Calculate(sale, 2026);
        Assert.Contains(r.Warnings, w => w.StartsWith("Planned installments are excluded"));
        Assert.Contains(r.Warnings, w => w.StartsWith("Possible duplicate ledger entry on 2026-02-15"));
    }

    [Fact]
    public void Line25IsKeptPerYearAndMayNotExceedLine24()
    {
        SaleProject sale = TaxCalculator.Sample();
        TaxCalculator.SetLine25(sale, 2026, 1000m);
        Assert.Equal(0m, TaxCalculator.Line25ForYear(sale, 2025));
        Assert.Equal(18285.71m, TaxCalculator.Calculate(sale, 2026).Lines[26]);
        TaxCalculator.SetLine25(sale, 2026, 20000m);
        Assert.Single(sale.ordinaryIncomeByYear);
        Assert.Contains("Line 25 ordinary income amount must be between", string.Join("\n", TaxCalculator.Calculate(sale, 2026).Errors));
    }

    [Fact]
    public void SpecialTransactionFlagsBlockThePdf()
    {
        // Each flag on its own must make the result invalid and make the PDF writer throw.
        foreach (Action<SaleProject> flag in new Action<SaleProject>[] { s => s.revisedSellingPrice = true, s => s.pledgedInstallmentNote = true, s => s.noteSoldOrDisposed = true, s => s.repossessedProperty = true })
        {
            SaleProject sale = TaxCalculator.Sample();
            flag(sale);
            AnnualResult r = TaxCalculator.Calculate(sale, 2026);
            Assert.False(r.Valid);
            Assert.Throws<InvalidOperationException>(() => Pdf6252.Generate(System.IO.Path.Combine(Root, "blocked.pdf"), sale, r));
        }
    }
}
