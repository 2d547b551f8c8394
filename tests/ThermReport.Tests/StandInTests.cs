/*
 * Builds a server project from `stubs/` with `dotnet build`, runs the built assembly on a free
 * loopback port and polls until it accepts TCP connections. Each test then points the Core at that
 * server through process-wide environment variables and kills the server in `finally`. `Start`
 * finds the project by walking up from the test binaries, so the test output must sit below the
 * folder holding `stubs/`.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ThermReport.Core.Licensing;
using ThermReport.Core.Moisture;
using Xunit;

namespace ThermReport.Tests;

/// <summary>The Core's licence client and weather download against the stand-ins in stubs/,
/// each built and started here on a free local port.</summary>
public class StandInTests
{
    private static Process Start(string name, out int port)
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", name))) dir = Path.GetDirectoryName(dir)!;
        var outDir = Path.Combine(Path.GetTempPath(), "thermreport-tests-" + name);
        // The build must finish before the built assembly is started.
        Run("build", Path.Combine(dir, "stubs", name, name + ".csproj"), "-o", outDir, "--nologo", "-v", "q").WaitForExit();
        // Binding to port 0 makes the OS pick a free port. The listener is stopped so the server
        // can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        var p = Run(Path.Combine(outDir, name + ".dll"), port.ToString());
        // Tries up to 100 connects, 100 ms apart (about 10 s), and returns as soon as one
        // succeeds.
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return p; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        // Kills the process that never accepted a connection before throwing, so it doesn't
        // outlive the test.
        p.Kill();
        throw new InvalidOperationException(name + " did not start");
    }

    private static Process Run(params string[] args)
    {
        // Standard output is redirected and drained by the empty handler below, so a full output
        // pipe can't stall the child.
        var psi = new ProcessStartInfo("dotnet", args) { UseShellExecute = false, RedirectStandardOutput = true };
        // The test host's MSBuild settings would steer the nested build.
        foreach (var k in psi.Environment.Keys.Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
            psi.Environment.Remove(k);
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        return p;
    }

    [Fact]
    public async Task LicenceServerRefusesAnyKey()
    {
        using var server = Start("LicenceServer", out var port);
        try
        {
            // These variables are process-wide, so every later `Licence` call in this process uses
            // this server.
            Environment.SetEnvironmentVariable("LANVITOR_LICENCE_URL", $"http://127.0.0.1:{port}");
            // The store file is named after the port, so it is separate from the user's store and
            // from runs on other ports.
            Environment.SetEnvironmentVariable("LANVITOR_LICENCE_STORE",
                Path.Combine(Path.GetTempPath(), $"thermreport-tests-licence-{port}.json"));
            var (status, _) = await Licence.Activate("abcd-1234");
            Assert.False(status.Ok);
            // A refused activation leaves no stored key.
            Assert.Null(Licence.Key);
            var (registered, _) = await Licence.Register("A", "a@example.org", "", false, false, true);
            Assert.False(registered);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public async Task WeatherDownloadMakesAWholeYear()
    {
        using var server = Start("WeatherServer", out var port);
        try
        {
            Environment.SetEnvironmentVariable("LANVITOR_WEATHER_URL", $"http://127.0.0.1:{port}/api/temporal/hourly/point");
            // Uses the previous year, which the test expects to come back with all its hours.
            var year = DateTime.Today.Year - 1;
            var folder = Path.Combine(Path.GetTempPath(), "thermreport-tests-weather");
            var path = await WeatherDownload.NasaPowerAsync(-37.81, 144.96, year, folder, "ThermReport.Tests");
            var epw = Epw.Read(path);
            // A whole year is 8784 hours in a leap year and 8760 otherwise.
            Assert.Equal(DateTime.IsLeapYear(year) ? 8784 : 8760, epw.Hours.Count);
            Assert.Equal(-37.81, epw.Lat, 3);
        }
        finally { server.Kill(); }
    }
}
