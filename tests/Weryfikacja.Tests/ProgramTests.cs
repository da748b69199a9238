/*
 * Runs Weryfikacja.exe with USER32_WINDOWS set to a folder holding an empty file named Lanvilia
 * JBPlus. It waits until that file is filled and expects it to hold "1134 0 This is the new
 * Text!!!".
 */
using System.IO;
using Xunit;

namespace Weryfikacja.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartSendsItsMessageToTheHostWindow()
        {
            using (var folder = new Folder())
            {
                Directory.CreateDirectory(folder["windows"]);
                string window = folder["windows/Lanvilia JBPlus"];
                File.WriteAllText(window, "");
                Assert.True(folder.RunProgram("", () => File.ReadAllText(window) != "", "USER32_WINDOWS", folder["windows"]));
                Assert.Equal("1134 0 This is the new Text!!!\n", File.ReadAllText(window));
            }
        }
    }
}
