/*
 * Turns a birth date into whole years and months, counted up to now or to a given end date, and
 * reports them as a month total or a label.
 */
using DRALAVAN.Lib.Core.GlobalHelper;

namespace DRALAVAN.Lib.Identity.Organ.Service.Models;

public record HumanReadableAge
{
    public int Year { get; set; } = 0;
    public int Month { get; set; } = 0;

    public HumanReadableAge() { }
    public HumanReadableAge(DateTime? date)
    {
        // Null, MinValue and MaxValue leave the age at 0 years 0 months. Otherwise the current
        // time goes first and the birth date second.
        if (date.HasValue && date != DateTime.MinValue && date != DateTime.MaxValue)
        {
            var diff = DateTimeDiff.toResult(
                DateTime.Now,
                date.Value,
                diffResultFormat.y_M
                );
            Year = diff[0];
            Month = diff[1];
        }
    }
    /// <summary>
    /// Ends at enddate instead of now. Only fromdate is tested against MinValue and MaxValue.
    /// </summary>
    public HumanReadableAge(DateTime fromdate, DateTime enddate)
    {
        //旧数据年龄
        if (fromdate != DateTime.MinValue && fromdate != DateTime.MaxValue)
        {
            var diff = DateTimeDiff.toResult(enddate, fromdate, diffResultFormat.y_M);
            Year = diff[0];
            Month = diff[1];
        }
    }
    public int AgeInMonth
    {
        get
        {
            // For example, 3 years 2 months gives 38.
            return Year * 12 + Month;
        }
    }

    public string AgeString
    {
        get
        {
            // A month of 0 drops the month part, so 3 years 0 months prints 3岁.
            return $"{Year}岁{(Month > 0 ? $"{Month}个月" : "")}";
        }
    }

    public override string ToString()
    {
        return AgeString;
    }
}
