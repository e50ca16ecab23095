/*
 * Pure arithmetic and reflection helpers for seed supply: status codes returned by securing, how
 * many plant sets a stock pays for, grid set limits, and binding a public static method to a
 * delegate type.
 */
using System;
using System.Linq;
using System.Reflection;

namespace CyriBex.Farming
{
    /// <summary>Seeds come from the nearest storage before a placement begins; CyriBex.Crafting does the fetching.</summary>
    public static class SeedRules
    {
        public const int Ready = 0, Waiting = 1, Short = 2;

        public static int Sets(int bag, int chests, int perPlant)
        {
            // A perPlant of 0 or less means no cost. Otherwise the result is (bag + chests) /
            // perPlant computed in long, with negatives treated as 0 and capped at int.MaxValue.
            // Example: 5 + 7 with 3 per plant gives 4.
            return perPlant <= 0 ? int.MaxValue : (int)Math.Min(int.MaxValue, ((long)Math.Max(0, bag) + Math.Max(0, chests)) / perPlant);
        }

        public static bool Enough(int bag, int direct, int perPlant, bool reserveAnchor)
        {
            // reserveAnchor doubles the need, so 2 per plant then requires 4.
            return perPlant <= 0 || (long)Math.Max(0, bag) + Math.Max(0, direct) >= (long)perPlant * (reserveAnchor ? 2 : 1);
        }

        public static int GridSets(int cells, int payable)
        {
            return Math.Max(0, Math.Min(cells, payable));
        }

        public static int PlacementSets(int cells, int payable)
        {
            // Never below 1, even when nothing is payable.
            return Math.Max(1, GridSets(cells, payable));
        }

        public static bool Proceeds(int secured)
        {
            return secured == Ready;
        }

        public static TDelegate Bind<TDelegate>(Type provider, string method) where TDelegate : class
        {
            if (provider == null)
                return null;
            MethodInfo invoke = typeof(TDelegate).GetMethod("Invoke");
            Type[] parameters = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
            // The method must be public and static, take exactly the delegate's parameter types
            // and return the same type, or MissingMethodException is thrown.
            MethodInfo impl = provider.GetMethod(method, BindingFlags.Public | BindingFlags.Static, null, parameters, null);
            if (impl == null || impl.ReturnType != invoke.ReturnType)
                throw new MissingMethodException(provider.FullName, method);
            return (TDelegate)(object)Delegate.CreateDelegate(typeof(TDelegate), impl);
        }
    }
}
