/*
 * Checks that Content serves the embedded page /ui/index.html with a text/html type and HTML
 * bytes, and returns null for an asset it does not hold.
 */
using XC2.Launcher;

namespace XC2.Tests;

public class ContentTests
{
    [Fact]
    public void ServesTheEmbeddedUiAsHtmlAndNothingForAnUnknownAsset()
    {
        var content = new Content();

        var page = content.Get("/ui/index.html");

        Assert.NotNull(page);
        Assert.StartsWith("text/html", page.Value.Mime);
        Assert.Contains("<html", System.Text.Encoding.UTF8.GetString(page.Value.Data), StringComparison.OrdinalIgnoreCase);
        Assert.Null(content.Get("/ui/missing.js"));
    }
}
