namespace CyriBex.Farming
{
    public static class ToolRules
    {
        // Tools without durability always hold; a reserve of 0 or less means
        // breaking at the last durability point.
        public static bool Holds(bool useDurability, float durability, float reserve)
        {
            return !useDurability || durability > (reserve > 0f ? reserve : 0f);
        }

        /// <summary>
        /// Applies at zero or below, regardless of any reserve.
        /// </summary>
        public static bool Broken(bool useDurability, float durability) => useDurability && durability <= 0f;

        /// <summary>
        /// Each call pays off one point of debt instead of raising skill. Skill rises once the debt
        /// is 0 or less.
        /// </summary>
        public static bool RaisesSkill(ref int removeDebt)
        {
            if (removeDebt <= 0) return true;

            removeDebt--;
            return false;
        }
    }
}
