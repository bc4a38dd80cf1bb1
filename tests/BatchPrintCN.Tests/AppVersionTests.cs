namespace BatchPrintCN.Tests;

public class AppVersionTests
{
    [Fact]
    public void Display_drops_a_zero_fourth_part()
        // AppVersion reads the program assembly (PrintPile, Version 1.2.1.0), not the caller's;
        // the full four parts are checked in the feedback link.
        => Assert.Equal("v1.2.1", AppVersion.Display);
}
