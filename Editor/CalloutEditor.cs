/*
 * Builds a window that edits a working copy of a callout and previews it on a canvas. Each control
 * writes straight into that copy and calls InvalidateVisual, so the preview redraws at once. Hint
 * text, visibility and the time label come from OnRefresh callbacks that run whenever form.Refresh
 * is called. The model changes only when Done saves the copy or Delete removes it; Cancel or
 * closing the window just drops the copy.
 */
using TorveTra.Core;
using TorveTra.Foundation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Str = TorveTra.Resources.Strings;

namespace TorveTra.Editor;

public sealed class CalloutEditor : Window
{
    public CalloutEditor(EditorModel model, Callout original, bool isNew)
    {
        // Edits go to a copy so the original stays unchanged unless Done is pressed; the original
        // is still read below to compare kinds.
        var callout = original.Copy();
        Title = isNew ? Str.Callout_Title : Str.Callout_EditTitle;
        Width = 820;
        Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var form = new Form();
        var canvas = new CalloutCanvas(model, callout);

        var hint = Form.Caption("");
        form.OnRefresh(() =>
            hint.Text = callout.Kind.IsArea() ? Str.Callout_HintArea
                : callout.Kind == CalloutKind.Arrow ? Str.Callout_HintArrow : Str.Callout_HintPoint);

        var kind = form.Picker(Str.Callout_Kind, Enum.GetValues<CalloutKind>(), k => k.Title(),
            () => callout.Kind, k =>
        {
            // A default callout of the chosen kind is built on every kind change to supply
            // fallback positions and text, even when none of its values get used.
            var fresh = Callout.New(k, callout.Start, model.Project.Duration, model.NextCalloutNumber);
            callout.Kind = k;
            // A and B are replaced only when point-ness differs from the kind the dialog opened
            // with (not the previous pick), or when Arrow is chosen. For example, opening a point
            // callout and picking another point kind keeps its positions.
            if (k.IsPoint() != original.Kind.IsPoint() || k == CalloutKind.Arrow)
            {
                callout.A = fresh.A;
                callout.B = fresh.B;
            }
            // Text the user already typed is kept; default text is filled in only for kinds that
            // show text when the field is empty.
            if (k.HasText() && callout.Text.Length == 0) callout.Text = fresh.Text;
            canvas.InvalidateVisual();
            // Refresh reruns the OnRefresh callbacks so the hint and the visibility of the text,
            // swatches and entrance controls follow the new kind.
            form.Refresh();
        });

        // Typing redraws the canvas but does not call form.Refresh, since nothing else depends on
        // the text.
        var text = form.Field(() => callout.Text, v => { callout.Text = v; canvas.InvalidateVisual(); }, Str.Callout_TextPlaceholder);
        form.OnRefresh(() => text.IsVisible = callout.Kind.HasText());

        var swatches = form.Swatches(Callout.Palette, () => callout.Color, c => { callout.Color = c; canvas.InvalidateVisual(); });
        form.OnRefresh(() => swatches.IsVisible = callout.Kind.HasColor());

        // The tnum font feature gives tabular digits, so the time label keeps a steady width as
        // the values change.
        var timeText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontFeatures = FontFeatureCollection.Parse("tnum") };
        form.OnRefresh(() => timeText.Text = string.Format(Str.Hide_FromTo, callout.Start.TimeText(), callout.End.TimeText()));
        var time = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                timeText,
                Form.Button(Str.Common_StartAtPlayhead, () =>
                {
                    callout.Start = model.CurrentTime;
                    // This keeps End after Start. For example, moving Start to 10 while End is 8
                    // sets End to 13.
                    if (callout.End <= callout.Start) callout.End = callout.Start + 3;
                    form.Refresh();
                }),
                Form.Button(Str.Common_EndAtPlayhead, () => { callout.End = model.CurrentTime; form.Refresh(); })
            }
        };

        var done = new Button { Content = Str.Common_Done, IsDefault = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        done.Classes.Add("accent");
        // This is the only path that writes the edits back to the model.
        done.Click += (_, _) => { model.SaveCallout(callout); Close(); };
        var cancel = new Button { Content = Str.Dialog_Cancel, IsCancel = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();

        var actions = new DockPanel { LastChildFill = false };
        // Delete is offered only when editing an existing callout, and it removes the callout by
        // the copy's Id.
        if (!isNew) actions.Children.Add(Form.Button(Str.Editor_Delete, () => { model.RemoveCallout(callout.Id); Close(); }));
        var finish = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        finish.Children.Add(cancel);
        finish.Children.Add(done);
        // With LastChildFill off, docking finish right pushes Cancel and Done to the right edge
        // while Delete stays on the left.
        DockPanel.SetDock(finish, Dock.Right);
        actions.Children.Add(finish);

        var entrance = form.Picker(Str.Animation_Entrance, Enum.GetValues<Entrance>(), e => e.Title(),
            () => callout.Entrance, e => callout.Entrance = e);
        form.OnRefresh(() => entrance.IsVisible = callout.Kind != CalloutKind.Highlight);

        var body = new StackPanel
        {
            Spacing = 12,
            Margin = new Avalonia.Thickness(0, 12, 0, 0),
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 16,
                    Children = { kind, swatches, entrance }
                },
                text,
                time,
                actions
            }
        };

        var header = new StackPanel
        {
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 0, 0, 12),
            Children =
            {
                new TextBlock { Text = Title, FontSize = 16, FontWeight = FontWeight.SemiBold },
                hint
            }
        };

        // Header and body are docked before the canvas is added last, so the canvas fills the
        // space left between them.
        var root = new DockPanel { Margin = new Avalonia.Thickness(20) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(body, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(body);
        root.Children.Add(canvas);
        Content = root;
        // The first Refresh fills in the hint, the time label and control visibility, which
        // otherwise keep their empty or default state.
        form.Refresh();
    }
}
