namespace TorveTra.Core;

public static class FrameRates
{
	public static readonly int[] Standard = { 24, 25, 30, 48, 50, 60, 90, 100, 120, 144, 165, 240 };

	/// <summary>The rate a recording runs at when none is set for its display.</summary>
	public const int Default = 60;

	/// <summary>The ladder of offered frame rates: everything at or below the limit.</summary>
	public static List<int> Choices(int maximum, IEnumerable<double> refreshRates)
	{
		var present = refreshRates.Select(r => (int)Math.Round(r, MidpointRounding.AwayFromZero)).Where(r => r >= 24).ToList();
		int top = Math.Max(Math.Max(maximum, present.DefaultIfEmpty(0).Max()), 30);
		return Standard.Where(r => r <= top).Concat(present.Where(r => r <= top)).Distinct().OrderBy(r => r).ToList();
	}

	/// <summary>Sixty per second when offered, otherwise the fastest offered rate that does not exceed it.</summary>
	public static int Preferred(IReadOnlyList<int> choices) =>
		choices.Contains(60) ? 60 : choices.LastOrDefault(c => c <= 60, choices.Count > 0 ? choices[^1] : 60);

	/// <summary>The requested rate, or the nearest offered one that does not exceed it.</summary>
	public static int Clamp(int wanted, IReadOnlyList<int> choices) =>
		choices.LastOrDefault(c => c <= wanted, choices.Count > 0 ? choices[0] : wanted);
}
