/*
 * Shows the help topics of HelpTopics in one window: a search box and the list of topic titles
 * on the left, the chosen topic's text on the right. Typing in the search box keeps the topics
 * whose title, text or search words hold every word typed. A link under the list opens the support
 * page. Only one window is open at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorveTra.Editor;
using TorveTra.Foundation;
using TorveTra.Platform;
using TorveTra.Resources;

namespace TorveTra.Settings;

/// <summary>The studio's help: every topic, searchable.</summary>
public sealed class HelpWindow : Window
{
    private static HelpWindow? s_window;

    private readonly TextBox _search;
    private readonly ListBox _list;
    private readonly TextBlock _title = new TextBlock { FontSize = 20, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _body = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 21 };
    private IReadOnlyList<HelpTopics.Topic> _shown = [];

    /// <summary>Opens help, or brings the open window forward.</summary>
    public static void ShowSingle()
    {
        s_window ??= new HelpWindow();
        WindowHelpers.Present(s_window);
    }

    private HelpWindow()
    {
        Title = Strings.Help_Title;
        Width = 820;
        Height = 580;
        MinWidth = 600;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AppIcons.Apply(this);

        _search = new TextBox { PlaceholderText = Strings.Help_Search, Margin = new Thickness(12, 12, 12, 6) };
        _list = new ListBox { Background = Brushes.Transparent, Margin = new Thickness(6, 0, 6, 12) };
        _search.TextChanged += (_, _) => Fill();
        _list.SelectionChanged += (_, _) => ShowTopic();

        var contact = Form.Link(Strings.Help_Contact, () => FileManager.Open(StudioWeb.Support(Reviews.Language())));
        contact.Margin = new Thickness(12, 0, 12, 12);
        var side = new DockPanel { Width = 250 };
        DockPanel.SetDock(_search, Dock.Top);
        DockPanel.SetDock(contact, Dock.Bottom);
        side.Children.Add(_search);
        side.Children.Add(contact);
        side.Children.Add(_list);
        DockPanel.SetDock(side, Dock.Left);
        var separator = new Border { Width = 1, Background = Palette.Separator };
        DockPanel.SetDock(separator, Dock.Left);

        Content = new DockPanel
        {
            Children =
            {
                side,
                separator,
                new ScrollViewer
                {
                    Content = new StackPanel { Margin = new Thickness(28, 22), Spacing = 14, Children = { _title, _body } },
                },
            },
        };
        Fill();
        Closed += (_, _) => s_window = null;
        Opened += (_, _) => _search.Focus();
    }

    /// <summary>The topics that hold every word of the search, in their own order.</summary>
    internal static IReadOnlyList<HelpTopics.Topic> Matching(string? search)
    {
        var words = (search ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return HelpTopics.All
            .Where(t => words.All(w => (t.Title + " " + t.Body + " " + t.Keywords).Contains(w, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();
    }

    private void Fill()
    {
        _shown = Matching(_search.Text);
        _list.Items.Clear();
        foreach (var topic in _shown)
            _list.Items.Add(new ListBoxItem { Content = Icons.Label(topic.Glyph, topic.Title, 15) });
        // The first match shows at once, so a search needs no second step.
        _list.SelectedIndex = _shown.Count > 0 ? 0 : -1;
        ShowTopic();
    }

    private void ShowTopic()
    {
        var topic = _list.SelectedIndex >= 0 && _list.SelectedIndex < _shown.Count ? _shown[_list.SelectedIndex] : null;
        _title.Text = topic?.Title ?? "";
        _body.Text = topic?.Body ?? "";
    }
}
