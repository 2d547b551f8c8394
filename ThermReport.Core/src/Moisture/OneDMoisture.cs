using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ThermReport.Core.Drawing;
using ThermReport.Core.Phpp;
using ThermReport.Core.Report;

namespace ThermReport.Core.Moisture;

// ===================================================================
//  1DMOIST: batch 1D moisture runs
// ===================================================================
//  The 1D moisture runs for the drawing's flank elements: a flank with a PHPP assembly gets the
//  insulated-bay run and — for a two-path assembly — the stud/rafter path run, each assembly once;
//  a flank cut from the drawing gets one run per distinct cut. Everything else is listed as not run.
//
// Jobs run in parallel (each 1D run touches no global state).
public sealed class OneDMoistureSet
{
    public List<MoistureResult> Runs { get; set; } = new();
    public List<string> NotRun { get; set; } = new();
    public double Seconds { get; set; }
}

public static class OneDMoisture
{
    // The batch's jobs (each a labelled closure building one MoistureResult) and the combined
    // skip report, without running a thing.
    public static (List<(string Label, Func<string, Action<string>, MoistureResult> Run)> Jobs,
                   List<string> NotRun) Plan(
        DrawingDoc doc, PhppProject p, MoistureSettings s)
    {
        var jobs = new List<(string, Func<string, Action<string>, MoistureResult>)>();
        var notRun = new List<string>();
        var ids = new HashSet<string>();

        foreach (var f in doc.ReportInfo.Flanks)
        {
            // Each PHPP assembly is run once, even if several flanks reference it. The first
            // flank's name labels the run.
            if (f.PhppId is { } fid)
            {
                var asm = p?.Assemblies.FirstOrDefault(a => a.Id == fid);
                if (asm == null) { notRun.Add($"{f.Name}: PHPP assembly {fid} isn't in the open PHPP"); continue; }
                if (asm.Layers.Count == 0) { notRun.Add($"{f.Name}: PHPP assembly {fid} has no layers"); continue; }
                if (MoistureRun.IsGroundContact(asm)) { notRun.Add($"{f.Name}: ground contact (not part of the NCC moisture check)"); continue; }
                // The id set is shared with cuts, so the "phpp:" and "cut:" prefixes keep the two
                // keyspaces apart.
                if (ids.Add("phpp:" + fid))
                {
                    jobs.Add((f.Name + " (insulated bay)", (cache, prog) =>
                        MoistureRun.Run(asm, false, s, p, cache, prog)));
                    if (MoistureRun.HasMixedLayer(asm)) jobs.Add((f.Name + " (stud/rafter path)", (cache, prog) =>
                        MoistureRun.Run(asm, true, s, p, cache, prog)));
                }
            }
            else if (f.Source == "cut" && f.Segs is { Count: > 0 } segs)
            {
                // Only the first segment of a cut flank is used for the cut.
                var cut = OneDFromDrawing.Cut(doc, segs[0], out string cutErr, true);
                if (cut == null) { notRun.Add($"{f.Name}: {cutErr}"); continue; }
                // the same cut on several flanks is run once
                if (!ids.Add("cut:" + cut.Summary)) continue;
                string name = f.Name;
                jobs.Add((name + " (from the drawing: " + cut.Summary + ")", (cache, prog) =>
                    MoistureRun.RunCut(name, cut, s, p?.Ventilation, cache, prog)));
            }
            else
                notRun.Add(f.Source == "drawing"
                    ? f.Name + ": drawn on its own (a 2D element): run its drawing's own moisture check"
                    : f.Name + ": U only (library or typed) — pick its PHPP assembly or \"From this drawing\" for a 1D moisture run");
        }
        return (jobs, notRun);
    }

    // Plan and run every 1D build-up: all jobs in parallel (independent 1D runs).
    public static OneDMoistureSet Run(
        DrawingDoc doc, PhppProject p, MoistureSettings s, string cacheDir, Action<string> progress = null, CancellationToken cancel = default)
    {
        var (jobs, notRun) = Plan(doc, p, s);
        return Run(jobs, notRun, cacheDir, progress, cancel);
    }

    // Launch already-planned jobs; a failed job is added to the skip list.
    public static OneDMoistureSet Run(
        List<(string Label, Func<string, Action<string>, MoistureResult> Run)> jobs,
        List<string> notRun, string cacheDir, Action<string> progress = null, CancellationToken cancel = default)
    {
        var sw = Stopwatch.StartNew();
        // The copy keeps the caller's list unchanged while worker threads append to it under the
        // lock.
        notRun = notRun.ToList(); // defensive copy

        var runs = new MoistureResult[jobs.Count];
        int done = 0;
        // Parallelism is capped at half the cores, and never goes below 1 on a single-core
        // machine.
        Parallel.For(0, jobs.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2), CancellationToken = cancel }, i =>
        {
            // The per-job progress callback is passed as null; progress is reported only here,
            // once per finished job.
            try { runs[i] = jobs[i].Run(cacheDir, null); }
            catch (Exception e) when (e is not OperationCanceledException) { lock (notRun) notRun.Add($"{jobs[i].Label}: {e.Message}"); }
            progress?.Invoke($"1D: {Interlocked.Increment(ref done)} of {jobs.Count} build-ups done");
        });
        return new OneDMoistureSet
        {
            Runs = runs.Where(r => r != null).Cast<MoistureResult>().ToList(),
            NotRun = notRun,
            Seconds = sw.Elapsed.TotalSeconds,
        };
    }
}
