namespace BatchPrintCN.Tests;

public class AboutLinksTests
{
    [Fact]
    public void Folder_links_create_a_missing_folder_once_and_refuse_a_blank_or_absent_one()
    {
        var root = Path.Combine(Path.GetTempPath(), "pp-about-" + Guid.NewGuid().ToString("N"));
        var dir = Path.Combine(root, "logs");
        var opened = new List<string>();
        AboutLinks.OpenFolderOverride = opened.Add;
        try
        {
            var first = AboutLinks.OpenFolder(dir, true);
            var again = AboutLinks.OpenFolder(dir, true);
            Assert.Equal((true, true, dir), (first.Ok, first.Created, first.Target));
            Assert.Equal((true, false), (again.Ok, again.Created));
            Assert.Equal(new[] { dir, dir }, opened);
            Assert.False(AboutLinks.OpenFolder(dir + "-gone", false).Ok);
            Assert.False(AboutLinks.OpenFolder(" ", true).Ok);
        }
        finally
        {
            AboutLinks.OpenFolderOverride = null;
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
