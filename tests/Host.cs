/*
 * Test helpers: the example's game part (mod folder, colony, incidents) on a new game's map,
 * pawns to spawn, the think tree to ask and ticks to run.
 */
using System.Linq;
using RimWorld;
using TVirus.Example;
using Verse;
using Verse.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TVirus.Tests
{
    internal static class Host
    {
        public static readonly ModMetaData Mod;

        static Host()
        {
            Mod = Program.LoadMod();
        }

        public static Map NewMap(int size = 30)
        {
            // The horde's shared building target is static, so the last game's buildings go.
            Find.Maps.ForEach(old => old.listerThings.buildings.ToList().ForEach(b => b.Destroy()));
            Find.NewGame(1);
            return new Map(size);
        }

        public static Pawn SpawnPawn(Map map, string kind, int x, int z, string faction)
        {
            Faction owner = Find.FactionManager.AllFactions.FirstOrDefault(f => f.def.defName == faction);
            return (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed(kind), owner), new IntVec3(x, z), map);
        }

        public static Pawn Zombie(Map map, int x, int z) => SpawnPawn(map, "RE_Zombie_civilian", x, z, "RE_TVirusFaction");

        public static Pawn Colonist(Map map, int x, int z) => SpawnPawn(map, "Colonist", x, z, "PlayerColony");

        public static Job Think(Pawn pawn) => pawn.RaceProps.thinkTreeMain.thinkRoot.TryIssueJob(pawn, out _);

        public static void Run(int ticks)
        {
            for (int i = 0; i < ticks; i++)
                Find.TickManager.DoSingleTick();
        }
    }
}
