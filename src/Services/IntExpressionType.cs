/*
 * Parses a filter value as an int, throwing ArgumentException for non-numeric or out-of-range text
 * such as 3000000000.
 */
namespace ValsaRio.Persistence.Services;

internal class IntExpressionType : BaseExpressionType<int>
{
    public override int GetFilterValue(string value)
    {
        if (int.TryParse(value, out var intValue))
        {
            return intValue;
        }

        throw new ArgumentException("Value is not a valid integer");
    }
}
