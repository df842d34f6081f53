/*
 * Lists every caption cue as a row holding a jump-to time link, an editable text box and a remove
 * button. Each change is written to the model as it happens, so Done only closes. Rows are rebuilt
 * from model.Style.Captions after a removal but not after a text edit, so the box being typed in
 * stays in place.
 */
using TorveTra.Foundation;
using TorveTra.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorveTra.Editor;

/// <summary>captions.editor — every cue listed with its start time (click to jump to it) and its text field; each one removable. Done.</summary>
public sealed class CaptionEditor : Window
{
    public CaptionEditor(EditorModel model)
    {
        Title = Strings.Captions_EditTitle;
        Width = 680;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var list = new StackPanel { Spacing = 6 };
        void Rebuild()
        {
            list.Children.Clear();
            foreach (var cue in model.Style.Captions)
            {
                // Seeks 0.05 past the cue's start rather than exactly onto it.
                var time = Form.Link(Localization.TimeText(cue.Start), () => model.Seek(cue.Start + 0.05));
                time.Width = 64;
                var field = new TextBox { Text = cue.Text };
                field.TextChanged += (_, _) =>
                {
                    var t = field.Text;
                    // The stored cue's current text is looked up by Id, so an unchanged or null
                    // value sends no update.
                    if (t != null && t != model.Style.Captions.FirstOrDefault(x => x.Id == cue.Id)?.Text)
                    {
                        // Copies the latest stored cue, or the captured one if no Id matches, and
                        // replaces only its text, so other changes made since the row was built
                        // are kept.
                        model.UpdateCaption((model.Style.Captions.FirstOrDefault(x => x.Id == cue.Id) ?? cue).Copy() with { Text = t });
                    }
                };
                var remove = Form.IconButton("\uF34D", () =>
                {
                    model.RemoveCaption(cue.Id);
                    Rebuild();
                }, Strings.Common_Remove);
                // The middle column takes the spare width, so the text box stretches between the
                // time link and the remove button.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
                row.Children.Add(time);
                Grid.SetColumn(field, 1);
                row.Children.Add(field);
                Grid.SetColumn(remove, 2);
                row.Children.Add(remove);
                list.Children.Add(row);
            }
        }

        Rebuild();

        var done = new Button { Content = Strings.Common_Done, IsDefault = true, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right};
        done.Classes.Add("accent");
        done.Click += (_, _) => Close();
        var header = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                new TextBlock { Text = Title, FontSize = 16, FontWeight = FontWeight.SemiBold },
                Form.Caption(Strings.Captions_EditIntro),
            },
        };
        var layout = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(done, Dock.Bottom);
        done.Margin = new Thickness(0, 12, 0, 0);
        layout.Children.Add(header);
        layout.Children.Add(done);
        // Added last, the ScrollViewer fills the space between the header and Done, so a long cue
        // list scrolls within the window.
        layout.Children.Add(new ScrollViewer { Content = list });
        Content = layout;
    }
}
