namespace TachoShareLibrary
{
    /// <summary>
    /// Idle: no sync running; Running: a sync is under way; Stopped: the program is ending.
    /// </summary>
    public enum AgentStatus
    {
        Idle,
        Running,
        Stopped
    }
}
