/*
 * A stretch of clip time whose Contains includes both Start and End.
 */
namespace TorveTra.Model;

/// <summary>A stretch of the clip with nothing to copy the part of the screen from.</summary>
public readonly record struct LostSpan(double Start, double End)
{
    public bool Contains(double time) => time >= Start && time <= End;
}
