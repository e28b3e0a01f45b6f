/*
 * Declares the model contract that providers and the cache match entries by: a settable, nullable
 * string identifier.
 */
namespace ValsaRio.Persistence;

public interface IPersistenceModel {
    /// <summary>
    /// Entries with a null or whitespace Id are skipped by the cached Delete overloads.
    /// </summary>
    string? Id { get; set; }
}
