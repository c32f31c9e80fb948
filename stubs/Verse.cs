// Stand-in for the game (namespaces Verse, Verse.Sound and RimWorld), which no registry serves:
// only the members this project's code calls, plus the little the game does so that a mod runs:
// loading a mod folder, a map that ticks and draws its things, saves kept in memory, pawns with
// hediffs, equipment and abilities, and melee attacks. Nothing is rendered or heard: draws and
// sounds are recorded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    /// <summary>
    /// Loads a mod folder as the game does: its assemblies, its Defs/**/*.xml, its textures, and
    /// then the static constructor of every loaded type marked StaticConstructorOnStartup.
    /// </summary>
    public static class LoadedModManager
    {
        public static string RootDir;
        private static readonly List<Assembly> typeSources = new List<Assembly> { typeof(Def).Assembly };
        private static readonly Dictionary<(Type, string), Def> defs = new Dictionary<(Type, string), Def>();

        public static void LoadMod(string modFolder)
        {
            RootDir = Path.GetFullPath(modFolder);
            List<Assembly> assemblies = Directory.GetFiles(Path.Combine(RootDir, "Assemblies"), "*.dll").Select(Assembly.LoadFrom).ToList();
            typeSources.AddRange(assemblies);
            var made = Directory.GetFiles(Path.Combine(RootDir, "Defs"), "*.xml", SearchOption.AllDirectories)
                .SelectMany(file => XDocument.Load(file).Root.Elements())
                .Select(element => (element, def: (Def)Activator.CreateInstance(FindType(element.Name.LocalName)))).ToList();
            // Every def is registered by its defName first, so that a field may name a def read later.
            foreach (var (element, def) in made)
            {
                def.defName = element.Element("defName").Value;
                defs[(def.GetType(), def.defName)] = def;
            }
            foreach (var (element, def) in made)
            {
                Fill(def, element);
            }
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(StaticConstructorOnStartup))))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }

        internal static Def GetDef(Type type, string defName) =>
            defs.TryGetValue((type, defName), out Def def) ? def : throw new KeyNotFoundException($"No {type.Name} named {defName}");

        private static Type FindType(string name) =>
            typeSources.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.FullName == name || t.Name == name)
            ?? throw new TypeLoadException($"No type {name}");

        private static void Fill(object target, XElement element)
        {
            foreach (XElement child in element.Elements())
            {
                // An XML element that matches no field is skipped without any message, where the
                // game's loader reports an XML error.
                FieldInfo field = target.GetType().GetField(child.Name.LocalName);
                field?.SetValue(target, Read(field.FieldType, child));
            }
        }

        private static object Read(Type type, XElement element)
        {
            string className = element.Attribute("Class")?.Value;
            type = className != null ? FindType(className) : type;
            string text = element.Value.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(Type)) return FindType(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (typeof(Def).IsAssignableFrom(type)) return GetDef(type, text);
            if (type == typeof(IntRange))
            {
                string[] bounds = text.Split('~');
                return new IntRange(int.Parse(bounds[0]), int.Parse(bounds[1]));
            }
            object value = Activator.CreateInstance(type);
            if (value is IList list)
            {
                foreach (XElement item in element.Elements("li"))
                {
                    list.Add(Read(type.GetGenericArguments()[0], item));
                }
                return list;
            }
            Fill(value, element);
            return value;
        }
    }

    public static class DefDatabase<T> where T : Def
    {
        /// <summary>
        /// A missing def throws here; the game's GetNamed logs an error and returns null instead.
        /// </summary>
        public static T GetNamed(string defName) => (T)LoadedModManager.GetDef(typeof(T), defName);
    }

    public class Def
    {
        public string defName;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public List<HediffCompProperties> comps = new List<HediffCompProperties>();

        public static HediffDef Named(string defName) => DefDatabase<HediffDef>.GetNamed(defName);
    }

    public enum TickerType { Never, Normal }

    public enum DrawerType { None, RealtimeOnly }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public TickerType tickerType;
        public DrawerType drawerType;
        public List<CompProperties> comps = new List<CompProperties>();
        public List<Tool> tools = new List<Tool>();

        public static ThingDef Named(string defName) => DefDatabase<ThingDef>.GetNamed(defName);
    }

    public class SoundDef : Def
    {
        public static SoundDef Named(string defName) => DefDatabase<SoundDef>.GetNamed(defName);
    }

    public class Tool
    {
        public float power;
    }

    public struct IntRange
    {
        public int min, max;

        public IntRange(int min, int max)
        {
            this.min = min;
            this.max = max;
        }

        public int RandomInRange => Rand.RangeInclusive(min, max);
    }

    /// <summary>One random source for the whole game; setting Seed makes a run repeatable.</summary>
    public static class Rand
    {
        private static System.Random random = new System.Random();

        public static int Seed
        {
            set => random = new System.Random(value);
        }

        public static bool Chance(float chance) => random.NextDouble() < chance;

        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);
    }

    public static class GenCollection
    {
        /// <summary>
        /// An empty list throws here, since index 0 is read; the game's RandomElement logs a
        /// warning and returns the default value.
        /// </summary>
        public static T RandomElement<T>(this IList<T> list) => list[Rand.RangeInclusive(0, list.Count - 1)];
    }

    public struct IntVec3
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo { Thing = thing };
    }

    public struct TargetInfo
    {
        public IntVec3 Cell;
        public Map Map;

        public TargetInfo(IntVec3 cell, Map map)
        {
            Cell = cell;
            Map = map;
        }
    }

    /// <summary>Ticks its spawned things and draws them every frame, each as its def asks.</summary>
    public class Map
    {
        public readonly List<Thing> things = new List<Thing>();

        public void Tick()
        {
            foreach (Thing thing in things.Where(t => t.def?.tickerType == TickerType.Normal).ToList())
            {
                thing.Tick();
            }
        }

        public void Draw()
        {
            foreach (Thing thing in things.Where(t => t.def?.drawerType == DrawerType.RealtimeOnly).ToList())
            {
                thing.DrawAt(thing.DrawPos);
            }
        }
    }

    public class Thing
    {
        public ThingDef def;
        public IntVec3 Position;
        public Map Map;
        /// <summary>
        /// Every thing starts with a fixed 1000 hit points, where the game takes them from the
        /// def's maximum.
        /// </summary>
        public float HitPoints = 1000f;
        public bool Destroyed;

        public Vector3 DrawPos => new Vector3(Position.x + 0.5f, 0f, Position.z + 0.5f);

        public virtual void PostMake()
        {
        }

        public virtual void ExposeData() => Scribe_Values.Look(ref Position, "pos");

        protected internal virtual void Tick()
        {
        }

        protected internal virtual void DrawAt(Vector3 drawLoc, bool flip = false)
        {
        }

        /// <summary>
        /// Damage comes straight off HitPoints with no armor or result; in the game a pawn takes
        /// injuries instead of losing hit points.
        /// </summary>
        public void TakeDamage(DamageInfo dinfo) => HitPoints -= dinfo.Amount;

        public void Destroy()
        {
            Map?.things.Remove(this);
            Destroyed = true;
        }
    }

    /// <summary>Saves named values into Saved while Saving is set, and loads them back from it otherwise.</summary>
    public static class Scribe_Values
    {
        public static bool Saving;
        public static readonly Dictionary<string, object> Saved = new Dictionary<string, object>();

        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Saving) Saved[label] = value;
            else value = Saved.TryGetValue(label, out object saved) ? (T)saved : defaultValue;
        }
    }

    public class ThingWithComps : Thing
    {
        public readonly List<ThingComp> AllComps = new List<ThingComp>();

        public override void PostMake()
        {
            foreach (CompProperties props in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                AllComps.Add(comp);
            }
        }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void Notify_Equipped(Pawn pawn)
        {
        }

        public virtual void Notify_Unequipped(Pawn pawn)
        {
        }
    }

    public static class ThingMaker
    {
        /// <summary>
        /// The stuff argument is ignored here, while the game sets it on the new thing.
        /// </summary>
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// No spawn hooks run here, unlike the game's GenSpawn, which calls the thing's SpawnSetup.
        /// </summary>
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map)
        {
            thing.Position = loc;
            thing.Map = map;
            map.things.Add(thing);
            return thing;
        }
    }

    public class Pawn : ThingWithComps
    {
        public Pawn_HealthTracker health;
        public Pawn_EquipmentTracker equipment;
        public Pawn_AbilityTracker abilities;

        public Pawn()
        {
            health = new Pawn_HealthTracker(this);
            equipment = new Pawn_EquipmentTracker(this);
            abilities = new Pawn_AbilityTracker();
        }
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public HediffSet hediffSet = new HediffSet();

        public Pawn_HealthTracker(Pawn pawn) => this.pawn = pawn;

        public void AddHediff(Hediff hediff)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class Pawn_EquipmentTracker
    {
        private readonly Pawn pawn;
        public ThingWithComps Primary;

        public Pawn_EquipmentTracker(Pawn pawn) => this.pawn = pawn;

        public void AddEquipment(ThingWithComps equipment)
        {
            Primary = equipment;
            equipment.AllComps.ForEach(comp => comp.Notify_Equipped(pawn));
        }

        public void Remove(ThingWithComps equipment)
        {
            Primary = null;
            equipment.AllComps.ForEach(comp => comp.Notify_Unequipped(pawn));
        }
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;

        public virtual void PostMake()
        {
        }
    }

    public class HediffWithComps : Hediff
    {
        public readonly List<HediffComp> comps = new List<HediffComp>();

        public override void PostMake()
        {
            foreach (HediffCompProperties props in def.comps)
            {
                var comp = (HediffComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comp.CompPostMake();
                comps.Add(comp);
            }
        }
    }

    public class HediffCompProperties
    {
        public Type compClass = typeof(HediffComp);
    }

    public class HediffCompProperties_Disappears : HediffCompProperties
    {
        public IntRange disappearsAfterTicks;

        public HediffCompProperties_Disappears() => compClass = typeof(HediffComp_Disappears);
    }

    public class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;

        public virtual void CompPostMake()
        {
        }
    }

    public class HediffComp_Disappears : HediffComp
    {
        public int ticksToDisappear;

        /// <summary>
        /// The count is only set here: nothing in this stub lowers it or removes the hediff, while
        /// the game counts it down each tick and removes the hediff at zero.
        /// </summary>
        public override void CompPostMake() => ticksToDisappear = ((HediffCompProperties_Disappears)props).disappearsAfterTicks.RandomInRange;
    }

    public static class HediffUtility
    {
        public static T TryGetComp<T>(this Hediff hediff) where T : HediffComp => (hediff as HediffWithComps)?.comps.OfType<T>().FirstOrDefault();
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.PostMake();
            return hediff;
        }
    }

    public struct DamageInfo
    {
        private float amount;

        public DamageInfo(float amount) => this.amount = amount;

        public float Amount => amount;

        public void SetAmount(float newAmount) => amount = newAmount;
    }

    /// <summary>A melee attack with one of the weapon's tools; every damage entry hits the target.</summary>
    public class Verb_MeleeAttackDamage
    {
        public Thing caster;
        public Tool tool;

        public Pawn CasterPawn => caster as Pawn;

        protected virtual IEnumerable<DamageInfo> DamageInfosToApply(LocalTargetInfo target)
        {
            // Yields the tool's power unchanged, without the stat and quality scaling the game
            // applies.
            yield return new DamageInfo(tool.power);
        }

        public void ApplyMeleeDamageToTarget(LocalTargetInfo target)
        {
            foreach (DamageInfo dinfo in DamageInfosToApply(target))
            {
                target.Thing.TakeDamage(dinfo);
            }
        }
    }

    /// <summary>Reads the loaded mod's Textures/&lt;path&gt;.png; a missing file fails.</summary>
    public static class MaterialPool
    {
        public static Material MatFrom(string texPath, Shader shader) => new Material
        {
            name = texPath,
            shader = shader,
            mainTexture = File.ReadAllBytes(Path.Combine(LoadedModManager.RootDir, "Textures", texPath + ".png")),
        };
    }

    public static class ShaderDatabase
    {
        public static readonly Shader TransparentPostLight = new Shader { name = "TransparentPostLight" };
    }

    public static class ShaderPropertyIDs
    {
        /// <summary>
        /// A fixed ID here, where the game gets it from Shader.PropertyToID.
        /// </summary>
        public static readonly int Color = 1;
    }

    public static class MeshPool
    {
        public static readonly Mesh plane10 = new Mesh();
    }

    public enum AltitudeLayer { MoteOverhead = 10 }

    public static class Altitudes
    {
        /// <summary>
        /// The enum value itself is used as the height here; the game multiplies it by a fixed step
        /// per layer.
        /// </summary>
        public static float AltitudeFor(this AltitudeLayer layer) => (float)layer;
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        public static readonly List<(SoundDef def, TargetInfo place)> Played = new List<(SoundDef def, TargetInfo place)>();

        public static void PlayOneShot(this SoundDef soundDef, TargetInfo info) => Played.Add((soundDef, info));
    }
}

namespace RimWorld
{
    public class AbilityDef : Verse.Def
    {
    }

    public class Pawn_AbilityTracker
    {
        /// <summary>
        /// Holds the defs themselves, where the game's tracker holds Ability objects made from
        /// them.
        /// </summary>
        public readonly List<AbilityDef> abilities = new List<AbilityDef>();

        public void GainAbility(AbilityDef def)
        {
            if (!abilities.Contains(def)) abilities.Add(def);
        }

        public void RemoveAbility(AbilityDef def) => abilities.Remove(def);
    }
}
