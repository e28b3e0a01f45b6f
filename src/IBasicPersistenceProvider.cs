using System.Linq.Expressions;

namespace ValsaRio.Persistence;

/// <summary>
/// Represents a basic interface for persistence providers.
/// </summary>
/// <typeparam name="T">The persistence model type.</typeparam>
public interface IBasicPersistenceProvider<T> where T : IPersistenceModel {
    /// <summary>
    /// Boolean which indicates whether or not the provider supports returning the total entry count.
    /// </summary>
    bool SupportsTotalCount { get; }

    /// <summary>
    /// Boolean which indicates whether or not the provider supports returning a paging state.
    /// </summary>
    bool SupportsPagingState { get; }

    /// <summary>
    /// Obtains the amount of entries.
    /// </summary>
    Task<long> CountAll();

    /// <summary>
    /// Returns a paginated list of all entries.
    /// </summary>
    /// <param name="options">The pagination options.</param>
    Task<PaginatedData<T>> GetAll(PaginationOptions<T>? options = null);

    /// <summary>
    /// Returns a paginated list of all entries.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="projection">The projection.</param>
    /// <param name="options">The pagination options.</param>
    Task<PaginatedData<TResult>> GetAll<TResult>(Expression<Func<T, TResult>> projection, PaginationOptions<TResult>? options = null);

    /// <summary>
    /// Finds an entry by identifier.
    /// </summary>
    /// <param name="id">The entry identifier.</param>
    Task<T?> FindById(string id);

    /// <summary>
    /// Finds entries by the given identifiers.
    /// </summary>
    /// <param name="ids">The entry identifiers.</param>
    /// <param name="options">The pagination options.</param>
    Task<PaginatedData<T>> FindByIds(IEnumerable<string> ids, PaginationOptions<T>? options = null);

    /// <summary>
    /// Returns a paginated list of all entries that match the given expression.
    /// </summary>
    /// <param name="predicate">The predicate.</param>
    /// <param name="options">The pagination options.</param>
    Task<PaginatedData<T>> FindByExpression(Expression<Func<T, bool>> predicate, PaginationOptions<T>? options = null);

    /// <summary>
    /// Returns a paginated list of all entries that match the given expression.
    /// </summary>
    /// <param name="predicate">The predicate.</param>
    /// <param name="options">The pagination options.</param>
    Task<PaginatedData<TResult>> FindByExpression<TResult>(Expression<Func<T, TResult>> projection, Expression<Func<TResult, bool>> predicate, PaginationOptions<TResult>? options = null);

    /// <summary>
    /// Returns a paginated list of all entries that match the given expression.
    /// </summary>
    /// <param name="predicate">The predicate.</param>
    /// <param name="options">The pagination options.</param>
    Task<PaginatedData<TResult>> FindByExpression<TResult>(Expression<Func<T, bool>> predicate, Expression<Func<T, TResult>> projection, PaginationOptions<TResult>? options = null);

    /// <summary>
    /// Finds an entry based on an expression.
    /// </summary>
    /// <param name="predicate">The predicate that is used to obtain the entry.</param>
    Task<T?> Find(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// Finds an entry based on an expression.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="projection">The projection.</param>
    /// <param name="predicate">The predicate that is used to obtain the entry.</param>
    Task<TResult?> Find<TResult>(Expression<Func<T, TResult>> projection, Expression<Func<TResult, bool>> predicate);

    /// <summary>
    /// Creates or updates the given entry.
    /// </summary>
    /// <param name="entry">The entry to create or update.</param>
    Task<bool> CreateOrUpdate(T entry);

    /// <summary>
    /// Creates or updates the given entries.
    /// </summary>
    /// <param name="entries">The entries to create or update.</param>
    Task<bool> CreateOrUpdateMany(IEnumerable<T> entries);

    /// <summary>
    /// Deletes the entry with the given identifier.
    /// </summary>
    /// <param name="id">The identifier.</param>
    /// <returns>True when the entry was deleted, false otherwise.</returns>
    Task<bool> Delete(string id);

    /// <summary>
    /// Deletes the entries with the given identifiers.
    /// </summary>
    /// <param name="ids">The identifiers of the entries to delete.</param>
    /// <returns>True when the entries are deleted, false otherwise.</returns>
    Task<bool> DeleteMany(IEnumerable<string> ids);

    /// <summary>
    /// Deletes the entry.
    /// </summary>
    /// <param name="entry">The entry to delete.</param>
    /// <returns>True when the entry was deleted, false otherwise.</returns>
    Task<bool> Delete(T entry);

    /// <summary>
    /// Deletes the entries.
    /// </summary>
    /// <param name="entries">The entries to delete.</param>
    Task<bool> DeleteMany(IEnumerable<T> entries);

    /// <summary>
    /// Deletes all entries.
    /// </summary>
    Task<bool> DeleteAll();
}
