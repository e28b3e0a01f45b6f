/*
 * Holds one filter condition in P, O and V, and Op maps readable operator phrases or symbols to
 * short codes, so is after or > becomes gt. Matching is exact and case-sensitive, and any other
 * input, including a code that is already short, comes back unchanged.
 */
namespace ValsaRio.Persistence.Services;

public class FilterPart
{
    public string P { get; set; } = string.Empty;
    public string O { get; set; } = string.Empty;
    public string V { get; set; } = string.Empty;

    public static string Op(string input) => input switch
    {
        "is empty" => "in",
        "is not empty" => "nn",
        "is" or
        "equals" or
        "=" => "eq",
        "is not" or
        "not equals" or
        "!=" => "ne",
        "is after" or
        ">" => "gt",
        "is on or after" or
        ">=" => "ge",
        "is before" or
        "<" => "lt",
        "is on or before" or
        "<=" => "le",
        "contains" => "ct",
        "not contains" => "nct",
        "starts with" => "sw",
        "ends with" => "ew",
        _ => input
    };
}
