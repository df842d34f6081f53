/*
 * Builds a dialog around a working copy of a callout. The kind picker, text field, swatches and
 * time buttons all write into that copy, redraw the CalloutCanvas preview, and call form.Refresh
 * so the hint, visibility and time read-out follow the current kind and times. Nothing reaches the
 * model until a footer button runs: Done passes the copy to model.SaveCallout, Delete calls
 * model.RemoveCallout with its Id, and Cancel only closes.
 */
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorveTra.Editor;

/// <summary>Dialog for creating or editing a callout: kind, text, colour, time span and position on the preview; Done saves, Cancel discards, Delete removes.</summary>
public sealed class CalloutEditor : Window
{
    public CalloutEditor(EditorModel model, Callout original, bool isNew)
    {
        // Every edit goes to this copy, never to original, so closing through Cancel or the window
        // frame stores nothing.
        var callout = original.Copy();
        Title = isNew ? Strings.Callout_Title : Strings.Callout_EditTitle;
        Width = 820;
        Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var form = new Form();
        var canvas = new CalloutCanvas(model, callout);
        var hint = Form.Caption("");
        form.OnRefresh(() => hint.Text = callout.Kind.IsArea() ? Strings.Callout_HintArea : callout.Kind == CalloutKind.Arrow ? Strings.Callout_HintArrow : Strings.Callout_HintPoint);
        var kindPicker = form.Picker(Strings.Callout_Kind, Enum.GetValues<CalloutKind>(), k => Localization.Title(k), () => callout.Kind, k =>
        {
            // fresh only supplies default A, B and Text for the new kind; the callout keeps its
            // own Id, Start, End and Color.
            var fresh = Callout.New(k, callout.Start, model.Project.Duration, model.NextCalloutNumber);
            callout.Kind = k;
            // The test compares with the kind the dialog opened with, not the previous pick. A and
            // B are replaced when the new kind's IsPoint differs from original's or the new kind
            // is Arrow; otherwise the current positions stay.
            if (k.IsPoint() != original.Kind.IsPoint() || k == CalloutKind.Arrow)
            {
                callout.A = fresh.A;
                callout.B = fresh.B;
            }

            // Existing text survives kind changes; default text is filled in only when the new
            // kind shows text and the field is empty.
            if (k.HasText() && callout.Text.Length == 0)
            {
                callout.Text = fresh.Text;
            }

            canvas.InvalidateVisual();
            form.Refresh();
        });
        var text = form.Field(() => callout.Text, v =>
        {
            callout.Text = v;
            canvas.InvalidateVisual();
        }, Strings.Callout_TextPlaceholder);
        form.OnRefresh(() => text.IsVisible = callout.Kind.HasText());
        var swatches = form.Swatches(Callout.Palette, () => callout.Color, c =>
        {
            callout.Color = c;
            canvas.InvalidateVisual();
        });
        form.OnRefresh(() => swatches.IsVisible = callout.Kind.HasColor());
        // Time: read-out plus "from the current playhead" / "to".
        var timeText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontFeatures = FontFeatureCollection.Parse("tnum") };
        form.OnRefresh(() => timeText.Text = string.Format(Strings.Hide_FromTo, Localization.TimeText(callout.Start), Localization.TimeText(callout.End)));
        var whenRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                timeText,
                Form.Button(Strings.Common_StartAtPlayhead, () =>
                {
                    callout.Start = model.CurrentTime;
                    // Keeps End after Start. If Start moves to 12.5 while End is 10, End becomes
                    // 15.5; an End already later than the new Start is left alone.
                    if (callout.End <= callout.Start)
                    {
                        callout.End = callout.Start + 3;
                    }

                    form.Refresh();
                }),
                Form.Button(Strings.Common_EndAtPlayhead, () =>
                {
                    // There is no check here, so End can be set at or before Start.
                    callout.End = model.CurrentTime;
                    form.Refresh();
                }),
            },
        };

        // With IsDefault set, Enter triggers Done; IsCancel on cancel lets Escape close without
        // saving.
        var done = new Button { Content = Strings.Common_Done, IsDefault = true, MinWidth = 90,  HorizontalContentAlignment = HorizontalAlignment.Center};
        done.Classes.Add("accent");
        done.Click += (_, _) =>
        {
            model.SaveCallout(callout);
            Close();
        };
        var cancel = new Button { Content = Strings.Dialog_Cancel, IsCancel = true, MinWidth = 90,  HorizontalContentAlignment = HorizontalAlignment.Center};
        cancel.Click += (_, _) => Close();
        // LastChildFill is off so the right-docked button group keeps its own width instead of
        // stretching, while Delete, added first, sits on the left.
        var footer = new DockPanel { LastChildFill = false };
        if (!isNew)
        {
            footer.Children.Add(Form.Button(Strings.Editor_Delete, () =>
            {
                model.RemoveCallout(callout.Id);
                Close();
            }));
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { cancel, done } };
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);

        var controls = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                new TextBlock { Text = Title, FontSize = 16, FontWeight = FontWeight.SemiBold },
                hint,
            },
        };
        var wholeForm = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 16,
                    Children = { kindPicker, swatches },
                },
                text,
                whenRow,
                footer,
            },
        };
        DockPanel.SetDock(controls, Dock.Top);
        DockPanel.SetDock(wholeForm, Dock.Bottom);
        // DockPanel gives the leftover space to its last child, so canvas must stay last here to
        // fill the middle of the window.
        Content = new DockPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                controls,
                wholeForm,
                canvas,
            },
        };
        // The hint, field visibility and time read-out are set only inside OnRefresh callbacks, so
        // this call gives them their first values.
        form.Refresh();
    }
}
