/*
 * Tests passcode formatting, refused activation and the trial export counter, all inside the
 * temporary config folder that the harness sets up.
 */
using System.IO;
using WelnoRio.Form6252;
using Xunit;

public class LicenseTests : IsolatedProfile
{
    static readonly string Folder = Path.Combine(Root, "config", "WelnoRio", "Form6252Manager", "Edition2026");

    [Fact]
    public void PasscodesAreGroupedInFours()
    {
        // Non-digits are dropped and the digits grouped in fours. Fourteen digits keep only the
        // first twelve.
        Assert.Equal("1234-5678-9012", License6252.FormatPasscode("12345678901234"));
        Assert.Equal("1234-56", License6252.FormatPasscode("123456"));
        Assert.Equal("1234", License6252.FormatPasscode("a1b2-3 4"));
    }

    [Fact]
    public void WrongOrShortPasscodesAreRefusedAndNothingIsStored()
    {
        Assert.StartsWith("POI-", License6252.InstallationId);
        Assert.False(License6252.Activate("0000-0000-0000"));
        Assert.False(License6252.Activate("1234"));
        Assert.False(File.Exists(Path.Combine(Folder, "registration.dat")));
        Assert.False(License6252.IsActivated());
    }

    [Fact]
    public void FiveTrialExportsThenAPasscodeIsNeeded()
    {
        Directory.CreateDirectory(Folder);
        // Starts the counter from nothing and deletes it in finally, so other tests see a fresh
        // trial.
        File.Delete(Path.Combine(Folder, "demo-export-count.dat"));
        try
        {
            for (int i = 0; i < License6252.TrialExports; i++)
            {
                Assert.True(License6252.CanExport());
                License6252.RecordSuccessfulExport();
            }
            Assert.False(License6252.CanExport());
            Assert.Equal("Evaluation complete — passcode required", License6252.TrialInfo());
        }
        finally { File.Delete(Path.Combine(Folder, "demo-export-count.dat")); }
    }
}
