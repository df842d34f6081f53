/*
 * Two always-on-top windows used for updates. UpdateDialog shows a heading, selectable text and a
 * row of buttons. Its `Present` method shows the window and returns a task that completes with the
 * index of the clicked button, or with the last index if the window closes another way.
 * UpdateProgressWindow shows a status line and a progress bar. `ShowDownloading` makes the bar
 * determinate, and `ShowInstalling` hides Cancel, after which close requests are refused until
 * `CloseQuietly`. The `cancel` callback runs from the Cancel button, from Escape, and from a close
 * request while Cancel is visible.
 */
using TorveTra.Foundation;
using TorveTra.Resources;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorveTra.Foundation;

sealed class UpdateDialog : Window
{
    /// <summary>
    /// Only the first `TrySetResult` takes effect, so the first answer given is the one kept.
    /// </summary>
    readonly TaskCompletionSource<int> _choice = new();

    public UpdateDialog(string heading, string text, params string[] buttons)
    {
        Title = "TorveTra";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;

        var panel = new StackPanel { Margin = new Avalonia.Thickness(24, 24, 24, 20) };
        panel.Children.Add(new TextBlock
        {
            Text = heading,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 440,
            MinWidth = 300,
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Margin = new Avalonia.Thickness(0, 0, 0, 8)
        });
        panel.Children.Add(new SelectableTextBlock
        {
            Text = text,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 440,
            MinWidth = 300,
            FontSize = 14
        });

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };
        for (var index = 0; index < buttons.Length; index++)
        {
            // The loop variable is copied so each click handler captures its own index.
            var i = index;
            var button = new Button
            {
                Content = buttons[index],
                MinWidth = 96,
                Margin = new Avalonia.Thickness(8, 0, 0, 0),
                IsDefault = index == 0,
                IsCancel = index == buttons.Length - 1,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            if (index == 0 && buttons.Length > 1) button.Classes.Add("accent");
            button.Click += (_, _) =>
            {
                // The result is set before `Close`, so the later `Closed` handler cannot override
                // it. With buttons "Update" and "Later", clicking Update gives 0.
                _choice.TrySetResult(i);
                Close();
            };
            buttonRow.Children.Add(button);
        }

        Content = new DockPanel
        {
            LastChildFill = true,
            Children =
            {
                new Border
                {
                    // The indexer sets the attached Dock property, putting the button row at the
                    // bottom while `panel` fills the rest.
                    [DockPanel.DockProperty] = Dock.Bottom,
                    Child = buttonRow,
                    Padding = new Avalonia.Thickness(24, 16, 24, 16),
                    Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128))
                },
                panel
            }
        };

        // Closing without a click gives the last index, the same as the cancel button. With no
        // buttons, that index is −1.
        Closed += (_, _) => _choice.TrySetResult(buttons.Length - 1);
    }

    /// <summary>
    /// The window is shown modelessly, and callers wait for the answer by awaiting the returned
    /// task.
    /// </summary>
    public Task<int> Present()
    {
        Show();
        Activate();
        return _choice.Task;
    }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
}

// The in-app update progress window.
sealed class UpdateProgressWindow : Window
{
    readonly TextBlock _status;
    readonly ProgressBar _bar;
    readonly Button _cancel;
    /// <summary>
    /// Set by `CloseQuietly` so its own close passes through the `Closing` handler untouched.
    /// </summary>
    bool _closingQuietly;
    /// <summary>
    /// Set once the window has closed, so `CloseQuietly` does not call `Close` a second time.
    /// </summary>
    bool _closed;

    public UpdateProgressWindow(Action cancel)
    {
        Title = "TorveTra";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        var panel = new StackPanel { Margin = new Avalonia.Thickness(24, 22, 24, 20) };
        panel.Children.Add(new TextBlock
        {
            Text = Strings.Update_ProgressTitle,
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        _status = new TextBlock
        {
            Text = Strings.Update_Preparing,
            FontSize = 14,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 6, 0, 0)
        };
        // A polite live setting lets screen readers announce each status change.
        Avalonia.Automation.AutomationProperties.SetLiveSetting(_status, Avalonia.Automation.AutomationLiveSetting.Polite);
        panel.Children.Add(_status);
        _bar = new ProgressBar
        {
            IsIndeterminate = true,
            Minimum = 0,
            Maximum = 1,
            Margin = new Avalonia.Thickness(0, 14, 0, 0)
        };
        Avalonia.Automation.AutomationProperties.SetName(_bar, Strings.Update_ProgressTitle);
        panel.Children.Add(_bar);
        _cancel = new Button
        {
            Content = Strings.Update_Cancel,
            MinWidth = 96,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 18, 0, 0),
            IsCancel = true
        };
        _cancel.Click += (_, _) => cancel();
        panel.Children.Add(_cancel);
        Content = panel;

        Closing += (_, e) =>
        {
            // A quiet close neither calls `cancel` nor is refused.
            if (_closingQuietly) return;
            // While the update is cancellable, a close request means Cancel;
            // once work is committed there is nothing safe to interrupt, so
            // the close is refused until the child signals completion.
            if (!_cancel.IsVisible) e.Cancel = true;
            else cancel();
        };
        Closed += (_, _) => _closed = true;
        KeyDown += (_, e) =>
        {
            // Escape cancels only while Cancel is visible, so after `ShowInstalling` it does
            // nothing.
            if (e.Key == Avalonia.Input.Key.Escape && _cancel.IsVisible) cancel();
        };
    }

    public void ShowDownloading(double fraction)
    {
        _status.Text = Strings.Update_Downloading;
        _bar.IsIndeterminate = false;
        // The bar runs from 0 to 1, so a fraction of 0.42 fills it 42%.
        _bar.Value = fraction;
    }

    public void ShowInstalling()
    {
        _status.Text = Strings.Update_Installing;
        _bar.IsIndeterminate = true;
        // Hiding Cancel is what makes the `Closing` handler refuse close requests from now on.
        _cancel.IsVisible = false;
    }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // `Show` is called as well, so the window appears even if it is not yet visible.
        Show();
        Activate();
    }

    public void CloseQuietly()
    {
        _closingQuietly = true;
        if (!_closed) Close();
    }
}
