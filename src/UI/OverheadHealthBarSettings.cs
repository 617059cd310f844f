using UnityEngine;

namespace TopDown.UI
{
    /// <summary>
    /// Aplica el switch de OverheadHealthBar al arrancar la escena.
    /// Mientras esté desactivado, ninguna OverheadHealthBar se mostrará (enemigos y player).
    /// El switch es estático, así que se mantiene en memoria al cambiar de escena.
    /// </summary>
    public class OverheadHealthBarSettings : MonoBehaviour
    {
        [Tooltip("Si está desmarcado, ninguna OverheadHealthBar se muestra (enemigos y player).")]
        [SerializeField] private bool showOverheadBars = true;

        /// <summary>
        /// Applied in Awake, OnEnable and OnValidate so the static switch matches this setting at
        /// load, on re-enable and on Inspector edits.
        /// </summary>
        private void Awake()
        {
            Apply();
        }

        private void OnEnable()
        {
            Apply();
        }

        private void OnValidate()
        {
            Apply();
        }

        private void Apply()
        {
            // Repeat calls with the same value return early in SetGloballyEnabled.
            OverheadHealthBar.SetGloballyEnabled(showOverheadBars);
        }
    }
}
