#if NETFRAMEWORK
namespace System;

/// <summary>
/// .NET Framework 4.8 has no System.DateOnly: a calendar date as its day number, with only the members the
/// code calls.
/// </summary>
public readonly record struct DateOnly(int DayNumber)
{
    public static DateOnly FromDateTime(DateTime dateTime) => new((int)(dateTime.Date.Ticks / TimeSpan.TicksPerDay));

    public DateOnly AddDays(int days) => new(DayNumber + days);

    public static bool operator <(DateOnly a, DateOnly b) => a.DayNumber < b.DayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a.DayNumber > b.DayNumber;

    public string ToString(string format, IFormatProvider? provider)
        => new DateTime(DayNumber * TimeSpan.TicksPerDay).ToString(format, provider);
}
#endif
