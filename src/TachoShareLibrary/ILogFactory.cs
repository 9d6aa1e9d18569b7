using Common.Logging;

namespace TachoShareLibrary
{
    /// <summary>
    /// Hands out one logger per type; the manager passes its factory down to the agent.
    /// </summary>
    public interface ILogFactory
    {
        ILog GetTypeLogger<T>() where T : class;
    }
}
