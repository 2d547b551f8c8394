using Avalonia;
using Avalonia.Headless;

namespace ThermReport.App.Tests;

/// <summary>The program's own App on Avalonia's headless platform, rendered with Skia, one
/// session for the whole test run (Avalonia allows one application per process).</summary>
public static class Headless
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    static readonly Lazy<HeadlessUnitTestSession> Session = new(() =>
    {
        // The user's own settings, licence and caches stay untouched: all of them go to a scratch
        // folder, and the licence server is one that isn't there.
        var home = Directory.CreateTempSubdirectory("thermreport-app-tests").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        Environment.SetEnvironmentVariable("LANVITOR_LICENCE_STORE", Path.Combine(home, "licence.json"));
        Environment.SetEnvironmentVariable("LANVITOR_LICENCE_URL", "http://127.0.0.1:9");
        return HeadlessUnitTestSession.StartNew(typeof(Headless));
    });

    /// <summary>Runs <paramref name="body"/> on the UI thread of the shared session, to its end.</summary>
    public static Task Run(Func<Task> body) =>
        Session.Value.Dispatch(async () => { await body(); return 0; }, CancellationToken.None);
}
