/*
 * Marks a date as ordinary, as a statutory rest day, or as a statutory workday.
 */
namespace SydaFen.Services;

public enum StatutoryDayKind
{
    None,
    Rest,
    Workday
}
