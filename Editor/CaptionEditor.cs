/*
 * Lists every caption in the model's style as a row with a start-time link, a text box and a
 * remove button, inside a scrolling list. Typing sends each change to the model at once through
 * UpdateCaption, so there is nothing to cancel and Done only closes the window. Rebuild recreates
 * all rows from model.Style.Captions and runs again after each removal.
 */
using TorveTra.Core;
using TorveTra.Foundation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Str = TorveTra.Resources.Strings;

namespace TorveTra.Editor;

public sealed class CaptionEditor : Window
{
    public CaptionEditor(EditorModel model)
    {
        Title = Str.Captions_EditTitle;
        Width = 680;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var list = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(0, 0, 24, 0) };
        // Each row's handlers capture that row's caption c, so the whole list is rebuilt whenever
        // the set of captions changes.
        void Rebuild()
        {
            list.Children.Clear();
            foreach (var c in model.Style.Captions)
            {
                // The link seeks slightly past the caption's start, to Start + 0.05.
                var head = Form.Link(c.Start.TimeText(), () => model.Seek(c.Start + 0.05));
                head.Width = 64;
                var field = new TextBox { Text = c.Text };
                field.TextChanged += (_, _) =>
                {
                    // The caption is looked up again by Id because, after an earlier edit, the
                    // model holds a newer instance than the captured c. An update is sent only
                    // when the text differs from the stored text, and c is used as a fallback if
                    // the Id is no longer found.
                    if (field.Text is { } value && value != model.Style.Captions.FirstOrDefault(x => x.Id == c.Id)?.Text)
                        model.UpdateCaption((model.Style.Captions.FirstOrDefault(x => x.Id == c.Id) ?? c).Copy() with { Text = value });
                };
                // Removing a caption rebuilds the list so that its row disappears.
                var remove = Form.IconButton("\uF34D", () => { model.RemoveCaption(c.Id); Rebuild(); }, Str.Common_Remove);
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    ColumnSpacing = 10,
                    Children = { head, field }
                };
                // head stays in the default column 0, and the star column lets the text box take
                // the spare width.
                Grid.SetColumn(field, 1);
                Grid.SetColumn(remove, 2);
                row.Children.Add(remove);
                list.Children.Add(row);
            }
        }
        Rebuild();

        var done = new Button { Content = Str.Common_Done, IsDefault = true, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right };
        done.Classes.Add("accent");
        done.Click += (_, _) => Close();

        var header = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(0, 0, 0, 12) };
        header.Children.Add(new TextBlock { Text = Title, FontSize = 16, FontWeight = FontWeight.SemiBold });
        header.Children.Add(Form.Caption(Str.Captions_EditIntro));

        var root = new DockPanel { Margin = new Avalonia.Thickness(20) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(done, Dock.Bottom);
        done.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        root.Children.Add(header);
        root.Children.Add(done);
        // Added last, the scroll viewer fills the space between the header and Done.
        root.Children.Add(new ScrollViewer { Content = list });
        Content = root;
    }
}
