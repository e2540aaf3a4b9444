/*
 * Runs the built spike executable under mono against native libraries from the repository's stubs
 * directory and checks that it stops after reporting availability 1 with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class PasswordAuthBrokerSpikeTests
{
    [Fact]
    public void StartReportsTheStandInsAvailabilityAndStops()
    {
        // tests/Program.Tests/bin/<configuration>/net10.0
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        // Five Parent steps climb from bin/<configuration>/net10.0 to the repository root;
        // `output.Parent.Name` is the configuration, reused to locate the spike's own build.
        var root = output.Parent.Parent.Parent.Parent.Parent.FullName;
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(
            root, "PasswordAuthBrokerSpike", "bin", output.Parent.Name, "net48", "PasswordAuthBrokerSpike.exe"));
        start.ArgumentList.Add("Verify to continue");
        // Native loads such as combase.dll resolve from the stubs directory first.
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(root, "stubs");

        using var spike = Process.Start(start);
        // Reading all output before WaitForExit keeps the child from blocking on a full stdout
        // pipe.
        var printed = spike.StandardOutput.ReadToEnd();
        spike.WaitForExit();

        Assert.Equal("Availability: 1", printed.Trim());
        Assert.Equal(1, spike.ExitCode);
    }
}
