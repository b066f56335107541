/*
 * Drives MainWindow through its private fields and methods. It covers typed amounts reaching the
 * dashboard, invalid and culture-dependent number entry, ledger edits changing balances, the line
 * explanation worksheet, and the per-year Part III editor. RefreshAll is called wherever the test
 * needs inputs read and results redrawn.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WelnoRio.Form6252;
using Xunit;

public class WindowTests : IsolatedProfile
{
    [Fact]
    public void EnteredSaleIsCalculatedAndAnInvalidAmountIsReported()
    {
        using (var window = new MainWindow())
        {
            Field<TextBox>(window, "numPrice").Text = "350000";
            Field<TextBox>(window, "numBasis").Text = "200000";
            Field<TextBox>(window, "numExpenses").Text = "15000";
            Call(window, "RefreshAll");
            Assert.Equal("$350,000.00", Field<Label>(window, "lblSale").Text);
            // Profit is 350,000 − 200,000 − 15,000 = 135,000.
            Assert.Equal("$135,000.00", Field<Label>(window, "lblProfit").Text);

            Field<TextBox>(window, "numBasis").Text = "two hundred";
            Call(window, "RefreshAll");
            Assert.Equal("CHECK THE ENTERED AMOUNTS", Field<Label>(window, "lblStatus").Text);
            Assert.StartsWith("INPUT: Line 8 cost basis:", Field<ListBox>(window, "lstWarnings").Items[0].ToString());
        }
    }

    [Fact]
    public void PeriodDecimalAmountsKeepTheirValueUnderACommaDecimalCulture()
    {
        CultureInfo before = Thread.CurrentThread.CurrentCulture;
        // de-DE uses a comma as its decimal mark. A period-decimal entry must still keep its
        // value, and the previous culture is restored in finally.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            using (var window = new MainWindow())
            {
                Field<TextBox>(window, "numPrice").Text = "350000.50";
                Call(window, "RefreshAll");
                Assert.Equal("$350,000.50", Field<Label>(window, "lblSale").Text);
            }
            using (MainWindow window = WindowWith(PartIIITests.Related()))
            {
                // The editor shows the stored line 30 amount as "200000.00"; reading it back keeps it.
                Call(window, "ReadInputs");
                // ReadInputs rebuilds the disposition from the editor, so the stored 200,000 must
                // survive the text round trip under this culture.
                Assert.Equal(200000m, TaxCalculator.FindRelatedDisposition(Field<SaleProject>(window, "model"), 2026, false).cumulativeAmountRealized);
            }
        }
        finally { Thread.CurrentThread.CurrentCulture = before; }
    }

    [Fact]
    public void LedgerRowsAddAndReceivedPrincipalLowersTheBalance()
    {
        using (MainWindow window = WindowWith(TaxCalculator.Sample()))
        {
            DataGridView grid = Field<DataGridView>(window, "paymentGrid");
            // Column 8 is the balance, which starts at 300,000 once the closing payment is in.
            Assert.Equal(300000m.ToString("N2"), grid.Rows[1].Cells[8].Value);
            grid.Rows[1].Cells[4].Value = "received";
            grid.Rows[1].Cells[5].Value = "2026-02-15";
            Call(window, "RefreshAll");
            Assert.Equal(295809.64m.ToString("N2"), grid.Rows[1].Cells[8].Value);
            Assert.Equal(54190.36m, TaxCalculator.Calculate(Field<SaleProject>(window, "model"), 2026).Lines[21]);

            // AddPayment appends a grid row, and ReadInputs copies the grid into the model so the
            // new record can be checked.
            Call(window, "AddPayment");
            Call(window, "ReadInputs");
            PaymentRecord added = Field<SaleProject>(window, "model").payments.Last();
            Assert.Equal(62, grid.Rows.Count);
            Assert.Equal("planned", added.status);
            Assert.Equal("2026-01-15", added.date);
        }
    }

    [Fact]
    public void WorksheetExplainsTheSelectedLineForTheChosenYear()
    {
        using (MainWindow window = WindowWith(TaxCalculator.Sample()))
        {
            DataGridView worksheet = Field<DataGridView>(window, "worksheetGrid");
            // Column 0 holds the line number as text.
            DataGridViewRow line19 = worksheet.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "19");
            worksheet.CurrentCell = line19.Cells[0];
            Call(window, "UpdateLineExplanation");
            Assert.StartsWith("Line 19 = 0.385714.", Field<TextBox>(window, "txtLineExplanation").Text);

            Field<ComboBox>(window, "numYear").SelectedItem = "2025";
            Assert.Contains("Historical year 2025", Field<Label>(window, "lblFormNote").Text);
            Assert.Contains(worksheet.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[0].Value == "24" && (string)r.Cells[2].Value == "$0.00");
        }
    }

    [Fact]
    public void PartIIIEditorStoresEachYearsDisposition()
    {
        using (MainWindow window = WindowWith(TaxCalculator.Sample()))
        {
            // Fills every Part III editor field for 2026; exception index 5 is stored as code e.
            Field<CheckBox>(window, "chkRelated").Checked = true;
            Field<TextBox>(window, "txtRPName").Text = "Related Buyer LLC";
            Field<TextBox>(window, "txtRPAddress").Text = "1 Main St";
            Field<TextBox>(window, "txtRPTin").Text = "12-3456789";
            Field<CheckBox>(window, "chkRPSecond").Checked = true;
            Field<TextBox>(window, "txtRPDate").Text = "2026-06-01";
            // An amount with group separators is accepted as 200,000.
            Field<TextBox>(window, "txtRPAmount").Text = "200,000.00";
            Field<ComboBox>(window, "cboRPException").SelectedIndex = 5;
            Field<TextBox>(window, "txtRPExplanation").Text = "No tax avoidance.";

            // Changing the year saves the editor to the year it was showing, then shows the new year.
            ComboBox year = Field<ComboBox>(window, "numYear");
            // 2025 has no disposition, so the second-disposition box clears. Going back to 2026
            // reloads what the switch away saved.
            year.SelectedItem = "2025";
            Assert.False(Field<CheckBox>(window, "chkRPSecond").Checked);
            year.SelectedItem = "2026";
            Assert.Equal("2026-06-01", Field<TextBox>(window, "txtRPDate").Text);

            SaleProject sale = Field<SaleProject>(window, "model");
            RelatedPartyDisposition d = TaxCalculator.FindRelatedDisposition(sale, 2026, false);
            Assert.Equal("Related Buyer LLC", sale.relatedPartyName);
            Assert.Equal(200000m, d.cumulativeAmountRealized);
            Assert.Equal("e", d.exceptionCode);
            Assert.Equal(5, Field<ComboBox>(window, "cboRPException").SelectedIndex);
        }
    }
}
