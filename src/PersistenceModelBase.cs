/*
 * Gives persistence models a settable string Id that derived models may override.
 */
namespace ValsaRio.Persistence
{
    public abstract class PersistenceModelBase : IPersistenceModel
    {
        public virtual string Id { get; set; }
    }
}
