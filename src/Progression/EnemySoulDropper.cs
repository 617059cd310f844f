/*
 * Spawns soul pickups when the enemy on the same GameObject dies, whether its health is an
 * EnemyHealth or a OneHitHealth. Awake caches whichever health components exist, and OnEnable and
 * OnDisable add and remove the death handlers. Both handlers funnel into DropSouls, which rolls
 * the drop chance once, picks a soul count and scatters that many pickups around an offset origin,
 * each given the same XP value.
 */
namespace TopDown.Progression
{
    using TopDown.Core;
    using TopDown.Enemies;
    using UnityEngine;

    public class EnemySoulDropper : MonoBehaviour
    {
        [SerializeField] SoulPickup soulPrefab;
        [SerializeField, Min(0)] int minSouls = 1;
        [SerializeField, Min(0)] int maxSouls = 1;
        [SerializeField, Min(1)] int xpPerSoul = 1;
        [SerializeField, Range(0f, 1f)] float dropChance = 1f;
        [SerializeField] float scatterRadius = 0.35f;
        [SerializeField] Vector3 spawnOffset = new Vector3(0f, 0.75f, 0f);

        EnemyHealth enemyHealth;
        OneHitHealth oneHitHealth;
        bool hasDropped;

        void Awake()
        {
            TryGetComponent(out enemyHealth);
            TryGetComponent(out oneHitHealth);
        }

        void OnEnable()
        {
            if (enemyHealth != null) enemyHealth.Died += OnEnemyHealthDied;
            if (oneHitHealth != null) oneHitHealth.Died += OnOneHitHealthDied;
        }

        void OnDisable()
        {
            if (enemyHealth != null) enemyHealth.Died -= OnEnemyHealthDied;
            if (oneHitHealth != null) oneHitHealth.Died -= OnOneHitHealthDied;
        }

        void OnEnemyHealthDied(EnemyHealth _) => DropSouls();
        void OnOneHitHealthDied(OneHitHealth _) => DropSouls();

        void DropSouls()
        {
            // The flag is set before the chance roll, so a failed roll still uses up the single
            // drop. A missing prefab returns without setting it.
            if (hasDropped || soulPrefab == null) return;
            hasDropped = true;

            // Random.value never exceeds 1, so a dropChance of 1 never skips the drop.
            if (Random.value > dropChance) return;

            // The integer Random.Range excludes its upper bound, so the +1 makes maxSouls
            // reachable: min 1, max 3 gives 1, 2 or 3 souls.
            int count = Random.Range(minSouls, maxSouls + 1);
            var origin = transform.position + spawnOffset;
            for (int i = 0; i < count; i++)
            {
                // insideUnitCircle is two-dimensional, so the cast leaves the offset's z at zero.
                var offset = (Vector3)(Random.insideUnitCircle * scatterRadius);
                var soul = Instantiate(soulPrefab, origin + offset, Quaternion.identity);
                soul.Configure(xpPerSoul);
            }
        }
    }
}
