/*
 * Runs a scripted tutorial fight. On Start it consumes the tutorial request, hides the normal-mode
 * objects, spawns an immortal duelist in scripted mode and starts RunTutorial. RunTutorial plays
 * the parry, dodge and counter steps in order through RunStep, which keeps ordering the duelist to
 * slash while the player is in range. Perfect parries and counter starts raise the step counter
 * through player events, while the dodge step is scored inside RunStep by sampling each slash. The
 * player is healed after every hit and between steps, and the text UI is built in code on first
 * use.
 */
using TMPro;
using TopDown.Combat;
using TopDown.Enemies;
using TopDown.Loc;
using TopDown.Progression;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TopDown.Core
{
    /// <summary>
    /// Fase tutorial: lucha 1 vs 1 con el sparring controlado y textos de aviso.
    ///   1. Pulsa Parry 3 veces.
    ///   2. Esquiva 3 ataques con Dodge.
    ///   3. Contraataca 3 veces durante una esquiva.
    /// Al completarlo vuelve al menú principal. Si el jugador muere dentro del tutorial,
    /// se reinicia el tutorial al volver a jugar.
    ///
    /// Qué necesita la escena:
    /// - Un GameObject con este componente (su posición es el spawn del sparring si no hay otro punto).
    /// - El prefab del Shadow Duelist asignado en duelistPrefab.
    /// - Los IDs "tutorial.*" en la localización.
    /// </summary>
    public class TutorialController : MonoBehaviour
    {
        /// <summary>Modo tutorial activo en esta run.</summary>
        public static bool IsActive { get; private set; }

        /// <summary>
        /// None means no step is running, so the parry and counter handlers ignore input between
        /// steps and after the last one.
        /// </summary>
        private enum Step
        {
            None,
            Parry,
            Dodge,
            Counter
        }

        [Header("Wiring")]
        [SerializeField] private OneHitHealth playerHealth;
        [Tooltip("Objetos del modo normal que se desactivan durante el tutorial (mismos que en Boss Rush).")]
        [SerializeField] private GameObject[] normalModeObjects;

        [Header("Tutorial Duelist")]
        [Tooltip("Prefab del Shadow Duelist usado como sparring (idealmente la variante sin boss bar).")]
        [SerializeField] private GameObject duelistPrefab;
        [Tooltip("Punto de spawn del sparring. Si está vacío se usa la posición de este GameObject.")]
        [SerializeField] private Transform duelistSpawnPoint;

        [Header("Flow")]
        [SerializeField, Min(1)] private int parryGoal = 3;
        [SerializeField, Min(1)] private int dodgeGoal = 3;
        [SerializeField, Min(1)] private int counterGoal = 3;
        [Tooltip("Distancia máxima al jugador para ordenar un slash (el dash del ataque cubre el resto).")]
        [SerializeField, Min(0.5f)] private float forceSlashRange = 3.2f;
        /// <summary>
        /// Wait between the duelist being free and in range and the next slash order; it is waited
        /// again after a refused slash.
        /// </summary>
        [SerializeField, Min(0f)] private float attackPauseSeconds = 1.1f;
        [SerializeField, Min(0f)] private float introDelaySeconds = 1.2f;
        [SerializeField, Min(0f)] private float stepDoneSeconds = 1.6f;
        [SerializeField, Min(0f)] private float completeMessageSeconds = 2.5f;

        [Header("Scenes")]
        [SerializeField] private string mainMenuSceneName = "MainMenu";

        [Header("Style")]
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private Color promptColor = new Color(1f, 0.96f, 0.85f, 1f);
        [SerializeField] private float promptFontSize = 20f;
        [SerializeField] private Color progressColor = new Color(0.45f, 0.85f, 1f, 1f);
        [SerializeField] private Color doneColor = new Color(0.55f, 0.95f, 0.5f, 1f);

        private Canvas canvas;
        private TMP_Text promptText;
        private TMP_Text progressText;

        private EnemyShadowDuelist duelist;
        private EnemyHealth duelistHealth;
        private PlayerParry playerParry;
        private PlayerDodgeCounter dodgeCounter;
        private PlayerDodgeRoll dodgeRoll;

        private Step currentStep = Step.None;
        /// <summary>
        /// stepProgress and stepGoal feed the progress text; RunStep resets both for each step.
        /// </summary>
        private int stepProgress;
        private int stepGoal;
        /// <summary>
        /// Localization key of the active step's prompt; RefreshPromptUi redraws it whenever
        /// progress changes.
        /// </summary>
        private string currentPromptKey;

        // Métricas del ataque en curso.
        private bool attackDodged;
        /// <summary>
        /// RunStep resets these flags just before each forced slash. attackDodged is sampled in
        /// RunStep, while attackHitPlayer and counterDuringAttack are set by OnPlayerHit and
        /// OnCounterStarted.
        /// </summary>
        private bool attackHitPlayer;
        private bool counterDuringAttack;

        private void Awake()
        {
            // Se marca ya en Awake, antes de los Start del resto de la escena.
            if (GameModeSelection.TutorialRequested)
            {
                IsActive = true;
            }
        }

        private void Start()
        {
            // When ConsumeTutorialRequest returns false, the component clears IsActive and
            // disables itself, so the scene plays in normal mode.
            if (!GameModeSelection.ConsumeTutorialRequest())
            {
                IsActive = false;
                enabled = false;
                return;
            }

            IsActive = true;

            // Null entries are skipped, so the array may keep empty slots.
            foreach (GameObject go in normalModeObjects)
            {
                if (go != null)
                {
                    go.SetActive(false);
                }
            }

            // Falls back to the object tagged Player when no health component is wired in the
            // inspector.
            if (playerHealth == null)
            {
                var player = GameObject.FindGameObjectWithTag("Player");
                if (player != null)
                {
                    player.TryGetComponent(out playerHealth);
                }
            }

            // Parry, counter and dodge components are looked up on the player's own GameObject.
            // Each is subscribed to or sampled only when found.
            if (playerHealth != null)
            {
                playerHealth.TryGetComponent(out playerParry);
                playerHealth.TryGetComponent(out dodgeCounter);
                playerHealth.TryGetComponent(out dodgeRoll);
                playerHealth.HitTaken += OnPlayerHit;
                playerHealth.Died += OnPlayerDied;
            }

            if (playerParry != null)
            {
                playerParry.PerfectParrySucceeded += OnPerfectParry;
            }

            if (dodgeCounter != null)
            {
                dodgeCounter.CounterStarted += OnCounterStarted;
            }

            // The duelist is spawned before the coroutine starts, so RunStep sees it on its first
            // check.
            SpawnDuelist();
            StartCoroutine(RunTutorial());
        }

        private void OnDestroy()
        {
            // Clearing IsActive here ends tutorial mode when this object goes away, for example on
            // a scene change.
            IsActive = false;

            if (playerHealth != null)
            {
                playerHealth.HitTaken -= OnPlayerHit;
                playerHealth.Died -= OnPlayerDied;
            }

            if (playerParry != null)
            {
                playerParry.PerfectParrySucceeded -= OnPerfectParry;
            }

            if (dodgeCounter != null)
            {
                dodgeCounter.CounterStarted -= OnCounterStarted;
            }
        }

        private void SpawnDuelist()
        {
            if (duelistPrefab == null)
            {
                Debug.LogError("TutorialController: falta el prefab del duelist de tutorial.", this);
                return;
            }

            // Uses the spawn point when set, otherwise this object's position.
            var spawnPosition = duelistSpawnPoint != null ? duelistSpawnPoint.position : transform.position;
            var instance = Instantiate(duelistPrefab, spawnPosition, Quaternion.identity);
            // Both components are searched in children, so they may sit below the prefab root.
            duelist = instance.GetComponentInChildren<EnemyShadowDuelist>();
            duelistHealth = instance.GetComponentInChildren<EnemyHealth>();

            if (duelist != null)
            {
                duelist.SetScriptedMode(true);
            }
            else
            {
                Debug.LogError("TutorialController: el prefab no tiene EnemyShadowDuelist.", this);
            }

            duelistHealth?.SetImmortal(true);
        }

        private System.Collections.IEnumerator RunTutorial()
        {
            // Steps run strictly in order. The counter step has no StepDoneRoutine after it,
            // because the completion message follows instead.
            yield return new WaitForSeconds(introDelaySeconds);

            yield return RunStep(Step.Parry, parryGoal, "tutorial.step_parry");
            yield return StepDoneRoutine();

            yield return RunStep(Step.Dodge, dodgeGoal, "tutorial.step_dodge");
            yield return StepDoneRoutine();

            yield return RunStep(Step.Counter, counterGoal, "tutorial.step_counter");

            // Resetting the step before the final message stops late parries or counters from
            // changing progress.
            currentStep = Step.None;
            ShowPrompt(Localization.Get("tutorial.done"), doneColor);
            SetProgress(string.Empty);
            yield return new WaitForSeconds(completeMessageSeconds);

            GoToMenu();
        }

        private System.Collections.IEnumerator RunStep(Step step, int goal, string promptKey)
        {
            currentStep = step;
            // Progress starts at zero for every step, and RefreshPromptUi shows the prompt
            // together with zero out of goal.
            stepProgress = 0;
            stepGoal = goal;
            currentPromptKey = promptKey;
            RefreshPromptUi();

            while (stepProgress < goal)
            {
                // Espera a que el duelist no esté en otra acción y el jugador esté a tiro.
                yield return new WaitUntil(() =>
                    duelist == null || (!duelist.IsBusyWithAction && WithinAttackRange()));

                // A destroyed duelist also ends the wait, and the step then stops without reaching
                // its goal.
                if (duelist == null)
                {
                    yield break;
                }

                yield return new WaitForSeconds(attackPauseSeconds);

                // Parries and counters can finish the step during the pause, so progress is
                // checked again before another slash is ordered.
                if (stepProgress >= goal)
                {
                    break;
                }

                // Reintenta hasta que el duelist acepte el ataque.
                attackDodged = false;
                attackHitPlayer = false;
                counterDuringAttack = false;

                // A refused slash waits one frame, then goes back through the readiness wait and
                // the pause.
                if (!duelist.TryForceSlash())
                {
                    yield return null;
                    continue;
                }

                // Mide el ataque mientras el duelist siga ocupado con él.
                while (duelist != null && duelist.IsBusyWithAction)
                {
                    // attackDodged latches if the player is rolling on any frame while the slash
                    // is in progress.
                    if (dodgeRoll != null && dodgeRoll.IsDodging)
                    {
                        attackDodged = true;
                    }

                    yield return null;
                }

                // Only the dodge step is scored here; the parry and counter steps advance through
                // their event handlers.
                if (step == Step.Dodge)
                {
                    // Cuenta también si el jugador contraatacó durante la esquiva.
                    if (counterDuringAttack || (attackDodged && !attackHitPlayer))
                    {
                        // e.g. a roll during the slash with no hit counts, and so does any counter
                        // started since the slash began, even if the player was also hit.
                        IncrementProgress();
                    }
                }
            }

            currentStep = Step.None;
        }

        private System.Collections.IEnumerator StepDoneRoutine()
        {
            ShowPrompt(Localization.Get("tutorial.step_done"), doneColor);
            SetProgress(string.Empty);
            // Lives are topped up between steps, so damage from one step does not carry into the
            // next.
            HealPlayerFully();
            yield return new WaitForSeconds(stepDoneSeconds);
        }

        private bool WithinAttackRange()
        {
            if (duelist == null || playerHealth == null)
            {
                return false;
            }

            return Vector2.Distance(duelist.transform.position, playerHealth.transform.position)
                   <= forceSlashRange;
        }

        // ------------------------------------------------------------------
        // Eventos
        // ------------------------------------------------------------------

        private void OnPerfectParry()
        {
            // Perfect parries count only during the parry step.
            if (currentStep == Step.Parry)
            {
                IncrementProgress();
            }
        }

        private void OnCounterStarted()
        {
            // Recorded in every step so the dodge step can credit a counter; only the counter step
            // also advances progress directly.
            counterDuringAttack = true;

            if (currentStep == Step.Counter)
            {
                IncrementProgress();
            }
        }

        private void OnPlayerHit(OneHitHealth _)
        {
            // Any hit marks the current slash as not cleanly dodged.
            attackHitPlayer = true;

            // Re-cura al jugador en el frame siguiente al golpe.
            StartCoroutine(HealNextFrame());
        }

        private void OnPlayerDied(OneHitHealth _)
        {
            // Muerte dentro del tutorial: al volver a jugar repite desde el principio.
            GameModeSelection.TutorialRequested = true;
        }

        private System.Collections.IEnumerator HealNextFrame()
        {
            // Healing runs one frame after the hit rather than inside the HitTaken handler;
            // HealPlayerFully skips a player who is already dead.
            yield return null;
            HealPlayerFully();
        }

        private void HealPlayerFully()
        {
            if (playerHealth != null && !playerHealth.IsDead)
            {
                // Restores only the missing lives, e.g. 3 max with 1 left restores 2; a full
                // player restores 0.
                playerHealth.RestoreLives(playerHealth.MaxLives - playerHealth.CurrentLives);
            }
        }

        // ------------------------------------------------------------------
        // Progreso y escena
        // ------------------------------------------------------------------

        private void IncrementProgress()
        {
            // Clamped at the goal, so extra parries or counters after reaching it leave progress
            // at stepGoal.
            stepProgress = Mathf.Min(stepGoal, stepProgress + 1);
            RefreshPromptUi();
        }

        private void GoToMenu()
        {
            // timeScale is reset before loading, so the menu runs at normal speed even if time was
            // scaled during the fight.
            Time.timeScale = 1f;
            SceneManager.LoadScene(mainMenuSceneName);
        }

        // ------------------------------------------------------------------
        // UI (texto programático)
        // ------------------------------------------------------------------

        private void RefreshPromptUi()
        {
            if (string.IsNullOrEmpty(currentPromptKey))
            {
                return;
            }

            ShowPrompt(Localization.Get(currentPromptKey), promptColor);
            SetProgress(Localization.Format("tutorial.progress", stepProgress, stepGoal));
        }

        private void ShowPrompt(string message, Color color)
        {
            EnsureCanvas();
            promptText.gameObject.SetActive(true);
            promptText.text = message;
            promptText.color = color;
        }

        private void SetProgress(string message)
        {
            EnsureCanvas();
            // An empty message hides the progress line, as StepDoneRoutine and the final message
            // do.
            progressText.gameObject.SetActive(!string.IsNullOrEmpty(message));
            progressText.text = message;
        }

        private void EnsureCanvas()
        {
            // Built on the first prompt and parented to this object, so it is destroyed together
            // with the controller.
            if (canvas != null)
            {
                return;
            }

            var canvasObject = new GameObject("Tutorial Canvas", typeof(Canvas), typeof(CanvasScaler),
                                              typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);
            canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Screen-space overlay at sorting order 90, scaled against 640x360 with width and
            // height weighted equally.
            canvas.sortingOrder = 90;

            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            promptText = NewText("Prompt", promptFontSize, promptColor, new Vector2(0f, 130f));
            // The progress line sits 26 units below the prompt and is 10% larger, which is 22 with
            // the default size of 20.
            progressText = NewText("Progress", promptFontSize * 1.1f, progressColor, new Vector2(0f, 104f));
        }

        private TMP_Text NewText(string objectName, float size, Color color, Vector2 anchoredPosition)
        {
            var textObject = new GameObject(objectName, typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(canvas.transform, false);
            TextMeshProUGUI tmp = textObject.GetComponent<TextMeshProUGUI>();

            if (font != null)
            {
                tmp.font = font;
            }

            tmp.text = string.Empty;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = TextAlignmentOptions.Center;
            // raycastTarget is off, so the text never blocks clicks meant for other UI.
            tmp.raycastTarget = false;

            var rect = tmp.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = anchoredPosition;
            // The box is 600 wide and 2.4 times the font size tall, e.g. 48 for size 20.
            rect.sizeDelta = new Vector2(600f, size * 2.4f);

            return tmp;
        }
    }
}
