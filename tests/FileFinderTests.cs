/*
 * Checks that FileFinder.FindFiles returns only files matching the pattern and descends into
 * subfolders only when the recursive flag is set. The test uses a throwaway folder under the temp
 * path that is deleted afterwards.
 */
using System.IO;
using System.Linq;
using App.Licensing;
using Xunit;

namespace Midarix.Authenticode.Tests
{
    public class FileFinderTests
    {
        [Fact]
        public void FindFilesMatchesThePatternAndEntersSubfoldersOnlyWhenAsked()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            try
            {
                File.WriteAllText(Path.Combine(folder, "a.exe"), "");
                File.WriteAllText(Path.Combine(folder, "b.dll"), "");
                File.WriteAllText(Path.Combine(folder, "sub", "c.exe"), "");

                // Recursive results are sorted before comparing because the order of files across
                // folders is not fixed.
                Assert.Equal(new[] { "a.exe", "c.exe" }, FileFinder.FindFiles(folder, "*.exe", true).Select(Path.GetFileName).OrderBy(f => f));
                Assert.Equal(new[] { "a.exe" }, FileFinder.FindFiles(folder, "*.exe", false).Select(Path.GetFileName));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
