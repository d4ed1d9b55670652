/*
 * Stand-in of the host game (Verse): defs and their XML loading, the game, maps, things, pawns,
 * spawning, cell finding, sight, randomness and logging, only as far as TVirus and its example
 * and tests call them. It is not the game: it runs the mod's code in a plain way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;

namespace Verse;

/// <summary>
/// Only x and z are kept, while the game's IntVec3 also has a y coordinate.
/// </summary>
public record struct IntVec3(int x, int z)
{
    public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000);

    public float LengthHorizontal => Mathf.Sqrt(x * x + z * z);

    public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.z - b.z);

    public float DistanceTo(IntVec3 other) => (this - other).LengthHorizontal;

    public bool InHorDistOf(IntVec3 other, float maxDist) => DistanceTo(other) <= maxDist;

    public override string ToString() => "(" + x + ", " + z + ")";
}

public record struct IntRange(int min, int max)
{
    public int RandomInRange => Rand.Range(min, max + 1);
}

public static class Rand
{
    private static System.Random random = new System.Random(0);

    public static int Seed
    {
        set { random = new System.Random(value); }
    }

    public static float Value => (float)random.NextDouble();

    public static float Range(float min, float max) => min + Value * (max - min);

    public static int Range(int min, int max) => random.Next(min, max);
}

public static class Log
{
    public static void Warning(string text) => Console.WriteLine("Warning: " + text);

    public static void Error(string text) => Console.WriteLine("Error: " + text);
}

public class Def
{
    public string defName;
    public string label;
}

public enum Intelligence
{
    Animal,
    Humanlike
}

public class RaceProperties
{
    public Intelligence intelligence;
    public ThinkTreeDef thinkTreeMain;
    public int meleeDamage = 10;
    public int meleeCooldownTicks = 100;

    public bool Humanlike => intelligence == Intelligence.Humanlike;
    public bool Animal => intelligence == Intelligence.Animal;
}

public class ThingDef : Def
{
    public Type thingClass = typeof(Thing);
    public RaceProperties race;
    public int maxHitPoints = 100;
    public float fillPercent;
    public bool impassable;
}

public class PawnKindDef : Def
{
    public ThingDef race;
    public float combatPower;
}

public class HediffDef : Def
{
}

public class LetterDef : Def
{
}

public class MentalStateDef : Def
{
}

public class JobDef : Def
{
    public Type driverClass;
}

public class ThinkTreeDef : Def
{
    public ThinkNode thinkRoot;
}

public class ModMetaData
{
    public string name;
    public string packageId;
    public string description;
}

public static class DefDatabase<T> where T : Def
{
    public static IEnumerable<T> AllDefs => LoadedModManager.defs.OfType<T>();

    public static T GetNamedSilentFail(string defName) => AllDefs.FirstOrDefault(d => d.defName == defName);

    public static T GetNamed(string defName)
    {
        T def = GetNamedSilentFail(defName);
        if (def == null)
            Log.Error("No " + typeof(T).Name + " named " + defName);
        return def;
    }
}

/// <summary>Loads mod folders: About/About.xml, Assemblies/*.dll, Defs/**/*.xml; the host's defs come first.</summary>
public static class LoadedModManager
{
    public static readonly List<Def> defs = new List<Def>();
    public static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Def).Assembly };
    private static readonly List<Action> crossRefs = new List<Action>();

    static LoadedModManager()
    {
        using (Stream stream = typeof(Def).Assembly.GetManifestResourceStream("HostDefs.xml"))
            LoadDefs(XDocument.Load(stream));
    }

    public static ModMetaData LoadMod(string folder)
    {
        var meta = (ModMetaData)Read(XDocument.Load(Path.Combine(folder, "About", "About.xml")).Root, typeof(ModMetaData));
        foreach (string dll in Directory.GetFiles(Path.Combine(folder, "Assemblies"), "*.dll"))
            assemblies.Add(Assembly.LoadFrom(dll));
        foreach (string file in Directory.GetFiles(Path.Combine(folder, "Defs"), "*.xml", SearchOption.AllDirectories))
            LoadDefs(XDocument.Load(file));
        crossRefs.ForEach(resolve => resolve());
        crossRefs.Clear();
        return meta;
    }

    /// <summary>
    /// No ParentName inheritance, Abstract defs or XML patch operations are applied here. The game
    /// handles all of these when it loads defs.
    /// </summary>
    private static void LoadDefs(XDocument doc)
    {
        foreach (XElement el in doc.Root.Elements())
        {
            Type type = TypeNamed("Verse." + el.Name.LocalName) ?? TypeNamed("RimWorld." + el.Name.LocalName);
            if (type == null)
                Log.Error("Unknown def type " + el.Name.LocalName);
            else
                defs.Add((Def)Read(el, type));
        }
    }

    public static Type TypeNamed(string name) => assemblies.Select(a => a.GetType(name)).FirstOrDefault(t => t != null);

    private static object Read(XElement el, Type type)
    {
        string cls = el.Attribute("Class")?.Value;
        if (cls != null)
            type = TypeNamed(cls);
        if (type == typeof(string))
            return el.Value;
        if (type == typeof(Type))
            return TypeNamed(el.Value);
        if (type.IsEnum)
            return Enum.Parse(type, el.Value);
        if (type.IsPrimitive)
            return Convert.ChangeType(el.Value, type, CultureInfo.InvariantCulture);
        object obj = Activator.CreateInstance(type);
        if (obj is IList list)
        {
            foreach (XElement li in el.Elements())
                list.Add(Read(li, type.GetGenericArguments()[0]));
            return obj;
        }
        foreach (XElement child in el.Elements())
        {
            FieldInfo field = type.GetField(child.Name.LocalName);
            if (field == null)
                Log.Error("No field " + child.Name.LocalName + " in " + type.Name);
            else if (typeof(Def).IsAssignableFrom(field.FieldType))
                crossRefs.Add(() => field.SetValue(obj, DefNamed(field.FieldType, child.Value)));
            else
                field.SetValue(obj, Read(child, field.FieldType));
        }
        return obj;
    }

    private static Def DefNamed(Type type, string defName)
    {
        Def def = defs.FirstOrDefault(d => type.IsInstanceOfType(d) && d.defName == defName);
        if (def == null)
            Log.Error("Could not resolve " + type.Name + " " + defName);
        return def;
    }
}

public static class Find
{
    public static FactionManager FactionManager;
    public static TickManager TickManager;
    public static LetterStack LetterStack;
    public static readonly List<Map> Maps = new List<Map>();

    public static void NewGame(int seed)
    {
        Rand.Seed = seed;
        FactionManager = new FactionManager();
        TickManager = new TickManager();
        LetterStack = new LetterStack();
        Maps.Clear();
    }
}

public class TickManager
{
    public int TicksGame;

    public void DoSingleTick()
    {
        TicksGame++;
        foreach (Map map in Find.Maps)
        {
            foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned.ToList())
            {
                if (pawn.Spawned)
                    pawn.Tick();
            }
            foreach (MapComponent comp in map.components)
                comp.MapComponentTick();
        }
    }
}

public class Letter
{
    public string label;
    public string text;
    public LetterDef def;
    public Thing lookTarget;
}

public class LetterStack
{
    public readonly List<Letter> letters = new List<Letter>();

    public void ReceiveLetter(string label, string text, LetterDef textLetterDef, Thing lookTarget)
    {
        letters.Add(new Letter { label = label, text = text, def = textLetterDef, lookTarget = lookTarget });
        // Prints to the console, whereas the game shows the letter in its interface.
        Console.WriteLine("Letter (" + textLetterDef.defName + "): " + label + ". " + text);
    }
}

public class MapPawns
{
    public readonly List<Pawn> AllPawnsSpawned = new List<Pawn>();
}

public enum ThingRequestGroup
{
    BuildingArtificial
}

public class ListerThings
{
    public readonly List<Thing> buildings = new List<Thing>();

    /// <summary>
    /// The group is ignored and every spawned building is returned. The game keeps a separate list
    /// for each group.
    /// </summary>
    public List<Thing> ThingsInGroup(ThingRequestGroup group) => buildings;
}

public abstract class MapComponent
{
    public readonly Map map;

    public MapComponent(Map map)
    {
        this.map = map;
    }

    public abstract void MapComponentTick();
}

/// <summary>A square grid of cells; a new map joins the game and gets one of each MapComponent.</summary>
public class Map : IIncidentTarget
{
    public readonly int Size;
    public readonly MapPawns mapPawns = new MapPawns();
    public readonly ListerThings listerThings = new ListerThings();
    public readonly PathFinder pathFinder;
    public readonly List<MapComponent> components;
    private readonly Building[] edifice;

    public Map(int size, int tile = 0)
    {
        Size = size;
        Tile = tile;
        edifice = new Building[size * size];
        pathFinder = new PathFinder(this);
        components = LoadedModManager.assemblies.SelectMany(a => a.GetTypes())
            .Where(t => t.IsSubclassOf(typeof(MapComponent)) && !t.IsAbstract)
            .Select(t => (MapComponent)Activator.CreateInstance(t, this)).ToList();
        Find.Maps.Add(this);
    }

    public int Tile { get; }

    public bool InBounds(IntVec3 c) => c.x >= 0 && c.z >= 0 && c.x < Size && c.z < Size;

    public Building EdificeAt(IntVec3 c) => edifice[c.z * Size + c.x];

    public void SetEdifice(IntVec3 c, Building b) => edifice[c.z * Size + c.x] = b;

    public bool Walkable(IntVec3 c) => InBounds(c) && EdificeAt(c)?.def.impassable != true;

    public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();
}

public class Thing
{
    public ThingDef def;
    public IntVec3 Position;
    public Map Map;
    public int HitPoints;
    public bool Destroyed;
    public Faction Faction;

    public bool Spawned => Map != null;

    public void TakeDamage(int amount)
    {
        HitPoints -= amount;
        if (HitPoints <= 0)
            Destroy();
    }

    /// <summary>
    /// A pawn brought to zero hit points ends here, removed from the map with nothing left behind.
    /// In the game a killed pawn leaves a corpse.
    /// </summary>
    public void Destroy()
    {
        Destroyed = true;
        if (Map == null)
            return;
        Map.mapPawns.AllPawnsSpawned.Remove(this as Pawn);
        Map.listerThings.buildings.Remove(this);
        if (this is Building)
            Map.SetEdifice(Position, null);
        Map = null;
    }

    public override string ToString() => def.defName;
}

public class Building : Thing
{
    public virtual bool BlocksPawn(Pawn pawn) => def.impassable;
}

public class HediffSet
{
    /// <summary>
    /// Holds defs only, whereas the game's hediff set holds Hediff instances with severity and body
    /// part.
    /// </summary>
    public readonly List<HediffDef> hediffs = new List<HediffDef>();

    public bool HasHediff(HediffDef def) => def != null && hediffs.Contains(def);
}

public class Pawn_HealthTracker
{
    public readonly HediffSet hediffSet = new HediffSet();
}

public class MentalStateHandler
{
    public MentalStateDef CurStateDef;

    public bool TryStartMentalState(MentalStateDef stateDef, string reason, bool forced, bool forceWake, bool causedByMood,
        Pawn otherPawn, bool transitionSilently, bool causedByDamage, bool causedByPsycast)
    {
        // The state starts for any non-null def without checks, and every other argument is
        // ignored. The game first asks whether the state can occur for this pawn.
        CurStateDef = stateDef;
        return stateDef != null;
    }
}

public class Pawn_MindState
{
    public readonly MentalStateHandler mentalStateHandler = new MentalStateHandler();
    public Thing enemyTarget;
    public int lastEngageTargetTick;
    public bool nextMoveOrderIsWait;
}

public class Verb
{
}

public class Pawn_MeleeVerbs
{
    private readonly Pawn pawn;
    public int cooldownTicksLeft;

    public Pawn_MeleeVerbs(Pawn pawn)
    {
        this.pawn = pawn;
    }

    public bool TryMeleeAttack(Thing target, Verb verbToUse = null, bool surpriseAttack = false)
    {
        if (cooldownTicksLeft > 0 || !pawn.Position.InHorDistOf(target.Position, 1.5f))
            return false;
        target.TakeDamage(pawn.RaceProps.meleeDamage);
        cooldownTicksLeft = pawn.RaceProps.meleeCooldownTicks;
        pawn.mindState.lastEngageTargetTick = Find.TickManager.TicksGame;
        return true;
    }
}

/// <summary>A pawn is downed below a quarter of its hit points and dead at zero.</summary>
public class Pawn : Thing
{
    public PawnKindDef kindDef;
    public bool Drafted;
    public readonly Pawn_HealthTracker health = new Pawn_HealthTracker();
    public readonly Pawn_MindState mindState = new Pawn_MindState();
    public readonly Pawn_MeleeVerbs meleeVerbs;
    public readonly Pawn_PathFollower pather;
    public readonly Pawn_JobTracker jobs;

    public Pawn()
    {
        meleeVerbs = new Pawn_MeleeVerbs(this);
        pather = new Pawn_PathFollower(this);
        jobs = new Pawn_JobTracker(this);
    }

    public RaceProperties RaceProps => def.race;
    public bool Dead => HitPoints <= 0;
    /// <summary>
    /// The game does not judge pawns by a hit point total. There, downing and death come from
    /// injuries to body parts, pain and consciousness.
    /// </summary>
    public bool Downed => !Dead && HitPoints * 4 < def.maxHitPoints;
    public bool InMentalState => MentalStateDef != null;
    public MentalStateDef MentalStateDef => mindState.mentalStateHandler.CurStateDef;
    public Job CurJob => jobs.curJob;
    public JobDef CurJobDef => CurJob?.def;

    public void Tick()
    {
        meleeVerbs.cooldownTicksLeft--;
        if (Downed)
            return;
        pather.PatherTick();
        jobs.JobTrackerTick();
    }
}

public static class ThingMaker
{
    public static Thing MakeThing(ThingDef def)
    {
        Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
        thing.def = def;
        thing.HitPoints = def.maxHitPoints;
        return thing;
    }
}

public static class GenSpawn
{
    public static Thing Spawn(Thing thing, IntVec3 loc, Map map)
    {
        // No placement checks are made and every building takes a single cell. The game's spawn
        // checks the cells, covers a building's whole footprint and runs the thing's spawn setup.
        thing.Position = loc;
        thing.Map = map;
        if (thing is Pawn pawn)
            map.mapPawns.AllPawnsSpawned.Add(pawn);
        if (thing is Building building)
        {
            map.listerThings.buildings.Add(building);
            map.SetEdifice(loc, building);
        }
        return thing;
    }
}

public static class CellFinder
{
    public const float EdgeRoadChance_Animal = 0f;

    public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius)
    {
        var cells = new List<IntVec3>();
        for (int x = root.x - radius; x <= root.x + radius; x++)
        {
            for (int z = root.z - radius; z <= root.z + radius; z++)
            {
                var c = new IntVec3(x, z);
                if (map.Walkable(c) && c.InHorDistOf(root, radius))
                    cells.Add(c);
            }
        }
        return cells.Count == 0 ? root : cells[Rand.Range(0, cells.Count)];
    }
}

public static class GenSight
{
    /// <summary>Walks the cells between a and b; a full building or a door blocks sight.</summary>
    public static bool LineOfSight(IntVec3 a, IntVec3 b, Map map)
    {
        IntVec3 d = b - a;
        int steps = Math.Max(Math.Abs(d.x), Math.Abs(d.z));
        for (int i = 1; i < steps; i++)
        {
            var c = new IntVec3(a.x + (int)Math.Round((double)d.x * i / steps), a.z + (int)Math.Round((double)d.z * i / steps));
            Building b2 = map.EdificeAt(c);
            // Any door blocks sight here, open or shut, whereas in the game only a closed door
            // does.
            if (b2 != null && (b2.def.fillPercent >= 1f || b2 is Building_Door))
                return false;
        }
        return true;
    }
}

public record struct LocalTargetInfo(Thing Thing, IntVec3 cell)
{
    public LocalTargetInfo(IntVec3 cell) : this(null, cell)
    {
    }

    public Pawn Pawn => Thing as Pawn;
    public bool HasThing => Thing != null;
    public IntVec3 Cell => Thing?.Position ?? cell;

    public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo(thing, default);

    public static implicit operator LocalTargetInfo(IntVec3 cell) => new LocalTargetInfo(cell);
}

public interface IExposable
{
    void ExposeData();
}

/// <summary>Saves an IExposable to XML text and loads it back, as a saved game would.</summary>
public static class Scribe
{
    internal static XElement saving;
    internal static XElement loading;

    public static string SaveToString(IExposable obj)
    {
        saving = new XElement("saveable");
        obj.ExposeData();
        string xml = saving.ToString();
        saving = null;
        return xml;
    }

    public static void LoadFromString(string xml, IExposable obj)
    {
        loading = XElement.Parse(xml);
        obj.ExposeData();
        loading = null;
    }
}

public static class Scribe_Values
{
    public static void Look<T>(ref T value, string label, T defaultValue = default)
    {
        if (Scribe.saving != null && !Equals(value, defaultValue))
            Scribe.saving.Add(new XElement(label, value));
        if (Scribe.loading != null)
            value = (T)Convert.ChangeType(Scribe.loading.Element(label)?.Value ?? (object)defaultValue, typeof(T), CultureInfo.InvariantCulture);
    }
}
