/*
 * Lets the local player raise and lower a flight height with key chords or the scroll wheel, and
 * shares that height through the player's ZDO. Tick reads input each frame, keeps the height
 * between 0 and 100 m, and calls Publish, which writes it at most every 0.1 s as an integer in
 * hundredths of a metre. On the server, BeginSend must run before positions are sent and EndSend
 * after. In between, RaiseSentPosition lifts each non-player ZDO by the height stored on it.
 * SuspendZoom and ResumeZoom record whether the scroll wheel belongs to flight.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Disguise
{
    /// <summary>
    /// A player's local flight controls while disguised.
    ///
    /// The height is published on the local player's ZDO in hundredths of a metre; on the server,
    /// <see cref="RaiseSentPosition"/> raises the sent position of a creature whose ZDO carries it.
    /// </summary>
    internal static class FlightControl
    {
        /// <summary>Starting height above the player - close enough that you are still right here.</summary>
        private const float StartHeight = 2f;

        /// <summary>The ceiling for the height.</summary>
        private const float MaxHeight = 100f;

        /// <summary>Publishes go out at most this often.</summary>
        private const float PublishInterval = 0.1f;

        /// <summary>
        /// Only Enable sets this and only Disable clears it; Tick changes the height only while it
        /// is set.
        /// </summary>
        private static bool s_flying;

        /// <summary>Metres gained above the player.</summary>
        private static float s_height;

        /// <summary>
        /// Unscaled time before which Publish does nothing; Enable and Disable reset it to 0 so the
        /// change goes out on the next Tick.
        /// </summary>
        private static float s_nextPublishTime;

        /// <summary>Whether the server's position send is in progress.</summary>
        private static bool s_sending;

        /// <summary>
        /// A snapshot taken by SuspendZoom, not a live value; it keeps that value until ResumeZoom
        /// clears it.
        /// </summary>
        private static bool s_zoomSuspended;

        internal static bool IsFlying
        {
            get { return s_flying; }
        }

        internal static float Height
        {
            get { return s_height; }
        }

        /// <summary>
        /// The camera offset that matches the current height.
        /// </summary>
        internal static Vector3 ViewOffset
        {
            get { return Vector3.up * s_height; }
        }

        /// <summary>
        /// Whether the scroll wheel currently drives the flight height.
        /// </summary>
        internal static bool ScrollTakesOver
        {
            // A scroll step of 0 would leave the height unchanged, so in that case the wheel is
            // not claimed.
            get { return s_flying && DisguiseConfig.ConfigFlyScrollWheel.Value && DisguiseConfig.ConfigFlyScrollStep.Value != 0f; }
        }

        internal static void Tick()
        {
            try
            {
                if (Player.m_localPlayer == null)
                {
                    return;
                }

                // Both chords are checked in the same frame; if both fire, Disable runs last and
                // flight ends up off.
                if (ChordPressed(DisguiseConfig.ConfigFlyEnableKey))
                {
                    Enable();
                }

                if (ChordPressed(DisguiseConfig.ConfigFlyDisableKey))
                {
                    Disable();
                }

                if (s_flying)
                {
                    // Speed in metres per second, floored at 0.1, times the frame time gives this
                    // frame's change: at speed 5 and 0.02 s per frame the height moves 0.1 m.
                    float step = Mathf.Max(PublishInterval, DisguiseConfig.ConfigFlySpeed.Value) * Time.deltaTime;

                    // Held rather than pressed: the height changes continuously.
                    if (ChordHeld(DisguiseConfig.ConfigFlyUpKey))
                    {
                        s_height = Clamp(s_height + step);
                    }

                    if (ChordHeld(DisguiseConfig.ConfigFlyDownKey))
                    {
                        s_height = Clamp(s_height - step);
                    }

                    if (ScrollTakesOver)
                    {
                        float scroll = Input.mouseScrollDelta.y;
                        if (scroll != 0f)
                        {
                            // Each scroll notch adds the configured step, up or down by the sign
                            // of the scroll, and the clamp keeps the result within 0 to 100 m.
                            s_height = Clamp(s_height + scroll * DisguiseConfig.ConfigFlyScrollStep.Value);
                        }
                    }
                }

                // Runs even when not flying, so the 0 set by Disable still reaches the ZDO.
                Publish();
            }
            catch (System.Exception exception)
            {
                Disguise.LogError($"Flight: {exception}");
            }
        }

        internal static void Enable()
        {
            if (s_flying)
            {
                return;
            }

            s_flying = true;
            s_height = StartHeight;
            s_nextPublishTime = 0f;
            Disguise.LogInfo($"Flight: on, +{StartHeight:0.0} m above you - your player stays on the ground.");
        }

        internal static void Disable()
        {
            // Returns early when already grounded, so the log line is not written again.
            if (!s_flying && s_height <= 0f)
            {
                return;
            }

            s_flying = false;
            s_height = 0f;
            s_nextPublishTime = 0f;
            Disguise.LogInfo("Flight: off, the creature is back on the ground.");
        }

        /// <summary>
        /// Whether the chord's main key and all its modifiers are held.
        /// </summary>
        internal static bool ChordHeld(ConfigEntry<KeyboardShortcut> setting)
        {
            KeyboardShortcut shortcut = setting.Value;
            KeyCode main = shortcut.MainKey;
            if (main == KeyCode.None || !Input.GetKey(main))
            {
                return false;
            }

            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (modifier != KeyCode.None && !Input.GetKey(modifier))
                {
                    return false;
                }
            }

            return true;
        }

        internal static bool ChordPressed(ConfigEntry<KeyboardShortcut> setting)
        {
            KeyboardShortcut shortcut = setting.Value;
            KeyCode main = shortcut.MainKey;
            // The main key must be held, and the chord fires only in the frame when the main key
            // or one of the held modifiers goes down. Pressing a modifier last also counts, and
            // holding the whole chord fires only once.
            if (main == KeyCode.None || !Input.GetKey(main))
            {
                return false;
            }

            bool pressedThisFrame = Input.GetKeyDown(main);
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (modifier == KeyCode.None)
                {
                    continue;
                }

                if (!Input.GetKey(modifier))
                {
                    return false;
                }

                if (Input.GetKeyDown(modifier))
                {
                    pressedThisFrame = true;
                }
            }

            return pressedThisFrame;
        }

        private static float Clamp(float height)
        {
            return Mathf.Clamp(height, 0f, MaxHeight);
        }

        private static void Publish()
        {
            // Unscaled time keeps the 0.1 s interval independent of the game's time scale.
            if (Time.unscaledTime < s_nextPublishTime)
            {
                return;
            }

            s_nextPublishTime = Time.unscaledTime + PublishInterval;

            ZDO zdo = GameAccess.GetLocalPlayerZDO();
            if (zdo == null || !zdo.IsValid())
            {
                return;
            }

            // Multiplying by MaxHeight, which is 100, stores hundredths of a metre: 2 m becomes
            // 200, and 12.347 m rounds to 1235.
            int wanted = Mathf.RoundToInt(s_height * MaxHeight);
            // Skipping an equal value avoids a ZDO write when nothing changed.
            if (zdo.GetInt(Disguise.FlyKey, 0) == wanted)
            {
                return;
            }

            zdo.Set(Disguise.FlyKey, wanted);
        }

        /// <summary>Brackets the server's position send.</summary>
        internal static void BeginSend()
        {
            // Stays false on clients, so RaiseSentPosition does nothing there.
            s_sending = ZNet.instance != null && ZNet.instance.IsServer();
        }

        internal static void EndSend()
        {
            s_sending = false;
        }

        /// <summary>
        /// Raises the outgoing position of a non-player ZDO by its published flight height.
        /// </summary>
        internal static void RaiseSentPosition(ZDO zdo, ref Vector3 position)
        {
            if (!s_sending)
            {
                return;
            }

            try
            {
                // The player's own ZDO is never raised; only another ZDO that carries a height is
                // moved.
                if (zdo.GetPrefab() == PrefabResolver.PlayerPrefabHash)
                {
                    return;
                }

                int height = zdo.GetInt(Disguise.FlyKey, 0);
                if (height <= 0)
                {
                    return;
                }

                // Dividing by 100 turns hundredths back into metres, so a stored 200 lifts the
                // position by 2 m. Only the position passed by reference changes, not the ZDO.
                position.y += height / MaxHeight;
            }
            catch (System.Exception exception)
            {
                // On failure the position keeps its value and the error is logged.
                Disguise.LogError($"Flight raise (outgoing position): {exception}");
            }
        }

        internal static bool ZoomSuspended
        {
            get { return s_zoomSuspended; }
        }

        internal static void SuspendZoom()
        {
            s_zoomSuspended = ScrollTakesOver;
        }

        internal static void ResumeZoom()
        {
            s_zoomSuspended = false;
        }
    }
}
