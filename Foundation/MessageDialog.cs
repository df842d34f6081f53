using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorveTra.Resources;

namespace TorveTra.Foundation;

/// <summary>The buttons a message offers.</summary>
public enum MessageBoxButton { OK, OKCancel }

/// <summary>The glyph beside a message.</summary>
public enum MessageBoxImage { Information, Question, Warning }

/// <summary>The button that closed a message; closing the window counts as Cancel.</summary>
public enum MessageBoxResult { OK, Cancel, Yes, No }

/// <summary>A small modal message window with a glyph, a text and a row of buttons.</summary>
public static class MessageDialog
{
    /// <summary>Shows a message without waiting for it, over the active window.</summary>
    public static void Show(string text, string title, MessageBoxButton buttons, MessageBoxImage image) =>
        _ = ShowAsync(text, title, buttons, image);

    /// <summary>Shows a message over the active window.</summary>
    public static Task<MessageBoxResult> ShowAsync(string text, string title, MessageBoxButton buttons, MessageBoxImage image) =>
        ShowAsync(WindowHelpers.Active, text, title, buttons, image);

    /// <summary>Shows a message over owner, or on its own when there is none.</summary>
    public static Task<MessageBoxResult> ShowAsync(Window? owner, string text, string title, MessageBoxButton buttons, MessageBoxImage image) =>
        Open(owner, title, null, text, image, buttons == MessageBoxButton.OKCancel
            ? [(Strings.Dialog_OK, MessageBoxResult.OK), (Strings.Dialog_Cancel, MessageBoxResult.Cancel)]
            : [(Strings.Dialog_OK, MessageBoxResult.OK)]);

    /// <summary>Asks a question with a heading; each button gives its result, the first is the default.</summary>
    public static Task<MessageBoxResult> AskAsync(Window? owner, string heading, string message, MessageBoxImage image,
        params (string Text, MessageBoxResult Result)[] buttons) =>
        Open(owner ?? WindowHelpers.Active, "TorveTra", heading, message, image, buttons);

    private static async Task<MessageBoxResult> Open(Window? owner, string title, string? heading, string text,
        MessageBoxImage image, (string Text, MessageBoxResult Result)[] buttons)
    {
        var result = MessageBoxResult.Cancel;
        var window = new Window
        {
            Title = title, SizeToContent = SizeToContent.WidthAndHeight, CanResize = false,
            MinWidth = 320, MaxWidth = 520, ShowInTaskbar = owner is null,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (label, value) in buttons)
        {
            var button = new Button { Content = label, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = row.Children.Count == 0 };
            if (value == MessageBoxResult.Cancel) button.IsCancel = true;
            button.Click += (_, _) => { result = value; window.Close(); };
            row.Children.Add(button);
        }
        var words = new StackPanel { Spacing = 6 };
        if (!string.IsNullOrEmpty(heading))
            words.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeight.SemiBold, FontSize = 15, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(text))
            words.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        var glyph = image switch
        {
            MessageBoxImage.Warning => Icons.Make(Icons.Filled.Warning, 28, Palette.Warning, true),
            MessageBoxImage.Question => Icons.Make(Icons.Help, 28, Palette.Accent),
            _ => Icons.Make(Icons.Filled.Info, 28, Palette.Accent, true),
        };
        glyph.VerticalAlignment = VerticalAlignment.Top;
        var body = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(row, Dock.Bottom);
        row.Margin = new Thickness(0, 18, 0, 0);
        body.Children.Add(row);
        DockPanel.SetDock(glyph, Dock.Left);
        glyph.Margin = new Thickness(0, 0, 14, 0);
        body.Children.Add(glyph);
        body.Children.Add(words);
        window.Content = body;

        await WindowHelpers.ShowAndWaitAsync(window, owner);
        return result;
    }
}
