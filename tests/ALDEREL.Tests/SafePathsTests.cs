/*
 * Checks SafePaths against a real temporary folder: RequireContained resolves a relative path
 * under a root and refuses paths that climb out or reach a sibling folder; Regular requires
 * absolute paths; Regular and Directory refuse a symbolic link whether it is the final component
 * or only a folder part way along the path.
 */
namespace Alderel.ProductRuntime.Tests;
public class SafePathsTests
{
    [Fact]
    public void ContainmentKeepsPathsInsideTheRoot()
    {
        using var temp = new TempDirectory();
        // A forward-slash relative path resolves to the same string as combining the parts under
        // the root.
        Assert.Equal(temp.Sub("tools", "helper"), SafePaths.RequireContained(temp.Path, "tools/helper"));
        Assert.Throws<InvalidDataException>(() => SafePaths.RequireContained(temp.Path, "../elsewhere"));
        // A sibling that merely shares the root's name as a prefix is outside it.
        Assert.Throws<InvalidDataException>(() => SafePaths.RequireContained(temp.Path, temp.Path + "-sibling/file"));
        Assert.Throws<InvalidDataException>(() => SafePaths.Regular("relative/file.json"));
    }

    [Fact]
    public void LinksAnywhereOnThePathAreRefused()
    {
        using var temp = new TempDirectory();
        Directory.CreateDirectory(temp.Sub("real"));
        Directory.CreateSymbolicLink(temp.Sub("link"), temp.Sub("real"));
        Assert.Equal(temp.Sub("real", "state.json"), SafePaths.Regular(temp.Sub("real", "state.json")));
        Assert.Throws<InvalidDataException>(() => SafePaths.Directory(temp.Sub("link")));
        // The link is only an intermediate folder here, not the final component.
        Assert.Throws<InvalidDataException>(() => SafePaths.Regular(temp.Sub("link", "state.json")));
    }
}
