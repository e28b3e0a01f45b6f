using ValsaRio.Persistence;
using ValsaRio.Persistence.Services;
using static Persistence.Tests.Note;

namespace Persistence.Tests;

public class ExpressionBuilderTests
{
    private readonly ExpressionBuilder<Note> builder = new();
    /// <summary>
    /// Names missing from the map are taken as property paths. The rows with "Done" and
    /// "address.city" show such paths match regardless of case.
    /// </summary>
    private readonly Dictionary<string, string> map = new() { ["title"] = "Title", ["city"] = "Address.City" };

    /// <summary>
    /// Each row filters the three samples in memory. The expected titles are comma-joined in sample
    /// order. "in" and "nn" test for null, "ct" on a list tests membership, and values are parsed
    /// into the property's type.
    /// </summary>
    [Theory]
    [InlineData("title", "ct", "an", "banana split")]
    [InlineData("Title", "nct", "an", "apple pie,cherry tart")]
    [InlineData("Title", "sw", "ch", "cherry tart")]
    [InlineData("Title", "ew", "pie", "apple pie")]
    [InlineData("Done", "eq", "True", "apple pie")]
    [InlineData("Stars", "ne", "2", "apple pie,cherry tart")]
    [InlineData("Stars", "le", "2", "apple pie,banana split")]
    [InlineData("Views", "gt", "15", "banana split,cherry tart")]
    [InlineData("Score", "lt", "2", "apple pie")]
    [InlineData("Created", "ge", "2024-02-01", "banana split,cherry tart")]
    [InlineData("Owner", "eq", "00000000-0000-0000-0000-00000000000b", "banana split")]
    [InlineData("Kind", "EQ", "Idea", "banana split,cherry tart")]
    [InlineData("Rank", "in", "", "apple pie")]
    [InlineData("Rank", "nn", "", "banana split,cherry tart")]
    [InlineData("Mood", "eq", "Task", "cherry tart")]
    [InlineData("Tags", "ct", "red", "apple pie,cherry tart")]
    [InlineData("Tags", "nct", "red", "banana split")]
    [InlineData("address.city", "eq", "Oslo", "apple pie")]
    public void BuildsAFilterFromOnePart(string path, string operation, string value, string titles)
    {
        var filter = builder.BuildFilterExpression(new[] { new FilterPart { P = path, O = operation, V = value } }, map)!;

        Assert.Equal(titles, Titles(Samples().Where(filter.Compile())));
    }

    [Fact]
    public async Task BuildsAFilterThatAllPartsMustHold()
    {
        // Parts are combined with AND. Stars of 2 or more keeps banana split and cherry tart, and
        // only Trondheim ends with "m".
        var store = await StoreWithSamples();
        var parts = new[]
        {
            new FilterPart { P = "Stars", O = FilterPart.Op(">="), V = "2" },
            new FilterPart { P = "city", O = FilterPart.Op("ends with"), V = "m" },
        };

        var filter = builder.BuildFilterExpression(parts, map)!;

        Assert.Equal("cherry tart", Titles((await store.FindByExpression(filter)).Data));
        // Op turns a readable phrase into its code. Unknown text comes back unchanged and only
        // fails when the filter is built.
        Assert.Equal("ge", FilterPart.Op("is on or after"));
        Assert.Equal("xx", FilterPart.Op("xx"));
    }

    [Fact]
    public void RefusesFilterPartsItCannotBuild()
    {
        FilterPart Part(string path, string operation, string value) => new() { P = path, O = operation, V = value };

        // Empty input gives null. One unbuildable part, here a path with no such property, makes
        // the whole result null rather than dropping that part.
        Assert.Null(builder.BuildFilterExpression(Array.Empty<FilterPart>(), map));
        Assert.Null(builder.BuildFilterExpression(new[] { Part("Stars", "eq", "1"), Part("Address.Zip", "eq", "1") }, map));
        Assert.Throws<InvalidOperationException>(() => builder.BuildFilterExpression(new[] { Part("Stars", "xx", "1") }, map));
        // "1.5" cannot be parsed as the long Views, so building throws rather than skipping the
        // part.
        Assert.Throws<ArgumentException>(() => builder.BuildFilterExpression(new[] { Part("Views", "eq", "1.5") }, map));
    }

    [Theory]
    [InlineData(true, "cherry tart,banana split,apple pie")]
    [InlineData(false, "apple pie,banana split,cherry tart")]
    public async Task BuildsASortThatOrdersTheResult(bool descending, string titles)
    {
        var store = await StoreWithSamples();
        // D set to true orders the stars from high to low.
        var sort = builder.BuildSortExpressionSet(new[] { new SortPart { P = "Stars", D = descending } }, map);

        Assert.Equal(titles, Titles((await store.GetAll(new PaginationOptions<Note> { SortExpressionSet = sort })).Data));
    }

    [Fact]
    public async Task BuildsASortWhoseLaterKeysBreakTies()
    {
        var store = await StoreWithSamples();
        // Apple pie, the only Task, comes first. Cherry tart and banana split share Kind Idea and
        // are ordered by the later key.
        var parts = new[] { new SortPart { P = "Tags" }, new SortPart { P = "kind", D = false }, new SortPart { P = "Views" } };

        var sort = builder.BuildSortExpressionSet(parts, map);

        Assert.Equal("apple pie,cherry tart,banana split", Titles((await store.GetAll(new PaginationOptions<Note> { SortExpressionSet = sort })).Data));
        // With D false the cities run from low to high: Bergen, Oslo, Trondheim.
        sort = builder.BuildSortExpressionSet(new[] { new SortPart { P = "city", D = false } }, map);
        Assert.Equal("banana split,apple pie,cherry tart", Titles((await store.GetAll(new PaginationOptions<Note> { SortExpressionSet = sort })).Data));
    }

    [Fact]
    public void RefusesSortPartsItCannotBuild()
    {
        Assert.Null(builder.BuildSortExpressionSet(Array.Empty<SortPart>(), map));
        // One unknown property makes the whole set null.
        Assert.Null(builder.BuildSortExpressionSet(new[] { new SortPart { P = "Stars" }, new SortPart { P = "Nothing" } }, map));
    }
}
