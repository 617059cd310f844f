/*
 * Tracks two arena goals each frame, time survived and a set of seals the player charges by
 * standing inside them, and declares the arena finished once both hold at the same time. Update
 * first re-resolves any missing spawner, tagged player or child seals. Until completion latches,
 * it then recomputes survival, pushes charge or drain into every seal, and checks for completion,
 * which can stop the spawner. Timing comes from the spawner when one is found and from level-load
 * time otherwise. The HUD is refreshed every frame, even after completion, into either an assigned
 * text or a screen-overlay canvas built in Awake.
 */
using TopDown.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.Spawning
{
    /// <summary>
    /// Dual objective brain for the final arena. Survival advances by elapsed time; seal progress
    /// can drain while the player is away. All completes when both sit at 100%.
    /// </summary>
    public class ArenaObjectiveController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private WaveSpawner waveSpawner;
        [SerializeField] private Transform playerTransform;
        [SerializeField] private TMP_Text objectiveText;
        [SerializeField] private ArenaSealObjective[] sealObjectives;

        [Header("Survival Objective")]
        [SerializeField] private float survivalDurationSeconds = 180f;

        [Header("Seal Objective")]
        [SerializeField] private float sealChargeDurationSeconds = 20f;
        [SerializeField] private float sealDrainPerSecond = 0.08f;
        /// <summary>
        /// Only a player whose own layer is in this mask can charge seals; a player on any other
        /// layer lets them drain even while standing inside.
        /// </summary>
        [SerializeField] private LayerMask playerLayers = 8;

        [Header("Completion")]
        [SerializeField] private bool stopSpawnerWhenComplete = true;

        [Header("Runtime HUD")]
        [SerializeField] private bool createRuntimeHud = true;
        [SerializeField] private TMP_FontAsset runtimeHudFont;
        [SerializeField] private float runtimeHudFontSize = 16f;
        [SerializeField] private Color runtimeHudTextColor = Color.white;
        [Tooltip("Screen corner the arena objective / boss countdown HUD is pinned to.")]
        [SerializeField] private HudAnchorCorner runtimeHudAnchorCorner = HudAnchorCorner.TopLeft;
        [Tooltip("Offset from the chosen corner. Tune the boss countdown placement here.")]
        [SerializeField] private Vector2 runtimeHudPosition = new Vector2(12f, -12f);
        [SerializeField] private Vector2 runtimeHudSize = new Vector2(360f, 84f);

        [Header("Runtime HUD Lines")]
        [Tooltip("Show the 'Sobrevive: MM:SS' line. The objective still runs in the background when hidden.")]
        [SerializeField] private bool showSurvivalLine = false;
        [Tooltip("Show the 'Sellos: X/Y' line. The seals still charge when hidden.")]
        [SerializeField] private bool showSealsLine = false;
        [Tooltip("Show the boss countdown / ¡BOSS! line.")]
        [SerializeField] private bool showBossLine = true;

        public enum HudAnchorCorner
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight
        }

        /// <summary>
        /// Rewritten each frame by the update steps; allObjectivesComplete latches, and once it is
        /// true the other two keep their last values.
        /// </summary>
        private bool survivalComplete;
        private bool allSealsComplete;
        private bool allObjectivesComplete;
        /// <summary>
        /// Set only when a text exists, assigned or created; ApplyHudLayout does nothing while it
        /// is null.
        /// </summary>
        private RectTransform objectiveTextRect;

        public bool SurvivalComplete => survivalComplete;
        public bool SealComplete => allSealsComplete;
        public bool AllObjectivesComplete => allObjectivesComplete;
        public float SealProgress01 => GetAverageSealProgress();

        private void Awake()
        {
            CacheReferences();
            // With no assigned text and the runtime HUD turned off, objectiveText stays null and
            // UpdateHud writes nothing.
            if (objectiveText == null && createRuntimeHud)
            {
                objectiveText = CreateRuntimeHud();
            }
            else if (objectiveText != null)
            {
                objectiveTextRect = objectiveText.rectTransform;
                ApplyHudLayout();
            }
        }

        private void OnValidate()
        {
            // Edit-mode changes are skipped; in play mode, inspector tweaks to the HUD fields
            // re-apply to the live text immediately.
            if (!Application.isPlaying || objectiveTextRect == null)
            {
                return;
            }

            ApplyHudLayout();
        }

        private void Update()
        {
            // Re-run every frame so a spawner, player or seals that appear after Awake are picked
            // up; each lookup only searches while its field is still empty.
            CacheReferences();

            // Once completion latches, objective state stops updating and seals are no longer
            // charged, drained or visually toggled.
            if (!allObjectivesComplete)
            {
                UpdateSurvivalObjective();
                UpdateSealObjectives();
                TryCompleteAllObjectives();
            }

            UpdateHud();
        }

        private void CacheReferences()
        {
            if (waveSpawner == null)
            {
                waveSpawner = FindFirstObjectByType<WaveSpawner>();
            }

            if (playerTransform == null)
            {
                GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
                if (playerObject != null)
                {
                    playerTransform = playerObject.transform;
                }
            }

            if (sealObjectives == null || sealObjectives.Length == 0)
            {
                // Includes inactive children; if none exist, this search repeats every frame.
                sealObjectives = GetComponentsInChildren<ArenaSealObjective>(true);
            }
        }

        private void UpdateSurvivalObjective()
        {
            float elapsed = waveSpawner != null ? waveSpawner.ArenaElapsedSeconds : Time.timeSinceLevelLoad;
            float duration = survivalDurationSeconds;
            if (waveSpawner != null && waveSpawner.ArenaDurationSeconds > 0f)
            {
                duration = waveSpawner.ArenaDurationSeconds;
            }

            // Recomputed each frame rather than latched, so it follows the current clock until
            // everything completes; the spawner reporting its arena complete also counts, whatever
            // the clock says.
            survivalComplete = elapsed >= duration || (waveSpawner != null && waveSpawner.IsArenaComplete);
        }

        private void UpdateSealObjectives()
        {
            if (sealObjectives == null || sealObjectives.Length == 0)
            {
                // With no seals the seal objective can never complete, so the arena never reaches
                // full completion.
                allSealsComplete = false;
                return;
            }

            allSealsComplete = true;
            for (int i = 0; i < sealObjectives.Length; i++)
            {
                ArenaSealObjective seal = sealObjectives[i];
                if (seal == null)
                {
                    // A null slot blocks completion but does not stop the remaining seals from
                    // updating.
                    allSealsComplete = false;
                    continue;
                }

                if (!seal.Complete)
                {
                    bool playerIsCharging = IsPlayerChargingSeal(seal);
                    // Charging with a 20 s duration adds 1/20 = 0.05 per second, so an empty seal
                    // fills after 20 s of continuous standing; the 0.01 floor guards a zero or
                    // negative duration. Away, each second subtracts sealDrainPerSecond, e.g.
                    // 0.08.
                    float progressDelta = playerIsCharging
                        ? Time.deltaTime / Mathf.Max(0.01f, sealChargeDurationSeconds)
                        : -sealDrainPerSecond * Time.deltaTime;
                    seal.AddProgress(progressDelta);
                    seal.SetChargingVisual(playerIsCharging);

                    // Checked right after this frame's progress so the reward fires on the
                    // crossing frame; from then on the seal takes the else branch and never
                    // re-enters here.
                    if (seal.Complete)
                    {
                        OnSealCompleted();
                    }
                }
                else
                {
                    // Completed seals neither charge nor drain; only their charging visual is kept
                    // off.
                    seal.SetChargingVisual(false);
                }

                allSealsComplete &= seal.Complete;
            }
        }

        /// <summary>
        /// Completing a seal is the arena's milestone: reward the player by topping their lives back
        /// up to the maximum. Called exactly once per seal, on the frame it crosses 100%.
        /// </summary>
        private void OnSealCompleted()
        {
            // Skipped when the reward is turned off or no player has been found; a player without
            // OneHitHealth gets nothing.
            if (!refillLivesOnSealComplete || playerTransform == null)
            {
                return;
            }

            if (playerTransform.TryGetComponent(out OneHitHealth health))
            {
                health.RestoreLives(health.MaxLives);
            }
        }

        private bool IsPlayerChargingSeal(ArenaSealObjective seal)
        {
            if (playerTransform == null)
            {
                return false;
            }

            // Turns the player's layer index into a single bit, e.g. layer 3 gives 1 << 3 = 8,
            // then tests it against the mask.
            int layerMask = 1 << playerTransform.gameObject.layer;
            bool matchesLayer = (layerMask & playerLayers.value) != 0;
            return matchesLayer && seal.Contains(playerTransform.position);
        }

        private void TryCompleteAllObjectives()
        {
            if (!survivalComplete || !allSealsComplete)
            {
                return;
            }

            allObjectivesComplete = true;
            // Reached only on the frame completion latches, because Update stops calling this
            // afterwards.
            if (stopSpawnerWhenComplete && waveSpawner != null)
            {
                waveSpawner.StopSpawning();
            }
        }

        private void UpdateHud()
        {
            if (objectiveText == null)
            {
                return;
            }

            // Uses the same elapsed and duration choice as UpdateSurvivalObjective, so the
            // countdown matches the survival check.
            float elapsed = waveSpawner != null ? waveSpawner.ArenaElapsedSeconds : Time.timeSinceLevelLoad;
            float duration = waveSpawner != null && waveSpawner.ArenaDurationSeconds > 0f
                ? waveSpawner.ArenaDurationSeconds
                : survivalDurationSeconds;
            float remaining = Mathf.Max(0f, duration - elapsed);

            if (allObjectivesComplete)
            {
                // After completion the boss line is dropped; with both other lines hidden, the
                // text goes blank.
                objectiveText.text = (showSurvivalLine || showSealsLine) ? "Objetivos completos" : string.Empty;
                return;
            }

            string hud = string.Empty;
            if (showSurvivalLine)
            {
                // The [OK] tag appears only while survival reads complete; the space before it is
                // always written.
                hud += "Sobrevive: " + FormatTime(remaining) + " " + (survivalComplete ? "[OK]" : string.Empty) + "\n";
            }

            if (showSealsLine)
            {
                hud += $"Sellos: {GetCompletedSealCount()}/{GetSealCount()} - {Mathf.RoundToInt(GetAverageSealProgress() * 100f)}%\n";
            }

            if (showBossLine)
            {
                hud += GetBossCountdownLine();
            }

            // Each line ends in a newline and trimming removes the last one; an empty boss line
            // leaves the text ending at the previous line.
            objectiveText.text = hud.TrimEnd('\n');
        }

        private string GetBossCountdownLine()
        {
            // A scheduled boss countdown takes priority over the active-boss banner.
            if (waveSpawner != null && waveSpawner.IsBossScheduled)
            {
                return "Boss: " + FormatTime(waveSpawner.BossSpawnRemainingSeconds);
            }

            if (waveSpawner != null && waveSpawner.HasActiveBoss)
            {
                return "¡BOSS!";
            }

            return string.Empty;
        }

        private int GetSealCount()
        {
            return sealObjectives != null ? sealObjectives.Length : 0;
        }

        private int GetCompletedSealCount()
        {
            if (sealObjectives == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < sealObjectives.Length; i++)
            {
                if (sealObjectives[i] != null && sealObjectives[i].Complete)
                {
                    count++;
                }
            }

            return count;
        }

        private float GetAverageSealProgress()
        {
            if (sealObjectives == null || sealObjectives.Length == 0)
            {
                return 0f;
            }

            float sum = 0f;
            for (int i = 0; i < sealObjectives.Length; i++)
            {
                // Null slots add zero but still count in the divisor: progress 1, 0.5 and a null
                // slot average (1 + 0.5 + 0) / 3 = 0.5, shown as 50%.
                sum += sealObjectives[i] != null ? sealObjectives[i].Progress : 0f;
            }

            return sum / sealObjectives.Length;
        }

        private static string FormatTime(float seconds)
        {
            // Rounds up so the display reaches 00:00 only at zero: 59.2 s becomes 60 and shows
            // 01:00, while 125.5 s becomes 126, giving 02:06.
            int totalSeconds = Mathf.CeilToInt(seconds);
            int m = totalSeconds / 60;
            int s = totalSeconds % 60;
            return $"{m:00}:{s:00}";
        }

        private TMP_Text CreateRuntimeHud()
        {
            // Created without a parent, so the canvas sits at the scene root rather than under
            // this object.
            GameObject canvasObject = new GameObject(
                "Arena Objective HUD",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales the UI from a 640x360 reference, weighting width and height equally, so the
            // HUD offsets and sizes are in those reference units.
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            GameObject textObject = new GameObject("Objective Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(canvasObject.transform, false);
            // Stored before the layout call because ApplyHudLayout returns early while this rect
            // is null.
            objectiveTextRect = textObject.GetComponent<RectTransform>();

            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
            if (runtimeHudFont != null)
            {
                text.font = runtimeHudFont;
            }

            text.raycastTarget = false;
            ApplyHudLayout(text);

            return text;
        }

        private void ApplyHudLayout()
        {
            ApplyHudLayout(objectiveText);
        }

        private void ApplyHudLayout(TMP_Text text)
        {
            if (objectiveTextRect == null)
            {
                return;
            }

            // Anchor and pivot share the corner, so the offset and size grow away from it, and
            // text alignment follows the corner's side.
            GetCornerAnchor(runtimeHudAnchorCorner, out Vector2 anchor, out Vector2 pivot, out bool alignLeft);
            objectiveTextRect.anchorMin = anchor;
            objectiveTextRect.anchorMax = anchor;
            objectiveTextRect.pivot = pivot;
            objectiveTextRect.anchoredPosition = runtimeHudPosition;
            objectiveTextRect.sizeDelta = runtimeHudSize;

            if (text != null)
            {
                text.alignment = alignLeft ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.TopRight;
                text.fontSize = runtimeHudFontSize;
                text.color = runtimeHudTextColor;
            }
        }

        private static void GetCornerAnchor(HudAnchorCorner corner, out Vector2 anchor, out Vector2 pivot, out bool alignLeft)
        {
            switch (corner)
            {
                case HudAnchorCorner.TopRight:
                    anchor = new Vector2(1f, 1f);
                    pivot = new Vector2(1f, 1f);
                    alignLeft = false;
                    break;
                case HudAnchorCorner.BottomLeft:
                    anchor = new Vector2(0f, 0f);
                    pivot = new Vector2(0f, 0f);
                    alignLeft = true;
                    break;
                case HudAnchorCorner.BottomRight:
                    anchor = new Vector2(1f, 0f);
                    pivot = new Vector2(1f, 0f);
                    alignLeft = false;
                    break;
                // Also covers TopLeft.
                default:
                    anchor = new Vector2(0f, 1f);
                    pivot = new Vector2(0f, 1f);
                    alignLeft = true;
                    break;
            }
        }

        /// <summary>
        /// Read by OnSealCompleted on each seal's completion frame.
        /// </summary>
        [Header("Seal Reward")]
        [Tooltip("Refill the player's lives to the maximum every time an arena seal is fully charged.")]
        [SerializeField] private bool refillLivesOnSealComplete = true;
    }
}
