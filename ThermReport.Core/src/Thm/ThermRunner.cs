using System.Diagnostics;

namespace ThermReport.Core.Thm;

/// <summary>
/// Optional auto-solve: has the locally installed THERM 7.8 read a .thmx, solve it and save the solved .thm.
/// Windows only.
/// </summary>
public static class ThermRunner
{
    /// <summary>The command-line password THERM expects.</summary>
    private const string Password = "thmCLA";

    /// <summary>A THERM folder set by LANVITOR_THERM_DIR (THERM7.exe, Sim and therm7.8.ini in it) replaces the
    /// installed paths, on any system; unset, the fixed Windows paths below are used.</summary>
    static string? Dir => Environment.GetEnvironmentVariable("LANVITOR_THERM_DIR");

    public static string? Exe => (Dir != null ? new[] { Path.Combine(Dir, "THERM7.exe") }
                                  : new[] { "C:\\Program Files (x86)\\lbnl\\THERM7.8\\THERM7.exe",
                                            "C:\\Program Files\\lbnl\\THERM7.8\\THERM7.exe" }).FirstOrDefault(File.Exists);
    public static string SimDir => Dir != null ? Path.Combine(Dir, "Sim") : "C:\\Users\\Public\\LBNL\\THERM7.8\\Sim";
    public static string Ini => Dir != null ? Path.Combine(Dir, "therm7.8.ini") : "C:\\Users\\Public\\LBNL\\Settings\\therm7.8.ini";

    public static bool Available => (OperatingSystem.IsWindows() || Dir != null) && Exe != null && Directory.Exists(SimDir) && File.Exists(Ini);

    /// <summary>THERM.exe with the args; the GUI solve can take a few minutes.</summary>
    /// <remarks>A THERM error box blocks the solve until someone clicks it, so we wait with a limit and,
    /// if it goes over, kill our own process.</remarks>
    private static async Task Run(string args, TimeSpan limit, CancellationToken cancel)
    {
        // UseShellExecute must stay false for CreateNoWindow to take effect; the working directory
        // is the Sim dir because every path passed in the args points there.
        var psi = new ProcessStartInfo(Exe!, args) { WorkingDirectory = SimDir, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("THERM didn't start");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The linked source ends the wait either on the caller's cancel or after the limit; the
        // message below tells the two apart by checking the caller's token.
        cts.CancelAfter(limit);
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            // Kill can throw if THERM exited between the timeout and this call; the timeout is
            // still reported.
            try { p.Kill(); } catch { /* already gone */ }
            throw new TimeoutException(cancel.IsCancellationRequested
                ? "stopped"
                : $"THERM didn't finish within {limit.TotalMinutes:0.#} min (an error box may have been left: the THERM process was closed)");
        }
    }

    /// <summary>
    /// Copies the .thmx and the THERM ini into the Sim dir, has THERM read it into a .thm, solve and save it,
    /// and copies the solved .thm to <paramref name="solvedThmPath"/>. The ini location and the password are
    /// passed with -ini and -pw.
    /// </summary>
    public static async Task<string> SolveAsync(string thmxPath, string solvedThmPath,
                                                TimeSpan? limit = null, CancellationToken cancel = default)
    {
        if (!Available) throw new InvalidOperationException("THERM 7.8 isn't installed here (Windows only).");
        var lim = limit ?? TimeSpan.FromMinutes(5);
        // A six-hex-digit random stem keeps parallel solves from sharing files in the common Sim
        // dir, and lets cleanup match only this run's files with stem + "*".
        string stem = "jx" + Guid.NewGuid().ToString("N")[..6];
        string ini = Path.Combine(SimDir, stem + ".ini"), x = Path.Combine(SimDir, stem + ".thmx"), t = Path.Combine(SimDir, stem + ".thm");
        // THERM gets its own copy of the ini, so the installed settings file is never written by a
        // run.
        File.Copy(Ini, ini, true);
        File.Copy(thmxPath, x, true);
        try
        {
            // step 1: THERM reads the XML and writes it as a .thm
            await Run($"-pw {Password} -ini {ini} -thmx {x} -exit", TimeSpan.FromSeconds(60), cancel);
            if (!File.Exists(t)) throw new InvalidOperationException("THERM didn't read the XML (no .thm written)");
            // The size right after reading is the baseline: a solved save is only recognised by
            // the .thm growing, so an equal or smaller file means no results were written.
            long before = new FileInfo(t).Length;

            // step 2: open this .thm, SOLVE and save: -thm -calc -exit
            await Run($"-pw {Password} -ini {ini} -thm {t} -calc -exit", lim, cancel);
            long after = new FileInfo(t).Length;
            if (after <= before) throw new InvalidOperationException("THERM didn't save a solution (check the model in THERM)");

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(solvedThmPath))!);
            File.Copy(t, solvedThmPath, true);

            // step 3 (extra): the SOLVED XML (Results) next to the .thm — only if it works (a timeout is tolerated)
            string sx = Path.Combine(SimDir, stem + "s.thmx");
            try
            {
                // Only a timeout or a file still held by THERM is swallowed here; a cancel by the
                // caller also surfaces as TimeoutException and is swallowed too, so the solved .thm
                // already copied is still returned.
                await Run($"-pw {Password} -ini {ini} -thm {t} -writexml {sx} -exit", TimeSpan.FromSeconds(60), cancel);
                // THERM may write the results into the new file or back into the input .thmx, so
                // both are checked for a Results element, the new one first.
                string? good = new[] { sx, x }.FirstOrDefault(f => File.Exists(f) && File.ReadAllText(f).Contains("<Results>"));
                if (good != null) File.Copy(good, Path.ChangeExtension(solvedThmPath, ".solved.thmx"), true);
            }
            catch (TimeoutException) { }
            catch (IOException) { }
            // Integer division: a 1536-byte file reports 1 KB.
            return $"THERM solved it ({after / 1024} KB)";
        }
        finally
        {
            // sometimes THERM keeps the files a little while after exit; clean what we can over up to ten tries
            for (int i = 0; i < 10; i++)
            {
                // Up to ten passes with 300 ms pauses, about 3 s at most; files still locked after
                // that stay in the Sim dir.
                var left = Directory.GetFiles(SimDir, stem + "*");
                if (left.Length == 0) break;
                foreach (var f in left) { try { File.Delete(f); } catch { /* in use: the next attempt */ } }
                if (Directory.GetFiles(SimDir, stem + "*").Length > 0) Thread.Sleep(300);
            }
        }
    }
}
