using System;
using System.Collections.Generic;
using UnityEngine;

namespace Disguise;

/// <summary>
/// Self-view of the disguise. Instantiates the source as a purely visual clone (GhostFactory),
/// drives it from the Player's synced values (GhostAnimation), and hides the player's own
/// rendering while it runs. Reversible: every change lives on the clone or is recorded for
/// restoration, and the ghost is removed when the toggle goes off or the disguise ends.
/// </summary>
internal static class SelfView
{
    /// <summary>
    /// The live clone; null whenever no self-view is shown, which is the value every check below
    /// tests.
    /// </summary>
    private static GameObject s_ghost;
    /// <summary>
    /// Prefab hash the clone was built from; a different source on a later Tick destroys and
    /// rebuilds the clone.
    /// </summary>
    private static int        s_ghostPrefabHash;
    // Component-shape options the clone was built with: a mid-session flip destroys the clone
    // (next Tick rebuilds it) so the reversibility contract holds.
    private static int        s_ghostLevel;
    /// <summary>
    /// The sparkle option and its effective result are kept apart, so flipping the option rebuilds
    /// only when HideSparkle gives a different result for this source.
    /// </summary>
    private static bool       s_ghostHideSparkle;
    private static bool       s_ghostSparkleOption;
    private static int        s_ghostLook;        // GearSkin.Look(source) the clone was built with
    private static int        s_ghostLookOption;  // GearSkin.Options() at build time
    private static string     s_ghostFixedChoice; // GearSkin.FixedChoice at build time
    private static int        s_ghostWeapon;      // GearSkin.LocalWeaponHash(source) at build time

    /// <summary>Non-recursive renderer scan period (~10 Hz).</summary>
    private const float RendererScanPeriod = 0.1f;
    private static float s_nextRendererScan;

    private static readonly List<Renderer> s_renderers = new List<Renderer>();
    private static readonly List<Cloth>    s_cloths    = new List<Cloth>();
    /// <summary>
    /// Only renderers and cloths this class turned off are listed here, and Remove re-enables only
    /// these.
    /// </summary>
    private static readonly List<Renderer> s_hiddenRenderers = new List<Renderer>();
    private static readonly List<Cloth>    s_hiddenCloths    = new List<Cloth>();

    // A failed build is not retried every Tick; the next attempt waits five seconds.
    private static int   s_failedPrefabHash;
    private static float s_nextBuildAttempt;

    /// <summary>Called from the Player.Update postfix.</summary>
    internal static void Tick()
    {
        try
        {
            Player player = Player.m_localPlayer;
            ZDO playerZdo = GameAccess.GetLocalPlayerZDO();

            int sourceHash = 0;
            // sourceHash stays 0 when there is no player, the ZDO is missing or invalid, the
            // toggle is off, or the prefab is the player's own; 0 tears the clone down.
            if (player != null && playerZdo != null && playerZdo.IsValid()
                && DisguiseConfig.ConfigSeeYourDisguise.Value)
            {
                int prefab = playerZdo.GetPrefab();
                if (prefab != 0 && prefab != PrefabResolver.PlayerPrefabHash)
                {
                    sourceHash = prefab;
                }
            }

            if (sourceHash == 0)
            {
                Remove();
                return;
            }

            int level = DisguiseConfig.ConfigCreatureLevel.Value;
            if (s_ghost != null && (s_ghostPrefabHash != sourceHash || s_ghostLevel != level))
            {
                Remove();
            }

            bool hideSparkle = DisguiseConfig.ConfigHideItemSparkle.Value;
            if (s_ghost != null && hideSparkle != s_ghostSparkleOption)
            {
                s_ghostSparkleOption = hideSparkle;
                if (s_ghostHideSparkle != GhostFactory.HideSparkle(sourceHash)) Remove();
            }

            // Gear look: a flip of the option rebuilds the ghost only when the look changes.
            int gearLookOption = GearSkin.Options();
            if (s_ghost != null && gearLookOption != s_ghostLookOption)
            {
                s_ghostLookOption = gearLookOption;
                if (s_ghostLook != GearSkin.Look(sourceHash)) Remove();
            }
            // Gear names: a changed fixed-name choice rebuilds when the weapon changes.
            string fixedChoice = GearSkin.FixedChoice;
            // This compares string instances, not text, so a new but equal string still runs the
            // weapon check and records the new instance.
            if (s_ghost != null && !ReferenceEquals(fixedChoice, s_ghostFixedChoice))
            {
                s_ghostFixedChoice = fixedChoice;
                ZNetScene scene = ZNetScene.instance;
                if (GearSkin.LocalWeaponHash(scene != null ? scene.GetPrefab(sourceHash) : null) != s_ghostWeapon)
                    Remove();
            }

            if (s_ghost == null)
            {
                // A failed build for the same source waits until s_nextBuildAttempt, while a
                // different source is tried at once.
                if (s_failedPrefabHash == sourceHash && Time.unscaledTime < s_nextBuildAttempt)
                {
                    return;
                }

                // The build pose uses the same sum as LateTick, so the first frame is placed like
                // every later one.
                Quaternion playerRotation = player.transform.rotation;
                GameObject ghost = GhostFactory.Create(sourceHash,
                    player.transform.position + RestOffset.ViewOffset(sourceHash, player.transform.position)
                        + PoseControl.ViewOffset + FlightControl.ViewOffset,
                    RestOffset.ViewRotation(sourceHash, player.transform.position, playerRotation)
                        * PoseControl.ViewRotation,
                    GearSkin.Seed(GameAccess.GetLocalPlayerZDO()));
                if (ghost == null)
                {
                    s_failedPrefabHash = sourceHash;
                    s_nextBuildAttempt = Time.unscaledTime + 5f;
                    return;
                }

                s_ghost           = ghost;
                s_ghostPrefabHash = sourceHash;
                s_ghostHideSparkle  = GhostFactory.HideSparkle(sourceHash);
                s_ghostSparkleOption = DisguiseConfig.ConfigHideItemSparkle.Value;
                s_ghostLook = GearSkin.Look(sourceHash);
                s_ghostLookOption = GearSkin.Options();
                s_ghostFixedChoice = GearSkin.FixedChoice;
                ZNetScene buildScene = ZNetScene.instance;
                s_ghostWeapon = GearSkin.LocalWeaponHash(buildScene != null ? buildScene.GetPrefab(sourceHash) : null);
                s_ghostLevel      = level;
                s_failedPrefabHash = 0;
                // Zero makes the next LateTick scan at once instead of up to 0.1 s later.
                s_nextRendererScan = 0f; // hide the player's visuals immediately
                Disguise.LogInfo("Own view: rendering " + PrefabResolver.PrefabName(sourceHash)
                    + " in place of your player.");
            }

            GhostAnimation.Apply(playerZdo);
        }
        catch (Exception ex)
        {
            Disguise.LogError($"Own view: {ex}");
            // Any exception tears the clone down and restores the player's rendering instead of
            // leaving it half hidden.
            Remove();
        }
    }

    /// <summary>
    /// Late (LateUpdate): pins the clone to the player and keeps the player's rendering hidden.
    /// </summary>
    internal static void LateTick()
    {
        try
        {
            if (s_ghost == null) { return; }
            Player player = Player.m_localPlayer;
            if (player == null) { return; }

            s_ghost.transform.SetPositionAndRotation(
                player.transform.position + RestOffset.ViewOffset(s_ghostPrefabHash, player.transform.position) + PoseControl.ViewOffset + FlightControl.ViewOffset,
                RestOffset.ViewRotation(s_ghostPrefabHash, player.transform.position,
                    player.transform.rotation) * PoseControl.ViewRotation);

            // Throttled discovery (see RendererScanPeriod); the clone's own renderers are skipped.
            if (Time.unscaledTime >= s_nextRendererScan)
            {
                s_nextRendererScan = Time.unscaledTime + RendererScanPeriod;
                HideOwnVisuals(player);
            }
        }
        catch (Exception ex)
        {
            Disguise.LogError($"Own view: {ex}");
            Remove();
        }
    }

    /// <summary>
    /// Clearing the backoff here as well lets the next session try a build straight away.
    /// </summary>
    internal static void Shutdown()
    {
        Remove();
        s_failedPrefabHash = 0;
        s_nextBuildAttempt = 0f;
    }

    private static void HideOwnVisuals(Player player)
    {
        var ghost = s_ghost != null ? s_ghost.transform : null;

        s_renderers.Clear();
        player.GetComponentsInChildren(true, s_renderers);
        foreach (Renderer r in s_renderers)
        {
            // Already disabled components are skipped, so Remove never turns on something this
            // class did not turn off.
            if (r == null || !r.enabled || IsInClone(r, ghost)) { continue; }
            // The game may re-enable a listed renderer; the next scan disables it again without
            // adding a second entry.
            if (!s_hiddenRenderers.Contains(r)) { s_hiddenRenderers.Add(r); }
            r.enabled = false;
        }

        s_cloths.Clear();
        player.GetComponentsInChildren(true, s_cloths);
        foreach (Cloth c in s_cloths)
        {
            if (c == null || !c.enabled || IsInClone(c, ghost)) { continue; }
            if (!s_hiddenCloths.Contains(c)) { s_hiddenCloths.Add(c); }
            c.enabled = false;
        }
    }

    private static bool IsInClone(Component component, Transform ghost)
    {
        // IsChildOf is also true for the ghost's own transform; with no ghost nothing counts as
        // clone.
        return ghost != null && component.transform.IsChildOf(ghost);
    }

    private static void Remove()
    {
        foreach (Renderer r in s_hiddenRenderers)
        {
            // Destroyed renderers compare equal to null in Unity and are skipped.
            if (r != null) { r.enabled = true; }
        }
        s_hiddenRenderers.Clear();
        s_renderers.Clear();

        foreach (Cloth c in s_hiddenCloths)
        {
            if (c != null) { c.enabled = true; }
        }
        s_hiddenCloths.Clear();
        s_cloths.Clear();

        // Destroy takes effect at the end of the frame, but the reference is dropped now so the
        // next Tick can build anew.
        if (s_ghost != null) { UnityEngine.Object.Destroy(s_ghost); }
        s_ghost           = null;
        s_ghostPrefabHash = 0;
        s_ghostHideSparkle   = false;
        s_ghostSparkleOption = false;
        s_ghostLook          = 0;
        s_ghostLookOption    = 0;
        s_ghostLevel         = 0;
        s_nextRendererScan   = 0f;
        GhostAnimation.Reset();
    }
}
