using Avalonia;
using Avalonia.Controls;

namespace ThermReport.App;

/// <summary>A drawing in its own window, hosting a <see cref="DrawingView"/> that can close it.</summary>
public sealed class DrawingWindow : Window
{
    public DrawingView View { get; }

    public DrawingWindow(string? dxf = null) : this(new DrawingView(dxf)) { Opened += (_, _) => View.Open(); }

    public DrawingWindow(DrawingView view)
    {
        View = view;
        Width = 1320; Height = 880;
        Title = view.HostTitle ?? "LANVITOR Junction — drawing";
        // If the icon can't be loaded the window just keeps the default icon.
        try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://DorteDor/Assets/icon.png"))); }
        catch { }
        Content = view;
        // A closed window gives its view back, so a project page can show the drawing again.
        Closed += (_, _) => Content = null;
        view.CloseRequested += Close;
        bool closing = false;
        Closing += async (_, e) =>
        {
            // A second pass through this handler comes only from the Close() below, after the user
            // has agreed to leave, so it must let the window close.
            if (closing) return;
            // Closing can't wait for an async answer, so every close is cancelled first and then
            // redone once CanLeaveAsync agrees.
            e.Cancel = true;
            if (await view.CanLeaveAsync())
            {
                // Set before Close() so that call re-enters the handler and goes through, instead
                // of asking again in an endless loop.
                closing = true;
                Close();
            }
        };
    }
}
