using TorveTra.Core;
using Xunit;

namespace TorveTra.Tests;

public class ProjectStyleTests
{
    static ProjectStyle Styled()
    {
        var style = new ProjectStyle
        {
            Padding = 0.12, ZoomEffect = ZoomEffect.Drift, CameraVertical = Vertical.Top, Transition = CutTransition.Slide,
            AnimateBackground = false, BackgroundKind = BackgroundKind.Wallpaper, Wallpaper = "sea.jpg",
            Zooms = [new ZoomEdit(1, 3, 2.5, new FocusPoint(0.2, 0.4))],
            Captions = [new CaptionCue(0, 1, "hi", [new CaptionCue.Word("hi", 0, 0.5)])],
            Music = new BackgroundMusic { File = "song.m4a", Volume = 0.4 },
        };
        style.Intro.Title = "Welcome";
        style.Edits.Remove(new Span(2, 3), 10);
        style.Edits.SetSpeed(4, new Span(5, 6), 10);
        return style;
    }

    [Fact]
    public void AStyleRoundTripsThroughJsonAndNewProjectsKeepItsLook()
    {
        var style = Styled();

        var json = ProjectJson.Serialize(style);
        var back = ProjectJson.Deserialize<ProjectStyle>(json)!;
        var look = NewProjectStyle.FromJson(json)!;

        Assert.Equal(style, back);
        Assert.Equal(json, ProjectJson.Serialize(back));
        Assert.Equal([new Span(0, 2), new Span(3, 5), new Span(5, 6), new Span(6, 10)], back.Edits.Kept(10));
        Assert.Equal(4, back.Edits.Segments(10)[3].Speed);
        Assert.Equal((0.12, ZoomEffect.Drift, Vertical.Top, CutTransition.Slide, false),
            (look.Padding, look.ZoomEffect, look.CameraVertical, look.Transition, look.AnimateBackground));
    }

    [Fact]
    public void UnknownKeysArePassedOverAndMissingKeysKeepTheirDefaults()
    {
        var style = NewProjectStyle.FromJson("""{"padding":0.2,"future":{"a":[1,{"b":2}]},"later":3,"zooms":null,"frameRate":30}""")!;

        Assert.Equal(0.2, style.Padding);
        Assert.Equal(30, style.FrameRate);
        Assert.Equal(new ProjectStyle().ZoomDepth, style.ZoomDepth);
        Assert.Equal(CutTransition.Fade, style.Transition);
        Assert.True(style.AnimateBackground);
    }

    [Theory]
    [InlineData("null")]
    [InlineData("[1, 2]")]
    [InlineData("{\"padding\": \"wide\"}")]
    [InlineData("{\"padding\": ")]
    public void WhatIsNotAStyleReadsAsNone(string json)
    {
        Assert.Null(NewProjectStyle.FromJson(json));
    }

    [Fact]
    public void ANewProjectStyleCarriesNothingOfItsRecording()
    {
        var style = NewProjectStyle.FromJson(ProjectJson.Serialize(Styled()))!;

        Assert.Empty(style.Captions);
        Assert.Empty(style.Edits.Splits);
        Assert.Null(style.Zooms);
        Assert.Null(style.Music);
        Assert.Null(style.Wallpaper);
        Assert.Equal(BackgroundKind.Gradient, style.BackgroundKind);
        Assert.Equal("", style.Intro.Title);
    }

    [Theory]
    [InlineData(null, BackgroundKind.Gradient)]
    [InlineData("own.jpg", BackgroundKind.Wallpaper)]
    public void ALookChangesTheLookOnlyAndAWallpaperOnlyWhereThereIsOne(string? wallpaper, BackgroundKind kind)
    {
        var style = new ProjectStyle { Wallpaper = wallpaper, Captions = [new CaptionCue(0, 1, "kept")] };
        var look = Styled();

        var looked = style.ApplyingLook(look);

        Assert.Equal(kind, looked.BackgroundKind);
        Assert.Equal(0.12, looked.Padding);
        Assert.Equal("kept", Assert.Single(looked.Captions).Text);
        Assert.Null(looked.Zooms);
        Assert.True(looked.HasLook(look));
        Assert.False(style.HasLook(look));
        Assert.Equal(0.07, style.Padding);
    }
}
