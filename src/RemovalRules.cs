/*
 * A cultivator is lent removal rights only over wild plants the table disallows, and wild plants
 * are removed only with a cultivator.
 */
namespace CyriBex.Farming
{
    public static class RemovalRules
    {
        public static bool Lend(bool toolIsCultivator, bool tableAllows, bool hoveringWildPlant)
        {
            return toolIsCultivator && !tableAllows && hoveringWildPlant;
        }

        public static bool ToolRemoves(bool wildPlant, bool toolIsCultivator) => !wildPlant || toolIsCultivator;
    }
}
