namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Abstractions.Data
{
    /// <summary>
    /// Marks an entity that a repository stores.
    /// </summary>
    public interface IPersistenceEntity
    {
    }
}
