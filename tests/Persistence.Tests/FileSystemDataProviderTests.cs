using System.Linq.Expressions;
using ValsaRio.Persistence;
using static Persistence.Tests.Note;

namespace Persistence.Tests;

public class FileSystemDataProviderTests
{
    [Fact]
    public async Task SavesEntriesToTheCollectionFile()
    {
        // Each Store() gets its own new folder, so tests share no files.
        var store = Store();
        var notes = Samples();

        Assert.True(await store.CreateOrUpdate(notes[0]));
        Assert.True(await store.CreateOrUpdate(notes[1]));
        Assert.True(File.Exists(Path.Combine(store.BasePath, "NoteCollection.json")));

        // The same id replaces the stored entry in place; in a batch the last of one id wins.
        Assert.True(await store.CreateOrUpdate(new Note { Id = notes[0].Id, Title = "apple crumble" }));
        var twice = new Note { Id = notes[2].Id, Title = "first" };
        // Both entries carry one id, and the later one, notes[2] with "cherry tart", is the one
        // kept.
        Assert.True(await store.CreateOrUpdateMany(new[] { twice, notes[2] }));

        Assert.Equal("apple crumble,banana split,cherry tart", Titles((await store.GetAll()).Data));

        // A collection file that cannot be read is not written over, and DeleteAll still clears it.
        var path = Path.Combine(store.BasePath, "NoteCollection.json");
        await File.WriteAllTextAsync(path, "[{ broken");
        // The broken file is neither parsed nor overwritten, so the save reports false and the
        // text stays as written.
        Assert.False(await store.CreateOrUpdate(new Note { Title = "lost" }));
        Assert.Equal("[{ broken", await File.ReadAllTextAsync(path));
        Assert.True(await store.DeleteAll());
        Assert.Equal(0, await store.CountAll());
    }

    [Fact]
    public async Task SavesAndDeletesMadeAtTheSameTimeAllLand()
    {
        var store = Store();
        // 100 entries, then 10 deletes and 20 creates, must leave 110. A lost update between the
        // overlapping saves would show up as a different count.
        var stored = Enumerable.Range(0, 100).Select(_ => new Note()).ToList();
        await store.CreateOrUpdateMany(stored);
        var results = new bool[30];

        // Threads that start together at a barrier, as a back end's requests arrive.
        using var barrier = new Barrier(30);
        var threads = Enumerable.Range(0, 30).Select(i => new Thread(() =>
        {
            // The barrier releases all 30 threads at once, so their reads and writes of the
            // collection file overlap.
            barrier.SignalAndWait();
            results[i] = (i < 10 ? store.Delete(stored[i].Id) : store.CreateOrUpdate(new Note { Title = $"note {i}" })).Result;
        })).ToList();
        threads.ForEach(thread => thread.Start());
        threads.ForEach(thread => thread.Join());

        Assert.All(results, Assert.True);
        Assert.Equal(110, await store.CountAll());
    }

    [Fact]
    public async Task ReadsEntriesBack()
    {
        // A store whose folder does not exist yet counts 0 and returns an empty list.
        Assert.Equal(0, await Store().CountAll());
        Assert.Empty((await Store().GetAll()).Data);

        var store = Store();
        var notes = Samples();
        await store.CreateOrUpdateMany(notes);

        Assert.Equal(3, await store.CountAll());
        Assert.Equal("banana split", (await store.FindById(notes[1].Id))!.Title);
        Assert.Null(await store.FindById("missing"));
        Assert.Equal("apple pie,cherry tart", Titles((await store.FindByIds(new[] { notes[0].Id, notes[2].Id })).Data));
        Assert.Equal(new[] { "apple pie", "banana split", "cherry tart" }, (await store.GetAll(x => x.Title)).Data);
        // Projecting a list flattens it: apple's red, banana's green, then cherry's red and green.
        Assert.Equal(new[] { "red", "green", "red", "green" }, (await store.GetAll<string>(x => x.Tags)).Data);
    }

    [Fact]
    public async Task QueriesWithExpressions()
    {
        var store = await StoreWithSamples();

        Assert.Equal("banana split", (await store.Find(x => x.Stars == 2))!.Title);
        Assert.Null(await store.Find(x => x.Stars == 9));
        Assert.Equal("cherry tart", await store.Find(x => x.Title, t => t.StartsWith("c")));
        Assert.Equal("green", await store.Find(x => x.Tags, t => t.StartsWith("g")));
        Assert.Equal("banana split,cherry tart", Titles((await store.FindByExpression(x => x.Stars > 1)).Data));
        Assert.Equal(new[] { 2, 3 }, (await store.FindByExpression(x => x.Stars > 1, x => x.Stars)).Data);
        Assert.Equal(new[] { "apple pie" }, (await store.FindByExpression(x => x.Title, t => t.EndsWith("pie"))).Data);
        // Only cherry tart has more than two stars, so its two tags come back.
        Assert.Equal(new[] { "red", "green" }, (await store.FindByExpression<string>(x => x.Stars > 2, x => x.Tags)).Data);
        Assert.Equal(new[] { "green", "green" }, (await store.FindByExpression(x => x.Tags, t => t == "green")).Data);
        // Whole notes are returned when any element of the list matches.
        Assert.Equal("banana split,cherry tart", Titles((await store.FindByElementMatch(x => x.Tags, t => t == "green")).Data));
        Assert.Equal("apple pie", (await store.FindElementMatch(x => x.Tags, t => t == "red"))!.Title);
    }

    [Fact]
    public async Task DeletesEntries()
    {
        var store = Store();
        // Samples() builds new notes with new ids each time, so this holds six distinct entries
        // with repeated titles.
        var notes = Samples().Concat(Samples()).ToArray();
        await store.CreateOrUpdateMany(notes);

        Assert.True(await store.Delete(notes[0].Id));
        Assert.False(await store.Delete(notes[0].Id));
        Assert.True(await store.Delete(notes[1]));
        // A blank id matches nothing and reports false.
        Assert.False(await store.Delete(new Note { Id = " " }));
        // DeleteMany reports true when at least one id matched, and ids it cannot find are
        // skipped.
        Assert.True(await store.DeleteMany(new[] { notes[2].Id, "missing" }));
        Assert.False(await store.DeleteMany(new[] { "missing" }));
        // A null id in the batch does not make it fail.
        Assert.True(await store.DeleteMany(new[] { notes[3], new Note { Id = null } }));

        Assert.Equal("banana split,cherry tart", Titles((await store.GetAll()).Data));
        Assert.True(await store.DeleteAll());
        // DeleteAll leaves an empty JSON array rather than removing the file.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(store.BasePath, "NoteCollection.json")));
    }

    [Fact]
    public async Task DeleteManyThatMatchesNothingWritesNothing()
    {
        var store = Store();

        Assert.False(await store.DeleteMany(new[] { "missing" }));
        // A delete that matches nothing does not even create the folder.
        Assert.False(Directory.Exists(store.BasePath));
    }

    [Fact]
    public async Task PagesAndSortsAResult()
    {
        var store = await StoreWithSamples();
        await store.CreateOrUpdate(new Note { Title = "date loaf", Stars = 2, Views = 5 });
        Expression<Func<Note, int>> byStars = x => x.Stars;
        Expression<Func<Note, long>> byViews = x => x.Views;
        // False on the first key orders stars high to low, and the second key orders views low to
        // high. The full order is cherry, date, banana, apple.
        var sort = new SortExpressionSet<Note>(new[] { new SortExpression(byStars, false), new SortExpression(byViews) });

        // Page 1 is the second page of two, and TotalCount still counts all four.
        var page = await store.GetAll(new PaginationOptions<Note> { PageSize = 2, PageNumber = 1, SortExpressionSet = sort });
        Assert.Equal(4, page.TotalCount);
        Assert.Equal("banana split,apple pie", Titles(page.Data));

        // A PageSize of 0 returns every match rather than none.
        var all = await store.FindByExpression(x => x.Stars > 1, new PaginationOptions<Note> { PageSize = 0, SortExpressionSet = sort });
        Assert.Equal("cherry tart,date loaf,banana split", Titles(all.Data));
    }

    [Fact]
    public async Task KeepsFilesBesideTheData()
    {
        var store = Store();
        store.FileFolder = "files";
        var data = new byte[] { 1, 2, 3 };

        Assert.True(await store.StoreFile("a.bin", data));
        Assert.True(File.Exists(Path.Combine(store.BasePath, "files", "a.bin")));
        Assert.True(await store.FileExists("a.bin"));
        Assert.Equal(data, await store.LoadFile("a.bin"));
        Assert.True(await store.DeleteFile("a.bin"));
        // A second delete and a load of a missing file report false and null instead of throwing.
        Assert.False(await store.DeleteFile("a.bin"));
        Assert.False(await store.FileExists("a.bin"));
        Assert.Null(await store.LoadFile("a.bin"));
    }

    [Fact]
    public async Task RefusesFileIdsOutsideTheFolder()
    {
        var store = Store();
        store.FileFolder = "files";

        // StoreFile reports false for an id outside the folder, while the other calls throw
        // ArgumentException.
        Assert.False(await store.StoreFile("../x", new byte[] { 1 }));
        Assert.False(File.Exists(Path.Combine(store.BasePath, "x")));
        await Assert.ThrowsAsync<ArgumentException>(() => store.LoadFile("../x"));
        await Assert.ThrowsAsync<ArgumentException>(() => store.FileExists(Path.GetFullPath(store.BasePath)));
        // "files2" shares the text "files", so a plain string prefix test would let this id
        // through.
        await Assert.ThrowsAsync<ArgumentException>(() => store.DeleteFile("../files2/x"));
    }
}
