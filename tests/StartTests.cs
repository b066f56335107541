/*
 * Tests the first screen and the layout: a blank sale opens on the dashboard, and on every tab
 * each visible button can actually be clicked.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WelnoRio.Form6252;
using Xunit;

public class StartTests : IsolatedProfile
{
    [Fact]
    public void MainWindowOpensOnTheDashboardOfABlankSale()
    {
        using (var window = new MainWindow())
        {
            TabControl tabs = All(window).OfType<TabControl>().Single();
            Assert.Equal("Dashboard", tabs.SelectedTab.Text);
            var texts = All(tabs.SelectedTab).OfType<Label>().Select(l => l.Text).ToList();
            Assert.Contains("READY FOR A NEW SALE", texts);
            Assert.Contains("New sale — enter details to begin", texts);
            // The percentage is formatted with the current culture, as the label is.
            Assert.Contains(0m.ToString("P3"), texts);
            // Three money labels read zero for a blank sale.
            Assert.Equal(3, texts.Count(t => t == "$0.00"));
        }
    }

    /// <summary>
    /// Hit-tests from the window down through visible children to the deepest control under a
    /// screen point, which is what a click there would reach.
    /// </summary>
    static Control TopmostAt(Control root, Point screen)
    {
        Control found = root;
        for (Control child; (child = found.GetChildAtPoint(found.PointToClient(screen), GetChildAtPointSkip.Invisible)) != null; ) found = child;
        return found;
    }

    [Fact]
    public void EveryPageShowsItsButtonsAndTheAnnualSummaryHasARowPerYear()
    {
        // No recovery file, so showing the window asks nothing.
        if (Directory.Exists(Path.Combine(Root, "data"))) Directory.Delete(Path.Combine(Root, "data"), true);
        // 30 monthly dues from 2024-04-01 end in 2026, so the annual grid lists 2024, 2025 and
        // 2026.
        var sale = new SaleProject { sold = "2024-03-01", firstDue = "2024-04-01", salePrice = 100000m, basis = 60000m, downPayment = 20000m, termMonths = 30 };
        sale.payments = TaxCalculator.GenerateSchedule(sale);
        using (MainWindow window = WindowWith(sale))
        {
            window.Show();
            Application.DoEvents();

            TabControl tabs = All(window).OfType<TabControl>().Single();
            TabPage annual = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "Annual Summary");
            DataGridView grid = All(annual).OfType<DataGridView>().Single();
            Assert.Equal(new[] { "2024", "2025", "2026" }, grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[0].Value)));

            foreach (TabPage page in tabs.TabPages)
            {
                tabs.SelectedTab = page;
                Application.DoEvents();
                // Each visible button's inner top-left and bottom-right points must hit the button
                // itself; anything else means it is covered or cut off.
                foreach (Button button in All(page).OfType<Button>().Where(b => b.Visible))
                    foreach (Point corner in new[] { new Point(2, 2), new Point(button.Width - 3, button.Height - 3) })
                        Assert.True(TopmostAt(window, button.PointToScreen(corner)) == button, page.Text + ": '" + button.Text + "' is hidden or cut off");
            }
            tabs.SelectedTab = annual;
            Application.DoEvents();
            Rectangle firstYear = grid.GetCellDisplayRectangle(0, 0, false);
            // The grid's first year cell must also be reachable, not hidden under another control.
            Assert.Same(grid, TopmostAt(window, grid.PointToScreen(new Point(firstYear.X + 2, firstYear.Y + 2))));
            window.Hide();
        }
    }
}
