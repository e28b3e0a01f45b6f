namespace ValsaRio.Persistence.Services;

internal class LongExpressionType : BaseExpressionType<long>
{
    /// <summary>
    /// Parses with the current culture; text that is not a whole number in range throws.
    /// </summary>
    public override long GetFilterValue(string value)
    {
        if (long.TryParse(value, out var longValue))
        {
            return longValue;
        }

        throw new ArgumentException("Value is not a valid long");
    }
}
