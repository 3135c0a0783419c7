/*
 * Tests the rules behind the console commands and settings: coordinate parsing, the favorites
 * line, the weapon choice across creature changes, reading a legacy ShowWeapons entry, the vanilla
 * prefab names and the kind of an unknown prefab. Each test calls the rule directly or rebinds the
 * config. World.Start supplies the shared settings each test begins from.
 */
using System.IO;
using Xunit;

namespace Disguise.Tests
{
    /// <summary>The rules the console jobs rest on.</summary>
    public class RuleTests
    {
        public RuleTests()
        {
            World.Start();
        }

        [Fact]
        public void CoordinatesReadInvariantAndRefuseWords()
        {
            // Parsing uses the invariant culture, so "1.5" reads as one and a half and a word is
            // refused.
            Assert.True(DisguiseCommand.TryParseCoordinate("1.5", out float x));
            Assert.Equal(1.5f, x);
            Assert.True(DisguiseCommand.TryParseCoordinate("-50", out float z));
            Assert.Equal(-50f, z);
            Assert.False(DisguiseCommand.TryParseCoordinate("abc", out _));
        }

        [Fact]
        public void FavoritesLineIsTrimmedAndRemovalTakesEveryCasing()
        {
            // The line holds a blank entry and two casings of Boar. One toggle removes both
            // casings, leaves Goblin, and returns false.
            DisguiseConfig.ConfigFavorites.Value = "Boar, ,boar,Goblin";
            Assert.True(PrefabFavorites.Contains("BOAR"));
            Assert.False(PrefabFavorites.Toggle("boar"));
            Assert.Equal("Goblin", DisguiseConfig.ConfigFavorites.Value);
            Assert.False(PrefabFavorites.Contains(string.Empty));
        }

        [Fact]
        public void NamedWeaponIsPutBackWhenTheNewCreatureCannotHoldIt()
        {
            DisguiseConfig.ConfigCreature.Value = "Goblin";
            // The spaces around the name are trimmed.
            DisguiseConfig.ConfigWhoseWeapons.Value = " GoblinClub ";
            Assert.Equal("GoblinClub", DisguiseConfig.FixedWeapon());
            // A Boar cannot hold GoblinClub, so the setting falls back to the creature's own
            // weapons.
            DisguiseConfig.ConfigCreature.Value = "Boar";
            Assert.Equal(DisguiseConfig.WeaponsCreature, DisguiseConfig.ConfigWhoseWeapons.Value);
            // "player" selects our own weapons and leaves no fixed weapon.
            DisguiseConfig.ConfigWhoseWeapons.Value = "player";
            Assert.True(DisguiseConfig.PlayerWeapons());
            Assert.Null(DisguiseConfig.FixedWeapon());
        }

        [Fact]
        public void LegacyShowWeaponsSkipsCommentsAndCurrentValues()
        {
            // The WhoseWeapons line is removed, and a commented ShowWeapons line plus two
            // uncommented ones are written. After rebinding, WhoseWeapons must read Creature.
            string text = File.ReadAllText(World.ConfigPath)
                .Replace("WhoseWeapons = Creature", string.Empty)
                .Replace("ShowWeapons = true", "# ShowWeapons = Player\nShowWeapons = true\nShowWeapons = \"creature\"");
            File.WriteAllText(World.ConfigPath, text);
            World.Restart(_ => Assert.Equal("Creature", DisguiseConfig.ConfigWhoseWeapons.Value));
        }

        [Fact]
        public void VanillaManifestNamesMatchWithoutCase()
        {
            // Names are matched without case, and a name not in the vanilla list is refused.
            Assert.True(VanillaPrefabs.Contains("boar"));
            Assert.True(VanillaPrefabs.Contains("Rock_4"));
            Assert.False(VanillaPrefabs.Contains("ModdedTroll"));
        }

        [Fact]
        public void AnUnknownPrefabCountsAsOther()
        {
            // A name that matches no prefab is given the kind Other.
            Assert.Equal(PrefabKind.Other, PrefabCatalog.KindOf("NoSuchThing"));
        }
    }
}
