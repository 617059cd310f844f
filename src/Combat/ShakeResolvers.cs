using System;

namespace TopDown.Combat
{
    /// <summary>
    /// Hooks that <see cref="CombatImpactFeedback"/> asks before raising a request. Null means
    /// every request fires unchanged.
    /// </summary>
    public static class ShakeResolvers
    {
        /// <summary>Returns whether the action fires and the request to fire.</summary>
        public static Func<ShakeAction, CombatImpactFeedback.Request, (bool, CombatImpactFeedback.Request)> ShakeResolver;

        /// <summary>Returns whether the action's slow motion fires.</summary>
        public static Func<ShakeAction, bool> SlowMoResolver;
    }
}
