/*
 * Routes the main window's menu and button events to its worker methods, mostly by a single call
 * each, with async void handlers awaiting the task so the UI thread stays free. Two handlers check
 * window state first: matching needs `_phpp` loaded, and project settings need a current project
 * whose `Own` part is set.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ThermReport.Calc;
using ThermReport.Core;
using ThermReport.Core.Thermal;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    void OnSendToPhppClick(object? sender, RoutedEventArgs e)
    {
        ShowSendToPhpp();
    }

    void OnNewDrawingClick(object? sender, RoutedEventArgs e)
    {
        // The lambdas read `_phpp` and `_project` each time the view calls them, so the drawing
        // sees whichever project is open later, not the one open now.
        var drawing = new DrawingView((string?)null) { PhppSource = () => _phpp, ProjectMoisture = () => _project?.Moisture };
        drawing.SaveIntoProject = async doc =>
        {
            // The construction library is looked up again under `EventBus.RootPath` on every save
            // before the drawing is written into that root.
            var lib = await ThermReport.Core.Thermal.ConstructionTools.FindLibraryAsync(EventBus.RootPath);
            return await DrawingView.SaveDrawingIntoProjectAsync(doc, EventBus.RootPath, lib);
        };
        // Not awaited, so the handler returns while the drawing is still showing.
        ShowDrawingAsync(drawing, "Drawing");
    }

    void OnToggleDarkInterface()
    {
        Ui.Set(!Ui.Dark, true);
        Toast(Ui.Dark ? "Dark interface on (remembered; reports stay light)" : "Light interface on (remembered)", false);
    }

    async void OnOpenPhpp()
    {
        await OpenPhppAsync();
    }

    void OnNewProject()
    {
        ShowWizard(null);
    }

    async void OnOpenProject()
    {
        await OpenProjectAsync();
    }

    async void OnImportDetails()
    {
        await ImportDetailsAsync(null);
    }

    void OnMatch()
    {
        if (_phpp is null)
        {
            Toast("Open the PHPP first", true);
            return;
        }
        ShowMatch();
    }

    async void OnNewDetail()
    {
        await NewDetailAsync(null);
    }

    void OnProjectSettings()
    {
        // The null-conditional rejects both cases: no project open, and a project with no `Own`
        // part.
        if (_project?.Own is null)
        {
            Toast("Project settings are for projects without a PHPP: a PHPP project takes them from the PHPP", true);
            return;
        }
        ShowWizard(_project);
    }

    async void OnLinkToPhpp()
    {
        await LinkToPhppAsync();
    }

    async void OnSolveAllInTherm()
    {
        await SolveAllInThermAsync();
    }

    async void OnChooseThermRoot()
    {
        await ChooseThermRootAsync();
    }

    async void OnChooseWeather()
    {
        await ChooseWeatherAsync();
    }

    async void OnLibraryWeather()
    {
        await LibraryWeatherAsync();
    }

    async void OnDownloadWeather()
    {
        await DownloadWeatherAsync();
    }

    void OnOpenWeatherSite()
    {
        OpenUrl("https://climate.onebuilding.org/");
    }

    async void OnCopyPsi()
    {
        await CopyPsiAsync();
    }

    async void OnCopyFramePsi()
    {
        await CopyFramePsiAsync();
    }

    void OnNewProjectClick(object? sender, RoutedEventArgs e)
    {
        // Passing null starts a new project, whereas `OnProjectSettings` passes `_project` to edit
        // it.
        ShowWizard(null);
    }

    void OnTbSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // `as` yields null when nothing is selected, so `SelectTb` receives null then.
        SelectTb(_tbList.SelectedItem as TbItem);
    }
}
