/*
 * Keeps the Player map's rebindable controls in two fixed tables, one per device, and links each
 * row to a binding in the project-wide actions asset by GUID. Persisted overrides are loaded into
 * that asset once, either before the first scene or on first use, and every lookup goes through
 * TryResolve, which calls EnsureLoaded first. The settings UI reads rows with GetBindings, shows
 * them with GetDisplayString and checks clashes with HasConflict. Save and ResetToDefaults write
 * or clear the PlayerPrefs entry and then raise BindingsChanged so listeners can refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDown.Input
{
    /// <summary>One entry of the controls panel. Resolves to an
    /// action binding (incl. composite parts) by GUID.</summary>
    public readonly struct RebindableBinding
    {
        /// <summary>
        /// Stores the five values as given and validates none of them, so a bad GUID or action name
        /// shows up only later as a failed TryResolve.
        /// </summary>
        public RebindableBinding(BindingDevice device, string actionName, string bindingId,
                                 string labelKey, string expectedControlLayout)
        {
            Device = device;
            ActionName = actionName;
            BindingId = bindingId;
            LabelKey = labelKey;
            ExpectedControlLayout = expectedControlLayout;
        }

        public BindingDevice Device { get; }
        public string ActionName { get; }
        public string BindingId { get; }
        public string LabelKey { get; }
        /// <summary>
        /// Holds a control layout name; the tables below use "Button" or "Vector2".
        /// </summary>
        public string ExpectedControlLayout { get; }
    }

    /// <summary>
    /// Runtime binding overrides for the Player action map, persisted as a whole-map
    /// JSON in PlayerPrefs.
    /// Loads automatically on first access so every consumer - settings menu and gameplay
    /// input alike - sees the same bindings with no manual initialization step.
    /// </summary>
    public static class InputBindingStore
    {
        const string PrefsKey = "settings.input.bindings.v1";
        const string PlayerMapName = "Player";

        /// <summary>
        /// Row order here is the order GetBindings returns. The four Move rows point at separate
        /// parts of one composite, each with its own GUID, and TryResolve finds them because
        /// composite parts appear as entries in action.bindings.
        /// </summary>
        static readonly RebindableBinding[] KeyboardBindings =
        {
            new RebindableBinding(BindingDevice.Keyboard, "Move", "e2062cb9-1b15-46a2-838c-2f8d72a0bdd9", "controls.move_up", "Button"),
            new RebindableBinding(BindingDevice.Keyboard, "Move", "320bffee-a40b-4347-ac70-c210eb8bc73a", "controls.move_down", "Button"),
            new RebindableBinding(BindingDevice.Keyboard, "Move", "d2581a9b-1d11-4566-b27d-b92aff5fabbc", "controls.move_left", "Button"),
            new RebindableBinding(BindingDevice.Keyboard, "Move", "fcfe95b8-67b9-4526-84b5-5d0bc98d6400", "controls.move_right", "Button"),
            new RebindableBinding(BindingDevice.Keyboard, "Sprint", "f2e9ba44-c423-42a7-ad56-f20975884794", "controls.sprint", "Button"),
            new RebindableBinding(BindingDevice.Keyboard, "Slash", "d8f498bc-64af-4270-9940-d1a858b1e346", "controls.slash", "Button"),
            new RebindableBinding(BindingDevice.Keyboard, "Shuriken", "3ec8f001-7e3a-4e57-b143-24fa2a770292", "controls.shuriken", "Button"),
            new RebindableBinding(BindingDevice.Keyboard, "Parry", "8ea07396-6a70-453d-a049-49882e3b63f9", "controls.parry", "Button"),
            new RebindableBinding(BindingDevice.Keyboard, "Dodge", "62282a67-a515-4956-9243-ffbcd0779ca7", "controls.dodge", "Button"),
        };

        static readonly RebindableBinding[] GamepadBindings =
        {
            new RebindableBinding(BindingDevice.Gamepad, "Move", "978bfe49-cc26-4a3d-ab7b-7d7a29327403", "controls.move", "Vector2"),
            new RebindableBinding(BindingDevice.Gamepad, "Aim", "a17b89f7-71ca-4058-9d7a-f7532c9db158", "controls.aim", "Vector2"),
            new RebindableBinding(BindingDevice.Gamepad, "Sprint", "8cbb2f4b-a784-49cc-8d5e-c010b8c7f4e6", "controls.sprint", "Button"),
            new RebindableBinding(BindingDevice.Gamepad, "Slash", "d783779c-e13c-47be-a29a-60970fa272dc", "controls.slash", "Button"),
            new RebindableBinding(BindingDevice.Gamepad, "Shuriken", "85e90193-acb7-4516-8387-751b67def9a2", "controls.shuriken", "Button"),
            new RebindableBinding(BindingDevice.Gamepad, "Parry", "932873fc-53e6-4b64-bac9-b1514b981794", "controls.parry", "Button"),
            new RebindableBinding(BindingDevice.Gamepad, "Dodge", "826253cf-c51f-42dc-b657-241a741e7f97", "controls.dodge", "Button"),
        };

        /// <summary>
        /// Set once a load has been attempted, including a failed one, so EnsureLoaded does not
        /// re-read PlayerPrefs until ResetStaticState clears it.
        /// </summary>
        static bool isLoaded;

        /// <summary>Fires after a rebind is saved or overrides are removed.</summary>
        public static event Action BindingsChanged;

        /// <summary>
        /// Read on every access, so it is null when the project has no actions asset assigned;
        /// callers check for that.
        /// </summary>
        public static InputActionAsset Actions => InputSystem.actions;

        /// <summary>
        /// Unity runs SubsystemRegistration before BeforeSceneLoad, so this clears the load flag
        /// and any leftover subscribers before the auto-load below. That matters when statics
        /// survive between play sessions in the editor.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticState()
        {
            isLoaded = false;
            BindingsChanged = null;
        }

        /// <summary>Auto-load before scene bindings and OnEnable handlers subscribe.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void InitializeBeforeSceneLoad()
        {
            EnsureLoaded();
        }

        /// <summary>Lazy idempotent load of persisted overrides into the shared actions asset.
        /// Safe to call from any consumer, in any order.</summary>
        public static void EnsureLoaded()
        {
            // When Actions is null the flag stays false, so a later call can still load once the
            // asset exists.
            if (isLoaded || Actions == null) return;
            isLoaded = true;

            string json = PlayerPrefs.GetString(PrefsKey, string.Empty);
            if (string.IsNullOrWhiteSpace(json)) return;

            try
            {
                // erase: true drops any overrides already on the asset before applying the saved
                // set.
                Actions.LoadBindingOverridesFromJson(json, erase: true);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Saved input bindings could not be loaded and were cleared: " + exception.Message);
                // Deleting the key means a corrupt entry is reported once rather than on every
                // launch.
                PlayerPrefs.DeleteKey(PrefsKey);
                PlayerPrefs.Save();
            }
        }

        public static IReadOnlyList<RebindableBinding> GetBindings(BindingDevice device)
        {
            return device == BindingDevice.Keyboard ? KeyboardBindings : GamepadBindings;
        }

        /// <returns>False when the action or binding cannot be found.</returns>
        public static bool TryResolve(RebindableBinding binding, out InputAction action, out int bindingIndex)
        {
            EnsureLoaded();

            // The lookup uses the "Player/<action>" path, so ActionName "Dodge" becomes
            // "Player/Dodge"; a missing action returns null rather than throwing.
            action = Actions != null ? Actions.FindAction(PlayerMapName + "/" + binding.ActionName, throwIfNotFound: false) : null;
            bindingIndex = -1;
            // bindingIndex stays -1 on every false return, including an unparseable BindingId.
            if (action == null || !Guid.TryParse(binding.BindingId, out Guid id)) return false;

            // Matching is on the binding's id, not its position, so reordering bindings in the
            // asset does not break rows.
            for (int i = 0; i < action.bindings.Count; i++)
            {
                if (action.bindings[i].id != id) continue;
                bindingIndex = i;
                return true;
            }

            return false;
        }

        /// <summary>Short human-readable control name for the row button.</summary>
        public static string GetDisplayString(RebindableBinding binding)
        {
            if (!TryResolve(binding, out InputAction action, out int index)) return "—";
            return action.GetBindingDisplayString(index);
        }

        /// <summary>True when another row of the same device already uses the given control path.</summary>
        public static bool HasConflict(RebindableBinding changedBinding, string effectivePath)
        {
            // A blank path never reports a conflict.
            if (string.IsNullOrWhiteSpace(effectivePath)) return false;

            IReadOnlyList<RebindableBinding> candidates = GetBindings(changedBinding.Device);
            for (int i = 0; i < candidates.Count; i++)
            {
                RebindableBinding candidate = candidates[i];
                // Skips the row being changed by comparing BindingId, so its own current path does
                // not count.
                if (candidate.BindingId == changedBinding.BindingId) continue;
                if (!TryResolve(candidate, out InputAction action, out int index)) continue;
                // effectivePath is the override if one exists, else the default path, and the
                // comparison ignores case. Example: setting keyboard Dodge to the path Slash
                // already uses returns true, while a gamepad row with that path is never checked.
                if (string.Equals(action.bindings[index].effectivePath, effectivePath, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        public static void Save()
        {
            EnsureLoaded();
            if (Actions == null) return;

            // SaveBindingOverridesAsJson serializes the overrides held by the whole asset, so the
            // stored JSON replaces the previous entry rather than merging with it.
            PlayerPrefs.SetString(PrefsKey, Actions.SaveBindingOverridesAsJson());
            PlayerPrefs.Save();
            // Raised only after PlayerPrefs is written, so listeners see the saved state.
            BindingsChanged?.Invoke();
        }

        public static void ResetToDefaults()
        {
            EnsureLoaded();
            // Removes overrides on the asset first and then deletes the stored copy, so runtime
            // and saved bindings both return to the asset's defaults.
            Actions?.RemoveAllBindingOverrides();
            PlayerPrefs.DeleteKey(PrefsKey);
            PlayerPrefs.Save();
            BindingsChanged?.Invoke();
        }
    }
}
