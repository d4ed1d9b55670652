/*
 * Does the game's part for TVirus and no more: loads this repo as a mod folder, starts a new game
 * on a map with colonists in a walled room with a door and a low fence, fires the horde and the
 * Tyrant incidents, runs the ticks and prints what happens.
 * Usage: dotnet run --project example -- [colonists, default 3] [ticks, default 3000]
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

namespace TVirus.Example
{
    public static class Program
    {
        public static ModMetaData LoadMod() => LoadedModManager.LoadMod(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        public static Thing Build(Map map, string def, IntVec3 cell)
        {
            Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(def));
            thing.Faction = Find.FactionManager.OfPlayer;
            return GenSpawn.Spawn(thing, cell, map);
        }

        /// <summary>
        /// A room of walls from (10, 10) to (16, 16), with a low fence on its west side from z = 12 to 14
        /// and a door at (16, 13) unless it is walled too, and colonists inside from (13, 13) on.
        /// </summary>
        public static Pawn[] Colony(Map map, int colonists, bool door = true)
        {
            for (int i = 10; i <= 16; i++)
            {
                foreach (IntVec3 c in new[] { new IntVec3(i, 10), new IntVec3(i, 16), new IntVec3(10, i), new IntVec3(16, i) })
                {
                    if (map.EdificeAt(c) == null)
                        Build(map, c.x == 10 && c.z >= 12 && c.z <= 14 ? "Fence" : door && c == new IntVec3(16, 13) ? "Door" : "Wall", c);
                }
            }
            PawnKindDef kind = DefDatabase<PawnKindDef>.GetNamed("Colonist");
            return Enumerable.Range(0, colonists).Select(i => (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(kind, Find.FactionManager.OfPlayer),
                new IntVec3(11 + (i + 12) % 5, 11 + (i + 12) / 5 % 5), map)).ToArray();
        }

        public static bool Fire(Map map, string incident)
        {
            return DefDatabase<IncidentDef>.GetNamed(incident).Worker.TryExecute(new IncidentParms { target = map });
        }

        public static void Main(string[] args)
        {
            int colonists = args.Length > 0 ? int.Parse(args[0]) : 3;
            int ticks = args.Length > 1 ? int.Parse(args[1]) : 3000;
            ModMetaData mod = LoadMod();
            Console.WriteLine("Loaded " + mod.name + " (" + mod.packageId + ")");
            Find.NewGame(1);
            var map = new Map(40);
            Pawn[] colony = Colony(map, colonists);
            Thing[] buildings = map.listerThings.buildings.ToArray();
            Console.WriteLine("Horde: " + Fire(map, "RE_TVirusHorde") + ", Tyrant: " + Fire(map, "RE_TVirusTyrant"));
            for (int t = 1; t <= ticks; t++)
            {
                Find.TickManager.DoSingleTick();
                if (t % 1000 != 0 && t != ticks)
                    continue;
                Pawn[] infected = map.mapPawns.AllPawnsSpawned.Where(p => p.Faction != Find.FactionManager.OfPlayer).ToArray();
                Console.WriteLine("Tick " + t + ": " + infected.Length + " infected on the map");
                foreach (Pawn p in infected)
                    Console.WriteLine("  " + p.kindDef.label + " at " + p.Position + ": " + (p.CurJobDef?.defName ?? "no job") + " " + p.CurJob?.targetA.Thing);
            }
            foreach (Pawn p in colony)
                Console.WriteLine("Colonist at " + p.Position + ": " + (p.Dead ? "killed" : p.Downed ? "downed" : "standing") + ", " + Math.Max(0, p.HitPoints) + " hit points");
            foreach (var kind in buildings.GroupBy(b => b.def.defName))
                Console.WriteLine(kind.Key + ": " + kind.Count(b => b.Destroyed) + " of " + kind.Count() + " destroyed");
        }
    }
}
