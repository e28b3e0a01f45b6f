/*
 * Parses a filter value as a bool, accepting true or false in any letter case, and otherwise
 * throws ArgumentException.
 */
namespace ValsaRio.Persistence.Services;

internal class BoolExpressionType : BaseExpressionType<bool>
{
    public override bool GetFilterValue(string value)
    {
        if (bool.TryParse(value, out var boolValue))
        {
            return boolValue;
        }

        throw new ArgumentException("Value is not a valid bool");
    }
}
