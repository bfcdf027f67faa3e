/*
 * Checks that ListContentsOctokit descends into subfolders, using GitHubStub to serve a temp
 * folder holding one top-level file and one nested file.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Launcher.Extensions;
using Launcher.Stubs;
using Xunit;

namespace Launcher.Tests
{
    public class GitHubExtTests
    {
        [Fact]
        public async Task ListContentsOctokit_ListsEveryFileDownIntoFolders()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(root, "Data"));
            File.WriteAllText(Path.Combine(root, "readme.txt"), "hello\n");
            File.WriteAllText(Path.Combine(root, "Data", "patch.bin"), "nested file");

            using (var stub = new GitHubStub(root))
            {
                // Octokit adds api/v3 to any base address other than api.github.com, which is the
                // path the stub answers.
                GitHubExt.s_ApiUrl = stub.Address;
                // Sorting removes any dependence on the order in which the folder listing returns
                // entries.
                var files = (await GitHubExt.ListContentsOctokit()).OrderBy(f => f.FileName).ToList();

                Assert.Equal(new[] { "Data/patch.bin", "readme.txt" }, files.Select(f => f.FileName));
                Assert.Equal("ce013625030ba8dba906f756967f9e9ca394464a", files[1].Hash);
                // hello\n is six bytes.
                Assert.Equal(6, files[1].Size);
                // After sorting, files[0] is Data/patch.bin, and its URL points at the stub's raw
                // route.
                using (var web = new WebClient())
                    Assert.Equal("nested file", web.DownloadString(files[0].URL));
            }
            Directory.Delete(root, true);
        }
    }
}
