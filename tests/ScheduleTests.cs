using System;
using System.Collections.Generic;
using System.Linq;
using WelnoRio.Form6252;
using Xunit;

public class ScheduleTests : IsolatedProfile
{
    [Fact]
    public void GeneratedScheduleHasAClosingRowAndMonthlyRowsThatRepayTheNote()
    {
        List<PaymentRecord> rows = TaxCalculator.GenerateSchedule(TaxCalculator.Sample());
        // The sample has a 350,000 price less 50,000 down, leaving 300,000 over 60 months. That
        // gives 61 rows, each installment totalling 5,940.36, from 2026-02-15 to 2031-01-15.
        Assert.Equal(61, rows.Count);
        Assert.Equal("closing", rows[0].type);
        Assert.Equal("received", rows[0].status);
        Assert.Equal(50000m, rows[0].principal);
        Assert.All(rows.Skip(1), r => Assert.Equal("planned", r.status));
        Assert.Equal(300000m, rows.Skip(1).Sum(r => r.principal));
        Assert.Equal(5940.36m, rows[1].principal + rows[1].interest);
        Assert.Equal("2026-02-15", rows[1].date);
        Assert.Equal("2031-01-15", rows[60].date);
    }

    [Fact]
    public void DueDayThirtyOneIsClampedToTheMonthsEnd()
    {
        SaleProject sale = TaxCalculator.Sample();
        sale.firstDue = "2026-01-31";
        // A due day of 31 drops to 28 in February and goes back to 31 in March.
        Assert.Equal(new[] { "2026-01-31", "2026-02-28", "2026-03-31" }, TaxCalculator.GenerateSchedule(sale).Skip(1).Take(3).Select(r => r.date));
    }

    [Fact]
    public void ScheduleIsRefusedForBadTerms()
    {
        // Refused cases: first due on the sale date, zero months, more than 480 months, and a down
        // payment above the 350,000 price.
        foreach (Action<SaleProject> change in new Action<SaleProject>[] { s => s.firstDue = s.sold, s => s.termMonths = 0, s => s.termMonths = 481, s => s.downPayment = 350001m })
        {
            SaleProject sale = TaxCalculator.Sample();
            change(sale);
            Assert.ThrowsAny<Exception>(() => TaxCalculator.GenerateSchedule(sale));
        }
    }

    /// <summary>
    /// Marks installments 1 to count as received on their scheduled dates.
    /// </summary>
    static SaleProject WithFirstRowsReceived(int count)
    {
        SaleProject sale = TaxCalculator.Sample();
        for (int i = 1; i <= count; i++) { sale.payments[i].status = "received"; sale.payments[i].receivedDate = sale.payments[i].date; }
        return sale;
    }

    [Fact]
    public void FuturePlanKeepsDatesAndAmortizesTheRemainingBalance()
    {
        // Three installments are received, the second with 10,000 extra principal. As of
        // 2026-04-20, the plan must keep the later due dates and spread the remaining principal
        // over them, so each payment falls below 5,940.36.
        SaleProject sale = WithFirstRowsReceived(3);
        sale.payments[2].principal += 10000m;
        decimal remaining = 300000m - sale.payments.Skip(1).Take(3).Sum(p => p.principal);
        List<PaymentRecord> plan = TaxCalculator.ReforecastFuture(sale, new DateTime(2026, 4, 20));
        List<PaymentRecord> planned = plan.Where(p => p.status == "planned").ToList();
        Assert.Equal(sale.payments.Skip(4).Select(p => p.date), planned.Select(p => p.date));
        Assert.Equal(remaining, planned.Sum(p => p.principal));
        Assert.True(planned[0].principal + planned[0].interest < 5940.36m);
        // The four received rows are the closing row plus the three received installments.
        Assert.Equal(4, plan.Count(p => p.status == "received"));
    }

    [Fact]
    public void FuturePlanIsRefusedForOverdueRowsAndLaterReceipts()
    {
        // As of 2026-05-20, the 2026-05-15 installment is due but still planned, so the plan is
        // refused.
        Assert.Throws<InvalidOperationException>(() => TaxCalculator.ReforecastFuture(WithFirstRowsReceived(3), new DateTime(2026, 5, 20)));
        SaleProject sale = WithFirstRowsReceived(3);
        // A receipt dated after the as-of date is refused as well.
        sale.payments[3].receivedDate = "2026-05-01";
        Assert.Throws<InvalidOperationException>(() => TaxCalculator.ReforecastFuture(sale, new DateTime(2026, 4, 20)));
    }

    [Fact]
    public void PaidOffNoteKeepsOnlyTheReceivedRows()
    {
        SaleProject sale = TaxCalculator.Sample();
        // A 300,000 payoff clears the note, so only the closing row and the payoff remain.
        sale.payments[1] = new PaymentRecord { date = "2026-02-15", receivedDate = "2026-02-15", status = "received", type = "payoff", principal = 300000m };
        List<PaymentRecord> plan = TaxCalculator.ReforecastFuture(sale, new DateTime(2026, 2, 20));
        Assert.Equal(2, plan.Count);
        Assert.All(plan, p => Assert.Equal("received", p.status));
    }
}
