/*
 * Implements the "disguise" console command and the same subcommands for the mod's own window.
 * Execute reads the second word, lower-cased, and dispatches to one handler per subcommand,
 * falling back to "status" when no word follows. Most handlers write a BepInEx configuration entry
 * or call a controller (FlightControl, PoseControl, FakePosition, DisguiseGui). Those that change
 * the look then push the new state onto the local player's ZDO through ApplyNowCore, or report
 * that it waits for the next spawn. Every reply goes through Say, which writes to the issuing
 * Terminal, or to GuiStatus when the context is null, as it is for Run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Disguise
{
    /// <summary>
    /// The console command <c>disguise</c> (equivalent to the <c>disguise.*</c> keys of the BepInEx
    /// configuration): status, enabling/disabling, prefab change, manual observer refresh.
    /// </summary>
    internal static class DisguiseCommand
    {
        /// <summary>
        /// Set only after the ConsoleCommand constructor returns, so a registration that throws
        /// leaves it false and a later call tries again.
        /// </summary>
        private static bool s_consoleCommandRegistered;

        /// <summary>Register the console command (client-side, all machines, shipped with the mod at no cost).</summary>
        internal static void RegisterConsoleCommands()
        {
            // Any exception from registering with the game's Terminal is caught and logged, so a
            // failure here never propagates into the caller.
            try
            {
                // Repeated calls return here, so the command is created at most once per process.
                if (s_consoleCommandRegistered) return;
                // DisguiseOptions is passed as the options fetcher, with alwaysRefreshTabOptions
                // set so the option list is asked for again rather than kept, letting the
                // configured prefab it adds follow later config changes.
                new Terminal.ConsoleCommand(
                    "disguise",
                    "Disguise: status | set <prefab> [level] | level <1-9> | enable | disable | refresh | view | logs | armor | weapons | offlist | fly | offset | rotation | setFakePosition | perf | list [filter] | favorite [prefab] | gui | help",
                    OnDisguiseCommand,
                    optionsFetcher: DisguiseOptions,
                    alwaysRefreshTabOptions: true);
                s_consoleCommandRegistered = true;
            }
            catch (Exception e)
            {
                Disguise.LogError($"Failed to register the console command: {e}");
            }
        }

        /// <summary>
        /// Auto-completion options: the subcommands, plus the currently configured prefab right after
        /// "status" (typing "disguise <Tab>" lets you re-select it without retyping a long name).
        /// </summary>
        private static List<string> DisguiseOptions()
        {
            // Every name is lower-case except setFakePosition; Execute lower-cases the typed word,
            // so the camel-case completion still dispatches.
            List<string> options = new List<string>
            {
                "status", "help", "enable", "disable", "level", "refresh", "view", "logs", "armor",
                "weapons", "offlist", "fly", "offset", "rotation", "setFakePosition", "perf", "list", "favorite",
                "gui",
            };
            // The config read is wrapped so that any exception leaves completion with the plain
            // subcommand list instead of failing.
            try
            {
                string configured = DisguiseConfig.ConfigCreature.Value;
                // The configured prefab is inserted at index 1, right after "status", and skipped
                // when empty or equal to a subcommand name so nothing appears twice. Example: with
                // "Troll" configured the list starts status, Troll, help.
                if (!string.IsNullOrEmpty(configured) && !options.Contains(configured))
                    options.Insert(1, configured);
            }
            catch
            {
            }

            return options;
        }

        /// <summary>Command handling: local options (view on your screen, console logs), apply and refresh.</summary>
        private static void OnDisguiseCommand(Terminal.ConsoleEventArgs args)
        {
            // Copies the arguments into a plain array so the console and the window share one
            // input shape; index 0 holds the command word itself, which is why Execute reads the
            // subcommand from index 1.
            string[] words = new string[args.Length];
            for (int i = 0; i < args.Length; i++) words[i] = args[i];
            Execute(args.Context, words);
        }

        /// <summary>
        /// Runs a subcommand from the mod's own window: the same dispatcher as the console, with what
        /// is printed going to the window through <see cref="GuiStatus"/>, which is cleared first.
        /// </summary>
        /// <param name="sub">The subcommand and its arguments, without the leading "disguise".</param>
        internal static void Run(string sub)
        {
            // Cleared before dispatch so the window shows only the replies of this one subcommand.
            GuiStatus.Clear();
            // Prepending "disguise" lines the words up with the console layout, and the null
            // context sends every reply to GuiStatus. Splitting on single spaces keeps empty words
            // for doubled spaces: "set  Troll" yields disguise, set, an empty word, Troll.
            Execute(null, ("disguise " + sub).Split(new[] { ' ' }));
        }

        /// <summary>The subcommands, shared by the console (<see cref="OnDisguiseCommand"/>) and the mod's own window (<see cref="Run"/>).</summary>
        private static void Execute(Terminal ctx, string[] words)
        {
            // With no subcommand the status is printed. The invariant lower-casing lets
            // "SetFakePosition" and "SETFAKEPOSITION" both reach the "setfakeposition" case.
            string sub = words.Length > 1 ? words[1].ToLowerInvariant() : "status";
            switch (sub)
            {
                case "enable":
                    // The config value is written before applying so ApplyNow works from the new
                    // state; without a local player only the config changes and the reply says so.
                    DisguiseConfig.ConfigEnabled.Value = true;
                    ApplyNow(ctx, "enable");
                    Say(ctx, "[Disguise] Disguise enabled.");
                    break;
                case "disable":
                    // Same order as enable: the entry is stored first, then the ZDO is reapplied
                    // so the normal look is pushed at once.
                    DisguiseConfig.ConfigEnabled.Value = false;
                    ApplyNow(ctx, "disable");
                    Say(ctx, "[Disguise] Disabled: your player looks normal again for everyone.");
                    Say(ctx,
                        "Keep ProtectSaveFile=true (default) or restart the server once you are undisguised.");
                    Say(ctx,
                        "Other players re-create your object automatically (ForceObserverRefresh); if one still shows the old look, run \"disguise refresh\".");
                    break;
                case "refresh":
                    RefreshObservers(ctx);
                    break;
                case "view":
                    // A missing third word is passed as null, which each toggle handler reads as
                    // "flip the current value".
                    SetOwnView(ctx, words.Length > 2 ? words[2] : null);
                    break;
                case "logs":
                    SetLogs(ctx, words.Length > 2 ? words[2] : null);
                    break;
                case "armor":
                    SetArmor(ctx, words.Length > 2 ? words[2] : null);
                    break;
                case "weapons":
                    SetWeapons(ctx, words.Length > 2 ? words[2] : null);
                    break;
                case "offlist":
                    SetOffList(ctx, words.Length > 2 ? words[2] : null);
                    break;
                case "fly":
                    SetFly(ctx, words.Length > 2 ? words[2] : null);
                    break;
                case "offset":
                    // offset and rotation receive all words because they need three numbers, at
                    // indexes 2, 3 and 4.
                    SetOffset(ctx, words);
                    break;
                case "rotation":
                    SetRotation(ctx, words);
                    break;
                case "gui":
                    SetGui(ctx, words.Length > 2 ? words[2] : null);
                    break;
                case "setfakeposition":
                    SetFakePosition(ctx, words);
                    break;
                case "perf":
                    // FrameMeter.Report returns null when nothing has been measured yet; otherwise
                    // the reply states that the measuring window was reset by this call.
                    string report = FrameMeter.Report();
                    Say(ctx,
                        report != null
                            ? $"[Disguise] Frame time: {report} - window reset."
                            : "[Disguise] No frames measured yet.");
                    break;
                case "set":
                    // The prefab name at index 2 is required; a level at index 3 is optional.
                    if (words.Length < 3)
                    {
                        Say(ctx,
                            "Usage: disguise set <prefab_name> [level 1-9]   (disguise list for the names)");
                        break;
                    }

                    // Defaults to 1 when no level is given, so "disguise set Troll" also resets an
                    // earlier level. A level that fails to parse stops here, before the level or
                    // the prefab is written.
                    int level = 1;
                    if (words.Length > 3 && !TryParseLevel(words[3], out level))
                    {
                        Say(ctx, NotALevel(words[3]));
                        break;
                    }

                    // The level is stored before ApplyCreature so that the application reads both
                    // the new prefab and the new level.
                    DisguiseConfig.ConfigCreatureLevel.Value = level;
                    // ApplyCreature also turns the disguise on; false means no valid local player
                    // ZDO exists yet, which only changes the extra message below.
                    bool applied = ApplyCreature(words[2], "set");
                    Say(ctx,
                        $"[Disguise] Prefab set to \"{DisguiseConfig.ConfigCreature.Value}\" at level {DisguiseConfig.ConfigCreatureLevel.Value} (resolved prefab: {PrefabResolver.PrefabName(PrefabResolver.CreaturePrefabHash)}).");
                    if (!applied)
                        Say(ctx,
                            "[Disguise] No local player (main menu): the change will be applied on the next spawn.");
                    // A zero hash means the name did not resolve. The name is still stored and the
                    // disguise stays enabled, and only this warning tells the user.
                    if (PrefabResolver.CreaturePrefabHash == 0)
                        Say(ctx, "Warning: this prefab does not exist here (see disguise list).");

                    break;
                case "level":
                    // Without a value the current level and the usage are printed and nothing
                    // changes.
                    if (words.Length < 3)
                    {
                        Say(ctx,
                            $"[Disguise] Current level: {DisguiseConfig.ConfigCreatureLevel.Value}.");
                        Say(ctx,
                            "Usage: disguise level <1-9>   (2 and 3 are the starred creatures)");
                        break;
                    }

                    // Only non-integers are rejected here; integers outside the range are clamped
                    // by TryParseLevel (with the 1 to 9 range the help states, "12" becomes 9 and
                    // "0" becomes 1).
                    if (!TryParseLevel(words[2], out int levelValue))
                    {
                        Say(ctx, NotALevel(words[2]));
                        break;
                    }

                    // Unlike set, this writes only the level and leaves the enabled flag as it is;
                    // ApplyNow then pushes it to the ZDO when one exists.
                    DisguiseConfig.ConfigCreatureLevel.Value = levelValue;
                    Say(ctx,
                        $"[Disguise] Level set to {DisguiseConfig.ConfigCreatureLevel.Value}: the costume is drawn as a creature of that level - another skin at 2 and 3 where the prefab has one, a star, and the health of one.");
                    ApplyNow(ctx, "level");
                    break;
                case "list":
                    ListPrefabs(ctx, words.Length > 2 ? words[2] : null);
                    break;
                case "favorite":
                    // RestOf rejoins every word from index 2 with single spaces, so a name
                    // containing spaces survives the split; an empty result means the configured
                    // prefab.
                    ToggleFavorite(ctx, RestOf(words, 2));
                    break;
                case "help":
                // "?" is an alias of help.
                case "?":
                    PrintHelp(ctx);
                    break;
                case "status":
                    PrintStatus(ctx);
                    break;
                default:
                    // words[1] is echoed rather than the lower-cased copy, so the reply shows the
                    // subcommand as typed; this case is reached only when a second word exists.
                    Say(ctx, $"[Disguise] Unknown subcommand \"{words[1]}\".");
                    PrintHelp(ctx);
                    break;
            }
        }

        /// <summary>
        /// Only prints text; it changes no setting. The spellings it shows are accepted in any
        /// case, because Execute lower-cases the subcommand.
        /// </summary>
        private static void PrintHelp(Terminal ctx)
        {
            Say(ctx, "[Disguise] Available commands:");
            Say(ctx,
                "  disguise status           current state (prefab, marker, save protection)");
            Say(ctx, "  disguise list [filter]    every vanilla prefab you can become (the window too)");
            Say(ctx, "  disguise favorite [name]  mark / unmark a favorite (the window's Favorite");
            Say(ctx, "                            button does this, on the selected prefab)");
            Say(ctx, "  disguise set <prefab>     change the prefab and enable the disguise");
            Say(ctx, "                            ([level 1-9] with it, and 1 when it is left out;");
            Say(ctx, "                            a row of the window does the same, at your level)");
            Say(ctx, "  disguise level <1-9>      the level the costume is drawn at: 2 and 3 are the");
            Say(ctx, "                            starred creatures (the window's -/+ row does this)");
            Say(ctx, "  disguise enable           enable the disguise");
            Say(ctx, "  disguise disable          disable it: you become a normal viking again");
            Say(ctx, "  disguise refresh          force other players to re-create your object now");
            Say(ctx, "  disguise view [on|off]    show the creature on your own screen (local only)");
            Say(ctx, "  disguise logs [on|off]    write the mod's own Info messages to the BepInEx log");
            Say(ctx, "  disguise armor [on|off]   draw the costume with the armor a real creature of");
            Say(ctx, "                            that prefab is born with (on by default)");
            Say(ctx, "  disguise weapons [on|off|creature|player|<weapon>]");
            Say(ctx, "                            draw the costume with weapons (on by default) and,");
            Say(ctx, "                            while it does, whose they are: the one it is born");
            Say(ctx, "                            with (the default), yours, or ONE weapon of its own");
            Say(ctx, "                            pool holding both hands (<weapon> is its name -");
            Say(ctx, "                            \"disguise weapons\" alone lists them)");
            Say(ctx, "  disguise offlist [on|off]  leave YOUR line out of the player list the other");
            Say(ctx, "                            games receive: their F2 (Players), the session");
            Say(ctx, "                            list of the map menu, their map pins - needs the");
            Say(ctx, "                            DLL on the server (off by default: you are listed)");
            Say(ctx, "  disguise fly [on|off]     fly: the creature is raised for the others (visual only)");
            Say(ctx, "  disguise offset <X Y Z>   move the costume (world units, 1 = 1 metre, visual only)");
            Say(ctx, "  disguise rotation <X Y Z> turn the costume in place (degrees, visual only)");
            Say(ctx, "  disguise gui [on|off]     open / close the window (same as the GuiKey chord)");
            Say(ctx, "  disguise setFakePosition  fake the position the others see on their map ([x z] | off)");
            Say(ctx, "  disguise perf             frame time of the last few seconds (resets it)");
            Say(ctx, "  disguise help             show this help");
            Say(ctx, "  Config file: BepInEx\\config\\solrorio.Disguise.cfg");
            Say(ctx,
                "  Install on the dedicated server AND on your PC only, never for other players.");
        }

        /// <summary>Console command: set the watched prefab (<c>disguise.Creature</c>) and enable the disguise.</summary>
        internal static bool ApplyCreature(string prefabName, string reason)
        {
            // Choosing a prefab always enables the disguise, whether from "disguise set" or from
            // another caller of this method. Both entries are written even when nothing can be
            // applied, which matches the "next spawn" message the callers print.
            DisguiseConfig.ConfigCreature.Value = prefabName;
            DisguiseConfig.ConfigEnabled.Value = true;
            // Returns false when no valid local player ZDO is available; each caller decides how
            // to report that.
            return ApplyNowCore(reason);
        }

        private static bool ApplyNowCore(string reason)
        {
            ZDO zdo = GameAccess.GetLocalPlayerZDO();
            // A null ZDO and an invalid one are treated the same, as "no local player".
            if (zdo == null || !zdo.IsValid()) return false;
            // True is returned once ApplyTo has been called, whatever ApplyTo itself did.
            DisguiseApplier.ApplyTo(zdo, reason);
            return true;
        }

        private static void ApplyNow(Terminal ctx, string reason)
        {
            // Turns a failed apply into the main-menu message, sent to the issuing console or to
            // the window.
            if (!ApplyNowCore(reason))
                Say(ctx,
                    "[Disguise] No local player (main menu): the change will be applied on the next spawn.");
        }

        /// <summary>Console command: an observer refresh on demand, even with ForceObserverRefresh off.</summary>
        private static void RefreshObservers(Terminal ctx)
        {
            ZDO zdo = GameAccess.GetLocalPlayerZDO();
            // Without a valid player ZDO there is nothing to re-create, so neither the apply nor
            // the refresh runs.
            if (zdo == null || !zdo.IsValid())
            {
                Say(ctx,
                    "[Disguise] No local player (main menu): nothing to refresh.");
                return;
            }

            // ApplyTo runs before the refresh so observers re-create the object from the current
            // disguise; force: true requests the refresh even when ForceObserverRefresh is off.
            DisguiseApplier.ApplyTo(zdo, "refresh");
            ObserverRefresh.StartObserverRefresh(zdo, force: true);
            Say(ctx,
                "[Disguise] Observer refresh requested: other players re-create your object " +
                $"in ~{Mathf.Clamp(DisguiseConfig.ConfigRefreshHold.Value, 0.2f, 3f):0.0} s (this mod is required on the dedicated server).");
            // Printed so a user with the automatic refresh off knows this one came from the
            // command.
            if (!DisguiseConfig.ConfigForceRefresh.Value)
                Say(ctx, "Note: ForceObserverRefresh is false, so this refresh was forced manually.");
        }

        /// <summary>
        /// <c>disguise view [on|off]</c> (the <c>disguise.SeeYourDisguise</c> key of the configuration):
        /// whether the owner sees the creature in its place on its own screen as well - the other
        /// clients see it anyway, the own model staying where it stands either way. Local only, no
        /// other client is involved and nothing travels.
        /// </summary>
        private static void SetOwnView(Terminal ctx, string argument)
        {
            // Starts from the stored value so that a bare "disguise view" toggles it; an
            // unparseable word prints the usage and leaves the setting untouched.
            bool value = DisguiseConfig.ConfigSeeYourDisguise.Value;
            if (argument == null)
            {
                value = !value;
            }
            else if (!TryParseOnOff(argument, out value))
            {
                Say(ctx, "Usage: disguise view [on|off]");
                return;
            }

            // Only the config entry is written; no ZDO is touched, in line with the local-only
            // scope.
            DisguiseConfig.ConfigSeeYourDisguise.Value = value;
            if (value)
            {
                Say(ctx,
                    "[Disguise] Own view ON: your screen shows the creature in your place, exactly like the other clients see you (your own view only).");
                // The view is still switched on even when the prefab does not resolve; the warning
                // is the only hint.
                if (PrefabResolver.CreaturePrefabHash == 0)
                    Say(ctx, "Warning: the configured prefab does not exist here (see disguise list).");
            }
            else
            {
                Say(ctx,
                    "[Disguise] Own view OFF: your screen shows your viking again.");
            }
        }

        /// <summary>
        /// <c>disguise logs [on|off]</c> (the <c>general.Logs</c> key of the configuration): whether
        /// the mod writes its Info messages to the BepInEx file and console log. Warnings and errors
        /// are always written.
        /// </summary>
        private static void SetLogs(Terminal ctx, string argument)
        {
            // Same toggle pattern as view: null flips the value, a bad word returns before
            // anything is written.
            bool value = DisguiseConfig.ConfigLogs.Value;
            if (argument == null)
            {
                value = !value;
            }
            else if (!TryParseOnOff(argument, out value))
            {
                Say(ctx, "Usage: disguise logs [on|off]");
                return;
            }

            DisguiseConfig.ConfigLogs.Value = value;
            // Replies go through Say, not through the log, so this confirmation is shown even as
            // Info logging is switched off.
            Say(ctx,
                value
                    ? "[Disguise] Logs ON: the mod writes its Info messages to the BepInEx log again."
                    : "[Disguise] Logs OFF: no more Info messages from the mod (warnings and errors are still written).");
        }

        /// <summary>
        /// <c>disguise armor [on|off]</c> (the <c>display.ShowArmor</c> key of the configuration):
        /// whether the costume of a humanoid is drawn with the armor that creature is born with.
        /// </summary>
        private static void SetArmor(Terminal ctx, string argument)
        {
            // Same toggle pattern; nothing is reapplied here, only the ShowArmor entry changes.
            bool value = DisguiseConfig.ConfigShowArmor.Value;
            if (argument == null)
            {
                value = !value;
            }
            else if (!TryParseOnOff(argument, out value))
            {
                Say(ctx, "Usage: disguise armor [on|off]");
                return;
            }

            DisguiseConfig.ConfigShowArmor.Value = value;
            Say(ctx,
                value
                    ? "[Disguise] Armor ON: a humanoid costume is drawn with the armor it is born with (this machine and every packet leaving it)."
                    : "[Disguise] Armor OFF: a humanoid costume is drawn without it - no helmet, no chest, no legs, no cape - while its hands keep their own half (disguise weapons).");
        }

        /// <summary>
        /// <c>disguise offlist [on|off]</c> (the <c>multiplayer.HideFromPlayerList</c> key of the
        /// configuration): whether YOUR line is left out of the list of players that other games
        /// receive - the server writes it, so a server without the DLL never leaves anyone out.
        /// </summary>
        private static void SetOffList(Terminal ctx, string argument)
        {
            // Same toggle pattern, writing only the HideFromPlayerList entry; no ZDO is touched in
            // this method.
            bool value = DisguiseConfig.ConfigHideFromPlayerList.Value;
            if (argument == null)
            {
                value = !value;
            }
            else if (!TryParseOnOff(argument, out value))
            {
                Say(ctx, "Usage: disguise offlist [on|off]");
                return;
            }

            DisguiseConfig.ConfigHideFromPlayerList.Value = value;
            Say(ctx,
                value
                    ? "[Disguise] Off the player list: the server leaves your entry out of the list the other games receive (their F2 overlay, the session list of the map menu, their map pins) - published on your player ZDO, on the next list the server writes."
                    : "[Disguise] On the player list again: the other games receive your entry with everyone's, at the next list the server writes.");
        }

        /// <summary>
        /// <c>disguise weapons [on|off|creature|player|&lt;weapon&gt;]</c> (the <c>display.ShowWeapons</c>
        /// and <c>display.WhoseWeapons</c> keys of the configuration): whether the costume of a humanoid
        /// is drawn with weapons at all, and whose they are - the creature's own, the ones you carry,
        /// or ONE weapon of its own pool, held in both hands.
        /// </summary>
        private static void SetWeapons(Terminal ctx, string argument)
        {
            // With no argument the state is only reported. ReconcileWhoseWeapons runs before
            // FixedWeapon and PlayerWeapons are read, the same order PrintStatus uses.
            if (argument == null)
            {
                DisguiseConfig.ReconcileWhoseWeapons();
                string fixedWeapon = DisguiseConfig.FixedWeapon();
                string now;
                // Precedence: "hidden" whenever ShowWeapons is off, whatever WhoseWeapons holds;
                // then the player's own weapons; then a fixed weapon if FixedWeapon returns a
                // name, else the creature's default.
                if (!DisguiseConfig.ConfigShowWeapons.Value) now = "hidden";
                else if (DisguiseConfig.PlayerWeapons()) now = "yours";
                else now = fixedWeapon != null ? $"its own, {fixedWeapon}" : "its own";
                Say(ctx, $"[Disguise] Weapons of the costume: {now}.");
                SayWeapons(ctx);
                Say(ctx, "Usage: disguise weapons [on|off|creature|player|<weapon>]");
                return;
            }

            // The on/off spellings are tried first, so they switch ShowWeapons only and leave
            // WhoseWeapons as it is.
            if (TryParseOnOff(argument, out bool value))
            {
                DisguiseConfig.ConfigShowWeapons.Value = value;
                Say(ctx,
                    value
                        ? "[Disguise] Weapons ON: a humanoid costume is drawn with weapons again - WhoseWeapons says which (disguise weapons <creature|player|weapon>)."
                        : "[Disguise] Weapons OFF: a humanoid costume is drawn with EMPTY hands, and your own held items stay hidden from the machines running no DLL of this mod as well.");
                return;
            }

            // The keyword matches case-insensitively, but the stored value is the constant's own
            // spelling.
            if (string.Equals(argument, DisguiseConfig.WeaponsCreature, StringComparison.OrdinalIgnoreCase))
            {
                DisguiseConfig.ConfigWhoseWeapons.Value = DisguiseConfig.WeaponsCreature;
                Say(ctx,
                    "[Disguise] Whose weapons = creature: a humanoid costume is held with the weapon it is born with, and yours stay hidden from the machines running no DLL of this mod.");
            }
            else if (string.Equals(argument, DisguiseConfig.WeaponsPlayer, StringComparison.OrdinalIgnoreCase))
            {
                DisguiseConfig.ConfigWhoseWeapons.Value = DisguiseConfig.WeaponsPlayer;
                Say(ctx,
                    "[Disguise] Whose weapons = player: the costume is held with the ones you carry - your own items are what every machine draws on it now.");
            }
            else
            {
                // A weapon name, resolved against the pool of the configured creature.
                string canonical = GearSkin.WeaponName(PrefabResolver.CreaturePrefab(), argument);
                // WeaponName returns null when the argument is not in the resolved creature's
                // pool. Otherwise its result, not the typed text, is stored, so the config holds
                // the name as GearSkin spells it.
                if (canonical == null)
                {
                    Say(ctx,
                        $"[Disguise] {PrefabResolver.PrefabName(PrefabResolver.CreaturePrefabHash)} cannot hold \"{argument}\".");
                    SayWeapons(ctx);
                    Say(ctx, "Usage: disguise weapons [on|off|creature|player|<weapon>]");
                    return;
                }

                // Stores the name returned by WeaponName, with GearSkin's spelling, rather than
                // the text the user typed.
                DisguiseConfig.ConfigWhoseWeapons.Value = canonical;
                Say(ctx,
                    $"[Disguise] Whose weapons = {canonical}: both hands of the costume hold that item alone - the other one empty - and yours stay hidden from the machines running no DLL of this mod.");
            }

            // A creature, player or weapon choice is stored even while ShowWeapons is off; this
            // note says it draws nothing until weapons are switched on.
            if (!DisguiseConfig.ConfigShowWeapons.Value)
                Say(ctx, "Note: it draws no weapon at all right now (disguise weapons on).");
        }

        /// <summary>Lists the weapons the chosen creature can hold, with the one it draws now.</summary>
        private static void SayWeapons(Terminal ctx)
        {
            // Reads the pool of the currently resolved creature, so after "disguise set" the list
            // follows the new prefab.
            IReadOnlyList<string> weapons = GearSkin.Weapons(PrefabResolver.CreaturePrefab());
            string creature = PrefabResolver.PrefabName(PrefabResolver.CreaturePrefabHash);
            // An empty pool prints only the "no weapon" line, without the "Picked now" line.
            if (weapons.Count == 0)
            {
                Say(ctx, $"  {creature} can hold no weapon at all.");
            }
            else
            {
                Say(ctx, $"  Weapons {creature} can hold: {string.Join(", ", weapons)}");
                Say(ctx,
                    $"  Picked now: {DisguiseConfig.FixedWeapon() ?? "Creature"}.");
            }
        }

        /// <summary>
        /// <c>disguise fly [on|off]</c> (the flight keys of the configuration): raise the creature over
        /// you while the others see them - the own player keeps its position either way, nothing moves.
        /// </summary>
        private static void SetFly(Terminal ctx, string argument)
        {
            // The toggle starts from FlightControl.IsFlying, not from a config entry.
            bool enable = FlightControl.IsFlying;
            if (argument == null)
            {
                enable = !enable;
            }
            else if (!TryParseOnOff(argument, out enable))
            {
                Say(ctx, "Usage: disguise fly [on|off]");
                return;
            }

            if (enable) FlightControl.Enable(); else FlightControl.Disable();
            // The reply tests IsFlying after the call rather than the requested value, so it
            // reports the state FlightControl actually ended in.
            if (FlightControl.IsFlying)
            {
                Say(ctx,
                    $"[Disguise] Flight ON: the creature is drawn +{FlightControl.Height:0.0} m above you, " +
                    "your own player stays on the ground.");
                // Shown only on a process that has a ZNet and is not the server; a host acting as
                // its own server, or the main menu, skips the note.
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                    Say(ctx, "Note: the others see it only while the dedicated server runs this DLL (section 1.b).");
            }
            else
            {
                Say(ctx, "[Disguise] Flight OFF: the creature is back on the ground.");
            }
        }

        /// <summary>
        /// <c>disguise offset &lt;X&gt; &lt;Y&gt; &lt;Z&gt;</c>: move the costume with respect to your own
        /// position. Visual only: the own player stays where it stands, only the position the other
        /// games are handed over is moved.
        /// </summary>
        private static void SetOffset(Terminal ctx, string[] words)
        {
            string usage = "Usage: disguise offset <X> <Y> <Z>   (world units, 1 = 1 metre; 0 0 0 puts it back)";
            // Fewer than five words (command, subcommand, X, Y, Z) only shows the current offset;
            // words after the fifth are ignored.
            if (words.Length < 5)
            {
                Vector3 now = PoseControl.Offset;
                Say(ctx, $"[Disguise] Offset: ({now.x:0.0}, {now.y:0.0}, {now.z:0.0})");
                Say(ctx, usage);
                return;
            }

            // On a parse failure TryReadPose has already printed the error and usage, so the
            // method just returns with the offset unchanged.
            if (!TryReadPose(ctx, words, usage, out float x, out float y, out float z)) return;
            PoseControl.SetOffset(x, y, z);
            // The offset is read back from PoseControl rather than echoing x, y and z, so the
            // reply shows what was actually stored.
            Vector3 set = PoseControl.Offset;
            Say(ctx,
                $"[Disguise] Offset set: ({set.x:0.0}, {set.y:0.0}, {set.z:0.0}) - the costume is drawn that far from you.");
            Say(ctx,
                "Your player never moves: only the position the others are handed does (needs this DLL on the dedicated server).");
        }

        /// <summary>
        /// <c>disguise rotation &lt;X&gt; &lt;Y&gt; &lt;Z&gt;</c>: turn the costume in place, 0 keeps the
        /// way it is drawn. Visual only, like <c>offset</c>.
        /// </summary>
        private static void SetRotation(Terminal ctx, string[] words)
        {
            string usage =
                "Usage: disguise rotation <X> <Y> <Z>   (degrees; 0 0 0 faces it the way it normally does)";
            // Same five-word rule as offset: anything shorter only reports the current Euler
            // angles.
            if (words.Length < 5)
            {
                Vector3 now = PoseControl.Euler;
                Say(ctx, $"[Disguise] Rotation: ({now.x:0.0}, {now.y:0.0}, {now.z:0.0})");
                Say(ctx, usage);
                return;
            }

            if (!TryReadPose(ctx, words, usage, out float x, out float y, out float z)) return;
            PoseControl.SetRotation(x, y, z);
            // Read back after setting, like the offset, so the reply reflects PoseControl's stored
            // angles.
            Vector3 set = PoseControl.Euler;
            Say(ctx,
                $"[Disguise] Rotation set: ({set.x:0.0}, {set.y:0.0}, {set.z:0.0}) - the costume is drawn that way.");
            Say(ctx,
                "Your player never turns: only what the others are handed does (needs this DLL on the dedicated server).");
        }

        private static bool TryReadPose(Terminal ctx, string[] words, string usage, out float x, out float y,
            out float z)
        {
            // Zeroed first because the short-circuiting || can stop before y or z is assigned, and
            // an out parameter must be assigned on every path.
            x = y = z = 0f;
            // Reads words 2, 3 and 4; both callers check for at least five words before calling. A
            // failure prints a shared message and the caller's usage.
            if (!TryParseCoordinate(words[2], out x) || !TryParseCoordinate(words[3], out y) ||
                !TryParseCoordinate(words[4], out z))
            {
                Say(ctx, "[Disguise] The three values must be numbers (e.g. 0 1.5 -45).");
                Say(ctx, usage);
                return false;
            }

            return true;
        }

        /// <summary>
        /// <c>disguise gui [on|off]</c>: open or close the mod's control window - the same toggle as the
        /// <c>disguise.GuiKey</c> key chord. With no argument the window is toggled; opening reports why
        /// when the window cannot be built.
        /// </summary>
        private static void SetGui(Terminal ctx, string argument)
        {
            // Starts from DisguiseGui.IsOpen, so a bare "disguise gui" opens a closed window and
            // closes an open one.
            bool wantOpen = DisguiseGui.IsOpen;
            if (argument == null)
            {
                wantOpen = !wantOpen;
            }
            else if (!TryParseOnOff(argument, out wantOpen))
            {
                Say(ctx, "Usage: disguise gui [on|off]");
                return;
            }

            if (wantOpen)
            {
                // Show returns null on success, otherwise the reason the window could not be
                // built, which is passed on to the user.
                string why = DisguiseGui.Show();
                if (why != null)
                    Say(ctx, $"[Disguise] Window not opened: {why}");
                else
                    Say(ctx,
                        "[Disguise] Window opened: drag it anywhere, filter or untick a category, click a row to pick a prefab; Close (or the key chord) dismisses it.");
            }
            else
            {
                DisguiseGui.Hide();
                Say(ctx, "[Disguise] Window closed.");
            }
        }

        /// <summary>Parses "on"/"off" in any of their usual spellings, for the console subcommands.</summary>
        private static bool TryParseOnOff(string argument, out bool value)
        {
            // Invariant lower-casing makes "ON", "True" and "Enable" match; any other word returns
            // false with value false, and callers then print their usage.
            string word = argument.ToLowerInvariant();
            if (word == "on" || word == "true" || word == "1" || word == "enable") { value = true; return true; }
            if (word == "off" || word == "false" || word == "0" || word == "disable") { value = false; return true; }
            value = false;
            return false;
        }

        /// <summary>
        /// <c>disguise setFakePosition ...</c>: pin the position every other game shows on its map to a
        /// point we do not stand on, or remove it. The own player never leaves the spot it is standing on.
        /// </summary>
        private static void SetFakePosition(Terminal ctx, string[] words)
        {
            // The off words are checked first, so "off" is not read as a coordinate;
            // PublishFakePosition then pushes the removal to the ZDO as well.
            if (words.Length >= 3 && IsOffArgument(words[2]))
            {
                FakePosition.Clear();
                PublishFakePosition(ctx);
                Say(ctx, "[Disguise] Fake map position removed: the other maps show your real position again.");
                return;
            }

            Vector3 fake;
            // Four or more words means x and z; a fifth word is ignored.
            if (words.Length >= 4)
            {
                // disguise setFakePosition <x> <z>: the point is given with the columns the maps use,
                // the height stays ours - the clients ignore Y anyway.
                if (!TryParseCoordinate(words[2], out float x) || !TryParseCoordinate(words[3], out float z))
                {
                    PrintFakePositionUsage(ctx);
                    return;
                }

                // Y comes from CurrentHeight: the local player's height, or 0 without a player.
                fake = new Vector3(x, CurrentHeight(), z);
            }
            else if (words.Length == 2)
            {
                // With no argument the current position is recorded, which needs a local player to
                // read from.
                if (Player.m_localPlayer == null)
                {
                    Say(ctx, "[Disguise] No local player (main menu): nothing to record, use \"disguise setFakePosition <x> <z>\" instead.");
                    return;
                }

                fake = Player.m_localPlayer.transform.position;
            }
            else
            {
                // Exactly three words, for example "setFakePosition 100" with z missing, land here
                // and only print the usage.
                PrintFakePositionUsage(ctx);
                return;
            }

            // Set runs before Publish so the ZDO receives the new point; without a player the
            // point is stored by FakePosition.Set, and the note says it will be published on
            // spawn.
            FakePosition.Set(fake);
            PublishFakePosition(ctx);
            Say(ctx,
                $"[Disguise] Fake map position: ({fake.x:0.0}, {fake.z:0.0}) - the other maps show you there " +
                "while you keep moving normally (needs this DLL on the dedicated server).");
            Say(ctx,
                "Your character and your own screen never move: only the position the others see on their map does.");
        }

        /// <summary>What <c>disguise setFakePosition</c> takes when no point could be worked out.</summary>
        private static void PrintFakePositionUsage(Terminal ctx)
        {
            Say(ctx, "Usage: disguise setFakePosition          record where you stand and show it to the others");
            Say(ctx, "       disguise setFakePosition <x> <z>  use that point of the map plane (X and Z)");
            Say(ctx, "       disguise setFakePosition off      show your real position again");
        }

        /// <summary>The words that switch the fake map position off.</summary>
        private static bool IsOffArgument(string value)
        {
            // Unlike TryParseOnOff, "0" and "false" are not off words here; a leading "0" is read
            // as an x coordinate instead.
            string word = value.ToLowerInvariant();
            return word == "off" || word == "clear" || word == "none" || word == "disable";
        }

        /// <summary>
        /// A coordinate of the console: the invariant reading the config files use, with the current
        /// culture as a fallback.
        /// </summary>
        internal static bool TryParseCoordinate(string text, out float value)
        {
            // Invariant first, so "1.5" parses on every machine; the current-culture attempt then
            // accepts "1,5" where the comma is the decimal separator. Under the invariant culture
            // "1,5" fails, since NumberStyles.Float allows no thousands separators.
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
            return float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// A costume level of the console: a whole number from 1 to 9 ("disguise level" and "disguise
        /// set"), a value given outside the range clamped into it.
        /// </summary>
        private static bool TryParseLevel(string text, out int level)
        {
            // Invariant integer parsing rejects "2.5" and "two". Any integer is then clamped into
            // LevelMin..LevelMax, so success does not mean the typed value was kept.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out level)) return false;
            level = Mathf.Clamp(level, DisguiseConfig.LevelMin, DisguiseConfig.LevelMax);
            return true;
        }

        /// <summary>The message a malformed level earns: the one range the mod accepts.</summary>
        private static string NotALevel(string text)
        {
            // The range in this text is fixed wording, not built from LevelMin and LevelMax.
            return $"[Disguise] \"{text}\" is not a level: a whole number from 1 to 9.";
        }

        private static float CurrentHeight()
        {
            // Returns 0 when there is no local player, so a point given as x and z still gets a
            // height.
            return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position.y : 0f;
        }

        /// <summary>
        /// Pushes the fake position (or its removal) onto the local player's ZDO.
        /// </summary>
        private static void PublishFakePosition(Terminal ctx)
        {
            ZDO zdo = GameAccess.GetLocalPlayerZDO();
            // Without a valid ZDO nothing is sent here; the note tells the user it is published
            // when the player spawns.
            if (zdo == null || !zdo.IsValid())
            {
                Say(ctx, "Note: no local player right now, it is published when you spawn.");
                return;
            }

            FakePosition.Publish(zdo);
        }

        /// <summary>Console command: status summary (configuration and ZDO state).</summary>
        private static void PrintStatus(Terminal ctx)
        {
            // The ZDO may be null; it is only dereferenced inside the guarded block further down.
            ZDO zdo = GameAccess.GetLocalPlayerZDO();
            // A missing ZNet instance, as in the main menu, is reported as "(client)".
            bool isServer = ZNet.instance != null && ZNet.instance.IsServer();
            Say(ctx,
                $"[Disguise] v0.1.0 - {(DisguiseConfig.ConfigEnabled.Value ? "enabled" : "disabled")}" +
                (isServer ? " (this process is a server)" : " (client)"));
            Say(ctx,
                $"  Configured prefab: \"{DisguiseConfig.ConfigCreature.Value}\" -> {PrefabResolver.PrefabName(PrefabResolver.CreaturePrefabHash)}" +
                (PrefabResolver.CreaturePrefabHash == 0 ? "  (NOT FOUND)" : ""));
            Say(ctx, $"  Save protection: {(DisguiseConfig.ConfigProtectSave.Value ? "yes" : "no")}");
            Say(ctx,
                $"  Own view on your screen: {(DisguiseConfig.ConfigSeeYourDisguise.Value ? "on" : "off")} (disguise view)");
            Say(ctx,
                $"  Item sparkle on your screen: {(DisguiseConfig.ConfigHideItemSparkle.Value ? "hidden" : "shown")} (HideItemSparkle, 4 - Own view)");
            Say(ctx,
                $"  Armor of the costume: {(DisguiseConfig.ConfigShowArmor.Value ? "shown" : "hidden")} (disguise armor, 3 - Display)");
            // Same reconciliation and precedence as the bare "disguise weapons" report, except
            // that a fixed weapon reads "fixed, <name>" here.
            DisguiseConfig.ReconcileWhoseWeapons();
            string weapons;
            if (!DisguiseConfig.ConfigShowWeapons.Value) weapons = "hidden";
            else if (DisguiseConfig.PlayerWeapons()) weapons = "yours";
            else
            {
                string fixedWeapon = DisguiseConfig.FixedWeapon();
                weapons = fixedWeapon != null ? $"fixed, {fixedWeapon}" : "its own";
            }
            Say(ctx,
                $"  Weapons of the costume: {weapons} (disguise weapons, 3 - Display)");
            Say(ctx,
                $"  On the player list of the others: {(DisguiseConfig.ConfigHideFromPlayerList.Value ? "hidden" : "shown")} (disguise offlist, 2 - Multiplayer)");
            Say(ctx,
                $"  Info logs: {(DisguiseConfig.ConfigLogs.Value ? "on" : "off")} (disguise logs)" +
                (DisguiseConfig.ConfigLogs.Value ? "" : " - warnings and errors are still written"));
            Say(ctx,
                $"  Flight: {(FlightControl.IsFlying ? $"on, +{FlightControl.Height:0.0} m" : "off")} (disguise fly, keys in [5 - Flight])");
            Say(ctx,
                $"  Pose: offset ({PoseControl.Offset.x:0.0}, {PoseControl.Offset.y:0.0}, {PoseControl.Offset.z:0.0}), " +
                $"rotation ({PoseControl.Euler.x:0.0}, {PoseControl.Euler.y:0.0}, {PoseControl.Euler.z:0.0}) " +
                "(disguise offset, disguise rotation)");
            {
                // Current is nullable: no value means no fake point is set.
                Vector3? fake = FakePosition.Current;
                Say(ctx,
                    fake.HasValue
                        ? $"  Fake map position: ({fake.Value.x:0.0}, {fake.Value.z:0.0}) - the other maps show you there"
                        : "  Fake map position: off (the other maps show your real position)");
            }

            if (zdo != null && zdo.IsValid())
            {
                // The state compares the ZDO's prefab hash with DesiredPrefabHash; any difference
                // reads as PENDING, whatever its cause.
                int desired = PrefabResolver.DesiredPrefabHash();
                Say(ctx,
                    $"  Player ZDO {zdo.m_uid}: current prefab = {PrefabResolver.PrefabName(zdo.GetPrefab())}, desired = {PrefabResolver.PrefabName(desired)}, marker = {(DisguiseApplier.HasMarker(zdo) ? "yes" : "no")}");
                Say(ctx,
                    zdo.GetPrefab() == desired
                        ? "  State: OK, your disguise is applied."
                        : $"  State: PENDING (automatic re-application in {Mathf.Max(0.25f, DisguiseConfig.ConfigReassert.Value):0.0} s)");
            }
            else
            {
                Say(ctx, "  No local player right now.");
            }

            Say(ctx, "  Install this DLL on the dedicated server AND on your PC, never on other players.");
        }

        /// <summary>
        /// <c>disguise favorite [name]</c>: add/remove a prefab from <see cref="PrefabFavorites"/>;
        /// without argument, the configured prefab (<c>disguise.Creature</c>).
        /// </summary>
        private static void ToggleFavorite(Terminal ctx, string name)
        {
            // An explicit name wins; otherwise the configured prefab is used, with null treated as
            // empty.
            string target = name.Length > 0 ? name : (DisguiseConfig.ConfigCreature.Value ?? string.Empty);
            if (target.Length == 0)
            {
                Say(ctx, "[Disguise] Nothing to mark: no prefab is configured.");
                return;
            }

            // Toggle returns the new membership, so true means the name was just added.
            bool now = PrefabFavorites.Toggle(target);
            Say(ctx,
                now
                    ? $"[Disguise] \"{target}\" added to favorites."
                    : $"[Disguise] \"{target}\" taken off the favorites.");
        }

        private static string RestOf(string[] words, int from)
        {
            // Returns an empty string when nothing follows index from; words disguise, favorite,
            // Troll, Boss with from = 2 give "Troll Boss".
            return words.Length <= from ? string.Empty : string.Join(" ", words, from, words.Length - from);
        }

        /// <summary>Lists every prefab the running game knows (optionally filtered by a case-insensitive substring).</summary>
        private static void ListPrefabs(Terminal ctx, string filter)
        {
            // The catalog is only listed while ZNetScene exists, so the list is refused in the
            // main menu; the refusal goes to the log too.
            if (ZNetScene.instance == null)
            {
                Say(ctx, "[Disguise] ZNetScene unavailable (main menu): the list is available in game.");
                Disguise.LogInfo("ZNetScene unavailable (main menu): the list is available in game.");
                return;
            }

            // The filter may be null for the full list; the second argument is passed as null.
            List<string> names = PrefabCatalog.Names(filter, null);
            string header = $"{names.Count} prefab(s)" + (filter != null ? $" containing \"{filter}\"" : "") + ":";
            Say(ctx, $"[Disguise] {header}");
            Disguise.LogInfo(header);
            // Counts is indexed by PrefabKind value, which is why each index is cast to PrefabKind
            // to get its label.
            int[] counts = PrefabCatalog.Counts(filter);
            string kinds = string.Empty;
            for (int k = 0; k < counts.Length; k++)
            {
                kinds += (k > 0 ? ", " : string.Empty) + PrefabCatalog.Label((PrefabKind)k) + " " + counts[k];
            }

            SayLogged(ctx, "  kinds: " + kinds);
            // Names are printed four per line, the last line holding the remainder: 10 names give
            // lines of 4, 4 and 2.
            for (int i = 0; i < names.Count; i += 4)
            {
                int n = Math.Min(4, names.Count - i);
                SayLogged(ctx, "  " + string.Join(", ", names.GetRange(i, n)));
            }
        }

        /// <summary>A listing line, in the console and in the log both.</summary>
        private static void SayLogged(Terminal ctx, string text)
        {
            // Each listing line goes to the reply target and to the Info log, so it is missing
            // from the log only while Info logs are off.
            Say(ctx, text);
            Disguise.LogInfo(text);
        }

        /// <summary>
        /// One reply line: in the console the command came from, or, without a console, in the mod's
        /// own in-game window (<see cref="GuiStatus"/>). An error in Terminal.AddString is logged as a
        /// warning with the line instead of being thrown.
        /// </summary>
        private static void Say(Terminal ctx, string text)
        {
            // A null context means the call came through Run, so the line goes to the window
            // instead of a console.
            if (ctx == null)
            {
                GuiStatus.Show(text);
                return;
            }

            try
            {
                // Failures are caught per line, so one line that cannot be shown does not stop the
                // rest of a reply.
                ctx.AddString(text);
            }
            catch (Exception e)
            {
                Disguise.LogWarning(text + "  (console display error: " + e.Message + ")");
            }
        }
    }
}
