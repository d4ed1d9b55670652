/*
 * The mod folder as the game loads it, and the horde and Tyrant incidents fired through their defs.
 */
using System.Linq;
using RimWorld;
using TVirus.Example;
using Verse;
using Xunit;

namespace TVirus.Tests
{
    /// <summary>
    /// Reads the defs that Host.Mod loaded and fires incidents through Program.Fire. The shared
    /// Host static constructor means the mod folder is loaded once for every test class.
    /// </summary>
    public class ModTests
    {
        [Fact]
        public void LoadingTheModFolderGivesEachDefWithItsClassesResolved()
        {
            Assert.Equal("TVirus", Host.Mod.name);
            Assert.True(DefDatabase<FactionDef>.GetNamed("RE_TVirusFaction").permanentEnemy);
            Assert.NotNull(DefDatabase<HediffDef>.GetNamed("RE_Virus"));
            Assert.Equal(typeof(JobDriver_TyrantHunt), DefDatabase<JobDef>.GetNamed("TyrantHunt").driverClass);
            Assert.Equal(typeof(JobDriver_TVirusHunt), DefDatabase<JobDef>.GetNamed("TVirusHunt").driverClass);
            // Assert.Equal on sequences fixes both the count and the order, so exactly these two
            // incident workers must be loaded.
            Assert.Equal(new[] { typeof(IncidentWorker_TVirusHorde), typeof(IncidentWorker_TVirusTyrant) },
                DefDatabase<IncidentDef>.AllDefs.Select(d => d.Worker.GetType()));

            PawnKindDef civilian = DefDatabase<PawnKindDef>.GetNamed("RE_Zombie_civilian");
            Assert.Equal(50f, civilian.combatPower);
            // Single() fails unless the root has exactly one subnode, and the cast fails unless
            // that subnode is the active-check conditional.
            var active = (ThinkNode_Conditional_TVirusActive)civilian.race.race.thinkTreeMain.thinkRoot.subNodes.Single();
            // The four givers under the conditional are compared in this exact order and number.
            Assert.Equal(new[] { typeof(JobGiver_TVirusAttack), typeof(JobGiver_TVirusBreakDoors), typeof(JobGiver_TVirusFightEnemy), typeof(JobGiver_TVirusHerdWander) },
                active.subNodes.Select(n => n.GetType()));
            ThingDef tyrant = DefDatabase<PawnKindDef>.GetNamed("RE_Tyrant").race;
            Assert.Equal(new[] { typeof(JobGiver_TyrantAttack), typeof(JobGiver_TVirusWander) },
                tyrant.race.thinkTreeMain.thinkRoot.subNodes.Select(n => n.GetType()));
            // Both the civilian race and the Tyrant race must have "zombie" in their defName,
            // compared case-insensitively.
            Assert.All(new[] { civilian.race, tyrant }, race => Assert.Contains("zombie", race.defName.ToLower()));
        }

        /// <summary>
        /// Selects pawns by race ThingDef name rather than kind, so civilians and the Tyrant are
        /// both picked up. TyrantArrives relies on this. The match is case-sensitive on "Zombie".
        /// </summary>
        private static Pawn[] Infected(Map map) => map.mapPawns.AllPawnsSpawned.Where(p => p.def.defName.Contains("Zombie")).ToArray();

        [Fact]
        public void HordeBringsAsManyCiviliansAsThePointsBuyNearOneEdgeCell()
        {
            Map map = Host.NewMap();
            // Ten colonists set the points the horde spends on civilians.
            Program.Colony(map, 10);

            Assert.True(Program.Fire(map, "RE_TVirusHorde"));
            Pawn[] horde = Infected(map);
            Assert.InRange(horde.Length, 17, 24);
            Assert.All(horde, p => Assert.Equal("RE_Zombie_civilian", p.kindDef.defName));
            Assert.All(horde, p => Assert.Equal("RE_TVirusFaction", p.Faction.def.defName));
            // Every civilian must be within 20 cells of the first one spawned, so the horde lands
            // around a single edge cell.
            Assert.All(horde, p => Assert.InRange(p.Position.DistanceTo(horde[0].Position), 0f, 20f));
            Letter letter = Find.LetterStack.letters.Single();
            Assert.Equal(LetterDefOf.ThreatBig, letter.def);
            // The ThreatBig letter points at the first civilian spawned.
            Assert.Same(horde[0], letter.lookTarget);
        }

        [Fact]
        public void HordePointsAreCutToOnePercentWithSeventyInfectedOnTheMap()
        {
            Map map = Host.NewMap();
            Program.Colony(map, 25);
            // Seventy civilians stacked on one cell count as infected already on the map before
            // the incident fires.
            for (int i = 0; i < 70; i++)
                Host.Zombie(map, 2, 2);

            Assert.False(Program.Fire(map, "RE_TVirusHorde"));
            // The count staying at exactly 70 shows the failed incident spawned no one.
            Assert.Equal(70, Infected(map).Length);
        }

        [Fact]
        public void TyrantArrivesAtAnEdgeCellInAPermanentManhunterState()
        {
            Map map = Host.NewMap();

            Assert.True(Program.Fire(map, "RE_TVirusTyrant"));
            Pawn tyrant = Infected(map).Single();
            Assert.Equal("RE_Tyrant", tyrant.kindDef.defName);
            Assert.Equal("RE_TVirusFaction", tyrant.Faction.def.defName);
            // On the default 30-cell map, one coordinate of 0 or 29 places the Tyrant on an edge.
            Assert.Contains(0, new[] { tyrant.Position.x, tyrant.Position.z, 29 - tyrant.Position.x, 29 - tyrant.Position.z });
            Assert.Equal(MentalStateDefOf.ManhunterPermanent, tyrant.MentalStateDef);
            Assert.Same(tyrant, Find.LetterStack.letters.Single().lookTarget);
        }

        [Fact]
        public void BothIncidentsFailWhenEveryEdgeCellIsWalled()
        {
            Map map = Host.NewMap(10);
            Host.Colonist(map, 5, 5);
            for (int i = 0; i < 10; i++)
            {
                // Each i walls four edge cells. Over i = 0..9 this covers all 36 edge cells of the
                // 10-cell map, with the corners built twice.
                foreach (IntVec3 c in new[] { new IntVec3(i, 0), new IntVec3(i, 9), new IntVec3(0, i), new IntVec3(9, i) })
                    Program.Build(map, "Wall", c);
            }

            Assert.False(Program.Fire(map, "RE_TVirusHorde"));
            Assert.False(Program.Fire(map, "RE_TVirusTyrant"));
            // Only the colonist remains, so neither incident spawned anything.
            Assert.Single(map.mapPawns.AllPawnsSpawned);
        }
    }
}
