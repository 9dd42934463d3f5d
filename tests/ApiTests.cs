/*
 * Drives each Api call once against a fresh cloud process from Cloud: sign-in, the account and
 * project queries, an upload followed by a listing and a download of the same file, and then the
 * three failure kinds. Login comes first, and every later call reuses the same Api.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RENNERIO.Dump.Tests
{
    public class ApiTests
    {
        [Fact]
        public void Api_calls_against_the_cloud()
        {
            using (Cloud c = new Cloud())
            {
                // This base address ends in a slash, and the refused-key check below uses the Url
                // without one, so the test covers both forms.
                Api api = new Api(c.Url + "/", "");
                string name;
                api.Login(Cloud.Crew, Cloud.Password, "tests", out name);
                Assert.Equal("Field Crew", name);
                Assert.Equal("RENNERIO cloud (stand-in) stub-1", api.Health());
                Assert.Equal("Field Crew (crew@example.com)", api.Me());
                Assert.Equal(new[] { 12, 15, 21 }, api.Projects().Select(p => p.Id));
                Assert.Equal(new[] { "Field", "Office", "Deliverables", "Drone" }, api.Folders(15));

                // Folder writes "content of a b.txt" into the file, so the space in the name goes
                // through both the upload and the download.
                string file = Path.Combine(c.Folder("up", "a b.txt"), "a b.txt");
                UploadResult up = api.Upload(12, "Office/sub/a b.txt", file, "tests", "");
                CloudFile cf = api.Files(12).Single();
                Assert.Equal("Office/sub/a b.txt", cf.Path);
                Assert.Equal(up.Version, cf.Version);
                Assert.Equal(Engine.Sha256(file), cf.Sha256);
                string back = Path.Combine(c.Dir, "down", "a.txt");
                Assert.Equal(cf.Version, api.Download(12, cf.Path, back));
                Assert.Equal(File.ReadAllText(file), File.ReadAllText(back));

                // A path with no folder part is refused, and the test expects a plain Exception
                // carrying the server's status and message.
                Exception bad = Assert.Throws<Exception>(() => api.Upload(12, "loose.txt", file, "", ""));
                Assert.Equal("server said 400: a file goes inside a folder, e.g. Field/name.ext, with no empty or '..' part", bad.Message);
                // A wrong key gives AuthException, while a port with no listener gives
                // OfflineException even when the key is valid.
                Assert.Throws<AuthException>(() => new Api(c.Url, "wrong").Projects());
                Assert.Throws<OfflineException>(() => new Api(Cloud.ClosedUrl(), api.ApiKey).Projects());
            }
        }
    }
}
