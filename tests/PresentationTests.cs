/*
 * Runs casting scenarios through the Game harness and reads the [status], [rpc] and [peer] lines
 * it prints. Effects gathers every effect line from a piece of output. EffectsAfter narrows this
 * to the first status printed after a marker, so each check sees the world just after one command.
 * Local casts start with key presses on a saved character, and peer casts are injected as `peer
 * rpc` messages of the form phase letter, colon, skill. Extra words on those messages change the
 * sequence number, the offset or the sender, to show how the receiver filters them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AlreLio.Tests
{
    /// <summary>Cast visuals and animations, and the presentation network between the local player and a peer.</summary>
    public class PresentationTests
    {
        private const string Warrior = "class Warrior Warrior 0; level 20; wait 1";

        /// <summary>
        /// Captures the rest of each effect line: prefab instance, position, colour and playing
        /// state.
        /// </summary>
        private static string[] Effects(string output) => Regex.Matches(output, @"\[status\] effect (.+)").Select(m => m.Groups[1].Value).ToArray();
        /// <summary>The effect lines of the status printed after the given marker.</summary>
        private static string[] EffectsAfter(string output, string marker) => Effects(output.Substring(output.IndexOf(marker, StringComparison.Ordinal)).Split("[status] health").ElementAtOrDefault(1) ?? "");

        [Fact]
        public void ALocalCastShowsItsEffectsAndAnimationUntilTheyExpire()
        {
            using var game = new Game();
            // Status is printed before the cast, half a second into it, and three seconds later.
            string output = game.Character("Warrior", 20, Saved.BaseAttack).Run(Warrior + "; equip SwordBronze; status; key Mouse3; wait 0.5; status; wait 3; status");
            var statuses = output.Split("[status] health").Skip(1).ToArray();
            Assert.Contains("[status] animation none", statuses[0]);
            Assert.Contains("[status] animation attack_polearm_secondary", statuses[1]);
            // The strike's ground burst 1.5 m ahead, in the Warrior family's colour, gone after its 3 s.
            Assert.Equal(new[] { "vfx_golem_hit_stone(Clone) at (0.00, 0.00, 1.50) colour C82020 playing" }, Effects(statuses[1]));
            Assert.Empty(Effects(statuses[2]));

            using var second = new Game();
            // The Visuals section turns off both effects and animations, yet the cast still fires
            // and shows its message.
            string off = second.Character("Warrior", 20, Saved.BaseAttack, "[Visuals]; CastEffects = false; VanillaAnimations = false").Run(Warrior + "; equip SwordBronze; key Mouse3; wait 0.5; status");
            Assert.Contains("[message] Shatterstrike!", off);
            Assert.Contains("[status] animation none", off);
            Assert.Empty(Effects(off));
        }

        [Fact]
        public void EachCastSendsItsPhasesWithRisingSequenceNumbers()
        {
            using var game = new Game();
            string output = game.Character("Rogue", 20, Saved.BaseAttack).Run("class Rogue Rogue 0; level 20; wait 1; equip KnifeFlint; spawn Troll 1.5; key Mouse3; wait 0.5; status");
            // The three phase messages follow in order, with the trailing number rising from 1 to
            // 3. The impact's position is 1.5 m ahead at the height where the knife struck.
            Assert.Equal(new[] { "W:Quick Cut 1 (0,1.6,0) facing 0", "I:Quick Cut 2 (0,0.8,1.5) facing 0", "R:Quick Cut 3 (0,1.6,0) facing 0" },
                Regex.Matches(output, @"\[rpc\] HESS_Presentation_v1 (.+)").Select(m => m.Groups[1].Value));
            // The impact's effect stands where the knife struck.
            Assert.Contains("vfx_burl_hit(Clone)(Clone) at (0.00, 0.80, 1.50) colour 8020C8 playing", Effects(output));
        }

        [Fact]
        public void APeersCastShowsAtItsPlayerAndHarmlessMistakesAreDropped()
        {
            using var game = new Game();
            // In the [peer] lines, the number after the skill is the message's sequence. The
            // messages are the sorcerer at 1, the old sequence at 2, 21 m off at 3, the unknown
            // skill, the foreign sender at 4 and 19 m off at 5. The last seventeen, at 6 to 22,
            // are sent together after 3.1 s, once the earlier burst has ended.
            string output = game.Character("Warrior", 20, "").Run(Warrior + "; peer join; peer rpc R:mage_sorcerer.1; status; wait 2; " +
                "peer rpc R:Cleaving Strike seq 1; peer rpc R:Cleaving Strike ahead 21; peer rpc R:Fireworks; peer rpc R:Cleaving Strike from 7; status; " +
                "peer rpc R:Cleaving Strike ahead 19; status; wait 3.1; " + string.Concat(Enumerable.Repeat("peer rpc R:Cleaving Strike; ", 17)) + "status");
            // Three sorcerer orbs leave the other player's eye, in the Mage colour.
            Assert.Equal(3, EffectsAfter(output, "R:mage_sorcerer.1").Count(e => e.StartsWith("staff_fireball_projectile") && e.Contains(" at (3.00, 1.60, ") && e.Contains("colour 2060C8")));
            // An old sequence, a position 21 m off, an unknown skill and a sender not owning the player: nothing.
            Assert.DoesNotContain(EffectsAfter(output, "[peer] 7 sent HESS_Presentation_v1 R:Cleaving Strike 4"), e => e.StartsWith("vfx_golem_hit_stone"));
            // 19 m off is still taken: the strike's burst before the other player.
            Assert.Equal(new[] { "vfx_golem_hit_stone(Clone) at (3.00, 0.00, 1.50) colour C82020 playing" }, EffectsAfter(output, "R:Cleaving Strike 5"));
            // Sixteen messages a second at most: the seventeenth shows nothing.
            Assert.Equal(16, EffectsAfter(output, "R:Cleaving Strike 22").Count(e => e.StartsWith("vfx_golem_hit_stone")));
        }

        [Fact]
        public void AMythicTemplarWardsAlliesNearbyAndTheClericKnightHealsAndPurifiesItself()
        {
            using var game = new Game();
            // A peer's Templar cast wards the local player for 6 s, and the ward is gone after 6.1
            // s. After walking back to eight metres behind, the same cast no longer reaches the
            // player.
            string ward = game.Character("Warrior", 20, "").Run(Warrior + "; peer join; peer rpc R:paladin_templar.rank3.4; status; wait 6.1; status; hold S; wait 2; release S; peer rpc R:paladin_templar.rank3.4; status");
            Assert.Equal(new[] { "HESS_TreePassives, HESS_HeavenlyBastion 6s", "HESS_TreePassives", "HESS_TreePassives" }, Regex.Matches(ward, @"\] effects (.*)").Select(m => m.Groups[1].Value));
            Assert.Contains("position (0.00, 0.00, -8.00)", ward);

            using var second = new Game();
            // A quest-complete Seraph at level 90 stands among two enemies for 4.1 s, then casts
            // with Z, and health is read at 0.8 s and again a second after that.
            string grace = second.Character("Seraph", 90, Saved.AttackBranch + " attack.awake1a=1 attack.awake2a=1 attack.ultimate=1", quest: true)
                .Run("class Paladin Seraph 3 paladin_clericknight; level 90; wait 1; spawn Greyling 2; spawn Blob 2; wait 4.1; status; key Z; wait 0.8; status; wait 1; status");
            Assert.Contains("[message] SeraphicGrace!", grace);
            // Two rounds of 10 slash and 4 poison; then 10 health a second on top of the natural regeneration, and the poison gone.
            Assert.Equal(new[] { "49.1/75", "59.9/75", "70.9/75" }, Regex.Matches(grace, @"\] health ([^ ]+)").Select(m => m.Groups[1].Value));
            // The poison present before the cast is missing from the status after it.
            Assert.Equal(new[] { "HESS_TreePassives, Poison 9.9s", "HESS_TreePassives", "HESS_TreePassives" }, Regex.Matches(grace, @"\] effects (.*)").Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void ANetworkedEffectFromAPeersSkillIsTintedAndPlayedWhenItArrives()
        {
            using var game = new Game();
            // The burn sent with Mage takes the same colour as the sorcerer's orbs and plays. The
            // poison, sent without a family, keeps FFFFFF and is printed stopped.
            string output = game.Character("Warrior", 20, "").Run(Warrior + "; peer join; peer effect vfx_aoe_burn Mage; peer effect vfx_aoe_poison; status");
            Assert.Equal(new[] { "vfx_aoe_burn(Clone) at (3.00, 0.00, 0.00) colour 2060C8 playing", "vfx_aoe_poison(Clone) at (3.00, 0.00, 0.00) colour FFFFFF stopped" }, Effects(output));
        }

        [Fact]
        public void TheOptionalBundleIsReportedAndCastingWorksWithOrWithoutIt()
        {
            const string cast = Warrior + "; equip SwordBronze; key Mouse3; wait 0.5";
            using var game = new Game();
            string missing = game.Character("Warrior", 20, Saved.BaseAttack).Run(cast);
            // With no bundle beside the test binaries, its absence is reported and casting still
            // works.
            Assert.Contains("Optional custom VFX bundle not installed: " + Path.Combine(AppContext.BaseDirectory, "alrelio_assets"), missing);
            Assert.Contains("[message] Shatterstrike!", missing);

            // A copy of the game whose plug-in folder holds a file named like the bundle that is no bundle.
            string bin = Path.Combine(game.Dir, "bin");
            Directory.CreateDirectory(bin);
            // Copies the binaries and the example.* files so the game can run from a folder where
            // the bundle file can be replaced.
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith(".dll") || Path.GetFileName(f).StartsWith("example.")))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(bin, "alrelio_assets"), "not an asset bundle");
            // Points the next runs at the copied example, so it loads the bundle file from the new
            // folder.
            game.Example = Path.Combine(bin, "example.dll");
            string broken = game.Run(cast);
            Assert.Contains("Could not load custom VFX AssetBundle: " + Path.Combine(bin, "alrelio_assets"), broken);
            Assert.Contains("[message] Shatterstrike!", broken);
            // An unreadable bundle is reported, and the cast still plays the game's own golem
            // stone effect.
            Assert.Contains("vfx_golem_hit_stone", broken);

            // An installed bundle: its cosmetics register, and casting is unchanged.
            File.WriteAllText(Path.Combine(bin, "alrelio_assets"), "UnityFS\nHESS_VFX_mage_warlock1 ParticleSystem\nHESS_VFX_rogue_duelist2 ParticleSystem\nHESS_VFX_net ZNetView\nHESS_VFX_box BoxCollider\n");
            string installed = game.Run(cast);
            Assert.Contains("Registered 2 custom visual-only VFX prefabs.", installed);
            Assert.Contains("[message] Shatterstrike!", installed);
        }

        [Fact]
        public void AHeadlessServerKeepsTheNetworkButSpawnsNothing()
        {
            using var game = new Game();
            // Passing --headless runs with no local character: peer messages are still received
            // and handled, but nothing spawns and skill input stays enabled.
            string output = game.Run("wait 1; peer join; peer rpc R:mage_sorcerer.1; peer rpc R:paladin_templar.rank3.4; wait 2; status", "--headless");
            Assert.Contains("[peer] 2 sent HESS_Presentation_v1 R:mage_sorcerer.1 1", output);
            Assert.DoesNotContain("(no handler)", output);
            Assert.Contains("[status] Player health 75/75 at (3.00, 0.00, 0.00)", output);
            Assert.Empty(Effects(output));
            Assert.DoesNotContain("[error]", output);
            Assert.DoesNotContain("Skill input disabled", output);
        }
    
        [Fact]
        public void EachFamilysBlueprintPlaysInItsPhaseAndAtItsAnchor()
        {
            // For each skill: its release effect and its impact effect, where an empty string
            // means that phase shows nothing.
            var expected = new (string skill, string release, string impact)[]
            {
                ("Cleaving Strike", "vfx_golem_hit_stone(Clone) at (3.00, 0.00, 1.50) colour C82020", ""),
                ("Arcane Bolt", "staff_fireball_projectile(Clone)(Clone) at (3.00, 1.60, 0.50) colour 2060C8", ""),
                ("Piercing Shot", "arrow_iron(Clone)(Clone) at (3.00, 1.60, 1.40) colour 20C840", ""),
                ("Quick Cut", "", "vfx_burl_hit(Clone)(Clone) at (3.00, 1.60, 2.00) colour 8020C8"),
                ("Shield Strike", "vfx_eikthyr_forwardshockwave(Clone)(Clone) at (3.00, 0.00, 1.66) colour E5B823", ""),
                ("warrior_protector.1", "vfx_ShieldBraker(Clone)(Clone) at (3.00, 0.00, 1.50) colour C82020", ""),
            };
            using var game = new Game();
            // Each skill is sent as its three phases, with the impact 2 m ahead. The seven-second
            // waits let each effect end before the next phase is read.
            string output = game.Character("Warrior", 20, "").Run(Warrior + "; peer join; " + string.Concat(expected.Select(e => $"peer rpc W:{e.skill}; status; peer rpc R:{e.skill}; status; wait 7; peer rpc I:{e.skill} ahead 2; status; wait 7; ")));
            foreach (var (skill, release, impact) in expected)
            {
                // The phase sent first shows no effect for any family.
                Assert.Empty(EffectsAfter(output, "W:" + skill));
                // Quick Cut plays at impact only; every other family plays at release only.
                Assert.Equal(release.Length > 0 ? new[] { release + " playing" } : new string[0], EffectsAfter(output, "R:" + skill));
                Assert.Equal(impact.Length > 0 ? new[] { impact + " playing" } : new string[0], EffectsAfter(output, "I:" + skill));
            }
        }

        [Fact]
        public void NoMoreThanFortyEightCastEffectsLiveAtOnce()
        {
            using var game = new Game();
            // Five releases from a peer, with status after each, all within the effects' 6 s life.
            string output = game.Character("Warrior", 20, "").Run(Warrior + "; peer join; " + string.Concat(Enumerable.Repeat("peer rpc R:warrior_gladiator.rank3.4; status; ", 5)));
            // Each of the conqueror's releases raises twelve stones and pillars for 6 s.
            Assert.Equal(new[] { 12, 24, 36, 48, 48 }, output.Split("[status] health").Skip(1).Select(status => Effects(status).Length));
        }
    }
}
