/*
 * A second copy of the one-line prompt in Prompt.cs, as a window of its own, which has no
 * initial text and needs an owner. It stood in BlurRegions.cs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using SkiaSharp;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Resources;

namespace TorveTra.Editor;

    /// <summary>
    /// Modal window that asks for one line of text; the constructor is private, so AskAsync is the
    /// only way to show it.
    /// </summary>
    public sealed class Prompt : Window
    {
        /// <summary>
        /// Only Save sets this, so Cancel, Escape (IsCancel) or closing the window leaves it null,
        /// and callers can tell a cancel from an empty answer.
        /// </summary>
        private string? _result;

        private Prompt(string title, string message, string placeholder)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var box = new TextBox { PlaceholderText = placeholder, MinWidth = 320 };
            var save = new Button { Content = Strings.Common_Save, IsDefault = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
            save.Classes.Add("accent");
            // A null Text becomes "", so a Save always yields a non-null string.
            save.Click += (_, _) => { _result = box.Text ?? ""; Close(); };
            var cancel = new Button { Content = Strings.Dialog_Cancel, IsCancel = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
            cancel.Click += (_, _) => Close();
            Content = new StackPanel { Margin = new Thickness(20), Spacing = 12, Children =
            {
                new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 360, Foreground = Palette.SecondaryText },
                box,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, save } },
            } };
            // Focus moves to the box once the window is open, so the user can type straight away.
            Opened += (_, _) => box.Focus();
        }

        /// <summary>
        /// Waits until the dialog closes, then returns the typed text, or null if Save was not
        /// clicked.
        /// </summary>
        public static async System.Threading.Tasks.Task<string?> AskAsync(Window? owner, string title, string message, string placeholder)
        {
            var prompt = new Prompt(title, message, placeholder);
            await prompt.ShowDialog(owner);
            return prompt._result;
        }
    }
