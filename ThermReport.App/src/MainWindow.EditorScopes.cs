/*
 * Holds the small state objects a detail editor builds, whose fields capture the window, the
 * edited data and the controls, and whose methods are the handlers wired to those controls. Each
 * handler writes the edited value into the project, report or moisture settings objects, calls
 * owner.Save and mostly shows a toast. Selection handlers return early while owner._loading is
 * set, so filling controls during a build writes nothing back. ThermScope links and unlinks THERM
 * folders and rebuilds the editor. MoistureScope and AssemblyScope edit the shared
 * MoistureSettings through per-row membrane, joint and class scopes. OneDScope redraws its 1D rows
 * after each add, remove or suggestion.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    /// <summary>A detail's THERM link and reference images, as its editor shows them.</summary>
    private sealed partial class ThermScope
    {
        public MainWindow owner = null!;
        public ThermReport.Core.Project.TbGroup tb = null!;
        public ThermReport.Core.Project.DetailSetup setup = null!;
        public ThermReport.Core.Report.Detail d = null!;
        /// <summary>Draws the detail's image list again.</summary>
        public Action refreshImages = null!;

        internal async void UnlinkThermFiles()
        {
            if (!await owner.Confirm("Unlink THERM files",
                $"Unlink the THERM files from {tb.Name}? The files themselves aren't touched; this detail's THERM " +
                "sides (and their 1D elements) are removed.", "Send")) return;
            // The folder link and the sides read from it are cleared together and saved, then the
            // editor is built again so the removed side panels disappear.
            setup.Folder = "";
            d.Sides.Clear();
            owner.Save();
            owner.Toast($"Unlinked the THERM files from {tb.Name}");
            owner.BuildEditor(setup, tb);
        }

        internal async void BrowseThermFiles()
        {
            var picked = await owner.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = $"THERM files for {tb.Name} (2D, Mould, Ground — pick one or more)",
                AllowMultiple = true,
                FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("THERM 7 model") { Patterns = new[] { "*.thm", "*.THM" } } },
            });
            // Picked items with no local path are dropped by OfType, and a cancelled picker yields
            // an empty list, so both end at the count check below.
            var files = picked.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
            if (files.Count == 0) return;
            // Folder paths are compared case-insensitively, so two files from one folder spelled
            // in different cases count as one folder. Only that folder is passed on; the
            // individual file choices are not.
            var folders = files.Select(p => Path.GetDirectoryName(p)!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (folders.Count > 1)
            {
                owner.Toast("Pick THERM files from one folder (a detail's 2D, Mould and Ground files sit together)", true);
                return;
            }
            // Any exception from linking, applying the PHPP data or saving becomes an error toast,
            // and the return skips the rebuild so the editor keeps its previous state.
            try
            {
                owner.SetFolder(setup, folders[0], tb);
                owner.ApplyPhpp(d, tb);
                owner.Save();
                owner.Toast($"Linked {tb.Name} to {Path.GetFileName(folders[0])}: {d.Sides.Count} side(s) found");
            }
            catch (Exception ex) { owner.Toast("Couldn't read those THERM files: " + ex.Message, true); return; }
            owner.BuildEditor(setup, tb);
        }

        internal async void PasteImage()
        {
            // The image list is redrawn only when the paste reports success.
            if (await owner.PasteImageAsync(d)) refreshImages();
        }
    }

    /// <summary>
    /// Pairs a ThermScope with one reference image so its remove button knows which image to take
    /// out of the detail.
    /// </summary>
    private sealed class ImageScope
    {
        public ThermScope scope;
        public ThermReport.Core.Report.ReferenceImage r;
        internal void RemoveImage(object? a, RoutedEventArgs b)
        {
            // The image is removed by reference; its title is still read afterwards for the toast.
            this.scope.d.ReferenceImages.Remove(this.r);
            this.scope.owner.Save();
            this.scope.refreshImages();
            this.scope.owner.Toast("Removed image “" + this.r.Title + "”");
        }
    }

    private sealed class ImageTitleScope
    {
        public ImageScope image;
        public TextBox t;
        /// <summary>
        /// Runs on lost focus and saves even when the title is unchanged; null text is stored as an
        /// empty title.
        /// </summary>
        internal void SaveTitle(object? a, FocusChangedEventArgs b)
        {
            this.image.r.Title = this.t.Text ?? "";
            this.image.scope.owner.Save();
        }
    }

    /// <summary>
    /// dirs and fdVal are indexed by the same SelectedIndex as the orient and fd boxes, so their
    /// order must match those boxes' items.
    /// </summary>
    private sealed class MoistureScope
    {
        public MainWindow owner;
        public ThermReport.Core.Project.DetailSetup setup;
        public CheckBox include;
        public TextBox bedrooms;
        public ThermReport.Core.Moisture.MoistureSettings ms;
        public TextBox bandMin;
        public TextBox bandMax;
        public ComboBox indoor;
        public StackPanel band;
        public ComboBox orient;
        public string[] dirs;
        public ComboBox exposure;
        public ComboBox fd;
        public double[] fdVal;
        public TextBox height;
        public ComboBox init;
        /// <summary>
        /// This flag lives on the detail's setup, while the other handlers here change the shared
        /// moisture settings reported as applying to all details.
        /// </summary>
        internal void IncludeChanged(object? a, RoutedEventArgs b)
        {
            if (this.owner._loading) return;
            this.setup.IncludeMoisture = this.include.IsChecked == true;
            this.owner.Save();
            this.owner.Toast(this.setup.IncludeMoisture ? "Moisture check on for this detail" : "Moisture check off for this detail");
        }
        internal void Changed(string what)
        {
            this.owner.Save();
            this.owner.Toast("Moisture: " + what + " (all details)");
        }
        internal void BedroomsLostFocus(object? a, FocusChangedEventArgs b)
        {
            int n;
            // Only a positive whole number different from the stored count is taken; other text is
            // ignored and left in the box as typed.
            if (int.TryParse(this.bedrooms.Text, out n) && n > 0 && n != this.ms.Bedrooms)
            {
                this.ms.Bedrooms = n;
                this.Changed($"{n} bedrooms");
            }
        }
        /// <summary>
        /// Commits only when both boxes parse and min is strictly below max. Typing 18 then 16
        /// stores nothing, while 16 then 20 stores the band once either box loses focus. An
        /// unchanged band is neither saved nor toasted.
        /// </summary>
        internal void ApplyBand()
        {
            double a, b;
            double? x = MainWindow.ParseD(this.bandMin.Text);
            if (x.HasValue)
            {
                a = x.GetValueOrDefault();
                x = MainWindow.ParseD(this.bandMax.Text);
                if (x.HasValue)
                {
                    b = x.GetValueOrDefault();
                    if (a < b)
                    {
                        if (a != this.ms.IndoorMinC || b != this.ms.IndoorMaxC)
                        {
                            this.ms.IndoorMinC = a;
                            this.ms.IndoorMaxC = b;
                            this.Changed($"under-heated band {a:0.#}–{b:0.#} °C");
                        }
                    }
                }
            }
        }
        internal void BandMinLostFocus(object? a, FocusChangedEventArgs b)
        {
            this.ApplyBand();
        }
        internal void BandMaxLostFocus(object? a, FocusChangedEventArgs b)
        {
            this.ApplyBand();
        }
        internal void IndoorChanged(object? a, SelectionChangedEventArgs b)
        {
            if (this.owner._loading) return;
            // Index 1 is "phpp", 2 is "custom", and anything else, including 0, becomes "ncc".
            this.ms.IndoorTemp = this.indoor.SelectedIndex switch { 1 => "phpp", 2 => "custom", _ => "ncc" };
            // Switching to custom while the band still holds 21.1–23.9 replaces it with 16–20 and
            // updates both text boxes to match; the 1e-9 tolerance keeps the double comparison
            // from failing on rounding.
            if (this.ms.IndoorTemp == "custom" && Math.Abs(this.ms.IndoorMinC - 21.1) < 1e-9 && Math.Abs(this.ms.IndoorMaxC - 23.9) < 1e-9)
            {
                this.ms.IndoorMinC = 16; this.ms.IndoorMaxC = 20;
                this.bandMin.Text = "16"; this.bandMax.Text = "20";
            }
            // The band inputs are shown only for the custom choice.
            this.band.IsVisible = this.ms.IndoorTemp == "custom";
            var what = this.ms.IndoorTemp switch
            {
                "ncc" => "DA07",
                "phpp" => "from the PHPP",
                _ => $"under-heated, {this.ms.IndoorMinC:0.#}–{this.ms.IndoorMaxC:0.#} °C",
            };
            this.Changed("indoor temperature " + what);
        }
        internal void OrientationChanged(object? a, SelectionChangedEventArgs b)
        {
            if (this.owner._loading || this.orient.SelectedIndex < 0) return;
            // Index 0 clears the azimuth; index k gives (k-1)×45°, so index 3 stores 90.
            this.ms.Azimuth = this.orient.SelectedIndex == 0 ? null : (this.orient.SelectedIndex - 1) * 45.0;
            this.Changed("wall faces " + this.dirs[this.orient.SelectedIndex]);
        }
        internal void ExposureChanged(object? a, SelectionChangedEventArgs b)
        {
            // Only a string item is accepted; any other selection returns without a change.
            if (this.owner._loading || this.exposure.SelectedItem is not string s) return;
            this.ms.Exposure = s;
            this.Changed(s + " exposure");
        }
        internal void FdChanged(object? a, SelectionChangedEventArgs b)
        {
            if (this.owner._loading || this.fd.SelectedIndex < 0) return;
            this.ms.Fd = this.fdVal[this.fd.SelectedIndex];
            this.Changed($"rain deposition F_D {this.ms.Fd}");
        }
        internal void HeightLostFocus(object? a, FocusChangedEventArgs b)
        {
            // Only a parsed, positive height that differs from the stored one is saved.
            if (MainWindow.ParseD(this.height.Text) is { } v && v > 0 && v != this.ms.HeightM)
            {
                this.ms.HeightM = v;
                this.Changed($"building height {v} m");
            }
        }
        internal void InitialChanged(object? a, SelectionChangedEventArgs b)
        {
            if (this.owner._loading || this.init.SelectedIndex < 0) return;
            // Index 2 marks existing materials and leaves InitialFactor as it was; index 1 sets a
            // factor of 1 and index 0 a factor of 2.
            this.ms.Existing = this.init.SelectedIndex == 2;
            if (!this.ms.Existing) this.ms.InitialFactor = this.init.SelectedIndex == 1 ? 1 : 2;
            this.Changed(this.ms.Existing ? "start moisture: existing, in-service materials (a settling year first)" : $"start moisture {this.ms.InitialFactor} × EMC80");
        }
    }

    /// <summary>
    /// Shared by the membrane, joint and class rows of one assembly; each row edits spec and
    /// reports through Changed.
    /// </summary>
    private sealed class AssemblyScope
    {
        public ThermReport.Core.Moisture.MoistureSettings ms;
        public MainWindow owner;
        public ThermReport.Core.Phpp.PhppAssembly asm;
        public ThermReport.Core.Moisture.AssemblySpec spec;
        internal void Changed(string what)
        {
            // The spec is written back under the assembly's id on every change, which also adds it
            // to the dictionary on its first edit.
            this.ms.Assemblies[this.asm.Id] = this.spec;
            this.owner.Save();
            this.owner.Toast(this.asm.Id + ": " + what + " (the moisture run will be redone)");
        }
        internal Control MembraneRow(int pos, string where)
        {
            var m = new MembraneScope { assembly = this, pos = pos, where = where };
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(18, 0, 0, 0) };
            // A missing membrane at pos becomes "", and a key not in MembraneKeys falls back to
            // index 0; MembraneKeys and MembraneNames are read with the same index.
            int si = Array.IndexOf(MainWindow.MembraneKeys, this.spec.MembraneAt(pos) ?? "");
            if (si < 0) si = 0;
            m.cb = new ComboBox { Width = 260, ItemsSource = MainWindow.MembraneNames, SelectedIndex = si };
            // The handler is attached after SelectedIndex is set, so building the row doesn't fire
            // it.
            m.cb.SelectionChanged += m.MembraneChanged;
            row.Children.Add(new TextBlock { Text = where, Width = 120, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray });
            row.Children.Add(m.cb);
            return row;
        }
        internal Control JointRow(int pos)
        {
            var js = new JointScope { assembly = this, pos = pos };
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(138, 0, 0, 0) };
            var j = this.spec.JointAt(pos);
            js.cb = new ComboBox { Width = 230, ItemsSource = MainWindow.JointNames,
                SelectedIndex = Math.Max(0, Array.IndexOf(MainWindow.JointKeys, j.Kind)) };
            js.val = new TextBox
            {
                Width = 60,
                Text = j.Kind == "glued" ? j.AdhesiveSd.ToString(System.Globalization.CultureInfo.InvariantCulture)
                     : j.AirMm.ToString(System.Globalization.CultureInfo.InvariantCulture),
                IsVisible = j.Kind is "glued" or "layered_air" or "ventilated",
            };
            // The unit label is visible exactly when the value box is, that is only for glued,
            // layered_air and ventilated joints.
            js.unit = new TextBlock { Text = j.Kind == "glued" ? "m sd" : "mm air", VerticalAlignment = VerticalAlignment.Center,
                IsVisible = js.val.IsVisible };
            js.cb.SelectionChanged += js.KindChanged;
            js.val.LostFocus += js.ValueLostFocus;
            row.Children.AddRange(new Control[] { js.cb, js.val, js.unit });
            return row;
        }
    }

    private sealed class MembraneScope
    {
        public ComboBox cb;
        public int pos;
        public string where;
        public AssemblyScope assembly;
        internal void MembraneChanged(object? a, SelectionChangedEventArgs b)
        {
            if (this.assembly.owner._loading || this.cb.SelectedIndex < 0) return;
            // Picking entry 0 removes the membrane at any position except 0, where key 0 is stored
            // explicitly instead.
            if (this.cb.SelectedIndex == 0 && this.pos != 0) this.assembly.spec.Membranes.Remove(this.pos);
            else this.assembly.spec.Membranes[this.pos] = MainWindow.MembraneKeys[this.cb.SelectedIndex];
            this.assembly.Changed($"{this.where}: " + MainWindow.MembraneNames[this.cb.SelectedIndex]);
        }
    }

    private sealed class JointScope
    {
        public ComboBox cb;
        public int pos;
        public AssemblyScope assembly;
        public TextBox val;
        public TextBlock unit;
        internal void KindChanged(object? a, SelectionChangedEventArgs b)
        {
            if (this.assembly.owner._loading || this.cb.SelectedIndex < 0) return;
            ThermReport.Core.Moisture.Joint j = this.assembly.spec.JointAt(this.pos);
            // The joint at pos is fetched, its kind changed and then stored back; a "bonded" joint
            // is removed from Joints instead of stored.
            j.Kind = MainWindow.JointKeys[this.cb.SelectedIndex];
            if (j.Kind == "bonded") this.assembly.spec.Joints.Remove(this.pos);
            else this.assembly.spec.Joints[this.pos] = j;
            this.val.IsVisible = this.unit.IsVisible = j.Kind is "glued" or "layered_air" or "ventilated";
            this.unit.Text = j.Kind == "glued" ? "m sd" : "mm air";
            // The value box is refilled for the new kind, so switching from glued to ventilated
            // shows the air gap in mm rather than the old sd.
            this.val.Text = j.Kind == "glued" ? j.AdhesiveSd.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                              : j.AirMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
            this.assembly.Changed($"joint {this.pos}: {MainWindow.JointNames[this.cb.SelectedIndex]}");
        }
        internal void ValueLostFocus(object? a, FocusChangedEventArgs b)
        {
            ThermReport.Core.Moisture.Joint j;
            // Unparsable text or a negative value is ignored and left in the box.
            if (MainWindow.ParseD(this.val.Text) is not { } v || v < 0) return;
            j = this.assembly.spec.JointAt(this.pos);
            if (j.Kind == "glued")
            {
                // Glued joints accept an sd of 0; a value equal to the stored one does nothing.
                if (v == j.AdhesiveSd) return;
                j.AdhesiveSd = v; this.assembly.spec.Joints[this.pos] = j;
                this.assembly.Changed($"joint {this.pos}: adhesive sd {v} m");
            }
            else if (j.Kind is "layered_air" or "ventilated")
            {
                // Air gaps must be above zero, so 0 is ignored here though a glued sd of 0 is
                // taken. Other kinds ignore the value entirely.
                if (v == j.AirMm || v <= 0) return;
                j.AirMm = v; this.assembly.spec.Joints[this.pos] = j;
                this.assembly.Changed($"joint {this.pos}: {v} mm {(j.Kind == "ventilated" ? "ventilated cavity" : "air gap")}");
            }
        }
    }

    private sealed class ClassScope
    {
        public ComboBox cls;
        public string key;
        public AssemblyScope assembly;
        internal void ClassChanged(object? a, SelectionChangedEventArgs b)
        {
            if (this.assembly.owner._loading || this.cls.SelectedIndex < 0) return;
            // The class is stored per material key in the shared settings, so it applies to every
            // layer of that material.
            this.assembly.ms.Classes[this.key] = MainWindow.ClassKeys[this.cls.SelectedIndex];
            this.assembly.owner.Save();
            this.assembly.owner.Toast($"Mould class of {this.key.Replace('_', ' ')}: {MainWindow.ClassNames[this.cls.SelectedIndex]} (all layers of it; the moisture run will be redone)");
        }
    }

    private sealed partial class OneDScope
    {
        public StackPanel rows;
        public MainWindow owner;
        public ThermReport.Core.Report.Detail d;
        public ThermReport.Core.Report.Side s;
        public List<string> names;
        public ThermReport.Core.Report.GroundInputs g;
        public TextBox wc;
        public StackPanel convPanel;
        public CheckBox conv;
        internal void BuildRows()
        {
            // All rows are cleared and rebuilt from s.OneD, each with fresh scope objects, so no
            // earlier row's handlers survive.
            rows.Children.Clear();
            // The loop walks a copy of the list.
            foreach (var e in s.OneD.ToList())
            {
                var item = new OneDRowScope { scope = this, e = e };
                var c = new OneDRowControls { item = item };
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                // A name not in names, such as the placeholder from AddRow, gives index -1 and
                // leaves the box with no selection until an assembly is picked.
                c.pick = new ComboBox { Width = 380, ItemsSource = names, SelectedIndex = names.IndexOf(e.Name) };
                c.u = new TextBlock { Text = $"U {e.U:0.000}", Width = 70, VerticalAlignment = VerticalAlignment.Center };
                // The handler is attached after SelectedIndex is set, so building the row doesn't
                // fire it or save.
                c.pick.SelectionChanged += c.AssemblyPicked;
                c.len = new TextBox { Text = e.Length.ToString("0.000", MainWindow.Inv), Width = 80 };
                c.len.LostFocus += c.LengthLostFocus;
                var del = new Button { Content = "✕" };
                del.Click += item.Remove;
                row.Children.AddRange([c.pick, c.u, new TextBlock { Text = "length m", VerticalAlignment = VerticalAlignment.Center }, c.len, del]);
                this.rows.Children.Add(row);
            }
        }
        internal void AddRow(object? a, RoutedEventArgs b)
        {
            // The new row starts at 1 m under a placeholder name that matches no choice, so its
            // box starts empty.
            this.s.OneD.Add(new ThermReport.Core.Report.OneDUse { Name = "1D (choose assembly)", Length = 1 });
            this.owner.Save();
            this.BuildRows();
            this.owner.Toast($"{this.s.Name}: added a 1D row");
        }
        internal void SuggestFromModel(object? a, RoutedEventArgs b)
        {
            try
            {
                // The whole 1D list is replaced by the suggestion read from the side's calculation
                // file; if reading throws, the list stays as it was and an error toast is shown.
                s.OneD = ThermReport.Core.Project.ReportProject.SuggestOneD(ThermReport.Core.Thm.ThmReader.Read(s.CalcFile), owner._phpp!.Assemblies);
                owner.Save();
                BuildRows();
                owner.Toast($"{s.Name}: {s.OneD.Count} 1D element(s) suggested from the interior legs");
            }
            catch (Exception e) { owner.Toast($"Couldn't read the 2D file: {e.Message}", true); }
        }
        internal async void AskNewElement(object? a, RoutedEventArgs b)
        {
            // A null element means the dialog was cancelled. A new one starts at 1 m, so it counts
            // at once; its length is then set in its row.
            var el = await owner.NewOneDAsync();
            if (el == null) return;
            s.OneD.Add(new ThermReport.Core.Report.OneDUse { Name = el.Label, U = el.U, Length = 1.0 });
            // The project's own elements were read again with the new one, so the choices follow.
            names.Clear();
            // names is the ItemsSource of every row's box, so it is refilled in place before the
            // rows are rebuilt against it.
            names.AddRange(owner._phpp!.Assemblies.Select(x => x.Id + " " + x.Name));
            owner.Save();
            BuildRows();
            // NewOneDAsync's refresh rebuilt the editor before the row was added: show the new one.
            owner.SelectTb(owner._tbList.SelectedItem as TbItem);
            owner.Toast($"{s.Name}: added 1D {el.Label} (U {el.U:0.000}); set its length");
        }
    }

    /// <summary>One 1D row of a side: its element and the remove button.</summary>
    private sealed class OneDRowScope
    {
        public OneDScope scope = null!;
        public ThermReport.Core.Report.OneDUse e = null!;
        internal void Remove(object? a, RoutedEventArgs b)
        {
            // The element is removed by reference and the rows are rebuilt; its name is still read
            // for the toast.
            scope.s.OneD.Remove(e);
            scope.owner.Save();
            scope.BuildRows();
            scope.owner.Toast($"{scope.s.Name}: removed 1D {e.Name}");
        }
    }

    /// <summary>One 1D row's controls: the assembly picked, its U and the length.</summary>
    private sealed class OneDRowControls
    {
        public OneDRowScope item = null!;
        public ComboBox pick = null!;
        public TextBlock u = null!;
        public TextBox len = null!;
        internal void AssemblyPicked(object? a, SelectionChangedEventArgs b)
        {
            // The choices are the assemblies in order, so the index picks the assembly too.
            if (pick.SelectedIndex < 0) return;
            var asm = item.scope.owner._phpp!.Assemblies[pick.SelectedIndex];
            item.e.Name = item.scope.names[pick.SelectedIndex];
            // An assembly without a U stores 0, and the label is updated at once without
            // rebuilding the rows.
            item.e.U = asm.U ?? 0;
            u.Text = $"U {item.e.U:0.000}";
            item.scope.owner.Save();
        }
        internal void LengthLostFocus(object? a, FocusChangedEventArgs b)
        {
            // Text that doesn't parse leaves the length as it was.
            if (MainWindow.ParseD(len.Text) is { } l && l != item.e.Length)
            {
                // Only a changed, parsed length is stored and saved.
                item.e.Length = l;
                item.scope.owner.Save();
            }
        }
    }
}
