/*
 * Maps pressed keys to a skill slot, checks family eligibility, validates numbers, and computes
 * cooldown remainders and damage scale factors for protection and ward buffs; only WardScale
 * changes state, through its ref capacity.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using AlreLio.Skills;
using UnityEngine;

namespace AlreLio.Runtime
{
    /// <summary>Pure rules for the slot controller and protection buffs.</summary>
    public static class SkillRules
    {
        /// <summary>
        /// First key beats second: nothing pressed gives 0, second only gives 2 (4 while blocking),
        /// and first gives 1 (3 while blocking).
        /// </summary>
        public static int ResolveSlot(bool firstPressed, bool secondPressed, bool blocking)
        {
            if (!firstPressed) return !secondPressed ? 0 : blocking ? 4 : 2;
            return blocking ? 3 : 1;
        }

        /// <summary>True when a non-empty required family matches the active family.</summary>
        public static bool Eligible(string requiredFamily, string activeFamily)
        {
            // An empty required family is never eligible, and the match is case-sensitive;
            // requiredFamily must not be null.
            return requiredFamily.Length > 0 && string.Equals(requiredFamily, activeFamily,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// The ultimate key overrides every other key and always gives slot 5.
        /// </summary>
        public static int ResolveSlot(bool firstPressed, bool secondPressed, bool blocking, bool ultimatePressed)
        {
            if (!ultimatePressed) return ResolveSlot(firstPressed, secondPressed, blocking);
            return 5;
        }
        public static bool ValidNumber(float value)
        {
            // Accepts only finite values from 0 to 3600 inclusive.
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= 3600f;
        }
        public static double Remaining(double now, double readyAt) { return Math.Max(0, readyAt - now); }
        /// <summary>
        /// Reduction is clamped to 0–0.75, so 0.9 gives 0.25 and a negative value gives 1.
        /// </summary>
        public static float ProtectionScale(float reduction) { return 1f - Math.Max(0f, Math.Min(0.75f, reduction)); }
        /// <summary>
        /// With 100 damage and 30 capacity, 30 is absorbed, capacity drops to 0 and 0.7 is
        /// returned; with 150 capacity, capacity becomes 50 and the result is 0.
        /// </summary>
        public static float WardScale(float totalDamage, ref float capacity)
        {
            if (totalDamage <= 0f || capacity <= 0f) return 1f; var absorbed = Math.Min(totalDamage, capacity);
            capacity -= absorbed; return (totalDamage - absorbed) / totalDamage;
        }
    }
}
