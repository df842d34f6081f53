// Stand-in for the settings kit that the settings pages are built on: the settings window, with
// the sections listed on the left and the chosen section's page on the right.
namespace BelsaRel.SettingsKit;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>A settings window: a sidebar of the config's sections and the page of the one chosen.</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>Opens at the section <paramref name="startId"/>, or at the first one when no section has that id.</summary>
    public SettingsWindow(SettingsConfig config, string? startId = null)
    {
        Config = config;
        Title = config.Texts.Settings;
        Width = 780;
        Height = 560;
        MinWidth = 560;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Merged rather than set directly, so the window's own theme dictionaries stay free for the app.
        Resources.MergedDictionaries.Add(SettingsColors.Resources(config.Accent));
        SettingsColors.Bind(this, BackgroundProperty, "BelsaRelSettings.Background");
        View = new SettingsView(config, this, startId);
        Content = View;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                Close();
            }
        };
    }

    public SettingsConfig Config { get; }

    /// <summary>The sidebar and the page beside it.</summary>
    public SettingsView View { get; }
}

/// <summary>The inside of a <see cref="SettingsWindow"/>: which section shows, and switching to another.</summary>
public sealed class SettingsView : Grid
{
    readonly SettingsConfig _config;
    readonly SettingsWindow _window;
    readonly ListBox _list;
    readonly TextBlock _title;
    readonly ContentControl _page = new();
    readonly ScrollViewer _scroll;
    int _shown = -1;

    internal SettingsView(SettingsConfig config, SettingsWindow window, string? startId)
    {
        if (config.Sections.Count == 0)
            throw new ArgumentException("A settings window needs at least one section.", nameof(config));
        _config = config;
        _window = window;
        ColumnDefinitions = new ColumnDefinitions("Auto,*");

        _list = new ListBox
        {
            SelectionMode = SelectionMode.Single | SelectionMode.AlwaysSelected,
            Background = Brushes.Transparent,
            Margin = new Thickness(8, 12, 8, 8),
        };
        AutomationProperties.SetName(_list, config.Texts.Sections);
        foreach (var section in config.Sections)
        {
            var title = new TextBlock { Text = section.Title, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center };
            SettingsColors.Bind(title, TextBlock.ForegroundProperty, "BelsaRelSettings.Text");
            var icon = section.Icon.Build(16);
            SettingsColors.Bind(icon, TextBlock.ForegroundProperty, "BelsaRelSettings.Text2");
            var item = new ListBoxItem
            {
                Padding = new Thickness(10, 7),
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { icon, title } },
            };
            AutomationProperties.SetName(item, section.Title);
            _list.Items.Add(item);
        }
        _list.SelectionChanged += (_, _) =>
        {
            if (_list.SelectedIndex >= 0 && _list.SelectedIndex != _shown)
                Build(_list.SelectedIndex);
        };

        var close = SettingsUi.Button(config.Texts.Close, window.Close);
        close.HorizontalAlignment = HorizontalAlignment.Stretch;
        close.HorizontalContentAlignment = HorizontalAlignment.Center;
        close.Margin = new Thickness(12);
        var sidebar = new DockPanel { MinWidth = 190, MaxWidth = 260 };
        DockPanel.SetDock(close, Dock.Bottom);
        sidebar.Children.Add(close);
        sidebar.Children.Add(_list);
        var side = new Border { Child = sidebar, BorderThickness = new Thickness(0, 0, 1, 0) };
        SettingsColors.Bind(side, Border.BackgroundProperty, "BelsaRelSettings.Sidebar");
        SettingsColors.Bind(side, Border.BorderBrushProperty, "BelsaRelSettings.Border");
        Children.Add(side);

        _title = new TextBlock { FontSize = 22, FontWeight = FontWeight.SemiBold, Margin = new Thickness(4, 0, 0, 16) };
        SettingsColors.Bind(_title, TextBlock.ForegroundProperty, "BelsaRelSettings.Text");
        _scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(28, 20, 28, 28),
                MaxWidth = 680,
                Children = { _title, _page },
            },
        };
        SetColumn(_scroll, 1);
        Children.Add(_scroll);

        var start = startId is null ? -1 : IndexOf(startId);
        Current = config.Sections[0];
        _list.SelectedIndex = Math.Max(start, 0);
        if (_shown < 0)
            Build(_list.SelectedIndex);
    }

    /// <summary>The section whose page shows.</summary>
    public SettingsSection Current { get; private set; }

    /// <summary>Shows the section with this id, building its page afresh; false when there is none.</summary>
    public bool Show(string id)
    {
        var index = IndexOf(id);
        if (index < 0)
            return false;
        if (_list.SelectedIndex == index)
            Build(index);
        else
            _list.SelectedIndex = index;
        return true;
    }

    int IndexOf(string id)
    {
        for (var i = 0; i < _config.Sections.Count; i++)
            if (_config.Sections[i].Id == id)
                return i;
        return -1;
    }

    void Build(int index)
    {
        var section = _config.Sections[index];
        _shown = index;
        Current = section;
        _title.Text = section.Title;
        _page.Content = section.Page(new SettingsContext(_config, _window, section));
        _scroll.Offset = default;
    }
}
