/*
 * Tests Part III, the related-party second-disposition lines, on the sample sale with a related
 * buyer who resells in 2026. Related is also used by the PDF and window tests.
 */
using System.Collections.Generic;
using WelnoRio.Form6252;
using Xunit;

public class PartIIITests : IsolatedProfile
{
    /// <summary>
    /// The disposition reports 200,000 realized; an empty exceptionCode means no exception is
    /// claimed.
    /// </summary>
    internal static SaleProject Related(string exceptionCode = "", string disposalDate = "2026-06-01")
    {
        SaleProject sale = TaxCalculator.Sample();
        sale.relatedParty = true;
        sale.relatedPartyName = "Related Buyer LLC";
        sale.relatedPartyAddress = "1 Main St";
        sale.relatedPartyTin = "12-3456789";
        sale.relatedDispositions.Add(new RelatedPartyDisposition { year = 2026, secondDisposition = true, disposalDate = disposalDate, cumulativeAmountRealized = 200000m, exceptionCode = exceptionCode });
        return sale;
    }

    static string Errors(SaleProject sale, int year = 2026) { return string.Join("\n", TaxCalculator.Calculate(sale, year).Errors); }

    [Fact]
    public void SecondDispositionWithoutExceptionFillsLines30To37()
    {
        AnnualResult r = TaxCalculator.Calculate(Related(), 2026);
        Assert.True(r.Valid, string.Join("; ", r.Errors));
        Assert.True(r.PartIIICalculated);
        Assert.Equal(200000m, r.Lines[32]);
        Assert.Equal(50000m, r.Lines[33]);
        Assert.Equal(150000m, r.Lines[34]);
        Assert.Equal(57857.14m, r.Lines[35]);
        Assert.Equal(57857.14m, r.Lines[37]);
    }

    [Fact]
    public void RelatedPartyInputsAndExceptionsAreChecked()
    {
        SaleProject missing = Related();
        missing.relatedPartyName = missing.relatedPartyAddress = missing.relatedPartyTin = "";
        string errors = Errors(missing);
        Assert.Contains("related-party name is required", errors);
        Assert.Contains("related-party address is required", errors);
        Assert.Contains("identifying number is required", errors);
        // Exception a needs more than two years between the sale and the resale, and the sample's
        // 2026 sale and June 2026 resale fall within that.
        Assert.Contains("29a only applies when second disposition is more than 2 years", Errors(Related("a")));
        Assert.Contains("29c requires preparer documentation", Errors(Related("c")));
        // Exception c is refused until an explanation is given; once it has one, no error is left.
        SaleProject explained = Related("c");
        explained.relatedDispositions[0].explanation = "Involuntary conversion by fire.";
        Assert.Equal("", Errors(explained));
    }

    [Fact]
    public void EarlierSecondDispositionCarriesIntoLaterYears()
    {
        var sale = new SaleProject { sold = "2024-03-01", salePrice = 100000m, basis = 60000m, relatedParty = true, relatedPartyName = "R", relatedPartyAddress = "A", relatedPartyTin = "T" };
        sale.payments = new List<PaymentRecord> { new PaymentRecord { date = "2024-03-01", receivedDate = "2024-03-01", status = "received", type = "closing", principal = 20000m } };
        sale.relatedDispositions.Add(new RelatedPartyDisposition { year = 2024, secondDisposition = true, disposalDate = "2024-08-01", cumulativeAmountRealized = 50000m });
        Assert.Equal(30000m, TaxCalculator.Calculate(sale, 2024).Lines[34]);
        AnnualResult next = TaxCalculator.Calculate(sale, 2025);
        Assert.Equal(30000m, next.PriorRelatedDeemed);
        Assert.Equal(50000m, next.Lines[23]);
    }

    [Fact]
    public void NoPartIIIOnceTheFinalPaymentIsIn()
    {
        SaleProject sale = Related();
        // Replaces the first installment with a 300,000 payoff and drops the rest, leaving only
        // the closing row and the payoff.
        sale.payments[1] = new PaymentRecord { date = "2026-02-15", receivedDate = "2026-02-15", status = "received", type = "payoff", principal = 300000m };
        sale.payments.RemoveRange(2, sale.payments.Count - 2);
        AnnualResult r = TaxCalculator.Calculate(sale, 2026);
        Assert.True(r.PartIIIFinalPayment);
        Assert.False(r.PartIIIRequired);
        Assert.False(r.PartIIICalculated);
    }
}
