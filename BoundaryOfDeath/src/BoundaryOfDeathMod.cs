/*
 * Scales melee damage and applies aftereffects for a pawn that carries the boundary hediff, and
 * grants abilities through equipment. When a melee verb builds its damage list, the postfix rolls
 * once: on a 25% hit every damage entry is multiplied by ten and an effect thing is spawned at the
 * target; otherwise the attacker gets a strain hediff. Either way the hediff is then removed, so
 * it covers a single attack. The effect thing counts its own ticks, and its draw method reads the
 * same count to animate three layered quads, play a sound at 60 ticks and destroy itself at 240.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Verse;
using RimWorld;
using UnityEngine;
using System.Linq;

namespace BoundaryOfDeath
{
    [StaticConstructorOnStartup]
    public static class BoundaryOfDeathMod
    {
        static BoundaryOfDeathMod()
        {
            var harmony = new Harmony("valnevia.boundaryofdeath.mod");
            // PatchAll applies every HarmonyPatch-attributed class in this assembly, including the
            // damage postfix below.
            harmony.PatchAll();
        }
    }

    [StaticConstructorOnStartup]
    public static class BoundaryTextures
    {
        /// <summary>
        /// Created in a static constructor that RimWorld runs at startup, so the draw code only
        /// reads ready materials.
        /// </summary>
        public static readonly Material MatA = MaterialPool.MatFrom("Things/Mote/BoundaryOfDeath_A", ShaderDatabase.TransparentPostLight);
        public static readonly Material MatB = MaterialPool.MatFrom("Things/Mote/BoundaryOfDeath_B", ShaderDatabase.TransparentPostLight);
        public static readonly Material MatC = MaterialPool.MatFrom("Things/Mote/BoundaryOfDeath_C", ShaderDatabase.TransparentPostLight);
    }

    public class CompProperties_GiveAbility : CompProperties
    {
        public AbilityDef ability;

        public CompProperties_GiveAbility()
        {
            // Ties these properties to CompGiveAbility, so a def listing them gets that comp on
            // its things.
            compClass = typeof(CompGiveAbility);
        }
    }

    public class CompGiveAbility : ThingComp
    {
        public CompProperties_GiveAbility Props => (CompProperties_GiveAbility)props;

        public override void Notify_Equipped(Pawn pawn)
        {
            base.Notify_Equipped(pawn);
            // Pawns with no ability tracker and comps with no ability configured are skipped.
            if (pawn.abilities != null && Props.ability != null)
            {
                pawn.abilities.GainAbility(Props.ability);
            }
        }

        public override void Notify_Unequipped(Pawn pawn)
        {
            base.Notify_Unequipped(pawn);
            if (pawn.abilities != null && Props.ability != null)
            {
                pawn.abilities.RemoveAbility(Props.ability);
            }
        }
    }

    // --- Harmony Patch for Hit/Miss ---
    [HarmonyPatch(typeof(Verb_MeleeAttackDamage), "DamageInfosToApply")]
    public static class Patch_BoundaryOfDeath_Damage
    {
        public static void Postfix(Verb_MeleeAttackDamage __instance, LocalTargetInfo target, ref IEnumerable<DamageInfo> __result)
        {
            Pawn casterPawn = __instance.CasterPawn;
            if (casterPawn != null && casterPawn.health != null && casterPawn.health.hediffSet != null)
            {
                Hediff boundaryHediff = casterPawn.health.hediffSet.GetFirstHediffOfDef(HediffDef.Named("Hediff_BoundaryOfDeath"));
                if (boundaryHediff != null)
                {
                    List<DamageInfo> modifiedInfos = new List<DamageInfo>();
                    // A single roll per call, so all damage entries of one attack are multiplied
                    // together or none are.
                    bool isCritical = Rand.Chance(0.25f);

                    foreach (DamageInfo originalInfo in __result)
                    {
                        // DamageInfo is a struct, so this is a copy; SetAmount changes only the
                        // copy, which goes into the new list. For example, 12 damage becomes 120.
                        DamageInfo info = originalInfo;
                        if (isCritical)
                        {
                            info.SetAmount(originalInfo.Amount * 10f);
                        }
                        modifiedInfos.Add(info);
                    }
                    // Replacing the result with the built list means the caller applies the scaled
                    // values, not the original sequence.
                    __result = modifiedInfos;

                    if (isCritical)
                    {
                        Effect_BoundaryOfDeath effect = (Effect_BoundaryOfDeath)ThingMaker.MakeThing(ThingDef.Named("Effect_BoundaryOfDeath"), null);
                        // Placed at the target's drawn position, which the effect uses as the
                        // centre of all three layers.
                        effect.exactPosition = target.Thing.DrawPos;
                        GenSpawn.Spawn(effect, target.Thing.Position, casterPawn.Map);
                    }
                    else
                    {
                        ApplyFailPenalty(casterPawn);
                    }

                    // Removed after the roll whatever the outcome, so each application of the
                    // hediff affects one attack.
                    casterPawn.health.RemoveHediff(boundaryHediff);
                }
            }
        }

        private static void ApplyFailPenalty(Pawn pawn)
        {
            List<HediffDef> psychicPool = new List<HediffDef>
            {
                HediffDef.Named("Hediff_Hyperventilation"),
                HediffDef.Named("Hediff_Fatigue"),
                HediffDef.Named("Hediff_Exhaustion"),
                HediffDef.Named("Hediff_Enervation")
            };
            
            List<HediffDef> availablePool = new List<HediffDef>();
            
            // Process existing hediffs
            foreach (HediffDef def in psychicPool)
            {
                // Each strain already on the pawn has its timer refreshed instead of being added
                // again.
                Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(def);
                if (existing != null)
                {
                    HediffComp_Disappears disappearComp = existing.TryGetComp<HediffComp_Disappears>();
                    if (disappearComp != null)
                    {
                        // Refresh duration
                        HediffCompProperties_Disappears props = def.comps.OfType<HediffCompProperties_Disappears>().First();
                        // Sets the remaining time to the top of the def's range; a range of 2500
                        // to 5000 ticks leaves 5000.
                        disappearComp.ticksToDisappear = Mathf.RoundToInt(props.disappearsAfterTicks.max);
                    }
                    // Note: we do not add this def to availablePool so we don't pick it again
                }
                else
                {
                    // Not present, thus available to be granted randomly
                    availablePool.Add(def);
                }
            }
            
            // Grant a new random one if available
            if (availablePool.Count > 0)
            {
                // Picks only among strains the pawn lacks; if all four are present, they are all
                // refreshed and none is added.
                HediffDef pick = availablePool.RandomElement();
                Hediff hediff = HediffMaker.MakeHediff(pick, pawn);
                pawn.health.AddHediff(hediff);
            }
        }
    }

    // --- Effect Thing ---
    public class Effect_BoundaryOfDeath : Thing
    {
        /// <summary>
        /// Advanced by Tick and read by DrawAt to choose the animation phase.
        /// </summary>
        public int ageTicks = 0;

        public Vector3 exactPosition;

        // Kept in saves, so a reloaded effect resumes at its place and in its phase.
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref ageTicks, "ageTicks", 0);
            Scribe_Values.Look(ref exactPosition, "exactPosition");
        }

        protected override void Tick()
        {
            base.Tick();
            ageTicks++;
            
            // Plays once, on the tick the halves begin to split and the wound layer first appears.
            if (ageTicks == 60)
            {
                Verse.Sound.SoundStarter.PlayOneShot(SoundDef.Named("Sound_BoundaryOfDeath"), new TargetInfo(base.Position, base.Map));
            }

            if (ageTicks >= 240)
            {
                Destroy();
            }
        }

        protected override void DrawAt(Vector3 drawLoc, bool flip = false)
        {
            float alpha = 1f;
            float offset = 0f;

            // Three phases: held still until 60, split outward to 0.5 by 120, then drift to 1.0
            // while fading out by 240. At age 90, t is 0.5, the ease gives 0.875 and the offset is
            // 0.4375.
            if (ageTicks < 60)
            {
                offset = 0f;
                alpha = 1f;
            }
            else if (ageTicks < 120)
            {
                float t = (ageTicks - 60) / 60f;
                t = 1f - Mathf.Pow(1f - t, 3); // fast crack easeOutCubic
                offset = t * 0.5f;
                alpha = 1f;
            }
            else
            {
                float t = (ageTicks - 120) / 120f;
                offset = 0.5f + t * 0.5f;
                alpha = 1f - t;
            }

            // The alpha applies to all three layers because they share this one block.
            matBlock.SetColor(ShaderPropertyIDs.Color, new Color(1f, 1f, 1f, alpha));

            // 0.707 on both axes moves the halves diagonally apart by a distance equal to offset.
            Vector3 frontVec = new Vector3(offset * 0.707f, 0f, offset * 0.707f);
            Vector3 backVec = new Vector3(-offset * 0.707f, 0f, -offset * 0.707f);

            // Back (B)
            Vector3 posB = exactPosition + backVec;
            // Slightly different heights stack the layers: B beneath A, and C above both.
            posB.y = AltitudeLayer.MoteOverhead.AltitudeFor() - 0.01f;
            // The unit plane is scaled to three cells across; the wound below uses four.
            Matrix4x4 matrixB = Matrix4x4.TRS(posB, Quaternion.identity, new Vector3(3f, 1f, 3f));
            Graphics.DrawMesh(MeshPool.plane10, matrixB, BoundaryTextures.MatB, 0, null, 0, matBlock);

            // Front (A)
            Vector3 posA = exactPosition + frontVec;
            posA.y = AltitudeLayer.MoteOverhead.AltitudeFor();
            Matrix4x4 matrixA = Matrix4x4.TRS(posA, Quaternion.identity, new Vector3(3f, 1f, 3f));
            Graphics.DrawMesh(MeshPool.plane10, matrixA, BoundaryTextures.MatA, 0, null, 0, matBlock);

            // Wound (C)
            if (ageTicks >= 60)
            {
                Vector3 posC = exactPosition;
                posC.y = AltitudeLayer.MoteOverhead.AltitudeFor() + 0.01f;
                Matrix4x4 matrixC = Matrix4x4.TRS(posC, Quaternion.identity, new Vector3(4f, 1f, 4f));
                Graphics.DrawMesh(MeshPool.plane10, matrixC, BoundaryTextures.MatC, 0, null, 0, matBlock);
            }
        }

        /// <summary>
        /// Shared by every effect instance; each draw sets its own colour before issuing its
        /// meshes.
        /// </summary>
        private static MaterialPropertyBlock matBlock = new MaterialPropertyBlock();
    }
}
