/*
 * Agent type values; holds a single member equal to zero.
 */
namespace Veltelix.ShtrihDriverAdapter.Enums
{
    public enum AgentType
    {
        LibfptrAtNone = 0
    }
}
