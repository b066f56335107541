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
            Assert.Contains(0m.ToString("P3"), texts);
            Assert.Equal(3, texts.Count(t => t == "$0.00"));
        }
    }
}
