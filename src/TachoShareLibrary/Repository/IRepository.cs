namespace TachoShareLibrary.Repository
{
    /// <summary>
    /// Add keeps the item in memory; Save and DeleteAll write to disk.
    /// </summary>
    public interface IRepository<T>
    {
        void Add(T item);
        void Save();
        void DeleteAll();
    }
}
