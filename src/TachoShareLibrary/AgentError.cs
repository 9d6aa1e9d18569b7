/*
 * Kinds of failure passed to IAgentCallback.NotifyError.
 */
namespace TachoShareLibrary
{
    public enum AgentError
    {
        GENERAL_ERROR,
        FILESYSTEM_ERROR,
        SERVER_UNAUTHORIZED,
        INVALID_SETTINGS
    }
}
