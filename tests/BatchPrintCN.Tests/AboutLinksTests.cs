/*
 * Checks AboutLinks.OpenFolder through OpenFolderOverride, which records paths instead of opening
 * them. A missing folder is created on the first call only. A folder that is absent when creation
 * is off, or a blank path, gives a result that is not Ok.
 */
namespace BatchPrintCN.Tests;

public class AboutLinksTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("about-").FullName;

    public void Dispose()
    {
        // The override is static, so it is reset here before other tests run.
        AboutLinks.OpenFolderOverride = null;
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Folder_links_create_a_missing_folder_once_and_refuse_a_blank_or_absent_one()
    {
        var dir = Path.Combine(_dir, "logs");
        var opened = new List<string>();
        AboutLinks.OpenFolderOverride = opened.Add;

        var first = AboutLinks.OpenFolder(dir, true);
        var again = AboutLinks.OpenFolder(dir, true);

        Assert.Equal((true, true, dir), (first.Ok, first.Created, first.Target));
        Assert.Equal((true, false), (again.Ok, again.Created));
        // Both successful calls reach the opener, whether or not the folder was just created; the
        // refused calls below never do.
        Assert.Equal(new[] { dir, dir }, opened);
        Assert.False(AboutLinks.OpenFolder(dir + "-gone", false).Ok);
        Assert.False(AboutLinks.OpenFolder(" ", true).Ok);
    }
}
