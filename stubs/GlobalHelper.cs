// Stand-in for the maker's DRALAVAN.Lib.Core.GlobalHelper, which cannot be had: the date
// difference that HumanReadableAge reads.
namespace DRALAVAN.Lib.Core.GlobalHelper;

public enum diffResultFormat
{
    /// <summary>
    /// Whole years, then the whole months left over.
    /// </summary>
    y_M,
}

public static class DateTimeDiff
{
    public static int[] toResult(DateTime end, DateTime start, diffResultFormat format)
    {
        var months = (end.Year - start.Year) * 12 + end.Month - start.Month;
        // A month counts once its day of the month has been reached.
        if (end.Day < start.Day)
        {
            months--;
        }
        return format switch
        {
            diffResultFormat.y_M => new[] { months / 12, months % 12 },
            _ => throw new ArgumentOutOfRangeException(nameof(format)),
        };
    }
}
