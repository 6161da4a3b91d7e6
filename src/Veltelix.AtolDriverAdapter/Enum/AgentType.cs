namespace Veltelix.AtolDriverAdapter.Enum
{
    /// <summary>
    /// Agent sign of a position, the value of tag 1222; 0 means the seller is not an agent.
    /// </summary>
    public enum AgentType
    {
        None = 0,
    }
}
