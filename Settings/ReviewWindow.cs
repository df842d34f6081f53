using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Resources;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace TorveTra.Settings;

/// <summary>The review form. Only one is open at a time; what it holds
/// when closed without sending is there again the next time it opens.
/// Once a review has gone in, it no longer opens.</summary>
public sealed class ReviewWindow : Window
{
    private static ReviewWindow? s_window;

    private readonly List<Button> _stars = [];
    private readonly TextBox _name;
    private readonly TextBox _text;
    private readonly TextBlock _counter;
    private readonly TextBlock _status;
    private readonly Button _send;
    private readonly Button _cancel;
    private readonly StackPanel _form;
    private int _rating;
    private bool _sending;

    /// <summary>Opens it, or brings back the one already on screen.</summary>
    public static void ShowSingle()
    {
        if (Reviews.Sent) return;
        s_window ??= new ReviewWindow();
        WindowHelpers.Present(s_window);
    }

    private ReviewWindow()
    {
        _name = new TextBox {
            MaxLength = 120,
            AcceptsReturn = false,
            PlaceholderText = Strings.Review_NamePlaceholder,
        };
        _text = new TextBox {
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Height = 150,
            PlaceholderText = Strings.Review_TextPlaceholder,
        };
        _counter = new TextBlock { FontSize = 11.5, Foreground = Palette.SecondaryText, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        _status = new TextBlock { FontSize = 12.5, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        _send = new Button { Content = Strings.Review_Send, IsDefault = true };
        _cancel = new Button { Content = Strings.Dialog_Cancel, IsCancel = true };

        Title = Strings.Review_Title;
        Width = 480;
        SizeToContent = Avalonia.Controls.SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AppIcons.Apply(this);

        var stars = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 2 };
        for (var value = 1; value <= 5; value++)
        {
            var v = value;
            var star = new Button {
                Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                Padding = new Avalonia.Thickness(3),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            ToolTip.SetTip(star, string.Format(CultureInfo.CurrentCulture, Strings.Review_Stars, v));
            AutomationProperties.SetName(star, string.Format(CultureInfo.CurrentCulture, Strings.Review_Stars, v));
            star.Click += (_, _) => { _rating = v; Update(); };
            _stars.Add(star);
            stars.Children.Add(star);
        }
        // The stars also answer to the arrow keys.
        stars.KeyDown += (_, e) =>
        {
            if ((e.Key == Avalonia.Input.Key.Left || e.Key == Avalonia.Input.Key.Down) && _rating > 1)
            { _rating--; Update(); e.Handled = true; }
            if ((e.Key == Avalonia.Input.Key.Right || e.Key == Avalonia.Input.Key.Up) && _rating < 5)
            { _rating++; Update(); e.Handled = true; }
        };

        var draft = Reviews.Draft;
        _rating = draft.Rating;
        _name.Text = draft.Name;
        _text.Text = draft.Text;
        _name.TextChanged += (_, _) => Update();
        _text.TextChanged += (_, _) => Update();

        _send.Classes.Add("accent");
        _send.Click += (_, _) => Send();
        _cancel.Click += (_, _) => Close();

        var form = new StackPanel { Spacing = 6 };
        form.Children.Add(new TextBlock
        {
            Text = string.Format(Strings.Review_Heading, "TorveTra"),
            FontSize = 20, FontWeight = Avalonia.Media.FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        form.Children.Add(Label(Strings.Review_Rating, 10));
        form.Children.Add(stars);
        form.Children.Add(Label(Strings.Review_Name, 10));
        form.Children.Add(_name);
        form.Children.Add(Label(Strings.Review_Text, 10));
        form.Children.Add(_text);
        form.Children.Add(_counter);
        form.Children.Add(new TextBlock { Text = Strings.Review_Note, FontSize = 11.5, Foreground = Palette.SecondaryText, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 6, 0, 0) });
        form.Children.Add(_status);
        _form = form;

        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 16, 0, 0) };
        buttons.Children.Add(_cancel);
        buttons.Children.Add(_send);

        Content = new StackPanel { Margin = new Avalonia.Thickness(24, 20, 24, 20), Children = { _form, buttons } };
        Closed += (_, _) =>
        {
            if (!Reviews.Sent) Reviews.Draft = Current();
            s_window = null;
        };
        Update();
    }

    private static TextBlock Label(string text, double top) => new()
    {
        Text = text,
        FontWeight = Avalonia.Media.FontWeight.SemiBold,
        Margin = new Avalonia.Thickness(0, top, 0, 2),
    };

    private ReviewDraft Current() => new(_rating, _name.Text ?? "", _text.Text ?? "");

    private void Update()
    {
        for (var i = 0; i < _stars.Count; i++)
        {
            var filled = i < _rating;
            _stars[i].Content = Icons.Make(filled ? "\uF719" : "\uF710",
                26, filled ? new SolidColorBrush(Palette.Amber) : Palette.SecondaryText, filled);
        }

        var length = ReviewRules.Length(ReviewRules.CleanText(_text.Text ?? ""));
        _counter.Text = length < 20
            ? string.Format(CultureInfo.CurrentCulture, Strings.Review_TooShort, 20, length)
            : string.Format(CultureInfo.CurrentCulture, Strings.Review_Counter, length, 800);
        _counter.Foreground = length > 800 ? Palette.Warning : Palette.SecondaryText;

        _send.IsEnabled = !_sending && ReviewRules.InvalidField(Current()) == null;
    }

    private async void Send()
    {
        var draft = Current();
        if (_sending || ReviewRules.InvalidField(draft) != null) return;

        _sending = true;
        _send.Content = Strings.Review_Sending;
        Show(null);
        Update();

        var request = ReviewRequest.From(draft, AppInstallCount.Id,
            Reviews.Product, Reviews.Platform, AppInfo.ShortVersion,
            Core.OsRelease.Current(), Reviews.Language());
        var client = new ReviewClient(Reviews.Transport);
        var result = await client.SendAsync(request);

        _sending = false;
        _send.Content = Strings.Review_Send;

        if (result.CountsAsSent)
        {
            Reviews.MarkSent();
            Thank(result.Outcome == ReviewOutcome.AlreadySent
                ? Strings.Review_AlreadyThanks : Strings.Review_Thanks);
            return;
        }

        Reviews.Draft = draft;
        var message = result.Outcome == ReviewOutcome.Invalid
            ? result.Field == "rating" ? Strings.Review_InvalidRating
              : result.Field == "name" ? Strings.Review_InvalidName
              : result.Field == "text" ? Strings.Review_InvalidText
              : string.Format(Strings.Review_InvalidOther, result.Field ?? "?")
            : Strings.Review_TryLater;
        Show(message);
        Update();
    }

    private void Show(string? message)
    {
        _status.IsVisible = message != null;
        _status.Text = message;
        _status.Foreground = Palette.Warning;
    }

    private void Thank(string message)
    {
        var ok = new Button { Content = Strings.Dialog_OK, IsDefault = true, IsCancel = true, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        ok.Classes.Add("accent");
        ok.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24, 24, 24, 20),
            Spacing = 12,
            Children =
            {
                Icons.Make("\uF299", 40, new SolidColorBrush(Color.FromRgb(16, 185, 89)), true),
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center, FontSize = 14 },
                ok,
            },
        };
    }
}
