/*
 * Carries four settable values used to format one grid label and gives them member-wise equality
 * and hashing, record-style text output and deconstruction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Represents a GridLabelFormattingRequest
/// </summary>
public struct GridLabelFormattingRequest : IEquatable<GridLabelFormattingRequest>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GridLabelFormattingRequest"/> struct.
    /// </summary>
    /// <param name="Value">The value.</param>
    /// <param name="SuggestedDecimalPlaces">The suggested decimal places.</param>
    /// <param name="IsY">if set to <c>true</c> [is y].</param>
    /// <param name="EstimatedStep">The estimated step.</param>
    public GridLabelFormattingRequest(double Value, int SuggestedDecimalPlaces, bool IsY, double EstimatedStep)
    {
        this.Value = Value;
        this.SuggestedDecimalPlaces = SuggestedDecimalPlaces;
        this.IsY = IsY;
        this.EstimatedStep = EstimatedStep;
    }

    public double Value { get; set; }

    public int SuggestedDecimalPlaces { get; set; }

    public bool IsY { get; set; }

    public double EstimatedStep { get; set; }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("GridLabelFormattingRequest");
        builder.Append(" { ");
        // PrintMembers always returns true, so the output reads GridLabelFormattingRequest { Value
        // = 1.5, SuggestedDecimalPlaces = 2, IsY = True, EstimatedStep = 0.5 }, with one space
        // before the closing brace; numbers follow the current culture's format.
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Value = ");
        builder.Append(Value.ToString());
        builder.Append(", SuggestedDecimalPlaces = ");
        builder.Append(SuggestedDecimalPlaces.ToString());
        builder.Append(", IsY = ");
        builder.Append(IsY.ToString());
        builder.Append(", EstimatedStep = ");
        builder.Append(EstimatedStep.ToString());
        return true;
    }

    public static bool operator !=(GridLabelFormattingRequest left, GridLabelFormattingRequest right)
    {
        // Defined through ==, so the two operators can never disagree.
        return !(left == right);
    }

    public static bool operator ==(GridLabelFormattingRequest left, GridLabelFormattingRequest right)
    {
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Multiply-and-add combination over the same four members that Equals compares, so
        // requests that compare equal always get the same hash.
        return ((EqualityComparer<double>.Default.GetHashCode(Value) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(SuggestedDecimalPlaces)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(IsY)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(EstimatedStep);
    }

    public override bool Equals(object obj)
    {
        // Null, other types and boxed values of other types return false; a boxed
        // GridLabelFormattingRequest is compared member by member.
        return obj is GridLabelFormattingRequest other && Equals(other);
    }

    public bool Equals(GridLabelFormattingRequest other)
    {
        // EqualityComparer<double>.Default uses double.Equals, which treats NaN as equal to NaN,
        // so two requests holding NaN compare equal here even though NaN == NaN is false.
        return EqualityComparer<double>.Default.Equals(Value, other.Value)
            && EqualityComparer<int>.Default.Equals(SuggestedDecimalPlaces, other.SuggestedDecimalPlaces)
            && EqualityComparer<bool>.Default.Equals(IsY, other.IsY)
            && EqualityComparer<double>.Default.Equals(EstimatedStep, other.EstimatedStep);
    }

    /// <summary>
    /// Deconstructs the specified value.
    /// </summary>
    /// <param name="Value">The value.</param>
    /// <param name="SugggestedDecimalPlaces">The sugggested decimal places.</param>
    /// <param name="IsY">if set to <c>true</c> [is y].</param>
    /// <param name="EstimatedStep">The estimated step.</param>
    public void Deconstruct(out double Value, out int SugggestedDecimalPlaces, out bool IsY, out double EstimatedStep)
    {
        // The out order matches the constructor, so var (v, places, isY, step) = request; gives
        // back the values the request was built from.
        Value = this.Value;
        SugggestedDecimalPlaces = this.SuggestedDecimalPlaces;
        IsY = this.IsY;
        EstimatedStep = this.EstimatedStep;
    }
}
