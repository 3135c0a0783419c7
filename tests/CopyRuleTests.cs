/*
 * Checks how GhostFactory builds the inert copy that shows a disguise, how CreatureTriggers maps
 * player animation triggers onto the worn creature, and how GearSkin rolls its gear. LevelEffects
 * is declared with a required Rigidbody, so a test can attach a kept component that depends on one
 * the strip removes. Own view is turned on before each test.
 */
using UnityEngine;
using Xunit;

namespace Disguise.Tests
{
    /// <summary>A component by the name GhostFactory keeps, needing one it strips.</summary>
    [RequireComponent(typeof(Rigidbody))]
    public class LevelEffects : MonoBehaviour
    {
    }

    /// <summary>The rules of the copy: the strip, the rebuild, the trigger mapping, the rolled gear.</summary>
    public class CopyRuleTests
    {
        public CopyRuleTests()
        {
            World.Start();
            DisguiseConfig.ConfigSeeYourDisguise.Value = true;
        }

        [Fact]
        public void StripLeavesOnlyVisualsAndACopyKeepingAnotherIsDiscarded()
        {
            GameObject copy = GhostFactory.BuildInert("Goblin".GetStableHashCode(), false, 0);
            // Every component left on the copy, inactive children included, must be a transform,
            // animator, renderer or mesh filter, or the type named LevelEffects.
            Assert.All(copy.GetComponentsInChildren<Component>(true), c => Assert.True(c is Transform || c is Animator || c is Renderer || c is MeshFilter || c.GetType().Name == "LevelEffects"));
            Object.DestroyImmediate(copy);

            GameObject wood = ValheimHost.Content("Wood");
            // Unity adds the required Rigidbody together with LevelEffects; the strip would remove
            // it while keeping LevelEffects, so BuildInert is expected to give up and return null.
            var needy = wood.AddComponent<LevelEffects>();
            try
            {
                Assert.Null(GhostFactory.BuildInert("Wood".GetStableHashCode(), false, 0));
            }
            finally
            {
                // Removed in finally so a failing assert cannot leave the component on Wood for
                // later tests.
                Object.DestroyImmediate(needy);
            }
        }

        [Fact]
        public void TheCopyIsRebuiltOnlyWhenItsSourceChanges()
        {
            World.Run("disguise set Goblin");
            GameObject copy = GameObject.Find("Goblin (Disguise copy)");
            // Flipping the sparkle setting and running frames must leave the very same copy object
            // in place.
            DisguiseConfig.ConfigHideItemSparkle.Value = !DisguiseConfig.ConfigHideItemSparkle.Value;
            PlayerLoop.Run(0.5f);
            Assert.Same(copy, GameObject.Find("Goblin (Disguise copy)"));
            World.Run("disguise level 2");
            // A destroyed Unity object tests false, so copy ? copy : null is null only once the
            // level change has destroyed the old copy.
            Assert.Null(copy ? copy : null);
            Assert.NotNull(GameObject.Find("Goblin (Disguise copy)"));
        }

        [Fact]
        public void TriggersAreRenamedKeptOrDropped()
        {
            World.Run("disguise set Goblin");
            // swing_axe is renamed with a label, taunt is kept without one, and emote_wave has no
            // match and yields two nulls.
            Assert.Equal(("spear_poke", "normal attack"), CreatureTriggers.Resolve(World.Body, "swing_axe"));
            Assert.Equal(("taunt", null), CreatureTriggers.Resolve(World.Body, "taunt"));
            Assert.Equal((null, null), CreatureTriggers.Resolve(World.Body, "emote_wave"));
            Assert.Equal("swing_club", CreatureTriggers.ResolveBlock(World.Body));
        }

        [Fact]
        public void RolledGearRepeatsForASeedAndLeavesTheRandomStateAlone()
        {
            GameObject goblin = ValheimHost.Content("Goblin");
            // The global random state is seeded and saved first, so the last assert can tell
            // whether Compute disturbed it.
            Random.InitState(7);
            Random.State before = Random.state;
            var first = GearSkin.Compute(goblin, 42, 0);
            var second = GearSkin.Compute(goblin, 42, 0);
            // The same seed, 42, must give the same right-hand, helmet and leg choices both times.
            Assert.Equal((first.Right, first.Helmet, first.Leg), (second.Right, second.Helmet, second.Leg));
            Assert.Equal(before, Random.state);
        }
    }
}
