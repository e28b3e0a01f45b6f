namespace ValsaRio.Persistence;

/// <summary>
/// Allows us to inject identifier creation logic into the persistence model, to be used within its constructor.
/// </summary>
public interface IModelIdSource {
    /// <summary>
    /// Returns a new identifier for a model, used when its constructor assigns one.
    /// </summary>
    string Create();
}
