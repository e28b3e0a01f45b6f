/*
 * Stores every entry of type T as one JSON array in a file under BasePath, and stores raw byte
 * files under BasePath plus FileFolder. Each query reads and deserializes the whole array, then
 * filters, projects and pages it in memory through PaginatedData. Each change goes through
 * ChangeCollection or DeleteAll, which hold changeSemaphore across the read and the write, while
 * fileSemaphore lets only one file read or write run at a time; the two are always taken in that
 * order. Writes go to a temporary file that then replaces the collection file. Both locks are
 * instance fields, so they only coordinate callers sharing one provider.
 */
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using System.Text.Json;

namespace ValsaRio.Persistence.FileSystem;

public class FileSystemDataProvider<T> : IPersistenceProvider<T>, IBasicPersistenceProvider<T>, IFileProvider
    where T : IPersistenceModel
{
    private readonly ILogger logger;
    /// <summary>
    /// Used for both reading and writing the collection, so the same options must fit both
    /// directions or saved entries will not read back the same.
    /// </summary>
    private readonly JsonSerializerOptions jsonSerializerOptions;

    public bool SupportsTotalCount => true;
    public bool SupportsPagingState => false;
    /// <summary>
    /// A relative value such as the default resolves against the process working directory;
    /// changing it moves both the collection file and the stored files.
    /// </summary>
    public string BasePath { get; set; } = "data";

    #region Private

    /// <summary>
    /// Taken by ReadCollection and WriteCollection only around the file access itself, and never
    /// while waiting on changeSemaphore, so the lock order stays fixed.
    /// </summary>
    private SemaphoreSlim fileSemaphore = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Held for a whole read-modify-write, so that writers on one provider do not overwrite each
    /// other.
    /// </summary>
    private SemaphoreSlim changeSemaphore = new SemaphoreSlim(1, 1);

    /// <summary>
    /// For a T named Order with the default BasePath this is data/OrderCollection.json with the
    /// platform separator; it is recomputed on each use, so it follows BasePath changes.
    /// </summary>
    private string CollectionFileName => Path.Combine(BasePath, $"{typeof(T).Name}Collection.json");

    /// <summary>
    /// Runs the action up to maxRetries times with no delay, swallowing each failure but the last,
    /// which is rethrown; with 5, four failures followed by a success return normally. A count of
    /// zero or less runs nothing and raises nothing.
    /// </summary>
    private void Retry(Action action, int maxRetries)
    {
        while (maxRetries > 0)
        {
            try
            {
                action.Invoke();
                return;
            }
            catch
            {
                maxRetries--;
                if (maxRetries == 0)
                {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// A missing file gives an empty list, and a read or parse failure is logged and also gives an
    /// empty list, or is thrown again when throwOnFailure is set, so that a change is not written
    /// over a file that could not be read.
    /// </summary>
    private async Task<List<T>> ReadCollection(bool throwOnFailure = false)
    {
        List<T> collection = new List<T>();
        await this.fileSemaphore.WaitAsync();
        try
        {
            if (!File.Exists(CollectionFileName))
            {
                return collection;
            }

            // Each attempt reopens and reparses the file from the start; only after five failed
            // attempts does the error reach the catch below.
            Retry(() =>
            {
                using var fs = File.OpenRead(CollectionFileName);
                var deserialized = JsonSerializer.Deserialize<List<T>>(fs, jsonSerializerOptions);
                // A file whose content is the JSON literal null deserializes to null, which leaves
                // the empty list in place.
                if (deserialized != null)
                {
                    collection = deserialized;
                }
            }, 5);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(ReadCollection));
            if (throwOnFailure)
            {
                throw;
            }
        }
        finally
        {
            // Released in finally so a failure cannot leave the lock held and stall every later
            // read and write.
            this.fileSemaphore.Release();
        }

        return collection;
    }

    private async Task<bool> WriteCollection(List<T> collection)
    {
        // The temporary file sits next to the collection file, so the final move stays within one
        // directory.
        var tempFileName = $"{CollectionFileName}.tmp";

        await this.fileSemaphore.WaitAsync();
        try
        {
            if (!Directory.Exists(BasePath))
            {
                Directory.CreateDirectory(BasePath);
            }

            // A leftover temporary file is removed first because File.OpenWrite does not truncate,
            // so shorter new JSON written over longer old content would leave trailing bytes that
            // break later reads.
            Retry(() =>
            {
                if (File.Exists(tempFileName))
                {
                    File.Delete(tempFileName);
                }
            }, 5);

            Retry(() =>
            {
                using var fs = File.OpenWrite(tempFileName);
                JsonSerializer.Serialize(fs, collection, jsonSerializerOptions);
            }, 5);

            // The old file is deleted before the move because File.Move without overwrite fails
            // when the target exists; while the file is briefly absent, readers of this instance
            // are waiting on fileSemaphore.
            Retry(() =>
            {
                if (File.Exists(CollectionFileName))
                {
                    File.Delete(CollectionFileName);
                }
                File.Move(tempFileName, CollectionFileName);
            }, 5);
        }
        catch (Exception ex)
        {
            // A failure that outlasts the retries becomes false rather than an exception, and
            // ChangeCollection passes that false to its caller.
            logger.LogError(ex, nameof(WriteCollection));
            return false;
        }
        finally
        {
            this.fileSemaphore.Release();
        }

        return true;
    }

    /// <summary>
    /// Reads the collection, applies the change and writes it back only when the change answers
    /// true, all before the next change starts; when the read fails it answers false.
    /// </summary>
    private async Task<bool> ChangeCollection(Func<List<T>, bool> change)
    {
        await this.changeSemaphore.WaitAsync();
        try
        {
            List<T> collection;
            try
            {
                // The exception is only turned into false here; ReadCollection has already logged
                // it.
                collection = await ReadCollection(throwOnFailure: true);
            }
            catch
            {
                return false;
            }
            // The && short-circuits, so when change answers false nothing is written; the result
            // is true only when both the change and the write succeed.
            return change(collection) && await WriteCollection(collection);
        }
        finally
        {
            this.changeSemaphore.Release();
        }
    }

    #endregion Private

    #region IFileProvider Implementation

    /// <summary>
    /// Empty or whitespace stores files directly in BasePath; otherwise they go in a subfolder such
    /// as data/uploads.
    /// </summary>
    public string FileFolder { get; set; } = "";

    private string BuildFileName(string fileId)
    {
        var truePath = (string.IsNullOrWhiteSpace(FileFolder)) ? BasePath : Path.Combine(BasePath, FileFolder);
        // The folder is created even for lookups such as FileExists or LoadFile.
        if (!Directory.Exists(truePath))
        {
            Directory.CreateDirectory(truePath);
        }

        var baseFullPath = Path.GetFullPath(truePath);
        // The trailing separator keeps a sibling such as data2/x from passing the prefix check
        // against data.
        if (!Path.EndsInDirectorySeparator(baseFullPath))
        {
            baseFullPath += Path.DirectorySeparatorChar;
        }

        var fullPath = Path.GetFullPath(Path.Combine(baseFullPath, fileId));
        // With BasePath data and no FileFolder, fileId ../x.txt resolves above data and fails
        // here, and a rooted fileId replaces the base in Path.Combine and fails too.
        if (!fullPath.StartsWith(baseFullPath, StringComparison.Ordinal))
        {
            throw new ArgumentException("File id must refer to a file inside the file folder", nameof(fileId));
        }

        return fullPath;
    }

    /// <summary>
    /// BuildFileName runs outside any try here, so an id outside the folder throws instead of
    /// answering false.
    /// </summary>
    public Task<bool> FileExists(string fileId)
    {
        return Task.FromResult(File.Exists(BuildFileName(fileId)));
    }

    /// <summary>
    /// Write failures are logged and false is returned; a bad id is logged the same way instead of
    /// thrown.
    /// </summary>
    public async Task<bool> StoreFile(string fileId, byte[] data)
    {
        try
        {
            string fileName = BuildFileName(fileId);
            // File.Create truncates an existing file, so storing under an existing id replaces its
            // contents.
            using var file = File.Create(fileName);
            await file.WriteAsync(data);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(StoreFile));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Answers null both when the file is missing and when reading it fails; an id outside the
    /// folder throws.
    /// </summary>
    public async Task<byte[]?> LoadFile(string fileId)
    {
        string fileName = BuildFileName(fileId);
        if (File.Exists(fileName))
        {
            try
            {
                using var file = File.OpenRead(fileName);
                var bytes = new byte[file.Length];
                file.Position = 0;
                await file.ReadAsync(bytes, 0, bytes.Length);
                return bytes;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, nameof(LoadFile));
            }
        }

        return null;
    }

    /// <summary>
    /// Answers false both when the file is missing and when the delete fails; an id outside the
    /// folder throws.
    /// </summary>
    public Task<bool> DeleteFile(string fileId)
    {
        string fileName = BuildFileName(fileId);
        if (File.Exists(fileName))
        {
            try
            {
                File.Delete(fileName);
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, nameof(DeleteFile));
            }
        }
        return Task.FromResult(false);
    }

    #endregion

    public FileSystemDataProvider(
        ILogger<FileSystemDataProvider<T>> logger,
        JsonSerializerOptions jsonSerializerOptions)
    {
        this.logger = logger;
        this.jsonSerializerOptions = jsonSerializerOptions;
    }

    /// <summary>
    /// Each write call reads the whole collection and writes it all back, as one change.
    /// </summary>
    public Task<bool> CreateOrUpdate(T entry) => ChangeCollection(collection =>
    {
        // Entries match by Id with ==, so two null Ids also count as a match; a match is replaced
        // at its position, keeping the order, and a new entry goes to the end.
        var existing = collection.FirstOrDefault(e => e.Id == entry.Id);

        if (existing != null)
        {
            collection[collection.IndexOf(existing)] = entry;
        }
        else
        {
            collection.Add(entry);
        }

        // Always true, so the collection is always written back.
        return true;
    });

    public Task<bool> CreateOrUpdateMany(IEnumerable<T> entries) => ChangeCollection(collection =>
    {
        // Entries are applied in order against the growing list, so two entries with the same Id
        // leave only the later one: the first is appended, the second replaces it.
        foreach (var entry in entries)
        {
            var existing = collection.FirstOrDefault(e => e.Id == entry.Id);

            if (existing != null)
            {
                collection[collection.IndexOf(existing)] = entry;
            }
            else
            {
                collection.Add(entry);
            }
        }

        return true;
    });

    public Task<bool> Delete(string id) => ChangeCollection(collection =>
    {
        // Only the first entry with this Id is removed; answering false when none matches skips
        // the write and makes the call return false.
        var existing = collection.FirstOrDefault(e => e.Id == id);
        if (existing != null)
        {
            collection.Remove(existing);
            return true;
        }
        return false;
    });

    public Task<bool> DeleteMany(IEnumerable<string> ids) => ChangeCollection(collection =>
    {
        bool removed = false;

        foreach (var id in ids)
        {
            // Each listed id removes at most one entry, so an id listed twice can remove two
            // entries sharing that Id; when nothing matches, removed stays false and no write
            // happens.
            var existing = collection.FirstOrDefault(e => e.Id == id);
            if (existing != null)
            {
                removed = true;
                collection.Remove(existing);
            }
        }

        return removed;
    });

    public async Task<bool> Delete(T entry)
    {
        // An entry without an Id answers false without touching the file.
        if (string.IsNullOrWhiteSpace(entry.Id))
        {
            return false;
        }
        return await Delete(entry.Id);
    }

    public Task<bool> DeleteMany(IEnumerable<T> entries)
    {
        // Entries without an Id are dropped; the query is lazy and is enumerated inside the
        // change, while changeSemaphore is held.
        var ids = entries
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .Select(x => x.Id!);
        return DeleteMany(ids);
    }

    public async Task<bool> DeleteAll()
    {
        // Writes an empty list rather than deleting the file, so the file exists afterwards; it
        // reads nothing, so it also clears a file that cannot be read.
        await this.changeSemaphore.WaitAsync();
        try
        {
            return await WriteCollection(new List<T>());
        }
        finally
        {
            this.changeSemaphore.Release();
        }
    }

    public async Task<long> CountAll()
    {
        // Queries read without throwOnFailure, so an unreadable file counts as empty and this
        // returns 0 rather than failing.
        var collection = await ReadCollection();
        return collection.LongCount();
    }

    public async Task<T?> FindById(string id)
    {
        // Returns the first entry in file order with this Id, or null when none matches or the
        // file cannot be read.
        var collection = await ReadCollection();
        return collection.FirstOrDefault(e => e.Id == id);
    }

    public async Task<PaginatedData<T>> FindByIds(IEnumerable<string> ids, PaginationOptions<T>? options = null)
    {
        var collection = await ReadCollection();

        // ids is searched once for each entry; paging and total counting are left to
        // PaginatedData.FromQuery.
        var filter = collection.AsQueryable()
            .Where(e => ids.Contains(e.Id!));

        return PaginatedData<T>.FromQuery(filter, options);
    }

    public async Task<PaginatedData<T>> FindByElementMatch<TResult>(
        Expression<Func<T, IEnumerable<TResult>>> projection, 
        Expression<Func<TResult, bool>> predicate, 
        PaginationOptions<T>? options = null)
    {
        var collection = await ReadCollection();

        // OK, so a projection is necessary on a subset array of the document, TResult
        // We will pass TResult as an arrary as likely there will be more than one match
        // (otherwise you should use FindElementMatch)
        var filter = collection.AsQueryable()
            .Where(x => projection.Compile().Invoke(x).Any(predicate.Compile()));

        return PaginatedData<T>.FromQuery(filter, options);
    }

    public async Task<T?> Find(Expression<Func<T, bool>> predicate)
    {
        var collection = await ReadCollection();
        // The predicate is compiled once and tested against entries in file order; the first match
        // wins.
        return collection.FirstOrDefault(predicate.Compile());
    }

    public async Task<T?> FindElementMatch<TResult>(
        Expression<Func<T, IEnumerable<TResult>>> projection, 
        Expression<Func<TResult, bool>> predicate)
    {
        var collection = await ReadCollection();

        // OK, so a projection is necessary on a subset array of the document, TResult
        return collection
            .FirstOrDefault(x => projection.Compile().Invoke(x).Any(predicate.Compile()));
    }

    public async Task<TResult?> Find<TResult>(Expression<Func<T, TResult>> projection, Expression<Func<TResult, bool>> predicate)
    {
        var collection = await ReadCollection();
        // Every entry is projected first, and the first projected value that satisfies predicate
        // is returned, or default when none does.
        return collection.Select(projection.Compile()).FirstOrDefault(predicate.Compile());
    }

    public async Task<TResult?> Find<TResult>(Expression<Func<T, IEnumerable<TResult>>> projection, Expression<Func<TResult, bool>> predicate)
    {
        var collection = await ReadCollection();
        // SelectMany flattens each entry's sequence in file order, so the first matching element
        // across all entries is returned.
        return collection.SelectMany(projection.Compile()).FirstOrDefault(predicate.Compile());
    }

    public async Task<PaginatedData<T>> GetAll(PaginationOptions<T>? options = null)
    {
        var collection = await this.ReadCollection();
        var filter = collection.AsQueryable();
        return PaginatedData<T>.FromQuery(filter, options);
    }

    /// <summary>
    /// The options are typed on TResult because paging applies to the projected values, not to the
    /// entries.
    /// </summary>
    public async Task<PaginatedData<TResult>> GetAll<TResult>(Expression<Func<T, TResult>> projection, PaginationOptions<TResult>? options = null)
    {
        var collection = await this.ReadCollection();
        var filter = collection.AsQueryable().Select(projection);
        return PaginatedData<TResult>.FromQuery(filter, options);
    }

    public async Task<PaginatedData<TResult>> GetAll<TResult>(Expression<Func<T, IEnumerable<TResult>>> projection, PaginationOptions<TResult>? options = null)
    {
        var collection = await ReadCollection();
        var filter = collection.AsQueryable().SelectMany(projection);
        return PaginatedData<TResult>.FromQuery(filter, options);
    }

    public async Task<PaginatedData<T>> FindByExpression(Expression<Func<T, bool>> predicate, PaginationOptions<T>? options = null)
    {
        var collection = await ReadCollection();
        var filter = collection.AsQueryable().Where(predicate);
        return PaginatedData<T>.FromQuery(filter, options);
    }

    public async Task<PaginatedData<TResult>> FindByExpression<TResult>(Expression<Func<T, TResult>> projection, Expression<Func<TResult, bool>> predicate, PaginationOptions<TResult>? options = null)
    {
        var collection = await ReadCollection();
        // Select then Where filters the projected values; the overload that takes the predicate
        // first filters entries before projecting.
        var filter = collection.AsQueryable().Select(projection).Where(predicate);
        return PaginatedData<TResult>.FromQuery(filter, options);
    }

    /// <summary>
    /// Entries holding [a, b] and [c] flatten to a, b, c before predicate filters those elements.
    /// </summary>
    public async Task<PaginatedData<TResult>> FindByExpression<TResult>(Expression<Func<T, IEnumerable<TResult>>> projection, Expression<Func<TResult, bool>> predicate, PaginationOptions<TResult>? options = null)
    {
        var collection = await ReadCollection();
        var filter = collection.AsQueryable().SelectMany(projection).Where(predicate);
        return PaginatedData<TResult>.FromQuery(filter, options);
    }

    public async Task<PaginatedData<TResult>> FindByExpression<TResult>(Expression<Func<T, bool>> predicate, Expression<Func<T, TResult>> projection, PaginationOptions<TResult>? options = null)
    {
        var collection = await ReadCollection();
        var filter = collection.AsQueryable().Where(predicate).Select(projection);
        return PaginatedData<TResult>.FromQuery(filter, options);
    }

    /// <summary>
    /// Whole entries are filtered first, and only the survivors' sequences are flattened and paged.
    /// </summary>
    public async Task<PaginatedData<TResult>> FindByExpression<TResult>(Expression<Func<T, bool>> predicate, Expression<Func<T, IEnumerable<TResult>>> projection, PaginationOptions<TResult>? options = null)
    {
        var collection = await ReadCollection();
        var filter = collection.AsQueryable().Where(predicate).SelectMany(projection);
        return PaginatedData<TResult>.FromQuery(filter, options);
    }

}
