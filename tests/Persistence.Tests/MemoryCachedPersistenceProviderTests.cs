using Microsoft.Extensions.Logging.Abstractions;
using ValsaRio.Persistence.Cache;
using ValsaRio.Persistence.FileSystem;
using static Persistence.Tests.Note;

namespace Persistence.Tests;

public class MemoryCachedPersistenceProviderTests
{
    private static MemoryCachedPersistenceProvider<Note, FileSystemDataProvider<Note>> Cache(FileSystemDataProvider<Note> store) =>
        new(NullLogger<MemoryCachedPersistenceProvider<Note, FileSystemDataProvider<Note>>>.Instance, store);

    [Fact]
    public async Task CachesAStoreInMemory()
    {
        var store = await StoreWithSamples();
        var cache = Cache(store);
        // The three samples are loaded into memory before the cache is used.
        await cache.UpdateFromProvider();
        var extra = new Note { Title = "date loaf", Stars = 4 };

        Assert.True(await cache.CreateOrUpdate(extra));
        Assert.True(await cache.Delete((await cache.Find(x => x.Stars == 1))!));
        // Writes through the cache reach the store, which lists the result without apple pie.
        Assert.Equal("banana split,cherry tart,date loaf", Titles((await store.GetAll()).Data));

        // Reads are served from memory, so a change made behind the cache is not seen.
        await store.DeleteAll();
        Assert.Equal(3, await cache.CountAll());
        Assert.Equal("date loaf", (await cache.FindById(extra.Id))!.Title);
        // Stars above 2 match cherry tart and date loaf in memory, so TotalCount is 2 while the
        // page holds one.
        var page = await cache.FindByExpression(x => x.Stars > 2, new() { PageSize = 1 });
        Assert.Equal(2, page.TotalCount);
        Assert.Equal("cherry tart", Titles(page.Data));

        Assert.True(await cache.StoreFile("a.txt", new byte[] { 7 }));
        Assert.Equal(new byte[] { 7 }, await store.LoadFile("a.txt"));
    }

    [Fact]
    public async Task ChangesTheCacheOnlyWhenTheStoreSucceeds()
    {
        var store = Store();
        var cache = Cache(store);
        Directory.CreateDirectory(Path.GetDirectoryName(store.BasePath)!);
        // A file where the folder should be makes every store write fail.
        File.WriteAllText(store.BasePath, "a file where the folder should be");

        Assert.False(await cache.CreateOrUpdate(new Note()));
        Assert.False(await cache.DeleteMany(new[] { "missing" }));
        // The failed write left nothing in memory.
        Assert.Equal(0, await cache.CountAll());
    }
}
