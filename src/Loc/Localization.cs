/*
 * Holds the active UI language and turns text keys into strings for it. The language is read
 * lazily from PlayerPrefs on first use by Current, SetLanguage, CycleLanguage, Get or Format, and
 * every change is written back and announced through LanguageChanged. Get looks a key up in the
 * static LocalizationStrings table and picks the cell whose index equals the language's integer
 * value, falling back first to cell 0 and then to the key itself. Format layers invariant-culture
 * string.Format over Get, and two name helpers give each language an ASCII label and a
 * native-script label.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace TopDown.Loc
{
    /// <summary>
    /// Central localization system. Language is persisted in PlayerPrefs.
    /// Each key maps to a language array: index 0 English, 1 Spanish, 2 Russian.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// This order drives CycleLanguage. A language missing from this array can still be set,
        /// but cycling from it restarts at the first entry.
        /// </summary>
        public static readonly Language[] Available = { Language.English, Language.Spanish, Language.Russian };

        /// <summary>
        /// The language is stored as its integer value, and reading it back goes through
        /// ClampLanguage.
        /// </summary>
        const string PrefsKey = "loc.language";

        /// <summary>
        /// This value only means something once initialized is true, so read it through Current or
        /// after EnsureInitialized.
        /// </summary>
        static Language current;
        static bool initialized;

        /// <summary>Raised after the language changes.</summary>
        public static event Action LanguageChanged;

        /// <summary>
        /// Reading Current can itself trigger the PlayerPrefs load.
        /// </summary>
        public static Language Current { get { EnsureInitialized(); return current; } }

        public static void SetLanguage(Language language)
        {
            EnsureInitialized();
            // Setting the active language again does nothing: nothing is saved and LanguageChanged
            // does not fire.
            if (current == language) return;
            current = language;
            // The enum's integer value is what gets saved, and ClampLanguage must map it back. So
            // the enum numbering, this saved value and the translation array order all have to
            // agree.
            PlayerPrefs.SetInt(PrefsKey, (int)language);
            PlayerPrefs.Save();
            // Raised after the value is persisted, so handlers that call Get already see the new
            // language.
            LanguageChanged?.Invoke();
        }

        public static void CycleLanguage()
        {
            EnsureInitialized();
            // IndexOf returns -1 if current is not in Available, and the next step turns that into
            // index 0.
            int index = Array.IndexOf(Available, current);
            // Wraps around: with three languages, index 2 becomes (2 + 1) % 3 = 0, so the last
            // language cycles back to the first.
            index = (index + 1) % Available.Length;
            SetLanguage(Available[index]);
        }

        /// <summary>
        /// Checks only that the key exists in the table; unlike Get, it does not need the language
        /// and never triggers initialization.
        /// </summary>
        public static bool Has(string key) => !string.IsNullOrEmpty(key) && LocalizationStrings.Table.ContainsKey(key);

        /// <summary>
        /// A missing key, a null array or all-empty cells all end by returning the key itself.
        /// </summary>
        public static string Get(string key)
        {
            EnsureInitialized();
            if (!string.IsNullOrEmpty(key) && LocalizationStrings.Table.TryGetValue(key, out string[] translations) && translations != null)
            {
                // The language's integer value is used directly as the array index, so the enum
                // numbering must follow the column order of Table.
                int index = (int)current;
                // Out-of-range indexes and empty cells are skipped rather than thrown on; for
                // example, an entry with only an English cell returns English while Russian is
                // active.
                if (index >= 0 && index < translations.Length && !string.IsNullOrEmpty(translations[index])) return translations[index];
                // The second choice is cell 0, which acts as the default language.
                if (translations.Length > 0 && !string.IsNullOrEmpty(translations[0])) return translations[0];
            }
            // Example: Get("menu.unknown") returns "menu.unknown".
            return key;
        }

        /// <summary>
        /// Placeholders follow string.Format numbering. For example, Format("hud.combo_hits_mult",
        /// 5, 2) in English gives "Hits: x5  x2".
        /// </summary>
        public static string Format(string key, params object[] args)
        {
            string format = Get(key);
            // With no arguments the template comes back as is, so any braces in it are left
            // untouched.
            if (args == null || args.Length == 0) return format;
            // The invariant culture keeps number formatting identical across languages, so 0.5
            // prints as "0.5" even where the system uses a decimal comma. A template whose
            // placeholders do not match args, such as {1} with one argument, comes back
            // unformatted instead of throwing.
            try { return string.Format(CultureInfo.InvariantCulture, format, args); }
            catch (FormatException) { return format; }
        }

        /// <summary>Language name for language-select UI.</summary>
        public static string DisplayName(Language language)
        {
            // These labels stay within ASCII letters, unlike NativeName, and any enum value
            // without a case falls back to its identifier.
            switch (language)
            {
                case Language.English: return "English";
                case Language.Spanish: return "Espanol";
                case Language.Russian: return "Russkiy";
                default: return language.ToString();
            }
        }

        /// <summary>
        /// Returns names in each language's own script, so the text needs a font with those glyphs.
        /// </summary>
        public static string NativeName(Language language)
        {
            switch (language)
            {
                case Language.English: return "English";
                case Language.Spanish: return "Español";
                case Language.Russian: return "Русский";
                default: return language.ToString();
            }
        }

        /// <summary>
        /// initialized is set before the PlayerPrefs read and nothing here clears it, so the saved
        /// language is read at most once while the static state lives; later changes come only
        /// through SetLanguage.
        /// </summary>
        static void EnsureInitialized()
        {
            if (initialized) return;
            initialized = true;
            // With no saved key the default is English. A saved value goes through ClampLanguage,
            // so an unknown number also yields English.
            current = PlayerPrefs.HasKey(PrefsKey) ? ClampLanguage(PlayerPrefs.GetInt(PrefsKey)) : Language.English;
        }

        /// <summary>
        /// Maps 1 to Spanish and 2 to Russian; every other integer, including 0 and negatives,
        /// gives English.
        /// </summary>
        static Language ClampLanguage(int raw)
        {
            switch (raw)
            {
                case 1: return Language.Spanish;
                case 2: return Language.Russian;
                default: return Language.English;
            }
        }
    }

    /// <summary>
    /// Each array should hold one cell per language, in the same order as the language integers.
    /// Shorter arrays or empty cells fall back through Get to cell 0.
    /// </summary>
    static class LocalizationStrings
    {
        /// <summary>
        /// The collection initializer calls Add, so a duplicate key throws while this static field
        /// is being initialized, and every later use of the table then fails with
        /// TypeInitializationException. Values containing {0}, {1} or {2} need Format with that
        /// many arguments to be filled; Get returns them with the braces as written.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string[]> Table = new System.Collections.Generic.Dictionary<string, string[]>
{
    // Main menu
    { "menu.play", new[] { "Play", "Jugar", "Играть" } },
    { "menu.tutorial", new[] { "Tutorial", "Tutorial", "Обучение" } },
    { "menu.shop", new[] { "Shop", "Tienda", "Магазин" } },
    { "menu.souls", new[] { "Souls: {0}", "Almas: {0}", "Души: {0}" } },
    { "menu.crystals", new[] { "Crystals: {0}", "Cristales: {0}", "Кристаллы: {0}" } },
    { "menu.settings", new[] { "Settings", "Ajustes", "Настройки" } },
    { "menu.quit", new[] { "Quit", "Salir", "Выход" } },
    { "menu.back", new[] { "Back", "Atrás", "Назад" } },
    { "menu.language", new[] { "Language: {0}", "Idioma: {0}", "Язык: {0}" } },

    // Settings popup (main menu)
    { "settings.title", new[] { "CONTROLS", "CONTROLES", "УПРАВЛЕНИЕ" } },
    { "settings.keyboard", new[] { "KEYBOARD", "TECLADO", "КЛАВИАТУРА" } },
    { "settings.gamepad", new[] { "GAMEPAD", "MANDO", "ГЕЙМПАД" } },
    { "settings.device_hint", new[] { "Left / Right changes device", "Izquierda / Derecha cambia el dispositivo", "Влево / вправо — сменить устройство" } },
    { "settings.press_control", new[] { "Press a control · Esc / B to cancel", "Pulsa un control · Esc / B para cancelar", "Нажмите кнопку · Esc / B — отмена" } },
    { "settings.saved", new[] { "Binding saved", "Control guardado", "Настройка сохранена" } },
    { "settings.cancelled", new[] { "Rebind cancelled", "Cambio cancelado", "Изменение отменено" } },
    { "settings.conflict", new[] { "That control is already assigned", "Ese control ya está asignado", "Эта кнопка уже назначена" } },
    { "settings.reset", new[] { "Reset to Defaults", "Restaurar controles", "Сбросить настройки" } },
    { "settings.reset_done", new[] { "Default controls restored", "Controles predeterminados restaurados", "Настройки по умолчанию восстановлены" } },

    // Control action labels (settings)
    { "controls.move", new[] { "Move", "Movimiento", "Движение" } },
    { "controls.move_up", new[] { "Move Up", "Mover arriba", "Движение вверх" } },
    { "controls.move_down", new[] { "Move Down", "Mover abajo", "Движение вниз" } },
    { "controls.move_left", new[] { "Move Left", "Mover izquierda", "Движение влево" } },
    { "controls.move_right", new[] { "Move Right", "Mover derecha", "Движение вправо" } },
    { "controls.aim", new[] { "Aim", "Apuntar", "Прицеливание" } },
    { "controls.sprint", new[] { "Sprint", "Correr", "Бег" } },
    { "controls.slash", new[] { "Slash", "Ataque", "Удар" } },
    { "controls.shuriken", new[] { "Shuriken", "Shuriken", "Сюрикен" } },
    { "controls.parry", new[] { "Parry", "Parry", "Парирование" } },
    { "controls.dodge", new[] { "Dodge", "Esquivar", "Уклонение" } },

    // Reward choice
    { "reward.title", new[] { "CHOOSE AN UPGRADE", "ELIGE UNA MEJORA", "ВЫБЕРИТЕ УЛУЧШЕНИЕ" } },
    { "reward.hint", new[] { "A/D or ←/→ to choose  ·  Space / Y to confirm  ·  or use the mouse", "A/D o ←/→ para elegir  ·  Espacio / Y para confirmar  ·  o usa el ratón", "A/D или ←/→ — выбор  ·  Пробел / Y — подтвердить  ·  или мышью" } },
    { "card.level_suffix", new[] { "  (Lv. {0})", "  (Nv. {0})", "  (Ур. {0})" } },

    // Upgrade names / descriptions ("upgrade.<Type>.title|desc")
    { "upgrade.ExtraLife.title", new[] { "Extra Life", "Vida Extra", "Доп. жизнь" } },
    { "upgrade.ExtraLife.desc", new[] { "Increase your max health by 1 and heal.", "Aumenta tu vida máxima en 1 y cúrate.", "Увеличивает макс. здоровье на 1 и лечит." } },
    { "upgrade.Heal.title", new[] { "Heal", "Curación", "Лечение" } },
    { "upgrade.Heal.desc", new[] { "Recover 1 life.", "Recupera 1 vida.", "Восстанавливает 1 жизнь." } },
    { "upgrade.MoveSpeed.title", new[] { "Light Feet", "Pies Ligeros", "Лёгкая поступь" } },
    { "upgrade.MoveSpeed.desc", new[] { "+{0}% movement speed.", "+{0}% de velocidad de movimiento.", "+{0}% к скорости передвижения." } },
    { "upgrade.ParryWindow.title", new[] { "Steel Reflexes", "Reflejos de Acero", "Стальные рефлексы" } },
    { "upgrade.ParryWindow.desc", new[] { "+{0}s perfect parry window.", "+{0}s de ventana de parry perfecto.", "+{0}с к окну идеального парирования." } },
    { "upgrade.DodgeWindow.title", new[] { "Premonition", "Premonición", "Предчувствие" } },
    { "upgrade.DodgeWindow.desc", new[] { "+{0}s perfect dodge (counter) window.", "+{0}s de ventana de esquiva perfecta (counter).", "+{0}с к окну идеального уклонения (контратака)." } },
    { "upgrade.DodgeCooldown.title", new[] { "Swift Wind", "Viento Veloz", "Быстрый ветер" } },
    { "upgrade.DodgeCooldown.desc", new[] { "-{0}s dodge cooldown.", "-{0}s de enfriamiento de esquiva.", "-{0}с к перезарядке уклонения." } },
    { "upgrade.SoulMagnet.title", new[] { "Soul Magnet", "Imán de Almas", "Магнит душ" } },
    { "upgrade.SoulMagnet.desc", new[] { "+{0}% soul pickup radius.", "+{0}% de radio de recogida de almas.", "+{0}% к радиусу притяжения душ." } },
    { "upgrade.Determination.title", new[] { "Determination", "Determinación", "Решимость" } },
    { "upgrade.Determination.desc", new[] { "Keep {0}% of your combo when hit.", "Conservas el {0}% del combo al ser golpeado.", "Сохраняет {0}% комбо при получении удара." } },
    { "upgrade.CounterBurningGround.title", new[] { "Burning Ground", "Suelo Ardiente", "Горящая земля" } },
    { "upgrade.CounterBurningGround.desc", new[] { "Counter hits leave a patch of fire that burns enemies.", "Los golpes del counter dejan una zona en llamas que quema a los enemigos.", "Удары контратаки оставляют огонь, обжигающий врагов." } },
    { "upgrade.ParryRiposte.title", new[] { "Riposte", "Riposte", "Рипост" } },
    { "upgrade.ParryRiposte.desc", new[] { "Perfect parries deal {0} damage back to the attacker.", "El parry perfecto devuelve {0} de daño al atacante.", "Идеальное парирование наносит {0} урона атакующему." } },
    { "upgrade.CounterChain.title", new[] { "Chain Counter", "Counter en Cadena", "Цепная контратака" } },
    { "upgrade.CounterChain.desc", new[] { "Your counter chains {0} extra strike (hits the same enemy if it's alone).", "Tu counter encadena {0} golpe extra (repite en el mismo enemigo si está solo).", "Контратака добавляет {0} удар (по тому же врагу, если он один)." } },
    { "upgrade.SlowMoMaster.title", new[] { "Witch Time", "Tiempo Bruja", "Ведьмино время" } },
    { "upgrade.SlowMoMaster.desc", new[] { "+{0}s of slow motion on every counter.", "+{0}s de slow-mo al hacer un counter.", "+{0}с замедления времени при контратаке." } },

    // Cards / HUD
    { "card.evo", new[] { "EVO", "EVO", "ЭВО" } },
    { "hud.level", new[] { "Lv.", "Nv.", "Ур." } },
    { "hud.combo_kills", new[] { "Kills: x{0}", "Kills: x{0}", "Убийства: x{0}" } },
    { "hud.combo_hits", new[] { "Hits: x{0}", "Golpes: x{0}", "Удары: x{0}" } },
    { "hud.combo_hits_mult", new[] { "Hits: x{0}  x{1}", "Golpes: x{0}  x{1}", "Удары: x{0}  x{1}" } },
    { "menu.scores", new[] { "Scores", "Puntajes", "Рекорды" } },

    // Scores panel
    { "scores.title", new[] { "HIGH SCORES", "PUNTAJES", "РЕКОРДЫ" } },
    { "scores.rank", new[] { "RANK", "RANGO", "МЕСТО" } },
    { "scores.name", new[] { "NAME", "NOMBRE", "ИМЯ" } },
    { "scores.score", new[] { "SCORE", "PUNTAJE", "ОЧКИ" } },

    // Game over / name entry
    { "gameover.title", new[] { "GAME OVER", "FIN DEL JUEGO", "ИГРА ОКОНЧЕНА" } },
    { "gameover.score", new[] { "SCORE: {0}", "PUNTAJE: {0}", "ОЧКИ: {0}" } },
    { "gameover.new_high", new[] { "NEW HIGH SCORE!", "¡NUEVO RÉCORD!", "НОВЫЙ РЕКОРД!" } },
    { "gameover.enter_hint", new[] { "←/→ change slot  ·  ↑/↓ change letter  ·  Y / Enter to confirm  ·  or type A-Z", "←/→ casilla  ·  ↑/↓ letra  ·  Y / Enter para confirmar  ·  o escribe A-Z", "←/→ слот  ·  ↑/↓ буква  ·  Y / Enter — подтвердить  ·  или введите A-Z" } },
    { "gameover.restart", new[] { "Y / Enter to restart  ·  Esc / B for menu", "Y / Enter para reiniciar  ·  Esc / B para menú", "Y / Enter — заново  ·  Esc / B — в меню" } },

    // Pause menu
    { "pause.title", new[] { "PAUSED", "PAUSA", "ПАУЗА" } },
    { "pause.resume", new[] { "Resume", "Continuar", "Продолжить" } },
    { "pause.restart", new[] { "Restart", "Reiniciar", "Заново" } },
    { "pause.menu", new[] { "Main Menu", "Menú principal", "В меню" } },
    { "pause.quit", new[] { "Quit Game", "Salir del juego", "Выйти" } },
    { "pause.hint", new[] { "↑/↓ select  ·  Enter / A confirm  ·  Esc / Start / B resume", "↑/↓ elegir  ·  Enter / A confirmar  ·  Esc / Start / B continuar", "↑/↓ выбор  ·  Enter / A — подтвердить  ·  Esc / Start / B — продолжить" } },

    // Boss rush HUD / banners
    { "bossrush.incoming", new[] { "Boss {0}/{1} in {2}...", "Boss {0}/{1} en {2}...", "Босс {0}/{1} через {2}..." } },
    { "bossrush.defeated", new[] { "BOSS DEFEATED!", "¡BOSS DERROTADO!", "БОСС ПОВЕРЖЕН!" } },
    { "bossrush.victory", new[] { "BOSS RUSH COMPLETE!", "¡BOSS RUSH COMPLETADO!", "БОСС-РАШ ПРОЙДЕН!" } },
    { "bossrush.crystals_gained", new[] { "+{0} crystals", "+{0} cristales", "+{0} кристаллов" } },

    // Rush shop
    { "rushshop.title", new[] { "SHOP", "TIENDA", "МАГАЗИН" } },
    { "rushshop.cost_souls", new[] { "{0} souls", "{0} almas", "{0} душ" } },
    { "rushshop.purchased", new[] { "Owned", "Comprada", "Куплено" } },
    { "rushshop.equipped_in", new[] { "Slot {0}", "Slot {0}", "Слот {0}" } },
    { "rushshop.empty_slot", new[] { "Empty", "Vacío", "Пусто" } },
    { "rushshop.slot_row", new[] { "Slot {0} · Lv {1} · {2}", "Slot {0} · Nv {1} · {2}", "Слот {0} · Ур {1} · {2}" } },
    { "rushshop.slot_locked", new[] { "Slot {0} · Locked · Unlock: {1} crystals", "Slot {0} · Bloqueado · Desbloquear: {1} cristales", "Слот {0} · Заблокирован · Открыть: {1} кристаллов" } },
    { "rushshop.slot_locked_souls", new[] { "Slot {0} · Locked · Unlock: {1} souls", "Slot {0} · Bloqueado · Desbloquear: {1} almas", "Слот {0} · Заблокирован · Открыть: {1} душ" } },
    { "rushshop.slot_upgrade", new[] { "Upgrade: {0} crystals", "Mejorar: {0} cristales", "Улучшить: {0} кристаллов" } },
    { "rushshop.life_row", new[] { "Boss Rush Life +1 · {0} souls (owned: {1})", "Vida Boss Rush +1 · {0} almas (compradas: {1})", "Жизнь босс-раша +1 · {0} душ (куплено: {1})" } },
    { "rushshop.stacks", new[] { "x{0} stacks", "x{0} stacks", "x{0} стаков" } },
    { "rushshop.hint", new[] { "Enter — buy / equip  ·  Esc — back", "Enter — comprar / equipar  ·  Esc — volver", "Enter — купить / экипировать  ·  Esc — назад" } },
    { "rushshop.assign_hint", new[] { "Pick a slot and press Enter to equip  ·  Esc — cancel", "Elige un slot y pulsa Enter para equipar  ·  Esc — cancelar", "Выберите слот и нажмите Enter  ·  Esc — отмена" } },
    { "rushshop.reset", new[] { "Reset progress (testing)", "Resetear progreso (testeo)", "Сбросить прогресс (тест)" } },
    { "rushshop.reset_confirm", new[] { "Are you sure? Press again to wipe souls, crystals and cards", "¿Seguro? Pulsa otra vez para borrar almas, cristales y cartas", "Уверены? Нажмите ещё раз, чтобы стереть души, кристаллы и карты" } },

    // Tutorial
    { "tutorial.step_parry", new[] { "BLOCK: press Parry just before the strike lands", "BLOQUEO: pulsa Parry justo antes de que golpee", "БЛОК: нажмите парирование прямо перед ударом" } },
    { "tutorial.step_dodge", new[] { "DODGE: avoid the strike with a well-timed dodge", "ESQUIVA: evita el golpe con una esquiva a tiempo", "УКЛОНЕНИЕ: избегите удара своевременным уклонением" } },
    { "tutorial.step_counter", new[] { "DODGE COUNTER: dodge INTO the attack at the last instant to counter", "DODGE COUNTER: esquiva HACIA el ataque en el último instante para contraatacar", "КОНТРАТАКА: уклонитесь СКВОЗЬ атаку в последний миг" } },
    { "tutorial.progress", new[] { "{0} / {1}", "{0} / {1}", "{0} / {1}" } },
    { "tutorial.step_done", new[] { "WELL DONE!", "¡MUY BIEN!", "ОТЛИЧНО!" } },
    { "tutorial.done", new[] { "TUTORIAL COMPLETE!", "¡TUTORIAL COMPLETADO!", "ОБУЧЕНИЕ ПРОЙДЕНО!" } },
};
    }
}
