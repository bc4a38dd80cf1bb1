namespace BatchPrintCN.Tests;

public class AppVersionTests
{
    [Fact]
    public void Display_drops_a_zero_fourth_part_and_Full_keeps_all_four()
    {
        // AppVersion reads the program assembly (PrintPile, Version 1.2.1.0), not the caller's.
        Assert.Equal("v1.2.1", AppVersion.Display);
        Assert.Equal("1.2.1.0", AppVersion.Full);
    }
}
