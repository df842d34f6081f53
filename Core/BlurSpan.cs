/*
 * Holds an inclusive range: Contains is true at both Start and End.
 */
namespace TorveTra.Core;

/// <summary>
/// An enabled range in exported video time.
/// </summary>
public readonly record struct BlurSpan(double Start, double End)
{
    public bool Contains(double time) => time >= Start && time <= End;
}
