using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class InstallerTests
{
    [Fact]
    public void InstallWritesTraceAndOneDateMarker_UninstallRemovesTrace()
    {
        string target = Path.Combine(Path.GetTempPath(), "agrsetup-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(target);
        string markers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Gif Recorder");
        bool createdMarkers = !Directory.Exists(markers);
        try
        {
            InstallerHost.Program.Run(target, false);
            InstallerHost.Program.Run(target, false);
            string trace = File.ReadAllText(target + "agrsetuptrace.txt");
            Assert.Contains("Setup successfully finished", trace);
            string[] dates = Directory.GetFiles(markers, "*.date");
            Assert.Single(dates);
            Assert.Matches(new Regex(@"^\d{11}\.date$"), Path.GetFileName(dates[0]));

            InstallerHost.Program.Run(target, true);
            Assert.False(File.Exists(target + "agrsetuptrace.txt"));
        }
        finally
        {
            Directory.Delete(target, true);
            if (createdMarkers && Directory.Exists(markers)) Directory.Delete(markers, true);
        }
    }
}
