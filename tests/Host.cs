/*
 * Test helper that does the game's part: loads the repo as a mod folder once, then starts a new
 * game with a map, spawns things and pawns on it and runs ticks.
 */
using System;
using System.IO;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TVirus.Tests
{
    internal static class Host
    {
        public static readonly ModMetaData Mod = LoadedModManager.LoadMod(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        public static Map NewMap(int size = 30)
        {
            Find.NewGame(1);
            return new Map(size);
        }

        public static Faction Faction(string defName) => Find.FactionManager.FirstFactionOfDef(DefDatabase<FactionDef>.GetNamed(defName));

        public static Pawn SpawnPawn(Map map, string kind, int x, int z, string faction)
        {
            Pawn pawn = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed(kind), faction == null ? null : Faction(faction));
            return (Pawn)GenSpawn.Spawn(pawn, new IntVec3(x, z), map);
        }

        public static Thing Build(Map map, string def, int x, int z)
        {
            Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(def));
            thing.SetFaction(Find.FactionManager.OfPlayer);
            return GenSpawn.Spawn(thing, new IntVec3(x, z), map);
        }

        public static void Run(int ticks)
        {
            for (int i = 0; i < ticks; i++)
                Find.TickManager.DoSingleTick();
        }
    }
}
