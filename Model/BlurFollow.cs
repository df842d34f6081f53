/*
 * Holds a moving blur area over footage as an anchor box, a cached time-ordered path of boxes and
 * sorted user keyframes, and turns them into a rectangle for any time. TrackedAt interpolates the
 * path alone. AreaAt starts from that result and adds each nearby keyframe's offset from the path,
 * so keyframes bend the path locally instead of replacing it. Editing methods never alter the
 * record's lists; they return a copy through a with-expression, or the same instance when nothing
 * changes. Paths can be thinned by WithoutRepeats and Simplified, and the path and lost spans are
 * stored as flat number arrays through FlatNumbers, whose reader refuses any non-numeric entry.
 */
using System.Text.Json.Serialization;

namespace TorveTra.Model;

/// <summary>Optional bounded path for a moving head-blur footage target.</summary>
public sealed record BlurFollow
{
	/// <summary>The head pose itself is the keyframe, so a target's area at exactly that time
	/// is the footage's own pose and every surface agrees.</summary>
	public const double KeyframeReach = 1;

	/// <summary>The instant past a target's end and its successor's start. Receding stops
	/// meeting approaching there, so the handoff is a visible jump meant to be set by hand.</summary>
	public const double JumpGap = 1e-3;

	/// <summary>
	/// Tolerance, in the units of box times, for treating two times as one moment: Covers widens
	/// both ends by it, Seeds drops keyframes this close to the anchor, WithoutKeyframe searches
	/// this far, and WithKeyframe replaces within a sixth of it.
	/// </summary>
	public const double SameMoment = 0.05;

	public BlurTarget Target { get; init; }

	/// <summary>New blur starts as a width-by-height area centred finely on the subject at
	/// the current time; it is never converted to a full-time fixed area merely by opening.</summary>
	public BlurBox Anchor { get; init; }

	/// <summary>An explicit, user-reviewed analysis window. Uncommitted footage defaults to
	/// the first authored blur segment; null is an unresolved entity rather than timeline span.</summary>
	public int? Window { get; init; }

	/// <summary>The anchor-first continuous source path. External projects may omit it, after
	/// which the anchor has Replace semantics until Track creates the path cache.</summary>
	[JsonConverter(typeof(BlurPathJson))]
	public List<BlurBox> Path { get; init; } = [];

	/// <summary>Source-time spans detection proved were not the tracked head. They remain outside
	/// Path; rendering gives them no interpolation or Move arrival.</summary>
	[JsonConverter(typeof(LostSpansJson))]
	public List<LostSpan> Lost { get; init; } = [];

	/// <summary>Temporary detection boxes: deliberately absent from <see cref="Covers"/>.</summary>
	public List<BlurBox> Keyframes { get; init; } = [];

	/// <summary>Reports whether committed motion covers a visible or scrubbable time range.</summary>
	public bool Covers(
		double start,
		double end ) =>
		Path.Count > 0 &&
		Path[ 0 ].Time <= Math.Max( Math.Min( start, end ), 0 ) + SameMoment &&
		Path[ ^1 ].Time >= Math.Max( start, end ) - SameMoment;

	/// <summary>Two footage layers on the same clip refer to one analysis only when the target,
	/// anchor, window and seeds all agree. Reports may compare a batch against its own snapshot.</summary>
	public bool SameRequest(
		BlurFollow? other ) =>
		other is not null &&
		other.Target == Target &&
		other.Anchor == Anchor &&
		other.Window == Window &&
		other.Keyframes.SequenceEqual(
			Keyframes );

	/// <summary>Every user request in ascending order. The anchor is always a request, so old
	/// intermediate keyframes that coincide with it cannot displace the visible/saved endpoint.</summary>
	[JsonIgnore]
	public List<BlurBox> Seeds =>
		[ .. (Keyframes.Where(
			k => Math.Abs(
				k.Time - Anchor.Time ) > SameMoment ))
			.Prepend( Anchor )
			.OrderBy( k => k.Time ) ];

	/// <summary>Interpolates the cached analysis path. Requests deliberately do not alter it:
	/// original source frames remain the primary reference until a solve is committed.</summary>
	public RectD TrackedAt(
		double time )
	{
		// The binary search below assumes Path is in ascending time order, which the JSON reader
		// enforces.
		var path = Path;

		// With no path yet, the anchor's rectangle stands for every time.
		if ( path.Count == 0 )
			return Anchor.Rect;

		var first = path[ 0 ];

		// Times outside the path hold the nearest end box rather than extrapolating.
		if ( time <= first.Time )
			return first.Rect;

		var last = path[ ^1 ];

		if ( time >= last.Time )
			return last.Rect;

		// Finds the last box whose time is at or before the requested time; with times 0, 1, 2, 3
		// and time 1.5 it ends at index 1, so boxes 1 and 2 are blended at fraction 0.5.
		var low = 0;
		var high = path.Count - 1;

		while ( low < high )
		{
			// Rounding the midpoint up keeps the loop moving when high is low + 1; rounding down
			// would leave low assigned to itself forever.
			var middle = (low + high + 1) / 2;

			if ( path[ middle ].Time <= time )
				low = middle;
			else
				high = middle - 1;
		}

		var before = path[ low ];
		// Time is strictly below the last box's time here, so low + 1 is always inside the list;
		// the Min only guards the index.
		var after = path[ Math.Min( low + 1, path.Count - 1 ) ];
		var span = after.Time - before.Time;

		// Guards against dividing by a near-zero gap between two neighbouring boxes.
		if ( span <= 1e-9 )
			return after.Rect;

		return RectD.Lerp( before.Rect, after.Rect,
			(time - before.Time) / span );
	}

	/// <summary>Displays exact committed and request frames, locally reviewing the cached
	/// path between them. Escaping a request range uses a gentle three-point ease.</summary>
	public RectD AreaAt(
		double time )
	{
		// Keyframes have no effect until a path exists.
		if ( Path.Count == 0 )
			return Anchor.Rect;

		var tracked = TrackedAt( time );
		var requests = Keyframes;

		if ( requests.Count == 0 )
			return tracked;

		// A request's offset is how far its rectangle sits from the tracked path at its own time,
		// component by component.
		RectD Delta( BlurBox key ) => Difference( key.Rect, TrackedAt( key.Time ) );

		// before is the last request at or before the time and after the first at or after it;
		// both rely on Keyframes being sorted, which WithKeyframe maintains.
		var before = -1;
		var after = -1;

		for ( var i = 0; i < requests.Count; i++ )
		{
			if ( requests[ i ].Time <= time )
				before = i;

			if ( after < 0 && requests[ i ].Time >= time )
				after = i;
		}

		RectD delta;

		// Requests at most 2 time units apart are joined by blending their offsets linearly:
		// offsets of X +0.1 at 4 and +0.3 at 5 give +0.15 at time 4.25.
		if ( before >= 0 && after >= 0 && before != after && requests[ after ].Time - requests[ before ].Time <= 2 )
			delta = RectD.Lerp( Delta( requests[ before ] ), Delta( requests[ after ] ),
				(time - requests[ before ].Time) / Math.Max( requests[ after ].Time - requests[ before ].Time, 1e-9 ) );
		else
		{
			// Exactly on a request time both indices point at it, and the request's own rectangle
			// is shown rather than tracked plus offset.
			if ( before >= 0 && before == after )
				return requests[ before ].Rect;

			// Away from a close pair, each side's offset fades out over KeyframeReach: a request
			// at 3 with X offset +0.1 contributes +0.05 at time 3.5 and nothing from time 4.
			// Because this branch covers gaps over 2, at most one side still has a non-zero
			// weight.
			double beforeWeight = before < 0 ? 0 : Fade( time - requests[ before ].Time );
			double afterWeight = after < 0 ? 0 : Fade( requests[ after ].Time - time );
			var beforeOffset = before < 0 ? RectD.Empty : Delta( requests[ before ] );
			var afterOffset = after < 0 ? RectD.Empty : Delta( requests[ after ] );
			delta = new RectD( beforeOffset.X * beforeWeight + afterOffset.X * afterWeight,
				beforeOffset.Y * beforeWeight + afterOffset.Y * afterWeight,
				beforeOffset.Width * beforeWeight + afterOffset.Width * afterWeight,
				beforeOffset.Height * beforeWeight + afterOffset.Height * afterWeight );
		}

		// Width and height are held at no less than 0.002 so a negative offset cannot collapse or
		// invert the area.
		return new RectD( tracked.X + delta.X, tracked.Y + delta.Y,
			Math.Max( tracked.Width + delta.Width, 0.002 ),
			Math.Max( tracked.Height + delta.Height, 0.002 ) );
	}

	static RectD Difference(
		RectD a,
		RectD b ) => new( a.X - b.X,
			a.Y - b.Y,
			a.Width - b.Width,
			a.Height - b.Height );

	/// <summary>
	/// Smoothstep over KeyframeReach: distance 0 gives 1, 0.5 gives 0.5, 1 or more gives 0, with
	/// zero slope at both ends so the offset eases in and out.
	/// </summary>
	static double Fade(
		double distance )
	{
		var value = Math.Clamp(
			1 - distance / KeyframeReach,
			0,
			1 );

		return value * value * (3 - 2 * value);
	}

	/// <summary>Adds or replaces an explicit seed while preserving blur times and order.</summary>
	public BlurFollow WithKeyframe(
		BlurBox box,
		double sameWithin = SameMoment / 6 )
	{
		// The time is rounded to four decimals before the replace check, the same precision the
		// path and lost-span writers keep for time.
		box.Time = Math.Round(
			box.Time,
			4 );

		// Any existing key within sameWithin of the new time is replaced; with the default of
		// about 0.0083, a key at 2.000 is replaced by one at 2.005 but kept beside one at 2.01.
		// Sorting keeps AreaAt's index scan valid.
		var keys = Keyframes
			.Where( k => Math.Abs(
				k.Time - box.Time ) > sameWithin )
			.Append( box )
			.OrderBy( k => k.Time )
			.ToList();

		return this with { Keyframes = keys };
	}

	/// <summary>Keeps only the explicit requests inside a time range and moves an anchor that
	/// lies outside it to the nearest bound, taking the tracked area there. The cached path
	/// is untouched.</summary>
	public BlurFollow Within(
		double start,
		double end )
	{
		// Start and end may arrive in either order.
		var lower = Math.Min( start, end );
		var upper = Math.Max( start, end );
		// The 1e-9 margin keeps keys that sit on a bound despite rounding.
		var keys = Keyframes
			.Where( k => k.Time >= lower - 1e-9 && k.Time <= upper + 1e-9 )
			.ToList();

		var anchor = Anchor;

		// An anchor outside the range moves to the nearer bound and takes the tracked area there:
		// for the range 2 to 5, an anchor at 7 becomes an anchor at 5 with TrackedAt(5).
		if ( anchor.Time < lower - 1e-9 || anchor.Time > upper + 1e-9 )
		{
			var time = Math.Round(
				Math.Clamp( anchor.Time,
					lower,
					upper ),
				4 );

			anchor = BlurBox.At( time, TrackedAt( time ) );
		}

		// Returning the same instance when nothing was dropped or moved lets callers detect a
		// no-op by reference.
		return keys.Count != Keyframes.Count || anchor != Anchor
			? this with { Anchor = anchor, Keyframes = keys }
			: this;
	}

	/// <summary>Removes one explicit seed near a time, if present.</summary>
	public BlurFollow WithoutKeyframe(
		double time,
		double within = SameMoment )
	{
		// Only the single closest key within the window is chosen: with keys at 1.98 and 2.03 and
		// time 2, the key at 1.98 is picked.
		var nearest = Keyframes
			.Where( k => Math.Abs(
				k.Time - time ) <= within )
			.OrderBy( k => Math.Abs( k.Time - time ) )
			.Take( 1 )
			.ToList();

		// Filtering by inequality drops every key that compares equal to the chosen one, not just
		// one entry.
		return nearest.Count == 0
			? this
			: this with { Keyframes = [ .. Keyframes.Where( k => k != nearest[ 0 ] ) ] };
	}

	/// <summary>Conservatively removes duplicated neighbours without approving new motion.</summary>
	public static List<BlurBox> WithoutRepeats(
		IReadOnlyList<BlurBox> path )
	{
		// Two or fewer boxes have no interior box to drop.
		if ( path.Count <= 2 )
			return [ .. path ];

		var result = new List<BlurBox> { path[ 0 ] };

		for ( var i = 1; i < path.Count - 1; i++ )
		{
			var lastRect = result[ ^1 ].Rect;

			// An interior box is dropped only when it repeats both the last kept box and the next
			// one, so each run of identical rectangles keeps its first and last box and the hold
			// still starts and ends at the right times. Rectangles A, A, A, B keep indices 0, 2
			// and 3.
			if ( path[ i ].Rect == lastRect && path[ i ].Rect == path[ i + 1 ].Rect )
				continue;

			result.Add( path[ i ] );
		}

		result.Add( path[ ^1 ] );

		return result;
	}

	/// <summary>Simplifies a path as a bounded area curve, treating a shorter-than-one-source-frame
	/// time gap as a deliberate visible jump that survives at full resolution. Both
	/// endpoints of each such jump are kept: removing either one would remove or lose the
	/// jump marker. Time is then preserved; stability never changes the sequence's duration.</summary>
	public static List<BlurBox> Simplified(
		IReadOnlyList<BlurBox> path,
		double tolerance = 0.0015 )
	{
		if ( path.Count <= 2 )
			return [ .. path ];

		var keep = new bool[ path.Count ];

		// keep marks boxes that must survive; the two ends always do.
		keep[ 0 ] = keep[ ^1 ] = true;

		for ( var i = 1; i < path.Count; i++ )
		{
			// Each pair of neighbours closer than 0.0015 in time keeps both members; this
			// threshold is fixed and separate from tolerance.
			if ( path[ i ].Time - path[ i - 1 ].Time <= 0.0015 )
			{
				keep[ i ] = true;
				keep[ i - 1 ] = true;
			}
		}

		// Every run between consecutive kept boxes that has at least one box inside becomes a
		// range to examine; a stack of ranges stands in for recursion.
		var ranges = new Stack<(int Start, int End)>();
		var start = 0;

		for ( var i = 1; i < path.Count; i++ )
		{
			if ( !keep[ i ] )
				continue;

			if ( i - start > 1 )
				ranges.Push( (start, i) );

			start = i;
		}

		while ( ranges.Count > 0 )
		{
			var (left, right) = ranges.Pop();
			var before = path[ left ];
			var after = path[ right ];
			var largest = 0.0;
			var at = -1;

			for ( var i = left + 1; i < right; i++ )
			{
				// Each inner box is compared with the straight-line blend of the range ends at its
				// own time; equal end times use progress 0.
				var progress = after.Time > before.Time
					? (path[ i ].Time - before.Time) / (after.Time - before.Time)
					: 0;

				var expected = RectD.Lerp( before.Rect, after.Rect, progress );
				var actual = path[ i ];
				// The error is the largest absolute difference among the left, top, right and
				// bottom edges.
				var error = Math.Max(
					Math.Max( Math.Abs( expected.X - actual.X ), Math.Abs( expected.Y - actual.Y ) ),
					Math.Max( Math.Abs( expected.MaxX - (actual.X + actual.Width) ),
						Math.Abs( expected.MaxY - (actual.Y + actual.Height) ) ) );

				if ( error > largest )
				{
					largest = error;
					at = i;
				}
			}

			// If even the worst box is within tolerance, the whole range drops its inner boxes;
			// otherwise that box is kept and both halves are checked again. X values 0, 0.01, 0 at
			// times 0, 1, 2 give an error of 0.01 at time 1, above 0.0015, so that box stays.
			if ( largest <= tolerance || at < 0 )
				continue;

			keep[ at ] = true;

			if ( at - left > 1 )
				ranges.Push( (left, at) );

			if ( right - at > 1 )
				ranges.Push( (at, right) );
		}

		// Kept boxes are copied in their original order, so times stay ascending.
		var result = new List<BlurBox>();

		for ( var i = 0; i < path.Count; i++ )
			if ( keep[ i ] )
				result.Add( path[ i ] );

		return result;
	}
}

/// <summary>Number arrays use up to five decimals for rectangles and four for time, keeping
/// timestamp, x, y, width and height authoritative while removing structural JSON noise.</summary>
public sealed class BlurPathJson : JsonConverter<List<BlurBox>>
{
	public override List<BlurBox> Read(
		ref System.Text.Json.Utf8JsonReader reader,
		Type typeToConvert,
		System.Text.Json.JsonSerializerOptions options )
	{
		// The whole path is one flat array of numbers, five per box, in the order time, x, y,
		// width, height.
		var raw = FlatNumbers.Read( ref reader );
		var result = new List<BlurBox>();

		// A non-numeric entry or a count not divisible by five discards the whole path rather than
		// guessing the grouping.
		if ( raw == null || raw.Count % 5 != 0 )
			return result;

		for ( var i = 0; i < raw.Count; i += 5 )
		{
			var box = new BlurBox(
				raw[ i ],
				raw[ i + 1 ],
				raw[ i + 2 ],
				raw[ i + 3 ],
				raw[ i + 4 ] );

			// A backward timestamp makes both the path and arrival edits ambiguous. Reject the
			// user path as a whole and fall back to the Replace-only anchor rather than sorting.
			if ( result.Count > 0 && box.Time < result[ ^1 ].Time )
				return [];

			// Equal timestamps pass; only a strictly earlier one rejects the path.
			result.Add( box );
		}

		return result;
	}

	public override void Write(
		System.Text.Json.Utf8JsonWriter writer,
		List<BlurBox> value,
		System.Text.Json.JsonSerializerOptions options )
	{
		// The array is built as text and written raw with validation skipped, so every number must
		// come through FlatNumbers.Append, which writes only finite, invariant-culture numbers.
		var text = new System.Text.StringBuilder( "[" );

		foreach ( var box in value )
		{
			// A length above 1 means something follows the opening bracket, so every box after the
			// first is preceded by a comma.
			if ( text.Length > 1 )
				text.Append( ',' );

			// A box at time 1.23456 with x 0.5 is written as 1.2346,0.5,… with trailing zeros
			// dropped.
			FlatNumbers.Append( text, box.Time, 4 ).Append( ',' );
			FlatNumbers.Append( text, box.X, 5 ).Append( ',' );
			FlatNumbers.Append( text, box.Y, 5 ).Append( ',' );
			FlatNumbers.Append( text, box.Width, 5 ).Append( ',' );
			FlatNumbers.Append( text, box.Height, 5 );
		}

		writer.WriteRawValue( text.Append( ']' ).ToString(), true );
	}
}

/// <summary>Lost spans share this compact representation with path times: four
/// decimals distinguish consecutive source frames, so [[s,e]] never widens to neighbouring
/// frames.</summary>
public sealed class LostSpansJson : JsonConverter<List<LostSpan>>
{
	public override List<LostSpan> Read(
		ref System.Text.Json.Utf8JsonReader reader,
		Type typeToConvert,
		System.Text.Json.JsonSerializerOptions options )
	{
		var result = new List<LostSpan>();

		// Anything other than an array is skipped whole and read as no spans.
		if ( reader.TokenType != System.Text.Json.JsonTokenType.StartArray )
		{
			reader.Skip();
			return result;
		}

		while ( reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndArray )
		{
			// Each entry must be a two-number array whose end is not before its start; a bad entry
			// is dropped on its own and the others are kept, unlike a bad path, which is discarded
			// whole.
			var raw = FlatNumbers.Read( ref reader );

			if ( raw != null && raw.Count == 2 && raw[ 1 ] >= raw[ 0 ] )
				result.Add( new LostSpan( raw[ 0 ], raw[ 1 ] ) );
		}

		return result;
	}

	public override void Write(
		System.Text.Json.Utf8JsonWriter writer,
		List<LostSpan> value,
		System.Text.Json.JsonSerializerOptions options )
	{
		var text = new System.Text.StringBuilder( "[" );

		foreach ( var span in value )
		{
			if ( text.Length > 1 )
				text.Append( ',' );

			text.Append( '[' );
			FlatNumbers.Append( text, span.Start, 4 ).Append( ',' );
			FlatNumbers.Append( text, span.End, 4 ).Append( "]" );
		}

		writer.WriteRawValue( text.Append( ']' ).ToString(), true );
	}
}

/// <summary>
/// Shared reader and writer for the flat numeric arrays used by both converters.
/// </summary>
public static class FlatNumbers
{
	/// <summary>Accepts only finite numeric tokens; returns null unless every token was numeric.</summary>
	public static List<double>? Read(
		ref System.Text.Json.Utf8JsonReader reader )
	{
		if ( reader.TokenType != System.Text.Json.JsonTokenType.StartArray )
		{
			reader.Skip();
			return null;
		}

		var values = new List<double>();
		// uniform turns false at the first non-numeric or non-finite token, but reading continues
		// so the reader still finishes on the array's closing bracket.
		var uniform = true;

		while ( reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndArray )
		{
			if ( reader.TokenType == System.Text.Json.JsonTokenType.Number &&
				reader.TryGetDouble( out var number ) && double.IsFinite( number ) )
			{
				values.Add( number );
			}
			else
			{
				uniform = false;
				// Skip consumes a nested array or object entirely, keeping the outer loop aligned.
				reader.Skip();
			}
		}

		return uniform
			? values
			: null;
	}

	public static System.Text.StringBuilder Append(
		System.Text.StringBuilder text,
		double value,
		int decimals )
	{
		// Non-finite values are written as 0 so the raw JSON never holds NaN or infinity;
		// Math.Round here rounds halves to even.
		var rounded = Math.Round( double.IsFinite( value )
			? value
			: 0, decimals );

		// Turns negative zero into positive zero so -0 is never written.
		if ( rounded == 0 )
			rounded = 0;

		// The 0.#### pattern writes at most the given decimals and drops trailing zeros, so 3.0
		// becomes 3 and 2.50 becomes 2.5.
		return text.Append( rounded.ToString( "0." + new string( '#', decimals ),
			System.Globalization.CultureInfo.InvariantCulture ) );
	}
}
