/*
 * Declares the mod's BepInEx configuration entries and binds them in six numbered sections:
 * General, Multiplayer, Display, Own view, Flight and GUI. Every entry field stays null until Bind
 * assigns it, so Bind has to run before any helper here reads a value. Several entries hook
 * SettingChanged so that a change reaches other parts at once, whether it comes from the
 * ConfigurationManager, the console or code. A new creature drops a cached hash and re-checks the
 * weapon name, and the armor and weapon toggles notify the equipment mask and the costume gear.
 * Before binding WhoseWeapons, the display section scans the config file on disk so that an older
 * ShowWeapons word can seed that entry's default.
 */
using System;
using System.Linq;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;

namespace Disguise
{
    /// <summary>
    /// All mod options, visible in the BepInEx ConfigurationManager.
    /// </summary>
    internal static class DisguiseConfig
    {
        // Level span of a creature, inclusive on both ends: the limit stated on
        // the CreatureLevel entry.
        internal const int LevelMin = 1;
        /// <summary>
        /// Both bounds feed the AcceptableValueRange of ConfigCreatureLevel, which BepInEx uses to
        /// bring an out-of-range value back inside, so 12 becomes 9 and 0 becomes 1.
        /// </summary>
        internal const int LevelMax = 9;

        /// <summary>
        /// Like every entry field below, this is null until Bind runs, and reading Value before
        /// then throws.
        /// </summary>
        internal static ConfigEntry<bool> ConfigEnabled;
        /// <summary>
        /// Its SettingChanged handler drops the cached creature hash and then runs
        /// ReconcileWhoseWeapons.
        /// </summary>
        internal static ConfigEntry<string> ConfigCreature;
        /// <summary>
        /// Bound with the LevelMin..LevelMax range, unlike the other integer entry (GuiScrollStep),
        /// which has no range.
        /// </summary>
        internal static ConfigEntry<int> ConfigCreatureLevel;

        /// <summary>
        /// Default true: the world save holds "Player" rather than the creature prefab.
        /// </summary>
        internal static ConfigEntry<bool> ConfigProtectSave;
        /// <summary>
        /// Seconds between checks on the local player, default 2. No value range is attached to
        /// this entry.
        /// </summary>
        internal static ConfigEntry<float> ConfigReassert;
        /// <summary>
        /// Default false. The setting gates only the Info and Debug messages.
        /// </summary>
        internal static ConfigEntry<bool> ConfigLogs;
        /// <summary>
        /// Turns on the automatic observer refresh after a disguise change. It works together with
        /// RefreshHoldSeconds.
        /// </summary>
        internal static ConfigEntry<bool> ConfigForceRefresh;
        /// <summary>
        /// How long, in seconds, the fake far-away position is relayed during a refresh. The
        /// default is 1.5.
        /// </summary>
        internal static ConfigEntry<float> ConfigRefreshHold;
        /// <summary>
        /// A change republishes the choice through OffList.Publish at once.
        /// </summary>
        internal static ConfigEntry<bool> ConfigHideFromPlayerList;

        /// <summary>
        /// A change calls AllyView.OnSettingChanged.
        /// </summary>
        internal static ConfigEntry<bool> ConfigShowAsAlly;
        /// <summary>
        /// Shares DisplaySettingChanged with ShowWeapons and WhoseWeapons.
        /// </summary>
        internal static ConfigEntry<bool> ConfigShowArmor;
        /// <summary>
        /// While this is false, the WhoseWeapons value is not read, as the entry's own description
        /// states.
        /// </summary>
        internal static ConfigEntry<bool> ConfigShowWeapons;
        /// <summary>
        /// Holds "Creature", "Player" or an item name. Read it through PlayerWeapons and
        /// FixedWeapon, which trim it and ignore case.
        /// </summary>
        internal static ConfigEntry<string> ConfigWhoseWeapons;

        /// <summary>
        /// Also serves as the fallback default when no older word is found on disk, and as the
        /// value ReconcileWhoseWeapons writes back.
        /// </summary>
        internal const string WeaponsCreature = "Creature";
        /// <summary>
        /// Matched case-insensitively both by PlayerWeapons and by the scan of the file on disk.
        /// </summary>
        internal const string WeaponsPlayer = "Player";

        // Whether a humanoid costume is held with the player's own weapons, rather
        // than with a weapon of the creature prefab ("Creature", the default).
        // "Player" is a case-insensitive request: a config file retyped as
        // "PLAYER" or "player" still holds the player's hands.
        internal static bool PlayerWeapons() =>
            string.Equals(ConfigWhoseWeapons.Value.Trim(), WeaponsPlayer,
                StringComparison.OrdinalIgnoreCase);

        // The weapon named while ConfigWhoseWeapons holds neither word. Null while
        // the value is empty or one of the two words.
        internal static string FixedWeapon()
        {
            // Trimmed first, so " Player " and "Player" give the same answer and surrounding
            // spaces never form an item name.
            string value = ConfigWhoseWeapons.Value.Trim();
            // A blank or all-space value names no weapon.
            if (value.Length == 0)
                return null;
            // The comparison ignores case, so "creature" and "PLAYER" both give null here as well.
            if (string.Equals(value, WeaponsCreature, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, WeaponsPlayer, StringComparison.OrdinalIgnoreCase))
                return null;
            // The returned name is the trimmed one: " <name> " comes back as "<name>".
            return value;
        }

        // A named weapon the chosen creature cannot hold is put back to "Creature"
        // on the spot - never while the creature prefab is not known yet.
        internal static void ReconcileWhoseWeapons()
        {
            // Null covers the empty value and both keywords, so only a named item goes on to the
            // prefab check.
            string fixedWeapon = FixedWeapon();
            if (fixedWeapon == null)
                return;
            // While the prefab is still unresolved this is null, and the name is left untouched.
            GameObject prefab = PrefabResolver.CreaturePrefab();
            // A hash of 0 is read as "this prefab cannot hold that item". Writing Value raises
            // SettingChanged, which runs DisplaySettingChanged.
            if (prefab != null && GearSkin.WeaponHash(prefab, fixedWeapon) == 0)
                ConfigWhoseWeapons.Value = WeaponsCreature;
        }
        /// <summary>
        /// Default true. This affects only what the local machine draws.
        /// </summary>
        internal static ConfigEntry<bool> ConfigSeeYourDisguise;
        /// <summary>
        /// Default false. It hides the looping particle system on Item prefabs, locally only.
        /// </summary>
        internal static ConfigEntry<bool> ConfigHideItemSparkle;

        // Flight (section 5): four keys - start / stop / climb / descend
        internal static ConfigEntry<KeyboardShortcut> ConfigFlyEnableKey;
        /// <summary>
        /// All four flight keys default to KeyCode.None.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> ConfigFlyDisableKey;
        /// <summary>
        /// Held to climb at FlySpeed.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> ConfigFlyUpKey;
        /// <summary>
        /// Held to descend at FlySpeed.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> ConfigFlyDownKey;
        /// <summary>
        /// Metres per second for the keys, default 5.
        /// </summary>
        internal static ConfigEntry<float> ConfigFlySpeed;
        /// <summary>
        /// Default true: while flying, the wheel drives height instead of camera zoom.
        /// </summary>
        internal static ConfigEntry<bool> ConfigFlyScrollWheel;
        /// <summary>
        /// Metres per wheel notch, default 0.2. A negative value swaps climb and descent.
        /// </summary>
        internal static ConfigEntry<float> ConfigFlyScrollStep;

        // The window place, as the two config entries hold it. Its default, 0 on
        // both axes, is the centre of the screen: a window nobody has dragged yet
        // opens in the middle.
        internal static Vector2 WindowPlace =>
            new Vector2(ConfigWindowX.Value, ConfigWindowY.Value);
        // GUI (section 6): opening key, the places preset (shortcut buttons), scrolling
        internal static ConfigEntry<KeyboardShortcut> ConfigGuiKey;
        /// <summary>
        /// An int, read every frame while the window is open. 0 holds the list still and a negative
        /// value inverts the wheel.
        /// </summary>
        internal static ConfigEntry<int> ConfigGuiScrollStep;
        /// <summary>
        /// A change calls PauseMenuEntry.OnSettingChanged.
        /// </summary>
        internal static ConfigEntry<bool> ConfigShowMenuEntry;
        // Window position, in pixels from the centre of the screen: 0/0 is the
        // middle, and so a window nobody has dragged yet opens in the middle too.
        // The drag saves it here when the window closes, Place reads it when one opens.
        internal static ConfigEntry<float> ConfigWindowX;
        /// <summary>
        /// Positive values are above the centre. WindowPlace pairs this value with ConfigWindowX.
        /// </summary>
        internal static ConfigEntry<float> ConfigWindowY;

        // The window's prefab filters - one checkbox per category. Only what the
        // list SHOWS follows them: the catalogue keeps every prefab whatever a
        // category holds, and "disguise list" prints them all too.
        internal static ConfigEntry<bool> ConfigShowStatic;
        /// <summary>
        /// The only category shown by default.
        /// </summary>
        internal static ConfigEntry<bool> ConfigShowCreatures;
        /// <summary>
        /// Hidden by default.
        /// </summary>
        internal static ConfigEntry<bool> ConfigShowItems;
        /// <summary>
        /// Hidden by default.
        /// </summary>
        internal static ConfigEntry<bool> ConfigShowBuildings;
        /// <summary>
        /// Hidden by default.
        /// </summary>
        internal static ConfigEntry<bool> ConfigShowNature;
        /// <summary>
        /// Hidden by default. It covers prefabs that no other category claims.
        /// </summary>
        internal static ConfigEntry<bool> ConfigShowOther;

        // The window's Favorites box and the names it filters on: ONLY the prefabs
        // listed in Favorites are shown while the box is ticked - the six category
        // checkboxes are ignored until it is unticked again. The value is a
        // comma-separated list of prefab names; the "Favorite" button of the window
        // fills it, exactly the comma form the option is typed in by hand.
        internal static ConfigEntry<bool> ConfigShowFavorites;
        /// <summary>
        /// Defaults to string.Empty, so a fresh install has no favorites.
        /// </summary>
        internal static ConfigEntry<string> ConfigFavorites;

        /// <summary>
        /// Binds every entry. The ORDER of the Bind calls is the display order in the
        /// ConfigurationManager window; the sections hold number prefixes so they
        /// sort in that order too.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // The handler hooked in this section reads ConfigWhoseWeapons, which is bound only in
            // BindDisplay. It therefore relies on no creature change firing before Bind has
            // returned.
            BindGeneral(config);
            // Second section.
            BindMultiplayer(config);
            // Third section. It reads the config file on disk before binding WhoseWeapons.
            BindDisplay(config);
            // Fourth section.
            BindOwnView(config);
            // Fifth section.
            BindFlight(config);
            // Sixth section. It hooks the pause-menu entry.
            BindGui(config);
        }

        /// <summary>
        /// Binds the five General entries and hooks the creature change.
        /// </summary>
        private static void BindGeneral(ConfigFile config)
        {
            // Default true.
            ConfigEnabled = config.Bind("1 - General", "Enabled", true,
                "Disguise enabled. To become a visible viking again: \"disguise disable\" in the console (F5), then restart the server. NEVER delete the DLL without disabling this option first (see ProtectSaveFile).");

            // Default "Greydwarf". The name must match a prefab exactly.
            ConfigCreature = config.Bind("1 - General", "CreaturePrefab", "Greydwarf",
                "Exact name of the creature prefab (e.g. Troll, Draugr, Wolf, Greydwarf, Blob, Skeleton, Neck, Boar, Eikthyr...). Console command: disguise list to see the available names.");
            // The cached hash is dropped first, and then the weapon name is checked against the
            // creature now configured. If the reconcile writes "Creature" back,
            // DisplaySettingChanged runs as a second step.
            ConfigCreature.SettingChanged += (_, _) =>
            {
                PrefabResolver.InvalidateCreatureHash();
                ReconcileWhoseWeapons();
            };

            // ConfigDescription carries the range, so BepInEx keeps a typed value inside
            // LevelMin..LevelMax.
            ConfigCreatureLevel = config.Bind("1 - General", "CreatureLevel", 1,
                new ConfigDescription(
                    "The level you appear as: 1 is the plain creature, 2 and 3 the starred "
                    + "ones - another skin where the prefab has one, a star over the costume, "
                    + "and the health of a real creature of that level (Character multiplies it "
                    + "by the level). Beyond the skins a prefab carries, only that health keeps "
                    + "growing. Kept inside 1 to 9, the span the vanilla spawn command gives a "
                    + "creature. Console: disguise level <1-9>, or "
                    + "disguise set <name> [level].",
                    new AcceptableValueRange<int>(LevelMin, LevelMax)));

            // Default true.
            ConfigProtectSave = config.Bind("1 - General", "ProtectSaveFile", true,
                "Writes \"Player\" (not the creature prefab) to the world save. The disguise is re-applied automatically on load. Keeps the world usable if the mod is removed.");

            // Default 2 seconds.
            ConfigReassert = config.Bind("1 - General", "ReassertSeconds", 2f,
                "Period (seconds) between checks / re-application of the disguise on your own player.");

            // Default false: a working install keeps its log quiet - only problems
            // are reported by default.
            ConfigLogs = config.Bind("1 - General", "Logs", false,
                "Write the mod's own informational messages (Info / Debug) to the BepInEx log " +
                "(BepInEx\\LogOutput.log). Off by default: a working install keeps its log quiet, " +
                "and \"disguise logs on\" switches these lines on - the command writes the value back, " +
                "so it stays for the next start. Warnings and errors are always written, whatever this " +
                "value is: they are what tells a broken install from a working one. " +
                "Console command: disguise logs [on|off].");
        }

        /// <summary>
        /// Binds the three Multiplayer entries and hooks the player-list choice.
        /// </summary>
        private static void BindMultiplayer(ConfigFile config)
        {
            // Default true.
            ConfigForceRefresh = config.Bind("2 - Multiplayer", "ForceObserverRefresh", true,
                "Automatically makes other players re-create your object right after a disguise change, so vanilla clients that already saw you switch immediately (requires this DLL on the dedicated server). Without it, they only refresh when you leave and re-enter their zone (~100 m) or after a reconnection.");

            // Default 1.5 seconds. A larger value delays the visible switch by about the same
            // amount.
            ConfigRefreshHold = config.Bind("2 - Multiplayer", "RefreshHoldSeconds", 1.5f,
                "How long (seconds) the server relays your player ZDO with a fake far-away position during an observer refresh. The change becomes visible to other players after roughly this delay. Increase it (e.g. 2.5) on a laggy connection if clients do not refresh.");

            // Default false.
            ConfigHideFromPlayerList = config.Bind("2 - Multiplayer", "HideFromPlayerList", false,
                "Leave YOUR entry out of the player list the server broadcasts: every other game " +
                "then shows you nowhere on that list - the \"Players\" line and count of its F2 " +
                "overlay, the session player list of its map menu, the pins of its map. The choice " +
                "travels in your player ZDO (cd_offlist), exactly like the fake map position: only " +
                "the machine playing can decide, and a server running no DLL of this mod has no " +
                "patch to leave anything out - while vanilla clients need none of it, they only ever " +
                "show what the server sends them. The server writes one list for every joining game: " +
                "while this is on it holds every name but yours, your own F2 too while you play as a " +
                "client (the host's own F2 reads the server's list, whole again after every write). " +
                "Nothing of the game itself moves - the server keeps the full list for its own logic, " +
                "its console and its save. Off, the default, is the plain list. " +
                "Window: the 'Hide from player list' box under the command buttons. " +
                "Console command: disguise offlist [on|off].");
            // The handler publishes on every change, using the local player's ZDO as GameAccess
            // returns it at that moment.
            ConfigHideFromPlayerList.SettingChanged += (_, _) =>
            {
                // Republished the moment the value changes, wherever it changed from.
                OffList.Publish(GameAccess.GetLocalPlayerZDO());
            };
        }

        /// <summary>
        /// Binds armor, weapons, whose weapons and ally view, then hooks their handlers once all
        /// four exist.
        /// </summary>
        private static void BindDisplay(ConfigFile config)
        {
            // Default true.
            ConfigShowArmor = config.Bind("3 - Display", "ShowArmor", true,
                "Draw the costume with the ARMOR a real creature of that prefab is born " +
                "with - the gear Humanoid.Start gives a creature at spawn (its default " +
                "items and one pick of each random pool). On, the default, is how a " +
                "Fuling in the world stands: armor and all. Off draws the costume " +
                "without it (the weapon is ShowWeapons' half, and the two are read " +
                "together). It reaches every screen drawing that costume: your own here, " +
                "the window's picture, and the machines running no DLL of this mod - " +
                "your ZDO publishes that gear itself while you are disguised, rolled the " +
                "way the game rolls it so every machine agrees on the same pick. The " +
                "machines running this DLL are never affected: they keep drawing YOU, " +
                "with your own equipment. Window: the 'Show armor' box under the " +
                "command buttons. Console command: disguise armor [on|off].");

            // A config file from before WhoseWeapons existed keeps its word under
            // ShowWeapons: the new entry defaults to that word, so an update changes
            // nothing for a file already on disk.
            string whoseWeaponsDefault = LegacyWhoseWeapons(config) ?? WeaponsCreature;

            // Now a plain bool with default true. Only the separate file scan still looks at its
            // older word values.
            ConfigShowWeapons = config.Bind("3 - Display", "ShowWeapons", true,
                "Draw the costume with weapons at all. On, the default, is how a " +
                "Fuling in the world stands - spear and all: its hands hold what " +
                "WhoseWeapons picks. Off draws it with EMPTY hands, like a creature " +
                "that spawns unarmed, and your own held items stay hidden from the " +
                "machines running no DLL of this mod then as well (there would be " +
                "nothing to glue them to). Like ShowArmor it reaches every screen " +
                "drawing that costume: your own here, the window's picture, and the " +
                "machines running no DLL - your ZDO publishes it itself while you are " +
                "disguised. The machines running this DLL are never affected: they " +
                "keep drawing YOU, with your own equipment. Window: the 'Show weapons' " +
                "box under the command buttons. Console command: disguise weapons " +
                "[on|off].");

            // The computed default only applies where the file holds no WhoseWeapons key yet.
            ConfigWhoseWeapons = config.Bind("3 - Display", "WhoseWeapons", whoseWeaponsDefault,
                new ConfigDescription(
                    "Whose weapons a humanoid costume is held with, while ShowWeapons is on: " +
                    "\"Creature\" (the default) is the one a real creature of that prefab " +
                    "takes into a hand at spawn (MonsterAI takes the best weapon of its " +
                    "inventory), which is how a Fuling in the world stands - spear and all; " +
                    "\"Player\" is the ones YOU hold in both hands, an empty hand drawing " +
                    "nothing; ANY OTHER VALUE is the name of one item out of that creature's " +
                    "own pool (its default items and every random pool), and the hands are " +
                    "then that item ALONE - the other one empty, whatever the roll " +
                    "answers. The window's list holds them all, and a name the configured " +
                    "creature cannot hold is put back to \"Creature\" the moment another " +
                    "creature is configured. It reaches every screen drawing that costume, " +
                    "and it decides what YOUR hands carry there too: hidden from the " +
                    "machines running no DLL of this mod while the costume wears its own, " +
                    "exactly what it shows while it wears yours. Read only while " +
                    "ShowWeapons is on - a costume drawn with empty hands has no weapon " +
                    "for anyone to own. " +
                    "Window: the list at the right of the 'Show weapons' box. " +
                    "Console command: disguise weapons <creature|player|weapon>."));

            // Default false.
            ConfigShowAsAlly = config.Bind("3 - Display", "ShowAsAlly", false,
                "Show the creature to the other machines as an ALLY (green health bar) instead of an enemy (red). Only the display changes: EnemyHud asks BaseAI whether your ZDO is an enemy, and this answers no. Their game rules, your own view and your equipment stay exactly as they are.");

            // The same handler serves three entries, so a change to any of them notifies both
            // parts.
            ConfigShowArmor.SettingChanged += DisplaySettingChanged;
            // A ShowWeapons change goes through the same two notifications.
            ConfigShowWeapons.SettingChanged += DisplaySettingChanged;
            // This also fires when ReconcileWhoseWeapons writes the value back.
            ConfigWhoseWeapons.SettingChanged += DisplaySettingChanged;

            // Ally view has its own handler and does not touch the equipment mask.
            ConfigShowAsAlly.SettingChanged += (_, _) => AllyView.OnSettingChanged();
        }

        // The word ("Player" or "Creature", in its canonical case) a config file on
        // disk holds under ShowWeapons. Null when the file holds neither word there
        // or cannot be read.
        private static string LegacyWhoseWeapons(ConfigFile config)
        {
            // Any read failure, such as a config file that does not exist yet on first start, ends
            // in null, and the default becomes "Creature".
            try
            {
                // The whole file is read at once. The first ShowWeapons line that holds a keyword
                // wins.
                foreach (string line in System.IO.File.ReadAllLines(config.ConfigFilePath))
                {
                    // Leading spaces are trimmed so that indented lines still match.
                    string trimmed = line.Trim();
                    // Skips blank lines and '#' lines, the form BepInEx writes descriptions and
                    // defaults in.
                    if (trimmed.Length == 0 || trimmed[0] == '#')
                        continue;
                    // Matches case-sensitively on the start of the line, before the '='.
                    if (!trimmed.StartsWith("ShowWeapons", StringComparison.Ordinal))
                        continue;
                    // Only the first '=' splits the line, so anything after it counts as the
                    // value.
                    int equals = trimmed.IndexOf('=');
                    // A line without '=' holds no value and is passed over.
                    if (equals < 0)
                        continue;
                    // The text after '=' is trimmed and its surrounding quotes are removed. So
                    // `ShowWeapons = "player"` yields player, and the next check returns "Player".
                    string value = trimmed.Substring(equals + 1).Trim().Trim('"');
                    // The constant is returned, not the file's spelling, so the new entry gets the
                    // canonical case.
                    if (string.Equals(value, WeaponsPlayer, StringComparison.OrdinalIgnoreCase))
                        return WeaponsPlayer;
                    // A value of true or false matches neither keyword, so the loop goes on and
                    // ends in null.
                    if (string.Equals(value, WeaponsCreature, StringComparison.OrdinalIgnoreCase))
                        return WeaponsCreature;
                }
            }
            catch (Exception)
            {
                // config.Bind's own file handling decides next; nothing to do here.
            }
            // Reached when no line held a keyword, or after a read error.
            return null;
        }

        /// <summary>
        /// Binds the two local-only visual entries.
        /// </summary>
        private static void BindOwnView(ConfigFile config)
        {
            // Default true.
            ConfigSeeYourDisguise = config.Bind("4 - Own view", "SeeYourDisguise", true,
                "Show your disguise on your own screen: your viking is hidden and the creature is drawn in your place, exactly like the other clients see you. Local visuals only - it never changes what the other machines receive. Console command: disguise view [on|off].");

            // Default false.
            ConfigHideItemSparkle = config.Bind("4 - Own view", "HideItemSparkle", false,
                "Hide the shimmer the game draws beside a dropped item: the looping particle " +
                "system every Item prefab carries on its root (Wood, Stone, a coin - the " +
                "sparkle that makes a dropped item findable). Local visuals only, like " +
                "SeeYourDisguise: it changes what THIS machine draws - your own costume and " +
                "the window's picture - and never what another machine receives. A machine " +
                "without this DLL keeps the vanilla sparkle: it builds the real item prefab " +
                "from the network and has no setting to read. Window: the 'Hide item " +
                "sparkle' box under the command buttons.");
        }

        /// <summary>
        /// Binds four unbound keys, a speed, and the two wheel settings.
        /// </summary>
        private static void BindFlight(ConfigFile config)
        {
            // Key bindings all default to UNBOUND (KeyCode.None): a key that fires
            // on its own reads to players as the mod being broken. The console
            // commands start the flight regardless.

            ConfigFlyEnableKey = config.Bind("5 - Flight", "FlyEnableKey",
                new KeyboardShortcut(KeyCode.None),
                "Start the flight: the creature is raised for the other machines (your player stays on the ground). Same as \"disguise fly on\". Unbound by default: no key can fire by accident, and the console starts the flight. " +
                "To change it: ConfigurationManager (Alt+F10) -> 5 - Flight -> click this value, then press the wanted keys.");

            // Unbound by default, like FlyEnableKey.
            ConfigFlyDisableKey = config.Bind("5 - Flight", "FlyDisableKey",
                new KeyboardShortcut(KeyCode.None),
                "End the flight: the creature is back on the ground. Same as \"disguise fly off\". Unbound by default, like the three other flight keys. " +
                "To change it: ConfigurationManager (Alt+F10) -> 5 - Flight -> click this value, then press the wanted keys.");

            // Unbound by default, so the wheel is the default way to climb.
            ConfigFlyUpKey = config.Bind("5 - Flight", "FlyUpKey",
                new KeyboardShortcut(KeyCode.None),
                "Raise the creature while the flight is on (hold it: the creature climbs continuously at FlySpeed metres per second, up to 100 m). Unbound by default: the mouse wheel climbs instead (FlyScrollWheel). " +
                "To change it: ConfigurationManager (Alt+F10) -> 5 - Flight -> click this value, then press the wanted keys.");

            // Unbound by default, so the wheel is the default way to descend.
            ConfigFlyDownKey = config.Bind("5 - Flight", "FlyDownKey",
                new KeyboardShortcut(KeyCode.None),
                "Lower the creature while the flight is on (hold it: down to the ground, never below it). Unbound by default: the mouse wheel descends instead (FlyScrollWheel). " +
                "To change it: ConfigurationManager (Alt+F10) -> 5 - Flight -> click this value, then press the wanted keys.");

            // Default 5 metres per second. At that speed, two seconds of holding a key moves 10 m.
            ConfigFlySpeed = config.Bind("5 - Flight", "FlySpeed", 5f,
                "How fast (metres per second) the creature climbs and descends while the corresponding key is held.");

            // Default true.
            ConfigFlyScrollWheel = config.Bind("5 - Flight", "FlyScrollWheel", true,
                "While the flight is on, the mouse wheel raises / lowers the creature instead of zooming the camera (the zoom comes back the moment the flight ends). " +
                "The minimap and the build rotation keep their own wheel. Off: the wheel only zooms, and the flight is driven by the keys alone.");

            // Default 0.2 m per notch: three notches up move the creature 0.6 m.
            ConfigFlyScrollStep = config.Bind("5 - Flight", "FlyScrollStep", 0.2f,
                "Metres the creature moves per scroll notch while the flight is on (used when FlyScrollWheel is on). A smooth wheel or a trackpad moves proportionally; a negative value reverses climb and descent.");
        }

        /// <summary>
        /// Binds the window's key, menu entry, scrolling, place, filters and favorites, then hooks
        /// the menu entry.
        /// </summary>
        private static void BindGui(ConfigFile config)
        {
            // Unbound by default. The pause menu entry and the console command open the window as
            // well.
            ConfigGuiKey = config.Bind("6 - GUI", "GuiKey",
                new KeyboardShortcut(KeyCode.None),
                "Open / close the Disguise window: prefab list, preview and command buttons. Unbound by default: the pause menu's Disguise line (Escape, then that line) and \"disguise gui\" open it, and Escape closes it. " +
                "To change it: ConfigurationManager (Alt+F10) -> 6 - GUI -> click this value, then press the wanted keys.");

            // Default true.
            ConfigShowMenuEntry = config.Bind("6 - GUI", "ShowMenuEntry", true,
                "Show the \"Disguise\" line in the game's pause menu (Escape), right under the " +
                "game's own Settings line: it opens the Disguise window, exactly like GuiKey and " +
                "\"disguise gui\". On by default, so a player who has bound no shortcut at all " +
                "still has a way to reach the window from the game itself. Off, the pause menu only " +
                "holds the game's own lines. Read every time that menu opens, and applied at once " +
                "when this changes.");

            // Default 3000 pixels per notch.
            ConfigGuiScrollStep = config.Bind("6 - GUI", "GuiScrollStep", 3000,
                "Pixels the prefab list of the Disguise window travels per mouse wheel notch. Valheim's UI canvas is 1 unit = 1 screen pixel, so this really is pixels. Read every frame while the window is open, so a change takes effect immediately. The list stops at both ends: it grows by 34 pixels per row and once every category is shown it is tens of thousands of pixels tall behind the 300 visible, so the 3000 default crosses ten screens of list per notch. 0 holds the list still, and a negative value inverts the wheel.");

            // Default 0, the screen centre. This is read through WindowPlace.
            ConfigWindowX = config.Bind("6 - GUI", "WindowX", 0f,
                "Where the Disguise window sits, left to right: pixels away from the CENTRE " +
                "of the screen. 0 is the centre, and it is the default - a window nobody " +
                "has dragged opens in the middle. The place is written back here when the " +
                "window closes and put on the panel when it opens, so a window dragged to a " +
                "corner comes back in that corner. A value typed here by hand works as well, " +
                "and is kept on screen when read, the way the drag keeps it: the window can " +
                "never end up outside the monitor.");

            // Default 0, the screen centre.
            ConfigWindowY = config.Bind("6 - GUI", "WindowY", 0f,
                "Where the Disguise window sits, bottom to top: pixels ABOVE the centre of " +
                "the screen (a negative value puts it lower). 0 is the centre, and it is " +
                "the default. Written back when the window closes and read when it opens, " +
                "exactly like WindowX - the two together are the place of the window, and " +
                "the window opens centred until a drag says otherwise.");

            // Default false. Static prefabs are those without ZSyncTransform.
            ConfigShowStatic = config.Bind("6 - GUI", "ShowStatic", false,
                "Show the static prefabs in the window's list: every prefab without ZSyncTransform (walls, floors, furniture, trees, rocks - most of what a world is made of). A machine running no DLL of ours - a vanilla client, which is the machine a costume is for - draws them once where their object was created and never moves them again, so a disguise of this kind stays behind while you walk. A category turned off only hides rows in the window, and \"disguise list\" keeps printing every prefab of every category.");

            // Default true. Creature prefabs are those that carry a Character.
            ConfigShowCreatures = config.Bind("6 - GUI", "ShowCreatures", true,
                "Show the creature prefabs (one carrying a Character) in the window's list. One checkbox per category, one category per prefab: a category turned off only hides rows in the window, and \"disguise list\" keeps printing every prefab of every category.");

            // Default false. Item prefabs are those that carry an ItemDrop.
            ConfigShowItems = config.Bind("6 - GUI", "ShowItems", false,
                "Show the dropped-item prefabs (an ItemDrop: materials, weapons, food, trophies) in the window's list.");

            // Default false. Building prefabs are those that carry a Piece.
            ConfigShowBuildings = config.Bind("6 - GUI", "ShowBuildings", false,
                "Show the buildable prefabs (a Piece: walls, floors, doors, furniture, crafting stations) in the window's list.");

            // Default false.
            ConfigShowNature = config.Bind("6 - GUI", "ShowNature", false,
                "Show the natural prefabs (trees, plants, pickables, rocks, ore veins) in the window's list.");

            // Default false.
            ConfigShowOther = config.Bind("6 - GUI", "ShowOther", false,
                "Show the prefabs no other category claims (spawners, markers, whatever a world mod adds) in the window's list. Off, the list only holds what the five other checkboxes show - nothing is ever dropped from the catalogue itself.");

            // Default false. While it is true, the six category entries are not consulted.
            ConfigShowFavorites = config.Bind("6 - GUI", "ShowFavorites", false,
                "Tick the \"Favorites\" box of the window: the list then shows ONLY the prefabs listed in Favorites, and the six category boxes are ignored while it is ticked. Untick it to go back to the categories. Rows are only hidden in the window - \"disguise list\" keeps printing every prefab of every category.");

            // Default empty. It holds comma-separated prefab names.
            ConfigFavorites = config.Bind("6 - GUI", "Favorites", string.Empty,
                "Comma-separated names of the prefabs marked as favorites (e.g. \"Troll,Draugr,Wolf\"). Written by the Favorite button of the window - which marks the SELECTED prefab, the very name on the state line - and by \"disguise favorite\", and read by its Favorites box. The names are the ones \"disguise list\" prints; a name no catalogue holds simply never matches a row, and nothing here is ever dropped from the catalogue itself.");

            // Hooked last, so the handler exists only after every GUI entry is bound.
            ConfigShowMenuEntry.SettingChanged += (_, _) => PauseMenuEntry.OnSettingChanged();
        }

        // The armor and weapon settings share one handler: both the equipment
        // mask and the costume gear are told the display changed.
        private static void DisplaySettingChanged(object sender, EventArgs e)
        {
            // The equipment mask is notified first.
            EquipmentMask.OnSettingChanged();
            // The costume gear is notified second.
            CostumeGear.OnSettingChanged();
        }
    }
}
