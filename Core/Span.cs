namespace TorveTra.Core;

/// <summary>A stretch of time, in seconds, from <see cref="Lower"/> to <see cref="Upper"/>.</summary>
public readonly record struct Span(double Lower, double Upper)
{
    public bool Contains(double time) => time >= Lower && time <= Upper;
}
