// The start of the mod: does the game's part on the stand-in of stubs/. It loads the mod folder,
// equips a pawn with the mod's weapon, gives it the boundary hediff before each melee attack, as
// casting the weapon's ability would, ticks the map until every effect is gone, and unequips.
// Usage: <mod folder> <random seed> <attacks>
using System;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace BoundaryOfDeath.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            LoadedModManager.LoadMod(args[0]);
            Rand.Seed = int.Parse(args[1]);
            int attacks = int.Parse(args[2]);

            var map = new Map();
            var pawn = (Pawn)GenSpawn.Spawn(new Pawn(), new IntVec3(5, 0, 5), map);
            Thing target = GenSpawn.Spawn(new Pawn(), new IntVec3(6, 0, 5), map);
            var weapon = (ThingWithComps)ThingMaker.MakeThing(ThingDef.Named("MeleeWeapon_BoundaryBlade"));
            pawn.equipment.AddEquipment(weapon);
            Console.WriteLine($"Equipped {weapon.def.defName}; abilities: {Abilities(pawn)}");

            var verb = new Verb_MeleeAttackDamage { caster = pawn, tool = weapon.def.tools[0] };
            for (int attack = 1; attack <= attacks; attack++)
            {
                pawn.health.AddHediff(HediffMaker.MakeHediff(HediffDef.Named("Hediff_BoundaryOfDeath"), pawn));
                float hitPoints = target.HitPoints;
                verb.ApplyMeleeDamageToTarget(target);
                string hediffs = string.Join(", ", pawn.health.hediffSet.hediffs.Select(h => $"{h.def.defName} ({h.TryGetComp<HediffComp_Disappears>()?.ticksToDisappear} ticks)"));
                Console.WriteLine($"Attack {attack}: damage {hitPoints - target.HitPoints}; hediffs: {hediffs}");
            }

            var effects = map.things.Where(t => t.def?.defName == "Effect_BoundaryOfDeath").ToList();
            Console.WriteLine($"Effects spawned: {effects.Count}");
            for (int tick = 1; effects.Count > 0 && tick <= 240; tick++)
            {
                Graphics.Drawn.Clear();
                map.Tick();
                map.Draw();
                if (tick % 30 == 0 || tick == 1)
                {
                    Thing effect = effects[0];
                    string draws = string.Join("; ", Graphics.Drawn.Take(3).Select(d => $"{d.material.name} at {d.position} size {d.scale.x} alpha {d.color.a:0.##}"));
                    Console.WriteLine($"Tick {tick}: age {effect.GetType().GetField("ageTicks").GetValue(effect)}, destroyed {effect.Destroyed}, sounds {SoundStarter.Played.Count}, draws: {draws}");
                }
            }
            foreach (var (def, place) in SoundStarter.Played)
            {
                Console.WriteLine($"Played {def.defName} at {place.Cell}");
            }

            pawn.equipment.Remove(weapon);
            Console.WriteLine($"Unequipped; abilities: {Abilities(pawn)}");
        }

        private static string Abilities(Pawn pawn) => string.Join(", ", pawn.abilities.abilities.Select(a => a.defName));
    }
}
