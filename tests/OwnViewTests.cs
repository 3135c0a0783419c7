/*
 * Tests the local view of the disguise, where a copy of the chosen creature appears at our
 * position while our own renderers and cloth are switched off. The copy is named after its prefab
 * with " (Disguise copy)" added. Each test types console commands through World.Run, advances time
 * with PlayerLoop, and then checks several things: the copy's children and components, our
 * renderers, the animator triggers on both models, the sent RPCs, and the footstep sounds. The
 * constructor resets the shared world before each test, so no test relies on what an earlier one
 * left.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Disguise.Tests
{
    /// <summary>The own view: the copy, its looks, its animations and the footsteps, as Update and the patches drive them.</summary>
    public class OwnViewTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. The two
        /// settings are set here because World.Start's defaults do not touch them.
        /// </summary>
        public OwnViewTests()
        {
            World.Start();
            DisguiseConfig.ConfigSeeYourDisguise.Value = true;
            DisguiseConfig.ConfigHideItemSparkle.Value = false;
        }

        /// <summary>
        /// Finds the copy by its full object name, so it returns null once the copy is destroyed.
        /// The tests use that null to show a copy was removed.
        /// </summary>
        private static GameObject Copy(string prefab) => GameObject.Find(prefab + " (Disguise copy)");

        /// <summary>
        /// The path makes Transform.Find look for the slot as a direct child of the copy's root and
        /// the item directly under that slot. An item placed deeper, or under another slot, counts
        /// as not held.
        /// </summary>
        private static bool Holds(GameObject copy, string slot, string item) => copy.transform.Find(slot + "/" + item) != null;

        /// <summary>
        /// W is released only after Run, so the whole span counts as walking for the movement and
        /// footstep checks.
        /// </summary>
        private static void Walk(float seconds)
        {
            Input.Press(KeyCode.W);
            PlayerLoop.Run(seconds);
            Input.Release(KeyCode.W);
        }

        [Fact]
        public void TheCopyStandsInOurPlaceWhileOursIsHidden()
        {
            Player you = Player.m_localPlayer;
            World.Run("disguise view on");
            // A second of walking gives the copy frames to follow us, and the next check expects
            // exactly our position.
            Walk(1f);
            GameObject copy = Copy("Greydwarf");
            Assert.Equal(you.transform.position, copy.transform.position);
            // Only transforms, animators, renderers and GhostNetView may stay on the copy. Any
            // collider, rigidbody or other behaviour left on it fails here.
            Assert.All(copy.GetComponentsInChildren<Component>(true), c => Assert.True(c is Transform || c is Animator || c is Renderer || c is GhostNetView));
            // Each enabled renderer is listed with its parent's name, so a failure shows which
            // part of our model stayed visible.
            Assert.Empty(you.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).Select(r => r.name + "/" + r.transform.parent?.name));
            Assert.False(you.GetComponentInChildren<Cloth>(true).enabled);

            // A new creature replaces the copy rather than reusing it, so the Greydwarf copy must
            // be gone and a Boar copy present.
            World.Run("disguise set Boar");
            Assert.Null(Copy("Greydwarf"));
            Assert.NotNull(Copy("Boar"));
            // Turning the view off destroys the copy and switches every one of our renderers and
            // the cloth back on.
            World.Run("disguise view off");
            Assert.Null(Copy("Boar"));
            Assert.All(you.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
            Assert.True(you.GetComponentInChildren<Cloth>(true).enabled);
        }

        [Fact]
        public void TheCopyWearsTheLevelAndTheGearOfTheCostume()
        {
            // The trailing number is the level: level 3 activates the Level3 child and leaves
            // Level2 inactive.
            World.Run("disguise set Goblin 3");
            GameObject copy = Copy("Goblin");
            Assert.True(copy.transform.Find("Level3").gameObject.activeSelf);
            Assert.False(copy.transform.Find("Level2").gameObject.activeSelf);
            Assert.True(Holds(copy, "Helmet", "GoblinHelmet"));
            World.Run("disguise armor off");
            World.Run("disguise weapons player");
            // The copy is looked up again because the two commands above may have rebuilt it.
            copy = Copy("Goblin");
            Assert.False(Holds(copy, "Helmet", "GoblinHelmet"));
            // "player" weapons put our own AxeStone in the copy's right hand.
            Assert.True(Holds(copy, "RightHand", "AxeStone"));
            World.Run("disguise weapons GoblinClub");
            Assert.True(Holds(Copy("Goblin"), "RightHand", "GoblinClub"));
        }

        [Fact]
        public void HideItemSparkleSwitchesTheCopysParticleRenderer()
        {
            World.Run("disguise set Wood");
            Assert.True(Copy("Wood").GetComponentInChildren<ParticleSystemRenderer>(true).enabled);
            DisguiseConfig.ConfigHideItemSparkle.Value = true;
            // Half a second of frames lets the copy pick up the changed setting with no console
            // command.
            PlayerLoop.Run(0.5f);
            Assert.False(Copy("Wood").GetComponentInChildren<ParticleSystemRenderer>(true).enabled);
        }

        [Fact]
        public void OurMovesAttacksAndBlocksPlayOnTheCopyAsTheCreatures()
        {
            World.Run("disguise set Goblin");
            Animator copy = Copy("Goblin").GetComponentInChildren<Animator>();
            Animator ours = Player.m_localPlayer.GetComponentInChildren<Animator>();
            Input.Press(KeyCode.W);
            PlayerLoop.Run(1f);
            // A forward_speed above 1 after a second of holding W shows our movement feeds the
            // copy's animator.
            Assert.True(copy.GetFloat(Animator.StringToHash("forward_speed")) > 1f);
            Input.Release(KeyCode.W);

            // Both lists are emptied so the checks below see only what the single attack frame
            // produced.
            ours.m_firedTriggers.Clear();
            ValheimHost.PeerGame.m_rpcs.Clear();
            Input.Press(KeyCode.Mouse0);
            PlayerLoop.Frame();
            Input.Release(KeyCode.Mouse0);
            // One left click fires the creature's spear_poke on the copy and sends it as a
            // SetTrigger RPC. Our own animator still gets only the player's swing_axe.
            Assert.Contains("spear_poke", copy.m_firedTriggers);
            Assert.Contains(ValheimHost.PeerGame.m_rpcs, r => r.StartsWith("SetTrigger(spear_poke)"));
            Assert.Equal(new[] { "swing_axe" }, ours.m_firedTriggers);

            // The second frame after the right click lets the copy's trigger land, and the last
            // one must be swing_club.
            Input.Press(KeyCode.Mouse1);
            PlayerLoop.Frame();
            Input.Release(KeyCode.Mouse1);
            PlayerLoop.Frame();
            Assert.Equal("swing_club", copy.m_firedTriggers.Last());
        }

        [Fact]
        public void StepsTakeTheCreaturesIndexAndSkipOnesWeLack()
        {
            // The Greydwarf's walk is its second step, the Boar's its third.
            FootStep steps = Player.m_localPlayer.GetComponent<FootStep>();
            // Both lists are cleared so only this walk's sounds and RPCs are checked.
            steps.m_played.Clear();
            ValheimHost.PeerGame.m_rpcs.Clear();
            Walk(2f);
            Assert.NotEmpty(steps.m_played);
            // Locally the player's run sound keeps playing under the disguise.
            Assert.All(steps.m_played, s => Assert.Equal("footstep_player_run", s));
            // The index sent is zero-based, and the RPC goes out on our body's ZDO 1:1.
            Assert.Contains(ValheimHost.PeerGame.m_rpcs, r => r.StartsWith("Step(1, ") && r.EndsWith(" on ZDO 1:1"));

            World.Run("disguise set Boar");
            steps.m_played.Clear();
            ValheimHost.PeerGame.m_rpcs.Clear();
            // The log size is saved so the error check below looks only at lines written during
            // this walk.
            int logged = World.Log.Count;
            Walk(2f);
            // Our footstep list has no entry for the Boar's index, so nothing plays locally and no
            // error is logged. Step(2, ...) is still sent.
            Assert.Empty(steps.m_played);
            Assert.Contains(ValheimHost.PeerGame.m_rpcs, r => r.StartsWith("Step(2, "));
            Assert.DoesNotContain(World.Log.Skip(logged), l => l.StartsWith("[Error"));

            // Once the disguise is disabled, step index 0 is sent and the player's walk sound
            // plays.
            World.Run("disguise disable");
            ValheimHost.PeerGame.m_rpcs.Clear();
            Walk(2f);
            Assert.Contains(ValheimHost.PeerGame.m_rpcs, r => r.StartsWith("Step(0, "));
            Assert.Equal("footstep_player_walk", steps.m_played.Last());
        }
    }
}
