/*
 * How long history is kept, from one day to no limit.
 */
namespace BrasaVik.Abstractions.Settings;

public enum HistoryRetention
{
    NoLimit,
    OneDay,
    OneWeek,
    OneMonth,
    ThreeMonths,
    SixMonths,
    OneYear
}
