/*
 * Runs the installer entry point in-process against a temporary target folder and checks what it
 * leaves behind: a trace file in the target and a single date marker in the shared
 * application-data folder. Dispose removes the marker folder only if this test instance found it
 * missing, so markers that were already on the machine stay.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class InstallerTests : IDisposable
{
    /// <summary>
    /// The trailing separator lets the tests append file names directly, as in _target +
    /// "agrsetuptrace.txt".
    /// </summary>
    readonly string _target = Path.Combine(Path.GetTempPath(), "agrsetup-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
    readonly string _markers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Gif Recorder");
    readonly bool _createdMarkers;

    public InstallerTests()
    {
        Directory.CreateDirectory(_target);
        _createdMarkers = !Directory.Exists(_markers);
    }

    public void Dispose()
    {
        Directory.Delete(_target, true);
        if (_createdMarkers && Directory.Exists(_markers)) Directory.Delete(_markers, true);
    }

    [Fact]
    public void InstallWritesTraceAndKeepsOneDateMarker()
    {
        InstallerHost.Program.Run(_target, false);
        // A second install must not add a second date marker.
        InstallerHost.Program.Run(_target, false);
        Assert.Contains("Setup successfully finished", File.ReadAllText(_target + "agrsetuptrace.txt"));
        string[] dates = Directory.GetFiles(_markers, "*.date");
        Assert.Single(dates);
        Assert.Matches(new Regex(@"^\d{11}\.date$"), Path.GetFileName(dates[0]));
    }

    [Fact]
    public void UninstallRemovesTrace()
    {
        InstallerHost.Program.Run(_target, false);
        InstallerHost.Program.Run(_target, true);
        Assert.False(File.Exists(_target + "agrsetuptrace.txt"));
    }
}
