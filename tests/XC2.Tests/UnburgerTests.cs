/*
 * Tests UnburgerDownloader with a handler standing in for the network. It covers the
 * latest-release lookup at a loopback API URL, the choice and download of one asset, installing
 * the zip as a mod pack, and the error for a refused API call.
 */
using System.Net;
using System.Text;
using XC2.Core;

namespace XC2.Tests;

public class UnburgerTests
{
    private const string Api = "http://127.0.0.1/repos/unburger/releases/latest";

    /// <summary>
    /// Records every requested URL in order and answers through the given function without touching
    /// the network.
    /// </summary>
    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<string> Urls = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Urls.Add(request.RequestUri!.ToString());
            return Task.FromResult(answer(request));
        }
    }

    [Fact]
    public async Task TheLatestReleaseFromALoopbackOverrideInstallsThePack()
    {
        var install = Crafted.Install(new ArchiveFile("/bdat/jp/common/a.bdat", [1]));
        var zip = File.ReadAllBytes(Crafted.Zip(Path.Combine(TestEnvironment.NewDir("zip"), "u.zip"),
            ("romfs/ub/common/a.bdat", Encoding.ASCII.GetBytes("new a"))));
        const string release = """
            {"tag_name":"v2.1","html_url":"https://github.com/example-user/Xenoblade-2-Unburger/releases/tag/v2.1","assets":[
              {"name":"Xenoblade-2-Unburger-Switch1-v2.1.zip","browser_download_url":"http://127.0.0.1/s1.zip"},
              {"name":"Xenoblade-2-Unburger-Switch2-v2.1.zip","browser_download_url":"http://127.0.0.1/s2.zip","size":1}]}
            """;
        // Only /s2.zip gets the zip; every other path, the API included, gets the release JSON.
        var server = new Server(r => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = r.RequestUri!.AbsolutePath == "/s2.zip" ? new ByteArrayContent(zip) : new StringContent(release),
        });
        var progress = new List<UnburgerProgress>();

        var result = await UnburgerDownloader.DownloadAndInstallLatestAsync(install, progress.Add, CancellationToken.None, Api, server);

        // Exactly two requests are expected: the API and the second asset. The first asset is
        // never fetched.
        Assert.Equal([Api, "http://127.0.0.1/s2.zip"], server.Urls);
        // The zip's one entry replaces the install's one file, and the version comes from
        // tag_name.
        Assert.Equal((true, "en-unburger", "v2.1", 1), (result.Success, result.PackId, result.Version, result.ReplacedFiles));
        var pack = new ModManager(install).Inspect().Packs.Single();
        Assert.Equal(("en-unburger", "v2.1", result.ReleaseUrl), (pack.Id, pack.Version, pack.SourceUrl));
        Assert.Contains("/releases/tag/v2.1", pack.SourceUrl);
        Assert.True(progress[^1].IsDone);
    }

    [Fact]
    public async Task ARateLimitAnswerGivesItsMessage()
    {
        var install = Crafted.Install(new ArchiveFile("/bdat/jp/common/a.bdat", [1]));
        // Every request gets 403, which must surface as an InvalidOperationException with the
        // rate-limit message.
        var server = new Server(_ => new HttpResponseMessage(HttpStatusCode.Forbidden));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            UnburgerDownloader.DownloadAndInstallLatestAsync(install, null, CancellationToken.None, Api, server));

        Assert.StartsWith("Limite de requisições da API do GitHub atingido", ex.Message);
    }
}
