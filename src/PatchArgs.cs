/*
 * Helpers that let patches read arguments by position from an object array and find target methods
 * or parameter positions by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace AdvancedWard
{
    internal static class PatchArgs
    {
        internal static T Get<T>(object[] args, int index, T fallback)
        {
            // Returns the fallback for a null array, an out-of-range index, or a value that is not
            // a T, including null.
            return args != null && index >= 0 && index < args.Length && args[index] is T value ? value : fallback;
        }

        internal static T First<T>(object[] args) where T : class
        {
            if (args == null)
            {
                return null;
            }

            foreach (object item in args)
            {
                if (item is T value)
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first parameter whose name matches any given name, ignoring case, or else
        /// fallback when it is below the parameter count, else -1. For parameters (item, amount)
        /// with name "count", fallback 1 gives 1 and fallback 5 gives -1.
        /// </summary>
        internal static int Index(MethodBase method, int fallback, params string[] names)
        {
            ParameterInfo[] parameters = method?.GetParameters() ?? Array.Empty<ParameterInfo>();
            for (int index = 0; index < parameters.Length; index++)
            {
                if (names.Any(name => string.Equals(parameters[index].Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    return index;
                }
            }

            return fallback < parameters.Length ? fallback : -1;
        }

        internal static IEnumerable<MethodBase> Methods(Type type, string name, Func<MethodInfo, bool> filter)
        {
            // Only non-abstract methods declared on the type itself, with exactly this name and
            // accepted by the filter.
            return GameAccess.DeclaredMethods(type)
                .Where(method => method.Name == name && !method.IsAbstract && filter(method));
        }

        internal static bool FirstParameterIs(MethodInfo method, Type type)
        {
            ParameterInfo[] parameters = method.GetParameters();
            return parameters.Length > 0 && parameters[0].ParameterType == type;
        }
    }
}
