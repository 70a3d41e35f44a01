namespace DsController.Tests;

public class LicenseTests
{
    [Fact]
    public void Check_KnowsTheStandardKeyAndRefusesBrokenOnes()
    {
        Assert.Equal(Edition.Standard, License.Check(License.DefaultStandardKey));
        Assert.Equal(Edition.Standard, License.Check(" 2026 -0001-0000-011 "));
        Assert.Equal(Edition.None, License.Check("2026-0001-0000-012"));   // Prüfsumme geändert
        Assert.Equal(Edition.None, License.Check("2026-0001-0000"));       // falsches Format
    }

    [Fact]
    public void EnsureKey_WritesTheStandardKeyWhereNoValidOneIsStored()
    {
        File.Delete(License.FilePath);
        Assert.Equal(License.DefaultStandardKey, License.EnsureKey());
        Assert.Equal(License.DefaultStandardKey, File.ReadAllText(License.FilePath));

        License.SaveKey("1234-5678-9012-999");
        Assert.Equal(License.DefaultStandardKey, License.EnsureKey());

        License.SaveKey("1111-1111-1111-012");
        Assert.Equal("1111-1111-1111-012", License.EnsureKey());
        Assert.Equal("1111-1111-1111-012", License.LoadKey());
    }
}

public class TrialTests
{
    [Fact]
    public void DaysLeft_CountsFromTheFirstStart()
    {
        File.Delete(Setup.AppFile("trial.txt"));
        Assert.Equal(Trial.Days, Trial.DaysLeft());
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), File.ReadAllText(Setup.AppFile("trial.txt")));

        File.WriteAllText(Setup.AppFile("trial.txt"), DateTime.Today.AddDays(-40).ToString("yyyy-MM-dd"));
        Assert.Equal(0, Trial.DaysLeft());
    }
}
