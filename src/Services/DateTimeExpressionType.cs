/*
 * Parses a filter value as a DateTime using the current culture's formats, and throws
 * ArgumentException when that fails.
 */
namespace ValsaRio.Persistence.Services;

internal class DateTimeExpressionType : BaseExpressionType<DateTime>
{
    public override DateTime GetFilterValue(string value)
    {
        if (DateTime.TryParse(value, out var dateTimeValue))
        {
            return dateTimeValue;
        }

        throw new ArgumentException("Value is not a valid DateTime");
    }
}
