namespace TopDown.Progression
{
    using TopDown.Core;
    using TopDown.Enemies;
    using UnityEngine;

    /// <summary>
    /// Lives on an enemy prefab and awards a kill/counter-kill score on death.
    /// </summary>
    public class EnemyScoreGiver : MonoBehaviour
    {
        [Tooltip("Extra points on top of ScoreTracker.pointsPerKill. 0 = standard kill value.")]
        [SerializeField, Min(0)] int bonusPoints = 0;
        [Tooltip("If true and this enemy dies to a perfect-dodge counter, award the counter-kill bonus instead.")]
        [SerializeField] bool treatAsCounterKill = false;

        EnemyHealth _enemyHealth;
        OneHitHealth _oneHitHealth;
        bool _awarded;

        void Awake()
        {
            // TryGetComponent leaves the field null when the component is absent; the null checks
            // in OnEnable/OnDisable rely on that.
            TryGetComponent(out _enemyHealth);
            TryGetComponent(out _oneHitHealth);
        }

        void OnEnable()
        {
            // Subscribing in OnEnable and unsubscribing in OnDisable keeps a disabled enemy from
            // scoring and avoids duplicate handlers after re-enabling.
            if (_enemyHealth != null) _enemyHealth.Died += OnDied;
            if (_oneHitHealth != null) _oneHitHealth.Died += OnDied;
        }

        void OnDisable()
        {
            if (_enemyHealth != null) _enemyHealth.Died -= OnDied;
            if (_oneHitHealth != null) _oneHitHealth.Died -= OnDied;
        }

        // Two different Died event types across the codebase — a single generic
        // handler keeps the wiring flat and works for both.
        void OnDied<T>(T _)
        {
            // Both health types may sit on one enemy and both may raise Died, so this latch
            // ensures the score is awarded only once per instance. It is never cleared, so a
            // re-enabled instance awards nothing.
            if (_awarded) return;
            _awarded = true;

            if (treatAsCounterKill)
            {
                ScoreTracker.AddCounterKill();
            }
            else
            {
                ScoreTracker.AddKill(bonusPoints);
            }
        }
    }
}
