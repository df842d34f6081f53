using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace TorveTra.Foundation;

/// <summary>Finding and bringing forward the application's windows.</summary>
public static class WindowHelpers
{
    /// <summary>The focused window, else the last one opened that is still showing, else null.</summary>
    public static Window? Active
    {
        get
        {
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
                return null;
            return lifetime.Windows.FirstOrDefault(w => w.IsActive)
                ?? lifetime.Windows.LastOrDefault(w => w.IsVisible);
        }
    }

    /// <summary>Shows a window, restores it when minimised, and brings it to the front.</summary>
    public static void Present(Window window)
    {
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>Shows a window over its owner, or on its own when there is none to show it over, until it closes.</summary>
    public static async Task ShowAndWaitAsync(Window window, Window? owner)
    {
        if (owner is { IsVisible: true })
            await window.ShowDialog(owner);
        else
        {
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
        }
    }
}
