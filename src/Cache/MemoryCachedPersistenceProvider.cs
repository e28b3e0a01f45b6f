using Microsoft.Extensions.Logging;
using ValsaRio.Persistence;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace ValsaRio.Persistence.Cache;

/// <summary>
/// Represents the memory cached persistence provider.
/// </summary>
/// <typeparam name="T">The type of the persistence model.</typeparam>
/// <typeparam name="TProvider">The type of the persistence provider.</typeparam>
public class MemoryCachedPersistenceProvider<T, TProvider> : IPersistenceProvider<T>, IBasicPersistenceProvider<T>, IFileProvider where T : IPersistenceModel where TProvider : IPersistenceProvider<T> {
    /// <summary>
    /// The logger instance.
    /// </summary>
    private readonly ILogger<MemoryCachedPersistenceProvider<T, TProvider>> logger;

    /// <summary>
    /// The underlying provider instance.
    /// </summary>
    private readonly IPersistenceProvider<T> underlyingProvider;

    /// <summary>
    /// Boolean which indicates whether or not the provider supports returning the total entry count.
    /// </summary>
    public bool SupportsTotalCount => true;

    /// <summary>
    /// Boolean which indicates whether or not the provider supports returning a paging state.
    /// </summary>
    public bool SupportsPagingState => false;

    /// <summary>
    /// The entries cached by the memory cache provider.
    /// </summary>
    public List<T> Entries { get; private set; } = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="MemoryCachedPersistenceProvider{T, TProvider}"/> class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="underlyingProvider">The underlying provider instance.</param>
    public MemoryCachedPersistenceProvider(ILogger<MemoryCachedPersistenceProvider<T, TProvider>> logger, TProvider underlyingProvider) {
        this.logger = logger;
        this.underlyingProvider = underlyingProvider;
    }

    /// <summary>
    /// Updates the cached entries from the underlying persistence provider.
    /// </summary>
    public async Task UpdateFromProvider() {
        // GetAll is called without options, so the whole underlying store is loaded at once; a
        // null Data becomes an empty cache instead of keeping the old entries.
        IEnumerable<T>? entries = (await underlyingProvider.GetAll()).Data;
        // The list is replaced rather than mutated, so a caller still holding the previous Entries
        // list keeps the old snapshot and no longer sees later write-through changes.
        this.Entries = entries?.ToList() ?? [];
        logger.LogInformation($"Cached {Entries.Count} entries from the {typeof(T).Name} provider.");
    }

    /// <summary>
    /// The file folder path.
    /// </summary>
    public string FileFolder {
        get => this.underlyingProvider.FileFolder;
        set => this.underlyingProvider.FileFolder = value;
    }

    /// <summary>
    /// Checks whether or not a file already exists.
    /// </summary>
    /// <param name="fileId">The path and/or filename of the file.</param>
    /// <returns>True if the file exists, false otherwise.</returns>
    public async Task<bool> FileExists(string fileId) => await this.underlyingProvider.FileExists(fileId);


    /// <summary>
    /// Stores the given file.
    /// </summary>
    /// <param name="fileId">The path and/or filename of the file.</param>
    /// <param name="data">The file data.</param>
    /// <returns>True if the file was stored, false otherwise.</returns>
    public async Task<bool> StoreFile(string fileId, byte[] data) => await this.underlyingProvider.StoreFile(fileId, data);

    /// <summary>
    /// Loads the given file.
    /// </summary>
    /// <param name="fileId">The path and/or filename of the file.</param>
    /// <returns>The file data.</returns>
    public async Task<byte[]> LoadFile(string fileId) => await this.underlyingProvider.LoadFile(fileId);

    /// <summary>
    /// Deletes the given file.
    /// </summary>
    /// <param name="fileId">The path and/or filename of the file.</param>
    /// <returns>True if the file was deleted, false otherwise.</returns>
    public async Task<bool> DeleteFile(string fileId) => await this.underlyingProvider.DeleteFile(fileId);

    /// <summary>
    /// Creates or updates the given entry.
    /// </summary>
    /// <param name="entry">The entry to create or update.</param>
    public async Task<bool> CreateOrUpdate(T entry) {
        // The underlying provider is the source of truth, so every write goes there first and the
        // cache is left untouched when it is absent.
        if (this.underlyingProvider is null) {
            return false;
        }

        bool result = await this.underlyingProvider.CreateOrUpdate(entry);

        // The cache is only touched after the underlying store reports success, so a failed write
        // never leaves memory ahead of storage.
        if (result) {
            // Ids are matched with ordinal string equality, so an entry with a null Id only
            // matches a cached entry whose Id is also null.
            T? cachedEntry = Entries.FirstOrDefault(e => e.Id == entry.Id);
            if (cachedEntry is not null) {
                // The cached instance is replaced by position, which keeps the original order that
                // queries and paging see.
                Entries[Entries.IndexOf(cachedEntry)] = entry;
            } else {
                // An id missing from the cache is appended at the end, so new entries come last in
                // unsorted results.
                Entries.Add(entry);
            }
        }

        return result;
    }

    /// <summary>
    /// Creates or updates the given entries.
    /// </summary>
    /// <param name="entries">The entries to create or update.</param>
    public async Task<bool> CreateOrUpdateMany(IEnumerable<T> entries) {
        if (this.underlyingProvider is null) {
            return false;
        }

        // The entries sequence is enumerated here and again below; a lazy or one-shot sequence may
        // yield different items, or none, on the second pass.
        bool result = await this.underlyingProvider.CreateOrUpdateMany(entries);

        if (result) {
            // Duplicate ids in the batch are applied in order, so the last entry with a given id
            // is the one left in the cache.
            foreach (T entry in entries) {
                T? cachedEntry = Entries.FirstOrDefault(e => e.Id == entry.Id);
                if (cachedEntry is not null) {
                    Entries[Entries.IndexOf(cachedEntry)] = entry;
                } else {
                    Entries.Add(entry);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Deletes the entry with the given identifier.
    /// </summary>
    /// <param name="id">The identifier.</param>
    /// <returns>True when the entry was deleted, false otherwise.</returns>
    public async Task<bool> Delete(string id) {
        if (this.underlyingProvider is null) {
            return false;
        }

        // The cached entry is only removed once the underlying delete succeeds; an id missing from
        // the cache is not an error.
        bool result = await this.underlyingProvider.Delete(id);

        if (result) {
            T? cachedEntry = Entries.FirstOrDefault(e => e.Id == id);
            if (cachedEntry is not null) {
                Entries.Remove(cachedEntry);
            }
        }

        return result;
    }

    /// <summary>
    /// Deletes the entries with the given identifiers.
    /// </summary>
    /// <param name="ids">The identifiers of the entries to delete.</param>
    /// <returns>True when the entries are deleted, false otherwise.</returns>
    public async Task<bool> DeleteMany(IEnumerable<string> ids) {
        if (this.underlyingProvider is null) {
            return false;
        }

        // The ids sequence is enumerated by the underlying provider and again here, so it must
        // give the same ids both times.
        bool result = await this.underlyingProvider.DeleteMany(ids);

        if (result) {
            // Only the first cached match is removed per id, so a duplicate id in the list removes
            // one more copy if the cache holds two.
            foreach (string id in ids) {
                T? cachedEntry = Entries.FirstOrDefault(e => e.Id == id);
                if (cachedEntry is not null) {
                    Entries.Remove(cachedEntry);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Deletes the entry.
    /// </summary>
    /// <param name="entry">The entry to delete.</param>
    /// <returns>True when the entry was deleted, false otherwise.</returns>
    public async Task<bool> Delete(T entry) {
        // Entries without a usable id are refused here rather than sent to the underlying store,
        // so null, empty and whitespace ids all return false.
        if (String.IsNullOrWhiteSpace(entry.Id)) {
            return false;
        }
        return await this.Delete(entry.Id);
    }

    /// <summary>
    /// Deletes the entries.
    /// </summary>
    /// <param name="entries">The entries to delete.</param>
    public Task<bool> DeleteMany(IEnumerable<T> entries) => this.DeleteMany(entries.Where(x => !string.IsNullOrWhiteSpace(x.Id)).Select(x => x.Id!));

    /// <summary>
    /// Deletes all entries.
    /// </summary>
    public async Task<bool> DeleteAll() {
        if (this.underlyingProvider is null) {
            return false;
        }

        // Clearing only after success keeps the cache in step with the store when the bulk delete
        // fails.
        bool result = await this.underlyingProvider.DeleteAll();

        if (result) {
            this.Entries.Clear();
        }

        return result;
    }

    /// <summary>
    /// Counts all entries.
    /// </summary>
    /// <returns>The total amount of entries.</returns>
    public Task<long> CountAll() => Task.FromResult(this.Entries.LongCount());

    /// <summary>
    /// Finds an entry by identifier.
    /// </summary>
    /// <param name="id">The entry identifier.</param>
    public Task<T?> FindById(string id) => Task.FromResult(this.Entries.FirstOrDefault(e => e.Id == id));

    /// <summary>
    /// Finds an entry based on an expression.
    /// </summary>
    /// <param name="predicate">The predicate that is used to obtain the entry.</param>
    public Task<T?> Find(Expression<Func<T, bool>> predicate) => Task.FromResult(this.Entries.FirstOrDefault(predicate.Compile()));

    /// <summary>
    /// Finds an entry based on an expression.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="projection">The projection.</param>
    /// <param name="predicate">The predicate that is used to obtain the entry.</param>
    public Task<PaginatedData<T>> FindByElementMatch<TResult>(Expression<Func<T, IEnumerable<TResult>>> projection, Expression<Func<TResult, bool>> predicate, PaginationOptions<T>? options = null) => this.FromQuery(Entries.Where(x => projection.Compile()(x).Any(predicate.Compile())), options);

    /// <summary>
    /// Finds an entry based on an expression.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="projection">The projection.</param>
    /// <param name="predicate">The predicate that is used to obtain the entry.</param>
    public Task<T?> FindElementMatch<TResult>(Expression<Func<T, IEnumerable<TResult>>> projection, Expression<Func<TResult, bool>> predicate) => Task.FromResult(this.Entries.FirstOrDefault(x => projection.Compile()(x).Any(predicate.Compile())));

    /// <summary>
    /// Finds an entry based on an expression.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="projection">The projection.</param>
    /// <param name="predicate">The predicate that is used to obtain the entry.</param>
    public Task<TResult?> Find<TResult>(Expression<Func<T, TResult>> projection, Expression<Func<TResult, bool>> predicate) => Task.FromResult(this.Entries.Select(projection.Compile()).FirstOrDefault(predicate.Compile()));

    /// <summary>
    /// Finds an entry based on an expression.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="projection">The projection.</param>
    /// <param name="predicate">The predicate that is used to obtain the entry.</param>
    public Task<TResult?> Find<TResult>(Expression<Func<T, IEnumerable<TResult>>> projection, Expression<Func<TResult, bool>> predicate) => Task.FromResult(this.Entries.SelectMany(projection.Compile()).FirstOrDefault(predicate.Compile()));

    /// <summary>
    /// Finds a paginated list of entries from a query.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query.</param>
    /// <param name="options">The pagination options.</param>
    private Task<PaginatedData<TResult>> FromQuery<TResult>(IEnumerable<TResult> query, PaginationOptions<TResult>? options = null) => Task.FromResult(PaginatedData<TResult>.FromQuery(query.AsQueryable(), options));

    /// <summary>
    /// Finds entries by the given identifiers.
    /// </summary>
    /// <param name="ids">The entry identifiers.</param>
    /// <param name="options">The pagination options.</param>
    public Task<PaginatedData<T>> FindByIds(IEnumerable<string> ids, PaginationOptions<T>? options = null) => this.FromQuery(this.Entries.Where(e => ids.Contains(e.Id)), options);

    /// <summary>
    /// Returns a paginated list of all entries.
    /// </summary>
    /// <param name="options">The pagination options.</param>
    public Task<PaginatedData<T>> GetAll(PaginationOptions<T>? options = null) => this.FromQuery(this.Entries, options);

    /// <summary>
    /// Returns a paginated list of all entries.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="projection">The projection.</param>
    /// <param name="options">The pagination options.</param>
    public Task<PaginatedData<TResult>> GetAll<TResult>(Expression<Func<T, TResult>> projection, PaginationOptions<TResult>? options = null) => this.FromQuery(this.Entries.Select(projection.Compile()), options);

    /// <summary>
    /// Returns a paginated list of all entries.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="projection">The projection.</param>
    /// <param name="options">The pagination options.</param>
    public Task<PaginatedData<TResult>> GetAll<TResult>(Expression<Func<T, IEnumerable<TResult>>> projection, PaginationOptions<TResult>? options = null) => this.FromQuery(this.Entries.SelectMany(projection.Compile()), options);

    /// <summary>
    /// Returns a paginated list of all entries that match the given expression.
    /// </summary>
    /// <param name="predicate">The predicate.</param>
    /// <param name="options">The pagination options.</param>
    public Task<PaginatedData<T>> FindByExpression(Expression<Func<T, bool>> predicate, PaginationOptions<T>? options = null) => this.FromQuery(this.Entries.Where(predicate.Compile()), options);

    /// <summary>
    /// Returns a paginated list of all entries that match the given expression.
    /// </summary>
    /// <param name="predicate">The predicate.</param>
    /// <param name="options">The pagination options.</param>
    public Task<PaginatedData<TResult>> FindByExpression<TResult>(Expression<Func<T, TResult>> projection, Expression<Func<TResult, bool>> predicate, PaginationOptions<TResult>? options = null) => this.FromQuery(this.Entries.Select(projection.Compile()).Where(predicate.Compile()), options);

    /// <summary>
    /// Returns a paginated list of all entries that match the given expression.
    /// </summary>
    /// <param name="predicate">The predicate.</param>
    /// <param name="options">The pagination options.</param>
    public Task<PaginatedData<TResult>> FindByExpression<TResult>(Expression<Func<T, IEnumerable<TResult>>> projection, Expression<Func<TResult, bool>> predicate, PaginationOptions<TResult>? options = null) => this.FromQuery(this.Entries.SelectMany(projection.Compile()).Where(predicate.Compile()), options);

    /// <summary>
    /// Returns a paginated list of all entries that match the given expression.
    /// </summary>
    /// <param name="predicate">The predicate.</param>
    /// <param name="options">The pagination options.</param>
    public Task<PaginatedData<TResult>> FindByExpression<TResult>(Expression<Func<T, bool>> predicate, Expression<Func<T, TResult>> projection, PaginationOptions<TResult>? options = null) => this.FromQuery(this.Entries.Where(predicate.Compile()).Select(projection.Compile()), options);

    /// <summary>
    /// Returns a paginated list of all entries that match the given expression.
    /// </summary>
    /// <param name="predicate">The predicate.</param>
    /// <param name="options">The pagination options.</param>
    public Task<PaginatedData<TResult>> FindByExpression<TResult>(Expression<Func<T, bool>> predicate, Expression<Func<T, IEnumerable<TResult>>> projection, PaginationOptions<TResult>? options = null) => this.FromQuery(this.Entries.Where(predicate.Compile()).SelectMany(projection.Compile()), options);
}
