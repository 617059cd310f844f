/*
 * Fades a set of GodRayControllers in when the first collider tagged as the player enters this
 * trigger, and out when the last one leaves. Entries and exits are counted, so a player with
 * several colliders triggers one fade each way. Controllers not assigned in the inspector are
 * collected from the children, inactive ones included.
 */
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class GodRayZoneTrigger : MonoBehaviour
{
    [Header("God rays de esta zona")]
    [Tooltip("Si se deja vacio, se buscan automaticamente en los hijos.")]
    [SerializeField] private GodRayController[] rayControllers;

    [Header("Fades")]
    [SerializeField] private float fadeInDuration = 1.5f;
    [SerializeField] private float fadeOutDuration = 1f;
    [Tooltip("Arranca la zona apagada, para que el primer fade in se note.")]
    [SerializeField] private bool startHidden = true;

    [Header("Deteccion")]
    [SerializeField] private string playerTag = "Player";

    private int playerCollidersInside;

    /// <summary>
    /// On editor reset, the collider is made a trigger and the list is filled from children,
    /// inactive ones included.
    /// </summary>
    private void Reset()
    {
        if (TryGetComponent<Collider2D>(out Collider2D col))
            col.isTrigger = true;

        rayControllers = GetComponentsInChildren<GodRayController>(true);
    }

    private void Awake()
    {
        if (rayControllers == null || rayControllers.Length == 0)
            rayControllers = GetComponentsInChildren<GodRayController>(true);
    }

    private void Start()
    {
        // Hides instantly with zero duration, unless a player collider already entered before
        // Start.
        if (startHidden && playerCollidersInside == 0)
            ApplyToControllers(false, 0f);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!other.CompareTag(playerTag))
            return;

        playerCollidersInside++;

        if (playerCollidersInside == 1)
            ApplyToControllers(true, fadeInDuration);
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (!other.CompareTag(playerTag))
            return;

        // Clamped at zero so an exit without a matching counted enter cannot push the count
        // negative.
        playerCollidersInside = Mathf.Max(0, playerCollidersInside - 1);

        if (playerCollidersInside == 0)
            ApplyToControllers(false, fadeOutDuration);
    }

    private void OnDisable()
    {
        // The count restarts at zero whenever the zone is disabled.
        playerCollidersInside = 0;
    }

    private void ApplyToControllers(bool fadeIn, float duration)
    {
        if (rayControllers == null)
            return;

        for (int i = 0; i < rayControllers.Length; i++)
        {
            GodRayController controller = rayControllers[i];

            // Missing, disabled or inactive controllers are skipped and receive no fade.
            if (controller == null || !controller.isActiveAndEnabled)
                continue;

            if (fadeIn)
                controller.FadeIn(duration);
            else
                controller.FadeOut(duration);
        }
    }
}
