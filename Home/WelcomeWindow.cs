/*
 * The welcome shown over the home window until it has been completed: the three steps from a
 * recording to a video, whether this desktop lets the pointer and clicks be followed, and the two
 * ways on, getting started or trying the sample project. Either way marks the welcome completed.
 * CreateSample makes the sample project in the projects folder and opens it in the editor; the
 * home window's own sample links use it too.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorveTra.Editor;
using TorveTra.Foundation;
using TorveTra.Projects;
using TorveTra.Recording;
using TorveTra.Resources;

namespace TorveTra.Home;

/// <summary>The first-run welcome.</summary>
public sealed class WelcomeWindow : Window
{
    private static WelcomeWindow? s_window;
    /// <summary>Set while a sample is being made, so a second click does not make another.</summary>
    private static bool s_making;

    private readonly TextBlock _ready = Palette.Themed(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 }, TextBlock.ForegroundProperty, "Studio.SecondaryText");

    /// <summary>Opens the welcome, or brings the open one forward.</summary>
    public static void ShowSingle()
    {
        s_window ??= new WelcomeWindow();
        WindowHelpers.Present(s_window);
    }

    private WelcomeWindow()
    {
        Title = Strings.Welcome_Title;
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AppIcons.Apply(this);

        var steps = new StackPanel { Spacing = 14, Margin = new Thickness(0, 8) };
        steps.Children.Add(Step(1, Strings.Welcome_Step1, null));
        steps.Children.Add(Step(2, Strings.Welcome_Step2, Strings.Welcome_Step2Detail));
        steps.Children.Add(Step(3, Strings.Welcome_Step3, Strings.Welcome_Step3Detail));

        var sample = new Button { Content = Strings.Welcome_TrySample };
        sample.Click += (_, _) => { Complete(); CreateSample(this); };
        var start = new Button { Content = Strings.Welcome_GetStarted, IsDefault = true };
        start.Classes.Add("accent");
        start.Click += (_, _) => { Complete(); Close(); };

        var logo = AppIcons.LogoImage(64);
        logo.HorizontalAlignment = HorizontalAlignment.Left;
        Content = new StackPanel
        {
            Margin = new Thickness(28, 24),
            Spacing = 10,
            Children =
            {
                logo,
                new TextBlock { Text = Strings.Welcome_Heading, FontSize = 26, FontWeight = FontWeight.SemiBold },
                Palette.Themed(new TextBlock { Text = Strings.Welcome_Subtitle, TextWrapping = TextWrapping.Wrap }, TextBlock.ForegroundProperty, "Studio.SecondaryText"),
                steps,
                _ready,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { sample, start },
                },
            },
        };
        Closed += (_, _) => s_window = null;
        _ = CheckAsync();
    }

    /// <summary>One numbered step, with its detail under the title when it has one.</summary>
    private static Control Step(int number, string title, string? detail)
    {
        var badge = Palette.Themed(new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14), VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = number.ToString(System.Globalization.CultureInfo.CurrentCulture), Foreground = Brushes.White,
                FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        }, Border.BackgroundProperty, "Studio.Accent");
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (detail is not null)
            text.Children.Add(Palette.Themed(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap }, TextBlock.ForegroundProperty, "Studio.SecondaryText"));
        return new DockPanel { HorizontalSpacing = 12, Children = { badge, text } };
    }

    /// <summary>Says whether recording is ready, and what this desktop leaves out.</summary>
    private async Task CheckAsync()
    {
        if (!await PointerTracker.CanFollowAsync())
            _ready.Text = Strings.Welcome_ReadyNoPointer;
        else
            _ready.Text = InputDevices.CanRead ? Strings.Welcome_Ready : Strings.Welcome_ReadyNoClicks;
    }

    private static void Complete() => Preferences.Shared.HasCompletedWelcome = true;

    /// <summary>Makes the sample project in the projects folder and opens it in the editor.</summary>
    public static async void CreateSample(Window? owner)
    {
        if (s_making) return;
        s_making = true;
        try
        {
            string path = await Task.Run(() => Tools.MakeSample(Preferences.Shared.ProjectsPath));
            HomeWindow.Reload();
            // The welcome has done its part once the sample is open.
            s_window?.Close();
            EditorWindow.Open(path);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Write(e, "sample");
            await MessageDialog.ShowAsync(owner, e.Message, "Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            s_making = false;
        }
    }
}
