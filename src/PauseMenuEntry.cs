using UnityEngine;
using UnityEngine.UI;

namespace Disguise;

/// <summary>
/// A "Disguise" entry in the game's pause menu. It is a copy of the
/// menu's "Settings" button, placed right after it, so it takes that
/// button's look. Clicking it hides the menu and toggles the Disguise
/// window.
/// </summary>
internal static class PauseMenuEntry
{
    private const string EntryLabel = "Disguise";
    private const string EntryName = "DisguiseEntry";
    private static Button s_button;
    private static Menu s_menu;
    private static Selectable s_belowSettings;
    /// <summary>
    /// Once set, later failures log nothing. Nothing here clears it, so only the first failure ever
    /// reaches the log.
    /// </summary>
    private static bool s_failed;

    internal static void Add(Menu menu)
    {
        try
        {
            // Stored before the config check so OnSettingChanged can re-run Add on this menu, and
            // Forget can still find the Settings button after the option is turned off.
            s_menu = menu;
            if (!DisguiseConfig.ConfigShowMenuEntry.Value)
            {
                Forget("ShowMenuEntry is off");
                return;
            }
            // Add can run again for the same menu, so a button is only built when none is held.
            if (s_button == null)
                s_button = Build(menu);
            if (s_button != null)
                WireNavigation();
        }
        catch (System.Exception ex)
        {
            if (!s_failed)
            {
                s_failed = true;
                Disguise.LogError($"Pause menu entry: {ex}");
            }
        }
    }

    internal static void OnSettingChanged()
    {
        Menu menu = s_menu;
        if (menu != null)
            Add(menu);
    }

    /// <summary>
    /// Links the entry into keyboard navigation between the settings
    /// button and whatever came below it, unless that is already done.
    /// </summary>
    internal static void WireNavigation()
    {
        Button button = s_button;
        if (button == null)
            return;
        Button settings = GameAccess.GetMenuSettingsButton(s_menu);
        // Stops the entry being wired twice. A second pass would record the entry itself as the
        // button below Settings, and its down link would then point back to itself.
        if (settings == null || settings.navigation.selectOnDown == button)
            return;
        // Kept so Forget can give the Settings button back its old down link.
        s_belowSettings = settings.navigation.selectOnDown;
        Navigation navigation = button.navigation;
        // Explicit mode makes Unity follow these links instead of picking neighbours
        // automatically.
        navigation.mode = Navigation.Mode.Explicit;
        navigation.selectOnUp = settings;
        navigation.selectOnDown = s_belowSettings;
        button.navigation = navigation;
        Navigation back = settings.navigation;
        back.selectOnDown = button;
        settings.navigation = back;
    }

    private static void OnClicked()
    {
        GameAccess.HideMenu(s_menu);
        DisguiseGui.Toggle();
    }

    private static Button Build(Menu menu)
    {
        Button settings = GameAccess.GetMenuSettingsButton(menu);
        Transform parent = settings != null ? settings.transform.parent : null;
        if (settings == null || parent == null)
            return Fail("Menu carries no Settings button to take the shape of.");

        GameObject entry = Object.Instantiate(settings.gameObject, parent);
        entry.name = EntryName;
        entry.SetActive(true);

        Button button = entry.GetComponent<Button>();
        if (button == null)
        {
            Object.Destroy(entry);
            return Fail("The button taken as a shape carries no Button.");
        }
        // Instantiate copies the settings button's click wiring with it,
        // which would open the settings panel as well as the window.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(OnClicked);
        button.interactable = true;

        SetLabel(entry);
        // One past Settings puts the entry directly below it in the layout.
        entry.transform.SetSiblingIndex(settings.transform.GetSiblingIndex() + 1);
        Disguise.LogInfo("Pause menu: entry added (Disguise).");
        return button;
    }

    private static void Forget(string why)
    {
        Button button = s_button;
        // Cleared first so the next Add builds a fresh button, even if a later step here throws.
        s_button = null;
        if (button == null)
            return;
        Button settings = GameAccess.GetMenuSettingsButton(s_menu);
        // The link is only restored while Settings still points at this entry. A link changed
        // since then is left as it is.
        if (settings != null && settings.navigation.selectOnDown == button)
        {
            Navigation back = settings.navigation;
            back.selectOnDown = s_belowSettings;
            settings.navigation = back;
        }
        Navigation navigation = button.navigation;
        navigation.selectOnUp = null;
        navigation.selectOnDown = null;
        button.navigation = navigation;
        Disguise.LogInfo($"Pause menu: entry removed ({why}).");
        Object.Destroy(button.gameObject);
        s_belowSettings = null;
    }

    internal static void Cleanup()
    {
        try
        {
            Forget("plugin unloaded");
        }
        catch (System.Exception ex)
        {
            Disguise.LogError($"Pause menu cleanup: {ex}");
        }
    }

    /// <summary>
    /// Sets the entry's label on whichever text component the copied
    /// button carries.
    /// </summary>
    private static void SetLabel(GameObject entry)
    {
        // Both text kinds are set because the copied button may carry either one.
        GuiText.Set(entry.GetComponentInChildren<TMPro.TMP_Text>(true), EntryLabel);
        GuiText.Set(entry.GetComponentInChildren<Text>(true), EntryLabel);
    }

    private static Button Fail(string reason)
    {
        if (!s_failed)
        {
            s_failed = true;
            Disguise.LogWarning($"Pause menu: no Disguise entry - {reason}");
        }
        return null;
    }
}
