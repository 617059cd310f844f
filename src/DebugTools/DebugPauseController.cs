/*
 * Toggles a global pause from the keyboard key, and from gamepad Start only when that option is
 * on. Each toggle sets the static IsPaused, sets Time.timeScale to 0 or to the resume scale, and
 * optionally pauses AudioListener. pausedByThis records that this component left the game paused,
 * so disabling it resumes play.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDown.DebugTools
{
    // Global tuning pause. Keyboard-only by default: the gamepad Start button stays
    // reserved for the player's on-screen pause menu, so nothing is mapped there unless
    // useGamepadStart is switched on deliberately.
    public class DebugPauseController : MonoBehaviour
    {
        [Header("Keys")]
        [SerializeField] private Key keyboardPauseKey = Key.P;

        [Header("Options")]
        [Tooltip("Time scale restored when unpausing.")]
        [SerializeField] private float resumeTimeScale = 1f;
        [Tooltip("Off by default: gamepad Start opens the player pause menu.")]
        [SerializeField] private bool useGamepadStart;
        [Tooltip("Also pause audio so the tuning session is silent while frozen.")]
        [SerializeField] private bool pauseAudio = true;

        private bool pausedByThis;

        /// <summary>
        /// Static and shared by every instance, so each toggle flips the shared value.
        /// </summary>
        public static bool IsPaused { get; private set; }

        private void OnDisable()
        {
            if (pausedByThis)
            {
                SetPaused(false);
            }
        }

        private void Update()
        {
            if (WasTogglePressed())
            {
                SetPaused(!IsPaused);
            }
        }

        private bool WasTogglePressed()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard[keyboardPauseKey].wasPressedThisFrame)
            {
                return true;
            }

            var gamepad = Gamepad.current;
            if (useGamepadStart && gamepad != null && gamepad.startButton.wasPressedThisFrame)
            {
                return true;
            }

            return false;
        }

        private void SetPaused(bool paused)
        {
            IsPaused = paused;
            pausedByThis = paused;
            // The resume scale is floored at 0.0001, so a resumeTimeScale of 0 or below cannot
            // leave time frozen while IsPaused reads false.
            Time.timeScale = paused ? 0f : Mathf.Max(0.0001f, resumeTimeScale);
            if (pauseAudio)
            {
                AudioListener.pause = paused;
            }
        }
    }
}
