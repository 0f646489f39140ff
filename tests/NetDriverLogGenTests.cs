/*
 * Checks that FindNetDriver, run on a folder with an inf subfolder, writes NetDriverLog.txt into
 * that folder with one line for each Net-class driver.
 */
using System;
using System.IO;
using Xunit;

namespace Ixledor.GenerateLogs.Tests
{
    public class NetDriverLogGenTests
    {
        [Fact]
        public void OnlyNetDriversAreLoggedEachWithItsOwnProvider()
        {
            string windows = ProgramTests.NewFolder();
            Directory.CreateDirectory(windows + "/inf");
            // The class value carries a trailing "; network" comment and the provider is a %Maker%
            // token, so a match needs the comment ignored and the token resolved from [Strings]
            // without its quotes.
            File.WriteAllText(windows + "/inf/OEM1.inf", "[Version]\nClass = Net ; network\nProvider = %Maker%\n"
                + "[Install]\nHKR, Ndi\\Interfaces, LowerRange, 0, \"ethernet\"\n[Strings]\nMaker = \"Contoso, Ltd\"\n");
            // A Display-class driver, which must produce no line.
            File.WriteAllText(windows + "/inf/OEM2.inf", "[Version]\nClass = Display\nProvider = Fabrikam\n"
                + "[Install]\nHKR, Ndi\\Interfaces, LowerRange, 0, \"display\"\n");
            // Lowercase section and uppercase key with no Provider, so matching must ignore case
            // and an absent provider must still give a line.
            File.WriteAllText(windows + "/inf/OEM3.inf", "[version]\nCLASS = Net\n[Install]\nHKR, Ndi\\Interfaces, LowerRange, 0, \"wlan\"\n");
            Environment.SetEnvironmentVariable("windir", windows);

            new NetDriverLogGen().FindNetDriver(windows);

            string[] lines = File.ReadAllLines(windows + "/NetDriverLog.txt");
            // Exactly two lines proves the Display driver was skipped.
            Assert.Equal(2, lines.Length);
            // The comma after the provider belongs to the line format, not to the name, and the
            // padding before LowerDevice Type is fixed.
            Assert.Contains("Provider: Contoso, Ltd,                     LowerDevice Type: ethernet", lines);
            Assert.Contains("Provider: ,                     LowerDevice Type: wlan", lines);
        }
    }
}
