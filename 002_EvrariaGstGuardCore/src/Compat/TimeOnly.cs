// Shim: System.TimeOnly, which net48 lacks. Only the members the code calls.
namespace System;

/// <summary>A time of day, kept as the ticks since midnight.</summary>
public readonly struct TimeOnly : IComparable<TimeOnly>
{
    private readonly long _ticks;

    private TimeOnly(long ticks) => _ticks = ticks;

    public TimeOnly(int hour, int minute) : this(new TimeSpan(hour, minute, 0).Ticks) { }

    public static TimeOnly MinValue => new(0L);

    public static TimeOnly FromDateTime(DateTime d) => new(d.TimeOfDay.Ticks);
    public TimeSpan ToTimeSpan() => new(_ticks);

    public int CompareTo(TimeOnly other) => _ticks.CompareTo(other._ticks);
    public static bool operator <(TimeOnly a, TimeOnly b) => a._ticks < b._ticks;
    public static bool operator >(TimeOnly a, TimeOnly b) => a._ticks > b._ticks;
}
