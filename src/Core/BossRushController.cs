/*
 * Runs the boss rush for one scene load, but only when a rush request is pending: Awake raises the
 * static IsActive flag early, and Start consumes the request or disables the controller. On a
 * consumed request, Start hides the normal-mode objects, wires the player and the hit combo,
 * applies the loadout, then starts RunSequence. RunSequence spawns each boss after a countdown and
 * waits for the boss's Died event. Between bosses it pays crystals, heals the player and shows a
 * notice. After the last boss it freezes time and builds the victory panel, and only then does
 * Update poll input to restart or leave.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine.UI;
using TopDown.Enemies;
using TopDown.Progression;

namespace TopDown.Core
{
    /// <summary>
    /// Modo Boss Rush. Si la partida arranca con la petición de boss rush
    /// (<see cref="GameModeSelection"/>), se desactivan los objetos del modo
    /// normal y se aplica el loadout equipado. Después aparecen en orden los
    /// bosses de <see cref="bossPrefabs"/>, cada uno tras una cuenta atrás.
    /// Al morir cada boss se otorgan cristales; si quedan bosses, se muestra
    /// un aviso y el jugador recupera la vida completa. Tras el último boss
    /// aparece la pantalla de victoria con la puntuación, desde la que se
    /// puede reiniciar la racha o volver al menú principal. Si el jugador
    /// muere, se vuelve a pedir el boss rush para la siguiente carga.
    /// </summary>
    public class BossRushController : MonoBehaviour
    {
        /// <summary>
        /// If playerHealth is left empty, Start fills it from the object tagged Player; the methods
        /// that use it check for null, so the rush still runs without a player reference.
        /// </summary>
        [Header("Wiring")]
        [SerializeField] private OneHitHealth playerHealth;
        /// <summary>
        /// Start deactivates each non-null entry, and only when a rush request was actually
        /// consumed.
        /// </summary>
        [Tooltip("Objetos del modo normal que se desactivan en boss rush (duelist de escena, Turrets, Arena Objectives...).")]
        [SerializeField] private GameObject[] normalModeObjects;
        /// <summary>
        /// Falls back to a BossRushHitCombo on this same GameObject; Begin is called on it only in
        /// rush mode.
        /// </summary>
        [Tooltip("Combo de golpes que paga souls; se activa solo cuando el modo boss rush arranca.")]
        [SerializeField] private BossRushHitCombo hitCombo;

        /// <summary>
        /// Null entries are skipped without a countdown but still count in the total, so with three
        /// slots where the second is null the countdowns read boss 1 of 3 and then 3 of 3.
        /// </summary>
        [Header("Bosses")]
        [Tooltip("Prefabs de boss en orden de aparición. Cada uno debe tener un EnemyHealth.")]
        [SerializeField] private GameObject[] bossPrefabs;
        [Tooltip("Punto donde se instancia cada boss. Si está vacío se usa la posición de este GameObject.")]
        [SerializeField] private Transform bossSpawnPoint;

        /// <summary>
        /// Each countdown step waits one scaled second, so the default 3 shows 3, 2, 1 and the boss
        /// spawns three seconds after the first announcement.
        /// </summary>
        [Header("Flow")]
        [SerializeField, Min(1)] private int countdownSeconds = 3;
        /// <summary>
        /// The notice is not hidden after this wait; the next countdown overwrites its text, or
        /// ShowVictory hides it.
        /// </summary>
        [Tooltip("Tiempo que se muestra el aviso de boss derrotado antes de la siguiente cuenta atrás.")]
        [SerializeField] private float defeatedMessageSeconds = 1.5f;
        /// <summary>
        /// With 0, both the per-boss crystal line and the victory crystal line are omitted, because
        /// each is shown only for a positive amount.
        /// </summary>
        [Tooltip("Cristales persistentes que otorga cada boss al morir.")]
        [SerializeField, Min(0)] private int crystalsPerBoss = 1;

        /// <summary>
        /// Loaded by GoToMenu, which Escape or the gamepad's east button triggers on the victory
        /// screen.
        /// </summary>
        [Header("Scenes")]
        [SerializeField] private string mainMenuSceneName = "MainMenu";

        [Header("Style")]
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private Color announceColor = new Color(1f, 0.96f, 0.85f, 1f);
        [SerializeField] private float announceFontSize = 30f;
        [SerializeField] private Color victoryBackgroundColor = new Color(0.02f, 0.02f, 0.05f, 0.92f);
        [SerializeField] private Color victoryTitleColor = new Color(0.95f, 0.78f, 0.25f, 1f);
        [SerializeField] private Color victoryScoreColor = new Color(1f, 0.96f, 0.85f, 1f);
        [SerializeField] private Color victoryHintColor = new Color(0.7f, 0.75f, 0.85f, 1f);

        /// <summary>
        /// Created lazily by EnsureCanvas on the first announcement or at victory, and parented to
        /// this object so it goes away with it.
        /// </summary>
        private Canvas _canvas;
        /// <summary>
        /// Created once and then reused; HideAnnouncement only deactivates it, and ShowAnnouncement
        /// reactivates it.
        /// </summary>
        private TMP_Text _announceText;
        private GameObject _victoryPanel;
        private Coroutine _sequenceRoutine;
        /// <summary>
        /// Gates Update, so restart and menu input are ignored until the victory panel exists.
        /// </summary>
        private bool _victoryShown;
        /// <summary>
        /// Reset to false before each boss and set by OnBossDied; the WaitUntil in RunSequence
        /// polls it every frame.
        /// </summary>
        private bool _currentBossDead;
        /// <summary>
        /// Running total shown on the victory panel; MetaProgress receives the same amounts as each
        /// boss dies.
        /// </summary>
        private int _crystalsEarned;

        /// <summary>
        /// Static so other components can read the mode. It is set in Awake, before any Start in
        /// the loaded scene, and cleared by OnDestroy or when Start finds no request.
        /// </summary>
        public static bool IsActive { get; private set; }
        public bool IsVictoryShown => _victoryShown;

        private void Awake()
        {
            // Only reads the request here; consuming it is left to Start.
            if (GameModeSelection.BossRushRequested)
            {
                IsActive = true;
            }
        }

        private void Start()
        {
            // A false result leaves the scene in normal mode, and disabling the component also
            // stops Update from ever running.
            if (!GameModeSelection.ConsumeBossRushRequest())
            {
                IsActive = false;
                enabled = false;
                return;
            }

            IsActive = true;

            foreach (GameObject normalModeObject in normalModeObjects)
            {
                if (normalModeObject != null)
                {
                    normalModeObject.SetActive(false);
                }
            }

            if (playerHealth == null)
            {
                GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
                if (playerObject != null)
                {
                    playerObject.TryGetComponent(out playerHealth);
                }
            }

            if (playerHealth != null)
            {
                // The handler is static and is removed again in OnDestroy.
                playerHealth.Died += OnPlayerDied;
            }

            if (hitCombo == null)
            {
                TryGetComponent(out hitCombo);
            }
            // playerHealth may still be null here; the combo then runs without hooks on player
            // hits, death, parry or dodge counter.
            hitCombo?.Begin(playerHealth);

            // Upgrades and extra lives are applied before the coroutine starts, so they are in
            // place for the first countdown.
            ApplyRushLoadout();
            _sequenceRoutine = StartCoroutine(RunSequence());
        }

        /// <summary>
        /// Aplica las cartas equipadas en el loadout de boss rush y las vidas extra.
        /// </summary>
        private void ApplyRushLoadout()
        {
            PlayerUpgrades upgrades = null;
            if (playerHealth != null)
            {
                playerHealth.TryGetComponent(out upgrades);
            }

            if (upgrades != null)
            {
                // Each slot with an equipped card that has card info applies that card once per
                // slot level, capped at MaxStacks; for example, level 4 with MaxStacks 3 applies
                // it three times at the same magnitude, and level 0 applies nothing.
                for (int slot = 0; slot < BossRushLoadoutStore.SlotCount; slot++)
                {
                    UpgradeType? equipped = BossRushLoadoutStore.GetEquipped(slot);
                    if (equipped.HasValue && BossRushLoadoutStore.TryGetCardInfo(equipped.Value, out BossRushLoadoutStore.CardInfo card))
                    {
                        int stacks = Mathf.Min(BossRushLoadoutStore.GetSlotLevel(slot), card.MaxStacks);
                        for (int i = 0; i < stacks; i++)
                        {
                            upgrades.Apply(card.Type, card.Magnitude);
                        }
                    }
                }
            }

            int extraLives = BossRushLoadoutStore.RushExtraLives;
            // Extra lives are added only when the stored count is positive and a player exists.
            if (extraLives > 0 && playerHealth != null)
            {
                playerHealth.AddMaxLives(extraLives, true);
            }
        }

        private void OnDestroy()
        {
            // Clears the static flag when this controller is destroyed, for example on a scene
            // reload, so the next scene starts from its own Awake.
            IsActive = false;

            if (playerHealth != null)
            {
                playerHealth.Died -= OnPlayerDied;
            }
        }

        /// <summary>
        /// Does not reload anything itself; it only sets the request again so the next load of a
        /// scene with this controller starts the rush.
        /// </summary>
        private static void OnPlayerDied(OneHitHealth health)
        {
            GameModeSelection.BossRushRequested = true;
        }

        private void Update()
        {
            // Update keeps running while timeScale is 0, so polling input on the frozen victory
            // screen still works.
            if (!_victoryShown)
            {
                return;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // The keyboard is checked before the gamepad, and a restart key wins over Escape
                // when both are pressed in the same frame.
                if (keyboard.enterKey.wasPressedThisFrame || keyboard.spaceKey.wasPressedThisFrame ||
                    keyboard.numpadEnterKey.wasPressedThisFrame || keyboard.yKey.wasPressedThisFrame)
                {
                    RestartRush();
                    return;
                }

                if (keyboard.escapeKey.wasPressedThisFrame)
                {
                    GoToMenu();
                    return;
                }
            }

            Gamepad gamepad = Gamepad.current;
            if (gamepad != null)
            {
                if (gamepad.buttonNorth.wasPressedThisFrame || gamepad.buttonSouth.wasPressedThisFrame)
                {
                    RestartRush();
                    return;
                }

                if (gamepad.buttonEast.wasPressedThisFrame)
                {
                    GoToMenu();
                }
            }
        }

        private IEnumerator RunSequence()
        {
            // A null array gives zero bosses, so the loop is skipped and victory shows at once.
            int totalBosses = bossPrefabs != null ? bossPrefabs.Length : 0;

            for (int bossIndex = 0; bossIndex < totalBosses; bossIndex++)
            {
                GameObject bossPrefab = bossPrefabs[bossIndex];
                if (bossPrefab == null)
                {
                    continue;
                }

                // The countdown finishes before the boss is instantiated, so nothing can be hit
                // during it.
                yield return CountdownRoutine(bossIndex + 1, totalBosses);

                Vector3 spawnPosition = bossSpawnPoint != null
                    ? bossSpawnPoint.position
                    : transform.position;
                GameObject boss = Instantiate(bossPrefab, spawnPosition, Quaternion.identity);
                // Also finds an EnemyHealth on a child object, not only on the prefab's root.
                EnemyHealth bossHealth = boss.GetComponentInChildren<EnemyHealth>();
                if (bossHealth == null)
                {
                    // The broken instance is destroyed and the sequence moves on without paying
                    // crystals for it.
                    Debug.LogError($"BossRushController: el prefab '{bossPrefab.name}' no tiene EnemyHealth; se salta.", this);
                    Destroy(boss);
                    continue;
                }

                // While this boss lives, combo soul orbs appear around it instead of around the
                // player.
                hitCombo?.SetSoulSpawnSource(boss.transform);

                _currentBossDead = false;
                // Subscribed per boss; OnBossDied removes itself, so each boss is heard at most
                // once.
                bossHealth.Died += OnBossDied;
                // If Died never fires for this boss, the sequence stays here indefinitely.
                yield return new WaitUntil(() => _currentBossDead);

                // Cleared so that souls paid after this point fall back to the player's position.
                hitCombo?.SetSoulSpawnSource(null);
                MetaProgress.AddCrystals(crystalsPerBoss);
                _crystalsEarned += crystalsPerBoss;

                // Skipped only for the last index, so if the final slot is null the last real boss
                // still heals and shows the notice before victory.
                if (bossIndex < totalBosses - 1)
                {
                    HealPlayerFully();
                    string defeatedNotice = Loc.Localization.Get("bossrush.defeated");
                    if (crystalsPerBoss > 0)
                    {
                        // Appends the crystal line under the defeated text only when bosses pay
                        // crystals.
                        defeatedNotice += "\n" + Loc.Localization.Format(
                            "bossrush.crystals_gained", crystalsPerBoss);
                    }
                    ShowAnnouncement(defeatedNotice);
                    yield return new WaitForSeconds(defeatedMessageSeconds);
                }
            }

            ShowVictory();
        }

        private void OnBossDied(EnemyHealth bossHealth)
        {
            // Unsubscribing first means a later Died from this same boss cannot set the flag while
            // the next boss is being waited on.
            bossHealth.Died -= OnBossDied;
            _currentBossDead = true;
        }

        /// <summary>
        /// Cuenta atrás antes de cada boss de la racha.
        /// </summary>
        private IEnumerator CountdownRoutine(int bossNumber, int totalBosses)
        {
            // Counts down from countdownSeconds to 1, passing the remaining seconds as the third
            // format argument.
            for (int remaining = countdownSeconds; remaining > 0; remaining--)
            {
                ShowAnnouncement(Loc.Localization.Format("bossrush.incoming", bossNumber, totalBosses, remaining));
                yield return new WaitForSeconds(1f);
            }

            // Hidden just before the boss spawns so the text does not cover the fight.
            HideAnnouncement();
        }

        private void HealPlayerFully()
        {
            if (playerHealth != null)
            {
                // Restores exactly the missing lives; for example, max 3 and current 1 restores 2,
                // and at full health it restores 0.
                playerHealth.RestoreLives(playerHealth.MaxLives - playerHealth.CurrentLives);
            }
        }

        private void ShowVictory()
        {
            _victoryShown = true;
            HideAnnouncement();
            // Freezing time also stalls any scaled-time waits still running in the scene.
            Time.timeScale = 0f;
            EnsureCanvas();

            // The panel stretches over the whole canvas, and its children are placed relative to
            // the centre.
            _victoryPanel = new GameObject("Victory Panel", typeof(RectTransform));
            _victoryPanel.transform.SetParent(_canvas.transform, false);
            RectTransform panelRect = _victoryPanel.GetComponent<RectTransform>();
            panelRect.anchorMin = Vector2.zero;
            panelRect.anchorMax = Vector2.one;
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;

            // Full-screen tinted backdrop behind the centred texts.
            StretchRect(NewImage(panelRect, "Background", victoryBackgroundColor).rectTransform);
            // Offsets are in reference pixels from the centre: title at +60, score at +10,
            // crystals at -25 and hint at -60.
            NewText(panelRect, "Title", Loc.Localization.Get("bossrush.victory"), 36f, victoryTitleColor)
                .rectTransform.anchoredPosition = new Vector2(0f, 60f);

            // Called once, because ShowVictory runs only at the end of RunSequence.
            int finalScore = ScoreTracker.FinalizeScore();
            NewText(panelRect, "Score", Loc.Localization.Format("gameover.score", finalScore), 24f, victoryScoreColor)
                .rectTransform.anchoredPosition = new Vector2(0f, 10f);
            if (_crystalsEarned > 0)
            {
                NewText(panelRect, "Crystals", Loc.Localization.Format("bossrush.crystals_gained", _crystalsEarned),
                        18f, victoryScoreColor)
                    .rectTransform.anchoredPosition = new Vector2(0f, -25f);
            }

            NewText(panelRect, "Hint", Loc.Localization.Get("gameover.restart"), 16f, victoryHintColor)
                .rectTransform.anchoredPosition = new Vector2(0f, -60f);
        }

        private void RestartRush()
        {
            // Sets the request before reloading so the reloaded scene's Awake and Start find it;
            // the active scene is reloaded by its build index.
            GameModeSelection.BossRushRequested = true;
            // Time.timeScale is global and survives scene loads, so it must be restored before
            // leaving the frozen victory screen.
            Time.timeScale = 1f;
            UnityEngine.SceneManagement.SceneManager.LoadScene(
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
        }

        private void GoToMenu()
        {
            // Unlike RestartRush, this does not set the rush request, so the next rush has to be
            // requested again.
            Time.timeScale = 1f;
            UnityEngine.SceneManagement.SceneManager.LoadScene(mainMenuSceneName);
        }

        private void ShowAnnouncement(string message)
        {
            EnsureCanvas();

            if (_announceText == null)
            {
                _announceText = NewText(_canvas.transform, "Announce", string.Empty, announceFontSize, announceColor);
                // Sits 110 reference pixels above the centre, clear of the victory texts.
                _announceText.rectTransform.anchoredPosition = new Vector2(0f, 110f);
            }

            _announceText.gameObject.SetActive(true);
            _announceText.text = message;
        }

        private void HideAnnouncement()
        {
            if (_announceText != null)
            {
                _announceText.gameObject.SetActive(false);
            }
        }

        private void EnsureCanvas()
        {
            if (_canvas != null)
            {
                return;
            }

            // Built with a CanvasScaler and a GraphicRaycaster; every image and text it creates
            // has raycastTarget turned off.
            var canvasObject = new GameObject("Boss Rush Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);

            _canvas = canvasObject.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sort order 90 draws this overlay above screen-space overlay canvases with a lower
            // order.
            _canvas.sortingOrder = 90;

            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // A 640x360 reference with a 0.5 match blends width and height scaling; at 1280x720
            // both factors are 2, so everything doubles.
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;
        }

        private Image NewImage(Transform parent, string objectName, Color color)
        {
            var imageObject = new GameObject(objectName, typeof(RectTransform), typeof(Image));
            imageObject.transform.SetParent(parent, false);

            var image = imageObject.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private TMP_Text NewText(Transform parent, string objectName, string content, float size, Color color)
        {
            var textObject = new GameObject(objectName, typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(parent, false);

            var text = textObject.GetComponent<TextMeshProUGUI>();
            if (font != null)
            {
                text.font = font;
            }

            text.text = content;
            text.fontSize = size;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;

            RectTransform rect = text.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // The text box is 600 wide, inside the 640 reference width, and 1.6 times the font
            // size tall; a 36 title gets a 57.6 tall box.
            rect.sizeDelta = new Vector2(600f, size * 1.6f);

            return text;
        }

        private static void StretchRect(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
