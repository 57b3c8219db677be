/*
 * Registers the twenty base active skills, four per family for Warrior, Mage, Hunter, Rogue and
 * Paladin, with each family holding slots 1 to 4 exactly once. Each entry becomes a BaseClassSkill
 * that is handed to the registry. Its numbers are only defaults, because the skill binds power,
 * range and duration to its own config section, where saved user values take over.
 */
namespace AlreLio.Skills
{
    using BepInEx.Configuration;

    /// <summary>Concrete base actives; dynamic presentation supplies the displayed skill names.</summary>
    internal static class BaseClassCatalog
    {
        /// <summary>
        /// Registration order is the order of the calls below, so Warrior slot 2 ("Greater Cleave")
        /// is added after all the slot 1 and slot 3 entries.
        /// </summary>
        public static void Register(ConfigFile config, AlreLioPlugin host, SkillRegistry registry)
        {
            // The trailing numbers are cooldown, stamina, eitr, power, range and an optional
            // duration. Here that is an 8 s cooldown, 15 stamina, no eitr, a 1.25 weapon
            // coefficient and a 2.5 m reach.
            Add("Cleaving Strike", "Warrior", 1, BaseSkillKind.Cleave, "Sword/axe/spear: forward 90-degree cleave, up to 8 hostiles.", 8, 15, 0, 1.25f, 2.5f);
            // For buff kinds, power is a reduction fraction: 0.15 becomes a 15% cut for the
            // 3-second duration. Range is still passed, but the buff branch reads only power and
            // duration.
            Add("Brace", "Warrior", 3, BaseSkillKind.Brace, "Reduce incoming attack damage by 15% for 3 seconds.", 20, 15, 0, .15f, 1, 3);
            Add("Arcane Bolt", "Mage", 1, BaseSkillKind.Bolt, "Staff: travelling lightning bolt, 35 raw damage, up to 20 metres.", 8, 0, 12, 35, 20);
            // For Ward, power is an absorb capacity rather than a fraction, so 25 here means 25
            // raw damage.
            Add("Arcane Ward", "Mage", 3, BaseSkillKind.Ward, "Absorb up to 25 raw incoming attack damage for 5 seconds.", 20, 0, 20, 25, 1, 5);
            Add("Piercing Shot", "Hunter", 1, BaseSkillKind.Shot, "Bow/crossbow: aimed instant shot, 1.3x weapon + ammo damage; consumes one ammo.", 8, 15, 0, 1.3f, 20);
            Add("Trail Step", "Hunter", 4, BaseSkillKind.Trail, "Retreat 4 metres along a clear grounded path; no invulnerability.", 18, 18, 0, 0, 4);
            Add("Quick Cut", "Rogue", 1, BaseSkillKind.Cut, "Knife: one nearby hostile takes 1.3x weapon damage.", 7, 12, 0, 1.3f, 2.5f);
            Add("Smoke Step", "Rogue", 4, BaseSkillKind.Smoke, "Retreat 4 metres; reduced detection/noise for 2 seconds, without clearing existing aggro.", 20, 20, 0, 0, 4, 2);
            Add("Shield Strike", "Paladin", 1, BaseSkillKind.Shield, "Sword/mace/polearm + shield: one melee hit with twice the stagger.", 10, 15, 0, 1, 2.5f);
            Add("Steadfast", "Paladin", 3, BaseSkillKind.Steadfast, "10% incoming attack damage reduction and 15% stagger reduction for 4 seconds.", 22, 18, 0, .10f, 1, 4);
            Add("Greater Cleave", "Warrior", 2, BaseSkillKind.Shockwave, "Bladestorm: a radial blunt strike with spinning sword swings.", 20, 35, 0, 1.25f, 3.5f);
            // Dash-kind entries pass a 5 m range, which TryPrepare caps at 6 m.
            Add("Iron Guard", "Warrior", 4, BaseSkillKind.Dash, "Onslaught: collision-checked forward shoulder charge.", 24, 22, 0, 0, 5);
            Add("Charged Arcane Bolt", "Mage", 2, BaseSkillKind.ElementalNova, "Cataclysm: radial fire damage around the caster.", 18, 0, 28, 48, 4);
            Add("Greater Ward", "Mage", 4, BaseSkillKind.Dash, "Blink: short collision-checked forward teleport movement.", 24, 0, 24, 0, 5);
            // For Volley, power 1.05 multiplies weapon plus ammo damage, and range 22 is how far
            // targets are searched for.
            Add("Power Shot", "Hunter", 2, BaseSkillKind.Volley, "Harpoon: one ammo launches a three-target piercing cone.", 18, 30, 0, 1.05f, 22);
            Add("Fleet Retreat", "Hunter", 3, BaseSkillKind.Evasion, "Camouflage: 18% incoming damage reduction for 4 seconds with a low-crouch concealment visual.", 25, 22, 0, .18f, 1, 4);
            Add("Shadow Cut", "Rogue", 2, BaseSkillKind.FanOfKnives, "Assassinate: a multi-target frontal knife strike with a tracked leap presentation.", 15, 25, 0, 1.05f, 3.5f);
            Add("Deep Smoke", "Rogue", 3, BaseSkillKind.Evasion, "Vanish: 18% incoming damage reduction for 4 seconds with a dark smoke overlay.", 28, 24, 0, .18f, 1, 4);
            Add("Judgment Strike", "Paladin", 2, BaseSkillKind.RadiantBurst, "Consecration: a fire-infused radial weapon attack.", 18, 30, 0, 1.10f, 3.5f);
            Add("Divine Resolve", "Paladin", 4, BaseSkillKind.Dash, "Crusade: collision-checked forward movement with sacred charge presentation.", 26, 25, 0, 0, 5);

            // The local helper captures config, host and registry, so each call only supplies the
            // per-skill values, and duration defaults to 1 second when it is omitted.
            void Add(string id, string family, int slot, BaseSkillKind kind, string description,
                   float cooldown, float stamina, float eitr, float power, float range, float duration = 1f)
            { registry.Register(new BaseClassSkill(config, host, id, family, slot, kind, description,
                cooldown, stamina, eitr, power, range, duration)); }
        }
    }
}
