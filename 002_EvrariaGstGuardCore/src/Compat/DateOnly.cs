// Shim: System.DateOnly, which net48 lacks. Only the members the code calls; saved as "yyyy-MM-dd".
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>A calendar date with no time of day, kept as the days since 1 January 0001.</summary>
[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IFormattable
{
    /// <summary>
    /// The whole value is this one day count, so equality, ordering and hashing below compare only
    /// it; default(DateOnly) is day 0, 1 January 0001, the same as MinValue.
    /// </summary>
    private readonly int _dayNumber;

    private DateOnly(int dayNumber) => _dayNumber = dayNumber;

    /// <summary>
    /// Going through DateTime makes an impossible year, month or day throw
    /// ArgumentOutOfRangeException; dividing midnight's ticks by ticks per day gives whole days, so
    /// 2 January 0001 becomes day 1.
    /// </summary>
    public DateOnly(int year, int month, int day) : this((int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay)) { }

    public static DateOnly MinValue => new(0);
    /// <summary>
    /// Truncating DateTime.MaxValue to its day gives 31 December 9999.
    /// </summary>
    public static DateOnly MaxValue => FromDateTime(DateTime.MaxValue);

    public int DayNumber => _dayNumber;
    /// <summary>
    /// Rebuilds midnight of the stored day as a DateTime of unspecified kind, which the date parts
    /// below read.
    /// </summary>
    private DateTime Date => new((long)_dayNumber * TimeSpan.TicksPerDay);
    public int Year => Date.Year;
    public int Month => Date.Month;
    public int Day => Date.Day;
    public DayOfWeek DayOfWeek => Date.DayOfWeek;

    /// <summary>
    /// Integer division drops the time of day, so any moment of a date maps to that date's day
    /// number; the DateTime's Kind is ignored.
    /// </summary>
    public static DateOnly FromDateTime(DateTime d) => new((int)(d.Ticks / TimeSpan.TicksPerDay));
    public DateOnly AddDays(int days) => new(_dayNumber + days);
    /// <summary>
    /// Month and year steps go through DateTime, which clamps the day to the target month's length:
    /// 31 January plus one month gives the last day of February.
    /// </summary>
    public DateOnly AddMonths(int months) => FromDateTime(Date.AddMonths(months));
    public DateOnly AddYears(int years) => FromDateTime(Date.AddYears(years));
    public DateTime ToDateTime(TimeOnly time) => Date + time.ToTimeSpan();
    public DateTime ToDateTime(TimeOnly time, DateTimeKind kind) => DateTime.SpecifyKind(ToDateTime(time), kind);

    public static bool TryParseExact(string? s, string format, out DateOnly result)
        => TryParseExact(s, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);

    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        // A parsed value with a time other than midnight counts as a failure, and result is then
        // default.
        var ok = DateTime.TryParseExact(s, format, provider, style, out var d) && d.TimeOfDay == TimeSpan.Zero;
        result = ok ? FromDateTime(d) : default;
        return ok;
    }

    public int CompareTo(DateOnly other) => _dayNumber.CompareTo(other._dayNumber);
    public bool Equals(DateOnly other) => _dayNumber == other._dayNumber;
    public override bool Equals(object? obj) => obj is DateOnly d && Equals(d);
    public override int GetHashCode() => _dayNumber;
    public static bool operator ==(DateOnly a, DateOnly b) => a._dayNumber == b._dayNumber;
    public static bool operator !=(DateOnly a, DateOnly b) => a._dayNumber != b._dayNumber;
    public static bool operator <(DateOnly a, DateOnly b) => a._dayNumber < b._dayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a._dayNumber > b._dayNumber;
    public static bool operator <=(DateOnly a, DateOnly b) => a._dayNumber <= b._dayNumber;
    public static bool operator >=(DateOnly a, DateOnly b) => a._dayNumber >= b._dayNumber;

    /// <summary>
    /// With no provider, "d" gives the current culture's short date.
    /// </summary>
    public override string ToString() => ToString("d", null);
    public string ToString(string? format) => ToString(format, null);
    public string ToString(string? format, IFormatProvider? provider) => Date.ToString(format ?? "d", provider);
}

/// <summary>Writes and reads a DateOnly as "yyyy-MM-dd", as the stores save it.</summary>
public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    /// <summary>
    /// A JSON null or any text not in this form fails TryParseExact and becomes a JsonException.
    /// </summary>
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => DateOnly.TryParseExact(reader.GetString(), "yyyy-MM-dd", out var d) ? d
            : throw new JsonException("Expected a date as yyyy-MM-dd.");

    /// <summary>
    /// The invariant culture keeps the saved text the same on every PC, so Read can parse it back.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
}
