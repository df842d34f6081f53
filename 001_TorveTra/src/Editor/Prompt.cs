using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorveTra.Foundation;
using TorveTra.Resources;

namespace TorveTra.Editor;

/// <summary>Asks for one line of text, such as a name.</summary>
public static class Prompt
{
    /// <summary>The text entered, trimmed; null when the prompt was dismissed or left empty.</summary>
    public static async Task<string?> AskAsync(Window? owner, string title, string message, string initial)
    {
        string? answer = null;
        var window = new Window
        {
            Title = title, SizeToContent = SizeToContent.Height, Width = 380, CanResize = false,
            ShowInTaskbar = owner is null,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        var box = new TextBox { Text = initial };
        var ok = new Button { Content = Strings.Dialog_OK, MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = Strings.Dialog_Cancel, MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Click += (_, _) => { answer = box.Text?.Trim() is { Length: > 0 } text ? text : null; window.Close(); };
        cancel.Click += (_, _) => window.Close();
        window.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 10,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                box,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, ok } },
            },
        };
        window.Opened += (_, _) => { box.Focus(); box.SelectAll(); };

        await WindowHelpers.ShowAndWaitAsync(window, owner);
        return answer;
    }
}
