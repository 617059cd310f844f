/*
 * Decides which single player action may run at a time and locks all actions for a period after
 * damage. Callers request an action with TryStartAction and release it with EndAction. Parry is
 * the only action that can replace a running one. Both a parry and a damage lockout raise
 * CancelRequested so listeners can stop what they were doing, and while a lockout lasts,
 * ActiveAction reports Hitstun.
 */
using System;
using UnityEngine;

namespace TopDown.Combat
{
    public class PlayerActionGate : MonoBehaviour
    {
        public enum PlayerAction
        {
            None,
            Attack,
            Dodge,
            Parry,
            Shuriken,
            Hitstun
        }

        /// <summary>
        /// Carries Parry when a parry starts, even from idle, and Hitstun when a damage lockout is
        /// applied.
        /// </summary>
        public event Action<PlayerAction> CancelRequested;

        [SerializeField]
        private float defaultDamageLockoutDuration = 0.24f;

        [SerializeField]
        private bool parryCancelsAttack = true;

        [SerializeField]
        private bool parryCancelsDodge = true;

        [SerializeField]
        private bool parryCancelsShuriken = true;

        private PlayerAction activeAction;
        private float lockedUntilTime;

        public bool IsActionLocked => Time.time < lockedUntilTime;
        /// <summary>
        /// A lockout clears the stored action, so Hitstun comes from this property alone.
        /// </summary>
        public PlayerAction ActiveAction => IsActionLocked ? PlayerAction.Hitstun : activeAction;

        public bool TryStartAction(PlayerAction action)
        {
            if (action == PlayerAction.None)
            {
                return false;
            }

            if (IsActionLocked)
            {
                return false;
            }

            if (action == PlayerAction.Parry)
            {
                return TryStartParry();
            }

            // Non-parry actions start only from idle; a second Attack requested while one is
            // running returns false.
            if (activeAction != PlayerAction.None)
            {
                return false;
            }

            activeAction = action;
            return true;
        }

        public void EndAction(PlayerAction action)
        {
            // Ignores calls for an action that is no longer active, so a late end from a cancelled
            // action leaves the parry or newer action running.
            if (activeAction == action)
            {
                activeAction = PlayerAction.None;
            }
        }

        public void ApplyDamageLockout(float duration)
        {
            // A zero or negative duration uses the default, so ApplyDamageLockout(0) at time 10
            // locks until 10.24. The Max keeps a longer existing lockout: if locked until 10.5, a
            // 0.1 s request at 10.0 leaves 10.5.
            float requestedDuration = duration > 0f ? duration : defaultDamageLockoutDuration;
            lockedUntilTime = Mathf.Max(lockedUntilTime, Time.time + Mathf.Max(0f, requestedDuration));
            activeAction = PlayerAction.None;
            CancelRequested?.Invoke(PlayerAction.Hitstun);
        }

        private bool TryStartParry()
        {
            if (activeAction == PlayerAction.Parry)
            {
                return false;
            }

            // Returns false when the running action can't be parry-cancelled, for example Hitstun
            // or an Attack with parryCancelsAttack off; idle always passes this check.
            if (!CanParryCancel(activeAction))
            {
                return activeAction == PlayerAction.None;
            }

            // Listeners hear the cancel before the stored action changes to Parry.
            CancelRequested?.Invoke(PlayerAction.Parry);
            activeAction = PlayerAction.Parry;
            return true;
        }

        private bool CanParryCancel(PlayerAction action)
        {
            switch (action)
            {
                case PlayerAction.Attack:
                    return parryCancelsAttack;
                case PlayerAction.Dodge:
                    return parryCancelsDodge;
                case PlayerAction.Shuriken:
                    return parryCancelsShuriken;
                case PlayerAction.None:
                    return true;
                default:
                    return false;
            }
        }
    }
}
