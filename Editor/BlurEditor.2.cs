/*
 * Opens a window for editing one blur region, with every edit going to the object returned by
 * `original.Copy()`. Nothing reaches the model until Done calls `SaveBlur` or Delete calls
 * `RemoveBlur`. The AreaCanvas changes that object's rectangle and raises `Changed`, which turns
 * Done on or off. The playhead buttons and the whole-recording toggle change its start and end,
 * then call `form.Refresh`. That call reruns the `OnRefresh` callback, which updates the time
 * label and its row. The kind selector writes `region.Kind` through a setter lambda.
 */
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Resources;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorveTra.Editor;

// Drawing the rectangle and choosing the effect happen in the same place, so
// there is nothing to arrange on the preview first.
public sealed class BlurEditor : Window
{
    public BlurEditor(EditorModel model, BlurRegion original, bool isNew)
    {
        Title = isNew ? Strings.Hide_Title : Strings.Hide_EditTitle;
        Width = 800;
        Height = 640;
        MinWidth = 600;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The original is not edited, so Cancel or closing the window leaves it as it was.
        var region = original.Copy();
        var duration = model.Project.Duration;
        // Each end has a tolerance of 0.01. With duration 30, Start 0.005 and End 29.995 still
        // count as the whole recording.
        bool coversRecording() => region.Start <= 0.01 && region.End >= duration - 0.01;
        var form = new Form();

        var area = new AreaCanvas(model, region);
        var done = new Button { Content = Strings.Common_Done, IsDefault = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        done.Classes.Add("accent");
        // The canvas works in fractions of the frame, so 0.005 is half a percent. Done is turned
        // on or off only when the canvas raises `Changed`.
        area.Changed += delegate { done.IsEnabled = region.Width >= 0.005 && region.Height >= 0.005; };

        var times = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The "tnum" feature selects tabular figures, so every digit has the same width and the
        // label does not shift as times change.
        var timeText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontFeatures = Avalonia.Media.FontFeatureCollection.Parse("tnum") };
        times.Children.Add(timeText);
        times.Children.Add(Form.Button(Strings.Common_StartAtPlayhead, delegate
        {
            region.Start = model.CurrentTime;
            // Refresh reruns the `OnRefresh` callback, so the label and the row's visibility
            // follow the new start.
            form.Refresh();
        }));
        times.Children.Add(Form.Button(Strings.Common_EndAtPlayhead, delegate
        {
            region.End = model.CurrentTime;
            form.Refresh();
        }));
        form.OnRefresh(delegate
        {
            // The row is hidden whenever `coversRecording` is true.
            times.IsVisible = !coversRecording();
            timeText.Text = string.Format(Strings.Hide_FromTo, Localization.TimeText(region.Start), Localization.TimeText(region.End));
        });

        var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        options.Children.Add(form.Segmented(Enum.GetValues<BlurKind>(), k => Localization.Title(k), () => region.Kind, k => region.Kind = k));
        // The toggle reads `coversRecording`, so its state comes from the current start and end,
        // not from a stored flag.
        options.Children.Add(form.Toggle(Strings.Hide_WholeRecording,
            coversRecording,
            whole =>
            {
                if (whole)
                {
                    region.Start = 0;
                    region.End = duration;
                }
                else
                {
                    // Turning the toggle off gives a span of up to 3 from the playhead, cut at the
                    // duration. With duration 10 and the playhead at 8.5, the span is 8.5 to 10.
                    region.Start = model.CurrentTime;
                    region.End = Math.Min(duration, model.CurrentTime + 3);
                }
                form.Refresh();
            }));

        done.Click += delegate
        {
            model.SaveBlur(region);
            Close();
        };
        var cancel = new Button { Content = Strings.Dialog_Cancel, IsCancel = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += delegate { Close(); };

        var bar = new DockPanel { LastChildFill = false };
        // Only an existing region gets Delete, which removes it from the model by `Id`.
        if (!isNew)
        {
            var delete = Form.Button(Strings.Editor_Delete, delegate
            {
                model.RemoveBlur(region.Id);
                Close();
            });
            bar.Children.Add(delete);
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(cancel);
        actions.Children.Add(done);
        // With `LastChildFill` false, the actions keep their size on the right and Delete stays at
        // the left.
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(actions);

        var controls = new StackPanel { Spacing = 12 };
        controls.Children.Add(options);
        controls.Children.Add(times);
        controls.Children.Add(bar);

        var header = new StackPanel { Spacing = 8 };
        header.Children.Add(new TextBlock { Text = Title, FontSize = 16, FontWeight = FontWeight.SemiBold });
        header.Children.Add(new TextBlock { Text = Strings.Hide_Intro, TextWrapping = TextWrapping.Wrap, Foreground = Palette.SecondaryText });

        var content = new DockPanel { Margin = new Avalonia.Thickness(20) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(controls, Dock.Bottom);
        header.Margin = new Avalonia.Thickness(0, 0, 0, 12);
        controls.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        content.Children.Add(header);
        content.Children.Add(controls);
        // The canvas is added last, so the DockPanel, whose `LastChildFill` is left at its default
        // of true, gives it the space between header and controls.
        content.Children.Add(area);

        Content = content;
        // This first refresh fills in the time label and the row's visibility.
        form.Refresh();
    }
}
