using System.Collections.Generic;
using System.Reflection;

namespace TopDown.Tests
{
    /// <summary>
    /// A new <see cref="Game"/> is a new start of the player, as a new process would be: the game's own static
    /// fields (caches such as Localization's language or BossRushLoadoutStore's loadout, event handlers,
    /// mode requests) go back to the values they had before the first start in this test process.
    /// Read-only statics are left as they are.
    /// </summary>
    internal static class FreshStart
    {
        private const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static List<(FieldInfo field, object value)> initial;

        public static void Restore(Assembly game)
        {
            if (initial == null)
            {
                initial = new List<(FieldInfo, object)>();
                foreach (System.Type type in game.GetTypes())
                {
                    if (type.ContainsGenericParameters) continue;
                    foreach (FieldInfo field in type.GetFields(Statics))
                    {
                        if (!field.IsLiteral && !field.IsInitOnly) initial.Add((field, field.GetValue(null)));
                    }
                }
                return;
            }
            foreach ((FieldInfo field, object value) in initial) field.SetValue(null, value);
        }
    }
}
