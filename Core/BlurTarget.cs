/*
 * Names the reasons a blur can fail to follow its target, and the three kinds of thing a blur can
 * cover.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>Why a blur could not follow what it was set to.</summary>
public enum FollowProblem
{
    NoFace,
    NoWindow,
    NoWindowData,
    NoFaceDetection,
    NoPicture,
}

/// <summary>What a blur covers.</summary>
public enum BlurTarget
{
    Window,
    Face,
    Area,
}
