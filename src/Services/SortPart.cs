/*
 * Holds one sort entry, with D defaulting to true and P to empty text.
 */
namespace ValsaRio.Persistence.Services;

public class SortPart
{
    public bool D { get; set; } = true;
    public string P { get; set; } = string.Empty;
}
