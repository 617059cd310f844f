/*
 * A static relay for camera and time effects: gameplay code raises hit-stop, shake and flash
 * requests or slow-motion requests, and the subscribers to the two events carry them out. The
 * overloads that take a ShakeAction first pass through the optional resolvers on ShakeResolvers.
 * For shakes, the resolver can drop the request or replace it with an adjusted one; for slow
 * motion, it can only drop it. The overloads without an action skip that step. With no
 * subscribers, a raise does nothing.
 */
using System;
using UnityEngine;

namespace TopDown.Combat
{
    public static class CombatImpactFeedback
    {
        public static event Action<Request> Requested;
        public static event Action<SlowMoRequest> SlowMoRequested;

        public static void Raise(Request request)
        {
            Requested?.Invoke(request);
        }

        // Applies the player's shake settings, then raises the resolved request.
        public static void Raise(ShakeAction action, Request request)
        {
            // The resolver is read into a local once, so the null check and the call use the same
            // delegate.
            Func<ShakeAction, Request, (bool, Request)> resolver = Combat.ShakeResolvers.ShakeResolver;
            if (resolver != null)
            {
                (bool shouldFire, Request resolved) = resolver(action, request);
                if (!shouldFire)
                {
                    return;
                }

                // The resolved request replaces every field of the caller's request, so the
                // resolver has to carry over any value it does not change.
                request = resolved;
            }

            Requested?.Invoke(request);
        }

        public static void RaiseSlowMo(SlowMoRequest request)
        {
            SlowMoRequested?.Invoke(request);
        }

        // Gated raise for player-reaction triggers; always applied (unchanged) if no resolver.
        public static void RaiseSlowMo(ShakeAction action, SlowMoRequest request)
        {
            // Unlike the shake path, the slow-motion resolver only says yes or no and never alters
            // the request.
            Func<ShakeAction, bool> resolver = Combat.ShakeResolvers.SlowMoResolver;
            if (resolver != null && !resolver(action))
            {
                return;
            }

            SlowMoRequested?.Invoke(request);
        }

        public readonly struct Request
        {
            public readonly float HitStopDuration;
            public readonly float HitStopTimeScale;
            public readonly float ShakeDuration;
            public readonly float ShakeMagnitude;
            public readonly float ScreenFlashDuration;
            public readonly float ScreenFlashAlpha;
            public readonly Color ScreenFlashColor;

            public Request(float hitStopDuration, float hitStopTimeScale, float shakeDuration, float shakeMagnitude, float screenFlashDuration = 0f, float screenFlashAlpha = 0f, Color screenFlashColor = default)
            {
                HitStopDuration = hitStopDuration;
                HitStopTimeScale = hitStopTimeScale;
                ShakeDuration = shakeDuration;
                ShakeMagnitude = shakeMagnitude;
                ScreenFlashDuration = screenFlashDuration;
                ScreenFlashAlpha = screenFlashAlpha;
                // default(Color) is transparent black, so a flash color left at its default, or
                // passed as Color.clear, becomes white.
                ScreenFlashColor = screenFlashColor == default ? Color.white : screenFlashColor;
            }
        }

        public readonly struct SlowMoRequest
        {
            public readonly float TimeScale;
            public readonly float EaseInDuration;
            public readonly float HoldDuration;
            public readonly float EaseOutDuration;

            public SlowMoRequest(float timeScale, float easeInDuration, float holdDuration, float easeOutDuration)
            {
                TimeScale = timeScale;
                EaseInDuration = easeInDuration;
                HoldDuration = holdDuration;
                EaseOutDuration = easeOutDuration;
            }
        }
    }
}
