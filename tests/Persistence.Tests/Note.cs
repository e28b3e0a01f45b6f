using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ValsaRio.Persistence;
using ValsaRio.Persistence.FileSystem;

namespace Persistence.Tests;

public enum Kind { Task, Idea }

public class Address
{
    public string City { get; set; } = string.Empty;
}

/// <summary>
/// The model the tests store, with one property of each type the expression builder handles.
/// </summary>
public class Note : PersistenceModelBase
{
    public Note()
    {
        // Every new Note takes a fresh id, so separate Samples() calls never share ids.
        Id = ModelHelper.CreateId();
    }

    public string Title { get; set; } = string.Empty;
    public int Stars { get; set; }
    public long Views { get; set; }
    public bool Done { get; set; }
    public double Score { get; set; }
    public DateTime Created { get; set; }
    public Guid Owner { get; set; }
    public Kind Kind { get; set; }
    /// <summary>
    /// Rank and Mood are null only on apple pie, which the "in" and "nn" rows depend on.
    /// </summary>
    public int? Rank { get; set; }
    public Kind? Mood { get; set; }
    public List<string> Tags { get; set; } = new();
    public Address Address { get; set; } = new();

    /// <summary>
    /// Stars, Views and Score rise with the title in alphabetical order, so expected orders can be
    /// read off. Each call returns new instances.
    /// </summary>
    public static Note[] Samples() => new[]
    {
        new Note { Title = "apple pie", Stars = 1, Views = 10, Done = true, Score = 1, Created = new DateTime(2024, 1, 1), Owner = new Guid("00000000-0000-0000-0000-00000000000a"), Kind = Kind.Task, Tags = new() { "red" }, Address = new() { City = "Oslo" } },
        new Note { Title = "banana split", Stars = 2, Views = 20, Score = 2, Created = new DateTime(2024, 2, 1), Owner = new Guid("00000000-0000-0000-0000-00000000000b"), Kind = Kind.Idea, Rank = 1, Mood = Kind.Idea, Tags = new() { "green" }, Address = new() { City = "Bergen" } },
        new Note { Title = "cherry tart", Stars = 3, Views = 30, Score = 3, Created = new DateTime(2024, 3, 1), Owner = new Guid("00000000-0000-0000-0000-00000000000c"), Kind = Kind.Idea, Rank = 2, Mood = Kind.Task, Tags = new() { "red", "green" }, Address = new() { City = "Trondheim" } },
    };

    public static FileSystemDataProvider<Note> Store() =>
        new(NullLogger<FileSystemDataProvider<Note>>.Instance, new JsonSerializerOptions())
        {
            BasePath = Path.Combine(Path.GetTempPath(), "persistence-tests", Guid.NewGuid().ToString())
        };

    public static async Task<FileSystemDataProvider<Note>> StoreWithSamples()
    {
        var store = Store();
        await store.CreateOrUpdateMany(Samples());
        return store;
    }

    /// <summary>
    /// Titles are joined with commas and no spaces, in enumeration order, to match the expected
    /// strings.
    /// </summary>
    public static string Titles(IEnumerable<Note> notes) => string.Join(",", notes.Select(n => n.Title));
}
