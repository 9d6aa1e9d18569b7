namespace TachoShareLibrary
{
    /// <summary>
    /// How the agent reports its status and errors back to the manager.
    /// </summary>
    public interface IAgentCallback
    {
        void NotifyAgentStatus(AgentStatus status);
        void NotifyError(AgentError error);
    }
}
