/*
 * Runs the whole-junction moisture check in the background and stores its result in the document;
 * shows that result beside the 1D screens in a results window; writes the engineering PDF; builds
 * the editor for flanking 1D elements; and takes two-click length measurements for those rows.
 * RunMoistureAsync and ShowMoistureResults share state through _moist (the last result), _moistCts
 * (set while a run is going) and _oneD (the 1D screens). Both RunMoistureAsync and WriteReport
 * need a solved drawing first. StartMeasure must set _measureInto and _measureFor before
 * MeasureClick reads them, and MeasureClick uses _canvas.Pending to tell a first click from a
 * second one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using ThermReport.Core.Engine;
using ThermReport.Core.Report;
using ThermReport.Core.Project;
using ThermReport.Core.Drawing;
using ThermReport.Core.Phpp;
using ThermReport.Core.Moisture;
using ThermReport.Core.Calc;

namespace ThermReport.App
{
    // A thermal-model editor: drawn materials, a coloured heat-flow map, temperatures/fluxes,
    // mm dimensions and ψ in W/m·K.
    public sealed partial class DrawingView : UserControl
    {
        // ---------- whole-junction moisture (hygrothermal) run ----------

        // Runs the 2D whole-section moisture check on a background thread and shows
        // the mould map. The result is saved with the drawing.
        public async Task RunMoistureAsync(bool quick = false)
        {
            // Both a document and a solved result are needed; without either, the method warns and
            // returns before any state changes.
            if (_doc == null || _canvas.Result == null) { Toast("Solve first", true); return; }
            if (!Licensed()) return;
            var doc = _doc; // background work must not read the live document
            var cts = new CancellationTokenSource();
            // A non-null _moistCts means a run is in progress, which ShowMoistureResults checks
            // before it says "still going".
            _moistCts = cts;
            _moistProgress = null;
            // Progress and the stale flag are reset before UpdateSummary, so the summary bar
            // starts this run from a clean state.
            _moistStale = false;
            UpdateSummary();
            var s = doc.MoistureSettings;
            // The plural follows Years: 1 gives "1 year" and 10 gives "10 years". The step warning
            // is added only for steps longer than one hour.
            string msg = !quick
                ? $"Full run started: {s.Years} year{(s.Years == 1 ? "" : "s")} of {s.WeatherName}, {s.StepHours}-hour steps. "
                  + "It runs in the background (progress in the summary bar): keep working on other details; editing this section stops it."
                  + (s.StepHours > 1 ? " " + StepWarning(s.StepHours) : "")
                : "Quick run started in the background (1 year of " + s.WeatherName
                  + ", coarser mesh; progress in the summary bar). Keep working on other details. The full run's time is estimated when it's done.";
            Toast(msg);
            try
            {
                // With StepHours = 3 this gives " · 3-h steps (1 h when humid)"; with 1-hour steps
                // it is empty.
                string stepTag = s.StepHours > 1 ? $" · {s.StepHours}-h steps (1 h when humid)" : "";
                var scope = new MoistureRunScope { view = this, cts = cts, quick = quick, doc = doc, settings = s, stepTag = stepTag };
                // scope.Run does the heavy work on a thread-pool thread; after the await, the
                // lines below set the canvas and controls.
                var result = await Task.Run(scope.Run);
                // A run that finishes after cancellation was asked for takes the cancelled path,
                // so its result never replaces _moist or the mould map.
                if (cts.IsCancellationRequested) throw new OperationCanceledException();
                _moist = result;
                _canvas.MouldMap = result;
                _mould.IsEnabled = true;
                try
                {
                    // Quick and full results go into separate document fields, so a quick result
                    // does not overwrite a stored full one.
                    if (result.Quick)
                        doc.QuickResultText = ResultStore.Save(result);
                    else
                        doc.MoistureResultText = ResultStore.Save(result);
                    // Any failure while storing or saving is swallowed by the catch below, and the
                    // result stays on screen.
                    doc.Save();
                }
                catch { /* the drawing is still usable; the result just isn't saved */ }
                if (result.Quick)
                {
                    // The quick run is screening only: the report still needs the
                    // full run, so say that outright.
                    string doneMsg = $"Quick run done ({result.Summary.SecondsTaken / 60.0:0.0} min): highest mould index "
                           + $"{result.Summary.HighestMould:0.00} (screening). "
                           + $"The full run ({result.FullYears} years) is still needed for the report: "
                           + $"about {result.FullMinutesEstimate:0} min — start it from the Moisture box or the project page and let it run.";
                    // The toast is a warning from index 3 upward: 2.99 shows as a plain note and
                    // 3.00 as a warning.
                    Toast(doneMsg, result.Summary.HighestMould >= 3);
                }
                else
                {
                    // The mould map overlay is switched on only when at least one timber or
                    // insulation face has a result.
                    _mould.IsChecked = result.Summary.Faces.Count > 0;
                    var msS = result.Summary;
                    string done = msS.Faces.Count == 0
                        ? $"Moisture run done ({msS.SecondsTaken / 60.0:0.0} min): no timber or insulation, water contents only (Analyse → Moisture results)"
                        : $"Moisture run done ({msS.SecondsTaken / 60.0:0.0} min): highest mould index {msS.HighestMould:0.00} at {msS.HighestAt}"
                          + (msS.StillRising == null ? "" : " — still rising at the end, see results");
                    // The still-rising note is added only when StillRising is non-null, and the
                    // threshold matches the quick-run toast.
                    Toast(done, msS.HighestMould >= 3);
                }
            }
            catch (OperationCanceledException)
            {
                Toast("Moisture run stopped");
            }
            catch (Exception ex)
            {
                Toast("Moisture run failed: " + ex.Message, true);
            }
            finally
            {
                // The field is cleared only if it still holds this run's source, so a run started
                // meanwhile keeps its own.
                if (_moistCts == cts) _moistCts = null;
                UpdateSummary();
                // Redraws so the new mould map, or the unchanged canvas after a stop or failure,
                // is shown.
                _canvas.InvalidateVisual();
            }
        }

        // Results view of a finished run: a per-face table, the highest-mould
        // scale and the limitations notes.
        private void ShowMoistureResults()
        {
            // With only the 1D screen run, show that instead.
            if (_moist == null && _oneD is { Runs.Count: > 0 } && _moistCts == null)
            {
                // This branch applies only when 1D runs exist, no 2D result exists and no 2D run
                // is going.
                ShowMoistureDialog();
                return;
            }
            var jm = _moist;
            // With no result, the toast says whether a run is still going or none has been
            // started.
            if (jm == null) { Toast(_moistCts != null ? "The moisture run is still going" : "Run the moisture check first (Analyse → Moisture)", true); return; }
            var ms = jm.Summary;
            var panel = new StackPanel { Spacing = 8, Margin = new Thickness(20) };
            // The mould index scale.
            if (ms.Faces.Count > 0)
            {
                // MouldScale returns encoded image bytes for the highest index at 640 by 64, which
                // the Bitmap decodes from a stream.
                panel.Children.Add(new Image
                {
                    Source = new Bitmap(new MemoryStream(ThermReport.Core.Report.Render.MouldScale(ms.HighestMould, 640f, 64f))),
                    MaxWidth = 640,
                    HorizontalAlignment = HorizontalAlignment.Left,
                });
            }
            // The 1D screen of each build-up, alongside the whole-junction run.
            var loi1 = _oneD;
            if (loi1 is { Runs.Count: > 0 })
            {
                // The worst 1D build-up is the baseline the 2D result is compared against below.
                double oneDMax = loi1.Runs.Max(x => x.HighestMould);
                var pan = new StackPanel { Spacing = 2 };
                pan.Children.Add(Para("1D (each build-up on its own) and 2D (the whole junction)", bold: true));
                // Build-ups are listed worst first.
                foreach (var r in loi1.Runs.OrderByDescending(x => x.HighestMould))
                    pan.Children.Add(Para($"1D  {RunName(r)}: mould {r.HighestMould:0.00} at {r.HighestAt}"));
                foreach (var n in loi1.NotRun) pan.Children.Add(Para("1D  not run: " + n, fg: Ui.Muted));
                pan.Children.Add(Para($"2D  the junction{(jm.Quick ? " (quick run)" : "")}: mould {ms.HighestMould:0.00} at {ms.HighestAt}"));
                if (ms.Faces.Count > 0)
                {
                    // For example, with a 2D index of 2.40 and a worst 1D index of 1.90 this reads
                    // "adds 0.50"; with a 2D index of 1.50 it reads "is 0.40 below".
                    pan.Children.Add(Para(ms.HighestMould >= oneDMax
                        ? $"The junction adds {ms.HighestMould - oneDMax:0.00} to the worst build-up."
                        : $"The junction is {oneDMax - ms.HighestMould:0.00} below the worst build-up's 1D result.", true));
                }
                panel.Children.Add(new Border
                {
                    BorderBrush = Ui.Line,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 6),
                    Child = pan,
                });
            }
            if (jm.Quick)
            {
                var full = new Button
                {
                    Content = new TextBlock
                    {
                        Text = $"Start the full run now (≈ {jm.FullMinutesEstimate:0} min, {jm.FullYears} years)",
                    },
                    Background = new SolidColorBrush(Color.Parse("#12324A")),
                    Foreground = Brushes.White,
                };
                // The handler closes this results window first, then awaits a full run on the same
                // view.
                full.Click += async (_, _) =>
                {
                    (TopLevel.GetTopLevel(full) as Avalonia.Controls.Window)?.Close();
                    await RunMoistureAsync(quick: false);
                };
                panel.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Avalonia.Media.Color.FromArgb(40, 0xF0, 0x8A, 0x00)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 6),
                    Child = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Para("Quick run: screening (1 year, coarser mesh). The report shows it as screening until the full run is done.", bold: true),
                            Para($"The full run ({jm.FullYears} years, full mesh) takes about {jm.FullMinutesEstimate:0} minutes on this computer: start it and let it run (the project page can run every detail's at once)."),
                            full,
                        },
                    },
                });
            }
            panel.Children.Add(Para(ms.Faces.Count == 0
                ? "No timber or insulation in the section: water contents only."
                : $"Highest mould index: {ms.HighestMould:0.00} at {ms.HighestAt}", bold: true));
            string rising = ms.StillRising;
            // The colour pair is passed to Ui.C along with the message.
            if (rising != null) panel.Children.Add(Para(rising, fg: new SolidColorBrush(Ui.C("#B35900", "#F0A64A"))));

            // Per-face table.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,2*,1.4*,*,*,*,*"), Margin = new Thickness(0, 6) };
            string[] headers = { "Material", "Worst point", "Class", "Max mould", "RH mean", "RH max", "h > 80 %" };
            // Each face becomes seven strings in header order. The "worst point " prefix is
            // removed, and underscores in the class become spaces.
            var rows = ms.Faces.Select(f => new[]
            {
                f.Layer,
                f.Side.Replace("worst point ", ""),
                f.SensitivityClass.Replace('_', ' '),
                f.MaxMould.ToString("0.00"),
                f.RhMeanLastYear.ToString("P0"),
                f.RhMaxLastYear.ToString("P0"),
                f.HoursOver80LastYear.ToString(),
            }).ToList();
            // Row 0 holds the headers, so the loop runs rows.Count + 1 times and data row r reads
            // rows[r - 1].
            for (int r = 0; r <= rows.Count; r++)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var cells = r == 0 ? headers : rows[r - 1];
                for (int c = 0; c < cells.Length; c++)
                {
                    var tb = Para(cells[c], bold: r == 0);
                    tb.Margin = new Thickness(0, 2, 10, 2);
                    // Only the Max mould column of data rows is coloured. It is parsed back from
                    // the string formatted above, and both steps use the current culture.
                    if (r > 0 && c == 3 && double.TryParse(cells[3], out double mv))
                        tb.Foreground = new SolidColorBrush(Color.Parse(Ui.State(Ui.MouldState(mv)).Item1));
                    Grid.SetRow(tb, r);
                    Grid.SetColumn(tb, c);
                    grid.Children.Add(tb);
                }
            }
            // The table and its note are added only when there are face rows; a header-only grid
            // is dropped.
            if (rows.Count > 0)
            {
                panel.Children.Add(grid);
                panel.Children.Add(Para("RH figures are for the last year of the run, at each material's worst point.", fg: Ui.Muted));
            }

            // Balance.
            var water = ms.WaterStartOfYear.Take(1).Concat(ms.WaterEndOfYear).Select(x => x.ToString("0.000")).ToList();
            // The list is the first start-of-year value followed by every end-of-year value: a
            // start of 1.200 and ends of 1.150 and 1.140 give "1.200 → 1.150 → 1.140".
            panel.Children.Add(Para("Water in the section (kg per m run), start and end of each year: " + string.Join(" → ", water)));

            panel.Children.Add(Para("Set-up", bold: true));
            // The year count comes from the number of end-of-year water values, not from the
            // settings.
            panel.Children.Add(Para($"Weather: {ms.Weather}{(ms.WeatherHasRain ? "" : " (no rainfall in the file)")}; wall faces {ms.Azimuth:0}° from north; driving rain {ms.AnnualDrivingRain:0.#} kg/m² a year. {ms.WaterEndOfYear.Count} year{(ms.WaterEndOfYear.Count == 1 ? "" : "s")}, {jm.Nodes:N0} points."));
            panel.Children.Add(Para("Indoor: " + ms.Indoor + "."));
            panel.Children.Add(Para("Materials: " + string.Join("; ", ms.BuildUp) + "."));
            foreach (var n in ms.Notes) panel.Children.Add(Para("Note: " + n, fg: Ui.Muted));
            panel.Children.Add(Para("Mould index (VTT, ASHRAE 160 Add. e): 0 none, 1 some growth under a microscope, 3 visible growth, 6 heavy growth. The NCC verification (F8V1/H4V5) looks for a mould index of 3 or less. Every result must be checked by a competent professional.", fg: Ui.Muted));
            var showMap = new Button { Content = new TextBlock { Text = "Show the mould map" } };
            // Only turns the mould map toggle on; the results window stays open.
            showMap.Click += (_, _) => _mould.IsChecked = true;
            panel.Children.Add(showMap);

            var wind = new Window { Title = "Moisture results (2D, whole junction)", Width = 900, Height = 640 };
            wind.Content = new ScrollViewer { Content = panel };
            // Opened non-modally, owned by Host.
            wind.Show(Host);
        }

        // -------- the PDF engineering report --------

        // Writes the engineering PDF for the current solution, with the moisture
        // results when moisture is switched on.
        public void WriteReport(string path)
        {
            // Throws rather than showing a toast, so the caller deals with an unsolved drawing.
            if (_doc == null || _canvas.Result == null)
                throw new InvalidOperationException("Solve first: the report shows the current solution.");
            var toAsm = ThermReport.Core.Project.UserPrefs.Load();
            // Moisture settings go in only when moisture is on and there is a 2D or 1D result.
            // CalculatedBy is "Author, Organisation" when both are set, and otherwise whichever
            // one is non-empty.
            var info = new EngineReportInfo
            {
                Title = _doc.ReportInfo.Title,
                Project = _doc.ReportInfo.Project,
                OneD = _doc.ReportInfo.Flanks,
                Moisture = MoistOn ? _moist : null,
                MoistureSettings = !MoistOn || (_moist == null && _oneD == null) ? null : _doc.MoistureSettings,
                Surface = _surface,
                OneDMoisture = MoistOn ? _oneD : null,
                CalculatedBy = toAsm.Organisation.Length > 0 && toAsm.Author.Length > 0 ? toAsm.Author + ", " + toAsm.Organisation : toAsm.Author + toAsm.Organisation, // who signs the report
            };
            var doc = _doc;
            // A solve under the report's mould conditions, then the normal solve again.
            var mouldResult = doc.Solve(1.0, PdfReport.MouldBc);
            doc.Solve(1.0, null);
            PhppProject toPh = PhppSource?.Invoke();
            ClimateLimits climate = null;
            // PhppLimitSource is filled only for a .junct file that has an fRsi limit.
            if (toPh != null)
                climate = new ClimateLimits
                {
                    PhppLimit = toPh.Climate.FrsiLimit,
                    Zone = toPh.Climate.Zone,
                    FtFsBc = toPh.Climate.FtFsBc,
                    PhppLimitSource = toPh.File.EndsWith(".junct", StringComparison.OrdinalIgnoreCase) && toPh.Climate.FrsiLimit.HasValue
                        ? toPh.Climate.ClimateDataSet
                        : null,
                };
            // The default is used when there is no PHPP, or when the PHPP gives neither a limit
            // nor a zone.
            if (climate == null || (climate.PhppLimit == null && climate.Zone == null))
            {
                // No limit or zone from the PHPP: use the standard steady-state default so the report isn't blank.
                var (frsi, source) = FrsiPhpp.Steady(0.35, 2, 0, -1, 0.8);
                climate = new ClimateLimits { PhppLimit = frsi.Limit, PhppLimitSource = source };
            }
            // editPath is the PHPP file path, or null for a .junct file or when no PHPP is open.
            string editPath = toPh is not null && !toPh.File.EndsWith(".junct", StringComparison.OrdinalIgnoreCase) ? toPh.File : null;
            PdfReport.WriteDrawn(doc, _canvas.Result, mouldResult, info, path, climate,
                null, toAsm.Author, toAsm.Organisation, null, editPath);
        }

        /// <summary>
        /// Returns the editor panel together with a collector that reads the rows back when the
        /// caller calls it.
        /// </summary>
        private (StackPanel grid, Func<List<FlankElement>> collect) OneDEditor(DrawingDoc doc)
        {
            var rows = new List<(ComboBox pick, TextBox name, TextBox u, TextBox len, string[] amap)>();
            var grid = new StackPanel { Spacing = 4 };
            var phpp = PhppSource?.Invoke();
            // Any assembly with a U to show can be picked from, the ones used in Areas first.
            var asms = (phpp?.Assemblies.Where(a => a.U is > 0).OrderByDescending(a => a.UsedInAreas).ThenBy(a => a.Number) ?? Enumerable.Empty<PhppAssembly>()).ToList();
            string AsmLabel(PhppAssembly a) => $"{a.Id} {a.Name} — U {a.U:0.###}" + (a.UsedInAreas ? "" : " (not used in Areas)");
            // picks[0] is always Custom, so picks[k + 1] labels asms[k].
            var picks = new List<string> { phpp == null ? "Custom (no PHPP open)" : "Custom" };
            picks.AddRange(asms.Select(AsmLabel));
            grid.Children.Add(new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Text = "Flanking 1D elements, taken off L2D for ψ = L2D − Σ U·l (leave blank for L2D only). "
                       + (phpp == null ? "Open the PHPP in the main window to pick its assemblies; until then, enter them as Custom. " : "Pick a PHPP assembly (its U comes from the PHPP, refreshed each time), or Custom. ")
                       + "Length = the length of that element in the model, in mm, measured as your PHPP measures it." });
            grid.Children.Add(new Border
            {
                Background = new SolidColorBrush(Avalonia.Media.Color.FromArgb(30, 0x0E, 0x8C, 0x7F)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 6),
                Child = new TextBlock
                {
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    FontSize = 12,
                    Text = "Drawing a 1D line, one per flanking element (wall, floor, roof …):\n"
                           + "1  Pick the element (PHPP assembly or Custom) in a row.\n"
                           + "2  Measure: click where the element starts at the cut edge, then where it ends at the junction (snaps help) — on the INSIDE face for ψ internal (the usual case: PHPP Areas on internal dimensions), on the outside face to the outer corner for external dimensions.\n"
                           + "    or: turn on Boundaries, select that element's faces (Shift+click runs to the next), then = selected faces.\n"
                           + "3  Save. The line shows on the drawing and in the report, labelled \"1D name (length)\", and ψ updates.",
                },
            });
            var inv = CultureInfo.InvariantCulture;
            // The rows' own handlers: pick, measure, faces, the element's drawing, and reading them back.
            var dialog = new FlankRowsDialog { asms = asms, phpp = phpp, view = this, picks = picks, rows = rows, inv0 = inv, grid = grid };
            var addBtn = new Button { Content = new TextBlock { Text = "+ Row" } };
            addBtn.Click += dialog.OnAdd;
            grid.Children.Add(addBtn);
            // Shows at least three rows, saved flanks first: one saved flank gives one filled row
            // and two blank ones, while five saved give five.
            for (int i = 0; i < Math.Max(3, doc.ReportInfo.Flanks.Count); i++) dialog.AddRow(i < doc.ReportInfo.Flanks.Count ? doc.ReportInfo.Flanks[i] : null);
            // Collect is handed back without being called, so it reads whatever is in the rows
            // when the caller calls it.
            return (grid, dialog.Collect);
        }

        // Editing-aid: enter the two ends of a 1D element's measured dimension line,
        // as two clicks on the drawing (snapped), or typed as "x,y". The result's length
        // fills that row's mm.
        private void StartMeasure(TextBox into, string name)
        {
            if (_doc == null) return;
            // MeasureClick writes the measured length into this box.
            _measureInto = into;
            // A blank name falls back to "1D element" in the prompts.
            _measureFor = string.IsNullOrWhiteSpace(name) ? "1D element" : name.Trim();
            StartTool("measure1d");
            ((Avalonia.Controls.WindowBase)Host)?.Activate();
            Toast("Measure " + _measureFor + ": click its two ends on the drawing (snaps apply), or type them as x,y");
        }

        // In measure mode the first click / typed point starts the line; the second
        // finishes it.
        private void MeasureClick(Vec p)
        {
            // The first point is kept in Pending and the method returns; the next call measures
            // from Pending[0].
            if (_canvas.Pending.Count == 0) { _canvas.Pending.Add(p); Prompt(); _canvas.InvalidateVisual(); return; }
            // For example, points (0,0) and (300,400) give a length of 500.
            var len = Vec.Dist(_canvas.Pending[0], p);
            _measureFrom = _canvas.Pending[0];
            var into = _measureInto;
            var forName = _measureFor;
            // Cleared so that later clicks cannot write into this box again.
            _measureInto = null;
            CancelTool();
            // With no target box, the tool still ends but nothing is written.
            if (into == null) return;
            // Invariant formatting always uses a decimal point, so 1234.5 stays "1234.5".
            into.Text = len.ToString("0.#", CultureInfo.InvariantCulture);
            // Stores the line's endpoints as {x1, y1, x2, y2} on the box, so they can be drawn as
            // that element's dimension line.
            into.Tag = new List<double[]> { new[] { _measureFrom.X, _measureFrom.Y, p.X, p.Y } }; // the measured dimension line
            Toast(forName + ": length " + len.ToString("0.#") + " mm measured · Save in the 1D elements window to keep it");
        }
    }
}
