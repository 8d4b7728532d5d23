using System.Text.Json.Serialization;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// A value carried by a <see cref="TelemetryPoint"/>. Kept as a small closed
/// hierarchy of numeric, flag and text values.
/// </summary>
[JsonDerivedType(typeof(Numeric), "numeric")]
[JsonDerivedType(typeof(Flag), "flag")]
[JsonDerivedType(typeof(Text), "text")]
public abstract record TelemetryValue
{
    /// <summary>
    /// The private constructor keeps the hierarchy closed, since only the nested records can derive
    /// from it, so a switch over Numeric, Flag and Text covers every value.
    /// </summary>
    private TelemetryValue()
    {
    }

    public sealed record Numeric(double Value) : TelemetryValue
    {
        /// <summary>
        /// Six significant digits, so 3.14159265 prints as 3.14159 and 1234567 as 1.23457E+06.
        /// </summary>
        public override string ToString() => Value.ToString("G6");
    }

    public sealed record Flag(bool Value) : TelemetryValue
    {
        /// <summary>
        /// Lowercase literals, unlike bool.ToString, which gives "True" and "False".
        /// </summary>
        public override string ToString() => Value ? "true" : "false";
    }

    public sealed record Text(string Value) : TelemetryValue
    {
        public override string ToString() => Value;
    }

    /// <summary>Convenience constructor from a .NET primitive.</summary>
    public static TelemetryValue Of(double value) => new Numeric(value);
    public static TelemetryValue Of(bool value)   => new Flag(value);
    public static TelemetryValue Of(string value) => new Text(value);

    /// <summary>Pull out a numeric value if this happens to be one.</summary>
    public double? AsNumeric() => this is Numeric n ? n.Value : null;
}
