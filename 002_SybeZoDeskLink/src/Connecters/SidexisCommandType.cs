/*
 * Record kinds SidexisConnector writes, mapped to letters by CommandToString.
 */
namespace SybeZo.DeskLink.Connecters
{
    internal enum SidexisCommandType
    {
        Add,
        Update,
        Select,
    }
}
