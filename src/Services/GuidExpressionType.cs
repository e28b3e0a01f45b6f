/*
 * Parses a filter value as a Guid, throwing ArgumentException when the text is in no recognised
 * Guid format.
 */
namespace ValsaRio.Persistence.Services;

internal class GuidExpressionType : BaseExpressionType<Guid>
{
    public override Guid GetFilterValue(string value)
    {
        if (Guid.TryParse(value, out var guidValue))
        {
            return guidValue;
        }

        throw new ArgumentException("Value is not a valid Guid");
    }
}
