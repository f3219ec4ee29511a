/*
 * Immutable progress snapshot holding a percentage, a status text and an indeterminate flag. It
 * has value equality, a deconstructor and a text form made of braced name-value pairs.
 */
using System;
using System.Text;
using Resources;

namespace Dialogs;

internal readonly struct ProgressState : IEquatable<ProgressState>
{
	private readonly double percent;

	private readonly string status;

	private readonly bool indeterminate;

	public double Percent
	{
		get
		{
			return percent;
		}
		init
		{
			percent = value;
		}
	}

	public string Status
	{
		get
		{
			return status;
		}
		init
		{
			status = value;
		}
	}

	public bool Indeterminate
	{
		get
		{
			return indeterminate;
		}
		init
		{
			indeterminate = value;
		}
	}

	public ProgressState(double percent, string status, bool indeterminate)
	{
		this.percent = percent;
		this.status = status;
		this.indeterminate = indeterminate;
	}

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(StringTable.GetString2218());
		stringBuilder.Append(StringTable.GetString2219());
		// PrintMembers always returns true, so a space always comes before the closing brace.
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	private bool PrintMembers(StringBuilder builder)
	{
		builder.Append(StringTable.GetString2220());
		// Double.ToString uses the current culture, so 12.5 may print as 12,5.
		builder.Append(Percent.ToString());
		builder.Append(StringTable.GetString2221());
		builder.Append(Status);
		builder.Append(StringTable.GetString2222());
		builder.Append(Indeterminate.ToString());
		return true;
	}

	public static bool operator !=(ProgressState left, ProgressState right)
	{
		return !(left == right);
	}

	public static bool operator ==(ProgressState left, ProgressState right)
	{
		return left.Equals(right);
	}

	public override int GetHashCode()
	{
		// Fields are folded in order with the multiplier -1521134295. Overflow wraps in the
		// default unchecked context, and a null status hashes to 0.
		return (System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(percent) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(status)) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(indeterminate);
	}

	public override bool Equals(object obj)
	{
		// A boxed value of another type, or null, returns false.
		return obj is ProgressState && Equals((ProgressState)obj);
	}

	public bool Equals(ProgressState other)
	{
		// The double comparer uses Equals, so two NaN percents count as equal, unlike with the
		// double == operator. Two null statuses are also equal.
		return System.Collections.Generic.EqualityComparer<double>.Default.Equals(percent, other.percent) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(status, other.status) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(indeterminate, other.indeterminate);
	}

	/// <summary>
	/// Lets callers write var (percent, status, indeterminate) = state.
	/// </summary>
	public void Deconstruct(out double percent, out string status, out bool indeterminate)
	{
		percent = Percent;
		status = Status;
		indeterminate = Indeterminate;
	}
}
