using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ValsaRio.Persistence;
using ValsaRio.Persistence.Cache;
using ValsaRio.Persistence.FileSystem;
using ValsaRio.Persistence.Services;

// The file store keeps NoteCollection.json and the stored files under BasePath; the cache serves reads from memory.
var store = new FileSystemDataProvider<Note>(NullLogger<FileSystemDataProvider<Note>>.Instance, new JsonSerializerOptions())
{
    BasePath = Path.Combine(Path.GetTempPath(), "notes-example")
};
var notes = new MemoryCachedPersistenceProvider<Note, FileSystemDataProvider<Note>>(
    NullLogger<MemoryCachedPersistenceProvider<Note, FileSystemDataProvider<Note>>>.Instance, store);
// The cache serves reads from memory, so it is loaded from the store before anything else.
// DeleteAll then drops notes left from an earlier run.
await notes.UpdateFromProvider();
await notes.DeleteAll();

await notes.CreateOrUpdateMany(new[]
{
    new Note { Title = "Buy milk", Stars = 2 },
    new Note { Title = "Call the plumber", Stars = 5 },
    new Note { Title = "Write the report", Stars = 4 },
    new Note { Title = "Water the plants", Stars = 1 },
});

// Filter and sort parts as a client sends them; the map turns client names into property paths.
var map = new Dictionary<string, string> { ["stars"] = "Stars" };
var builder = new ExpressionBuilder<Note>();
// The part maps to an existing property, so the result is not null. Stars of 2 or more match three
// of the four notes: 2, 5 and 4.
var filter = builder.BuildFilterExpression(new[] { new FilterPart { P = "stars", O = FilterPart.Op(">="), V = "2" } }, map)!;
var sort = builder.BuildSortExpressionSet(new[] { new SortPart { P = "stars" } }, map);
// PageNumber is zero-based, so 0 is the first page. TotalCount counts all three matches while Data
// holds at most two.
var page = await notes.FindByExpression(filter, new PaginationOptions<Note> { PageSize = 2, PageNumber = 0, SortExpressionSet = sort });

Console.WriteLine($"{page.TotalCount} notes have two stars or more; the first page:");
foreach (var note in page.Data)
{
    Console.WriteLine($"  {note.Stars} {note.Title}");
}

// File calls pass through the cache to the file store under BasePath.
await notes.StoreFile("hello.txt", Encoding.UTF8.GetBytes("Hello from a stored file"));
Console.WriteLine(Encoding.UTF8.GetString(await notes.LoadFile("hello.txt")));

public class Note : PersistenceModelBase
{
    public Note()
    {
        Id = ModelHelper.CreateId();
    }

    public string Title { get; set; } = string.Empty;
    public int Stars { get; set; }
}
