using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoundaryOfDeath.Tests
{
    /// <summary>
    /// Runs the mod as the game does: its folder loaded on the stand-in, its own types reached
    /// only through the loaded assembly.
    /// </summary>
    public class BoundaryOfDeathTests
    {
        /// <summary>
        /// The four strain hediffs a failed boundary strike can add; their order here only serves
        /// for sorting in the comparison.
        /// </summary>
        private static readonly string[] Strains = { "Hediff_Hyperventilation", "Hediff_Fatigue", "Hediff_Exhaustion", "Hediff_Enervation" };
        private readonly Map map = new Map();
        private readonly Pawn pawn = new Pawn();
        private readonly Pawn target = new Pawn();
        /// <summary>
        /// Instance field initializers run after the static constructor, so the named def is
        /// already loaded here.
        /// </summary>
        private readonly ThingWithComps weapon = (ThingWithComps)ThingMaker.MakeThing(ThingDef.Named("MeleeWeapon_BoundaryBlade"));

        /// <summary>
        /// The path climbs from the test output folder to the mod folder beside the tests; LoadMod
        /// appends to static lists, so it must run only once per process.
        /// </summary>
        static BoundaryOfDeathTests() => LoadedModManager.LoadMod(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../BoundaryOfDeath"));

        public BoundaryOfDeathTests()
        {
            GenSpawn.Spawn(pawn, new IntVec3(2, 0, 2), map);
            GenSpawn.Spawn(target, new IntVec3(3, 0, 2), map);
            // Draws and sounds are recorded in static lists, so each test starts them empty.
            Graphics.Drawn.Clear();
            SoundStarter.Played.Clear();
        }

        private static Type ModType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "BoundaryOfDeath").GetType(name);

        private float Attack(bool boundary)
        {
            if (boundary) pawn.health.AddHediff(HediffMaker.MakeHediff(HediffDef.Named("Hediff_BoundaryOfDeath"), pawn));
            float hitPoints = target.HitPoints;
            new Verb_MeleeAttackDamage { caster = pawn, tool = weapon.def.tools[0] }.ApplyMeleeDamageToTarget(target);
            // Returns the drop in the target's hit points: 12 is the plain weapon blow and 120 a
            // boundary hit, as the later tests expect.
            return hitPoints - target.HitPoints;
        }

        private void FailedAttack()
        {
            // Repeats boundary attacks until one deals only 12, the outcome that the strike test
            // pairs with a new strain; hits in between spawn effects but leave strains alone.
            while (Attack(true) != 12f)
            {
            }
        }

        private int Ticks(string strain) => pawn.health.hediffSet.GetFirstHediffOfDef(HediffDef.Named(strain)).TryGetComp<HediffComp_Disappears>().ticksToDisappear;

        private Thing SpawnEffect(int ticks)
        {
            Thing effect = GenSpawn.Spawn(ThingMaker.MakeThing(ThingDef.Named("Effect_BoundaryOfDeath")), new IntVec3(3, 0, 2), map);
            for (int tick = 0; tick < ticks; tick++) map.Tick();
            return effect;
        }

        [Fact]
        public void StartupPatchesMeleeDamage()
        {
            // Nothing in the test applies the patch, so it must come from loading the mod; exactly
            // one postfix must exist, and it must carry this owner ID.
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Verb_MeleeAttackDamage), "DamageInfosToApply"));
            Assert.Equal("valnevia.boundaryofdeath.mod", patches.Postfixes.Single().owner);
        }

        [Fact]
        public void MaterialsComeFromTheShippedTextures()
        {
            foreach (string layer in new[] { "A", "B", "C" })
            {
                var material = (Material)ModType("BoundaryOfDeath.BoundaryTextures").GetField("Mat" + layer).GetValue(null);
                Assert.Equal("Things/Mote/BoundaryOfDeath_" + layer, material.name);
                Assert.Same(ShaderDatabase.TransparentPostLight, material.shader);
                Assert.NotEmpty(material.mainTexture);
            }
        }

        [Fact]
        public void EquipmentGrantsItsAbilityUntilUnequipped()
        {
            pawn.equipment.AddEquipment(weapon);
            Assert.Equal("Ability_BoundaryOfDeath", pawn.abilities.abilities.Single().defName);
            pawn.equipment.Remove(weapon);
            Assert.Empty(pawn.abilities.abilities);

            pawn.abilities = null;
            pawn.equipment.AddEquipment(weapon);
            pawn.equipment.Remove(weapon);

            pawn.abilities = new Pawn_AbilityTracker();
            // A give-ability comp built directly, with none of its fields read from XML, must
            // grant nothing when equipped.
            var def = new ThingDef { comps = { (CompProperties)Activator.CreateInstance(ModType("BoundaryOfDeath.CompProperties_GiveAbility")) } };
            pawn.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(def));
            Assert.Empty(pawn.abilities.abilities);
        }

        [Fact]
        public void BoundaryStrikeRollsOnceAndEndsTheHediff()
        {
            Assert.Equal(12f, Attack(false));
            // The two things are the pawn and the target, so a plain attack spawns no effect.
            Assert.Equal(2, map.things.Count);
            Assert.Empty(pawn.health.hediffSet.hediffs);

            Rand.Seed = 1;
            bool hit = false, missed = false;
            while (!(hit && missed))
            {
                int effects = map.things.Count - 2, strains = pawn.health.hediffSet.hediffs.Count;
                float damage = Attack(true);
                hit |= damage == 120f;
                missed |= damage == 12f;
                Assert.Contains(damage, new[] { 12f, 120f });
                Assert.Equal(effects + (damage == 120f ? 1 : 0), map.things.Count - 2);
                // A miss adds one strain until all four are present, and a hit adds none; the
                // boundary hediff is gone either way.
                Assert.Equal(damage == 12f && strains < 4 ? strains + 1 : strains, pawn.health.hediffSet.hediffs.Count);
                Assert.Null(pawn.health.hediffSet.GetFirstHediffOfDef(HediffDef.Named("Hediff_BoundaryOfDeath")));
            }
            Assert.Equal(target.Position, map.things.Last().Position);
        }

        [Fact]
        public void FailPenaltyRefreshesStrainsAndAddsOneMissing()
        {
            FailedAttack();
            string first = pawn.health.hediffSet.hediffs.Single().def.defName;
            Assert.InRange(Ticks(first), 2500, 5000);
            // Shortening the first strain shows that the next failure refreshes it back to 5000.
            pawn.health.hediffSet.hediffs[0].TryGetComp<HediffComp_Disappears>().ticksToDisappear = 1;

            FailedAttack();
            Assert.Equal(5000, Ticks(first));
            Assert.Equal(2, pawn.health.hediffSet.hediffs.Select(h => h.def).Distinct().Count());

            FailedAttack();
            FailedAttack();
            FailedAttack();
            // After five failures each of the four strains exists exactly once, in some order, so
            // the names are sorted by their place in Strains before comparing.
            Assert.Equal(Strains, pawn.health.hediffSet.hediffs.Select(h => h.def.defName).OrderBy(n => Array.IndexOf(Strains, n)));
            Assert.All(Strains, strain => Assert.Equal(5000, Ticks(strain)));
        }

        [Fact]
        public void EffectPlaysItsSoundAt60AndEndsAt240()
        {
            Thing effect = SpawnEffect(59);
            Assert.Empty(SoundStarter.Played);
            map.Tick();
            Assert.Equal("Sound_BoundaryOfDeath", SoundStarter.Played.Single().def.defName);
            Assert.Equal(effect.Position, SoundStarter.Played.Single().place.Cell);
            // Ticks 60 to 238 bring the age to 239, one short of the 240 at which the effect is
            // destroyed.
            for (int tick = 60; tick < 239; tick++) map.Tick();
            Assert.False(effect.Destroyed);
            map.Tick();
            Assert.True(effect.Destroyed);
            Assert.DoesNotContain(effect, map.things);
        }

        [Theory]
        [InlineData(59, 0f, 1f)]
        [InlineData(90, 0.4375f, 1f)]
        [InlineData(180, 0.75f, 0.5f)]
        public void EffectDrawsItsLayersByPhase(int age, float offset, float alpha)
        {
            SpawnEffect(age);
            map.Draw();
            float altitude = AltitudeLayer.MoteOverhead.AltitudeFor();
            // Layer B sits at the negative offset just below the overhead altitude, A sits at the
            // offset on it, and C is centred just above with a larger scale; C is drawn only from
            // age 60.
            var expected = new[] { ("B", -offset, altitude - 0.01f, 3f), ("A", offset, altitude, 3f), ("C", 0f, altitude + 0.01f, 4f) }.Take(age < 60 ? 2 : 3);
            // Only the x coordinate is checked, divided by 0.707, along with altitude and scale.
            Assert.Equal(expected, Graphics.Drawn.Select(d => (d.material.name.Last().ToString(), d.position.x / 0.707f, d.position.y, d.scale.x)),
                new FloatTolerance());
            Assert.All(Graphics.Drawn, d => Assert.Equal(alpha, d.color.a, 3));
        }

        private class FloatTolerance : System.Collections.Generic.IEqualityComparer<(string, float, float, float)>
        {
            public bool Equals((string, float, float, float) a, (string, float, float, float) b) =>
                a.Item1 == b.Item1 && Math.Abs(a.Item2 - b.Item2) < 1e-3 && Math.Abs(a.Item3 - b.Item3) < 1e-3 && a.Item4 == b.Item4;

            /// <summary>
            /// Hashing only the name keeps tuples that are equal within the tolerance in the same
            /// bucket.
            /// </summary>
            public int GetHashCode((string, float, float, float) value) => value.Item1.GetHashCode();
        }
    }
}
