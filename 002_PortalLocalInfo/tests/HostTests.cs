/*
 * Runs the built host as a child process and checks its exit code, stdout and stderr. On Windows,
 * --inspect must print the collected JSON. Refused argument sets, and any run off Windows, must
 * end with exit code 20, nothing on stdout and only the redacted failure line on stderr.
 */
using System.Diagnostics;
using System.Text.Json;
using PortalLocalInfo;
using Xunit;

public class HostTests
{
    // Starts the built Host the way the browser or IT does, with stdin closed at once.
    static (int Code, string Out, string Err) Run(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(typeof(Protocol).Assembly.Location);
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        // Closing stdin at once gives the host end of stream on any read, so it cannot sit waiting
        // for a framed request.
        p.StandardInput.Close();
        // Both pipes are drained concurrently before WaitForExit. Reading them one after the other
        // could stall if the host filled the buffer of the pipe not yet being read.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        return (p.ExitCode, output.Result, error.Result);
    }

    [Fact]
    public void InspectPrintsTheCollectedJson()
    {
        var (code, output, error) = Run("--inspect");
        if (OperatingSystem.IsWindows())
        {
            Assert.Equal(0, code);
            var root = JsonDocument.Parse(output).RootElement;
            foreach (var key in new[] { "computerName", "primaryIpv4", "extraInfo", "fixedVolumes" }) Assert.True(root.TryGetProperty(key, out _), key);
            Assert.Equal("6.16.4", root.GetProperty("collectorVersion").GetString());
        }
        else
        {
            // ComputerReader.Read requires Windows, so the run ends on the redacted failure.
            Assert.Equal((20, "", "local-info-query-failed; details-redacted\n"), (code, output, error));
        }
    }

    [Theory]
    [InlineData("chrome-extension://aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/")]
    [InlineData("chrome-extension://bffdhdiljkdeplggkepckmbehdahmfeo/", "--parent-window=x")]
    [InlineData("--inspect", "--verbose")]
    public void RefusedCallerWritesNothingAndExits20(params string[] args)
    {
        // The cases are an unlisted extension origin, an origin followed by an extra argument, and
        // --inspect with an extra flag. Each must fail with the same exit code and message.
        Assert.Equal((20, "", "local-info-query-failed; details-redacted" + Environment.NewLine), Run(args));
    }
}
