/*
 * Runs verbs that need no server: printing the usage text when there are no arguments, and
 * building, extracting and picking from a package. The class has no collection attribute, so it
 * does not start the server fixture.
 */
using System.IO;
using Xunit;

namespace PsmDevice.Tests
{
    public class LocalTests
    {
        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            Result r = Server.Run();

            Assert.Equal(0, r.Code);
            Assert.Contains("Usage :", r.Output);
            Assert.Contains("-list_devices", r.Output);
        }

        [Fact]
        public void CreateExtractAndPickFileKeepTheFiles()
        {
            string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(work, "in", "sub"));
            File.WriteAllText(Path.Combine(work, "in", "a.txt"), "first file");
            // Uses 70000 random bytes with seed 1, so the data is the same on every run, and
            // stores them in a subfolder to check that nesting survives.
            byte[] data = new byte[70000];
            new System.Random(1).NextBytes(data);
            File.WriteAllBytes(Path.Combine(work, "in", "sub", "b.bin"), data);
            string package = Path.Combine(work, "p.psdp");

            Assert.Equal(0, Server.Run("-create_package", package, Path.Combine(work, "in")).Code);
            Assert.Equal(0, Server.Run("-extract_package", Path.Combine(work, "out"), package).Code);
            Assert.Equal("first file", File.ReadAllText(Path.Combine(work, "out", "a.txt")));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(work, "out", "sub", "b.bin")));

            // Entry names use '/' as the separator. Picking a missing entry, or extracting a file
            // that is not a package, must end with a non-zero exit code.
            Assert.Equal(0, Server.Run("-pick_file", Path.Combine(work, "b.bin"), package, "sub/b.bin").Code);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(work, "b.bin")));
            Assert.NotEqual(0, Server.Run("-pick_file", Path.Combine(work, "c.bin"), package, "sub/c.bin").Code);
            Assert.NotEqual(0, Server.Run("-extract_package", Path.Combine(work, "bad"), Path.Combine(work, "in", "a.txt")).Code);
        }
    }
}
