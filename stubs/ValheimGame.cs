// Stand-in for Valheim's game shell: Game (the player spawn and the world file), the console
// (Terminal with its commands and Tab completion), the pause menu, the camera and its input, and
// the terrain (ZoneSystem, Heightmap, HeightmapBuilder, WorldGenerator).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    public GameObject m_playerPrefab;
    /// <summary>The world file, in the working folder.</summary>
    public string m_worldPath = Path.Combine(Directory.GetCurrentDirectory(), "world.db");

    private void Awake()
    {
        instance = this;
        new Terminal.ConsoleCommand("save", "force saving of world", _ => SaveWorld());
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>The player spawns into the body the world kept for that player, or a new one.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint, long playerID)
    {
        ZDO body = ZDOMan.instance.Objects.FirstOrDefault(z => z.GetLong(ZDOVars.s_playerID) == playerID);
        ZNetView.m_useInitZDO = body != null;
        ZNetView.m_initZDO = body;
        GameObject go = Instantiate(m_playerPrefab, body != null ? body.GetPosition() : spawnPoint, Quaternion.identity);
        ZNetView.m_useInitZDO = false;
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        player.OnSpawned(false);
        return player;
    }

    public void SaveWorld() => ZDOMan.instance.SaveWorld(m_worldPath);

    public void LoadWorld()
    {
        if (File.Exists(m_worldPath))
            ZDOMan.instance.LoadWorld(m_worldPath);
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_optionsFetcher;
        private readonly bool m_alwaysRefreshTabOptions;
        private List<string> m_tabOptions;

        /// <summary>
        /// The description and isCheat arguments are dropped here, so no command has help text or a
        /// cheat check; Valheim's ConsoleCommand keeps both and refuses a cheat command while
        /// cheats are off.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false)
        {
            m_action = action;
            m_optionsFetcher = optionsFetcher;
            m_alwaysRefreshTabOptions = alwaysRefreshTabOptions;
            commands[command] = this;
        }

        public List<string> GetTabOptions()
        {
            if (m_optionsFetcher != null && (m_tabOptions == null || m_alwaysRefreshTabOptions))
                m_tabOptions = m_optionsFetcher();
            return m_tabOptions ?? new List<string>();
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(' ');
        }

        public string[] Args { get; }
        public Terminal Context { get; }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public readonly List<string> m_chatBuffer = new List<string>();

    public void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>Runs a typed line: the command named by its first word.</summary>
    public void TryRunCommand(string text)
    {
        text = text.Trim();
        if (text.Length == 0)
            return;
        AddString(text);
        string name = text.Split(' ')[0];
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            AddString("Unknown command: " + name);
            return;
        }
        command.RunAction(new ConsoleEventArgs(text, this));
    }

    /// <summary>Tab: the command names, or the options of the command typed, that start with the last word.</summary>
    public List<string> TabOptions(string text)
    {
        int space = text.IndexOf(' ');
        IEnumerable<string> options;
        string word;
        if (space < 0)
        {
            options = commands.Keys;
            word = text;
        }
        else
        {
            options = commands.TryGetValue(text.Substring(0, space), out ConsoleCommand command) ? command.GetTabOptions() : new List<string>();
            word = text.Substring(text.LastIndexOf(' ') + 1);
        }
        return options.Where(o => o.StartsWith(word, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance { get; private set; }

    public GameObject m_root;
    private Button m_settingsButton;

    private void Awake()
    {
        instance = this;
        BuildMenu();
    }

    /// <summary>
    /// The hidden root with its column of lines, each a Button with a child Text; Settings is
    /// m_settingsButton, and keyboard navigation runs down the column.
    /// </summary>
    private void BuildMenu()
    {
        m_root = new GameObject("Menu", typeof(RectTransform), typeof(VerticalLayoutGroup));
        m_root.transform.SetParent(transform, false);
        m_root.transform.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        m_root.SetActive(false);
        Button above = null;
        foreach (string line in new[] { "Continue", "Settings", "Logout" })
        {
            var button = new GameObject(line, typeof(RectTransform), typeof(Image), typeof(Button));
            button.transform.SetParent(m_root.transform, false);
            var label = new GameObject("Text", typeof(RectTransform), typeof(Text));
            label.transform.SetParent(button.transform, false);
            label.GetComponent<Text>().text = line;
            Button made = button.GetComponent<Button>();
            made.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = above };
            if (above != null)
                above.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = above.navigation.selectOnUp, selectOnDown = made };
            if (line == "Continue")
                made.onClick.AddListener(Hide);
            if (line == "Settings")
                m_settingsButton = made;
            above = made;
        }
    }

    public bool IsVisible() => m_root != null && m_root.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        m_root?.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_root?.SetActive(false);
    }

    /// <summary>Escape shows or hides the menu.</summary>
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (IsVisible())
                Hide();
            else
                Show();
        }
        if (IsVisible())
            UpdateNavigation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateNavigation()
    {
    }
}

public class ZInput
{
    private static Vector3 s_lastMouse;

    /// <summary>How far the mouse moved since the last call.</summary>
    public static Vector2 GetMouseDelta()
    {
        Vector2 delta = Input.mousePosition - s_lastMouse;
        s_lastMouse = Input.mousePosition;
        return delta;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public class GameCamera : MonoBehaviour
{
    public float m_distance = 4f;
    public float m_zoomSens = 1f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;

    private void LateUpdate()
    {
        UpdateCamera(Time.unscaledDeltaTime);
    }

    /// <summary>Zooms by the scroll wheel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        // Only the zoom distance changes here; Valheim's GameCamera.UpdateCamera also places and
        // aims the camera around the local player every frame.
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;

    public static ZoneSystem instance { get; private set; }

    public GameObject m_zonePrefab;

    private void Awake()
    {
        instance = this;
    }

    public static Vector2Int GetZone(Vector3 point)
        => new Vector2Int(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
}

/// <summary>The terrain of a zone: the world's gentle slope, rising along X, over the zone's square.</summary>
public class Heightmap : MonoBehaviour, Physics.IHeightSurface
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 1f;
    /// <summary>Metres the ground rises per metre along X.</summary>
    public float m_slope = 0.1f;
    public bool m_isDistantLod;

    public bool IsDistantLod => m_isDistantLod;

    private void Awake()
    {
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap.GetWorldHeight(worldPos, out height))
                return true;
        height = 0f;
        return false;
    }

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        Vector3 local = worldPos - transform.position;
        float half = m_width * m_scale / 2f;
        height = 0f;
        if (Mathf.Abs(local.x) > half || Mathf.Abs(local.z) > half)
            return false;
        // The height is the slope times the world X coordinate, so it ignores this heightmap's own
        // grid, width and scale beyond the bounds test above; in Valheim the height is sampled
        // from the heightmap's data, which the world generator builds.
        height = worldPos.x * m_slope;
        return true;
    }

    bool Physics.IHeightSurface.TryGetSurfaceHeight(Vector3 point, out float height) => GetWorldHeight(point, out height);
}

public class WorldGenerator
{
    public static WorldGenerator instance { get; set; }
}

public class HeightmapBuilder
{
    public static HeightmapBuilder instance { get; set; }

    /// <summary>The terrain is the world's slope, known everywhere: every zone is ready to build.</summary>
    public bool IsTerrainReady(Vector3 position, int width, float scale, bool isDistantLod, WorldGenerator worldGen) => true;
}
