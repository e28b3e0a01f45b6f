/*
 * Wraps another parser to allow null: empty text, whitespace or the exact text null give null, and
 * other text goes to the wrapped parser, which may throw its own ArgumentException.
 */
namespace ValsaRio.Persistence.Services;

internal class NullableExpressionType<T> : BaseExpressionType<T?>
    where T : struct
{
    private readonly BaseExpressionType<T> underlyingExpressionType;

    public NullableExpressionType(BaseExpressionType<T> underlyingExpressionType)
    {
        this.underlyingExpressionType = underlyingExpressionType;
    }

    public override T? GetFilterValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value == "null")
        {
            return null;
        }

        return underlyingExpressionType.GetFilterValue(value);
    }
}
