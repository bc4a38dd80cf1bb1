namespace BatchPrintCN.Tests;

public class AppVersionTests
{
}
