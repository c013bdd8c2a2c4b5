
/*
 * Units of a repeat interval, numbered 0 to 4 without gaps.
 */
namespace SystemUpdateService.Helper
{
    public enum IntervalType
    {
        Seconds = 0,
        Minutes = 1,
        Hours = 2,
        Days = 3,
        Months = 4
    }
}
