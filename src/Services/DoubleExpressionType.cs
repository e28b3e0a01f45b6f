/*
 * Parses a filter value as a double under the current culture, so the decimal separator varies;
 * bad input throws.
 */
namespace ValsaRio.Persistence.Services;

internal class DoubleExpressionType : BaseExpressionType<double>
{
    public override double GetFilterValue(string value)
    {
        if (double.TryParse(value, out var doubleValue))
        {
            return doubleValue;
        }

        throw new ArgumentException("Value is not a valid double");
    }
}
