/*
 * The Tyrant's hunt, the TVirusHunt driver and the assault points of each map, as the game runs them.
 */
using System.Linq;
using RimWorld;
using TVirus.Example;
using Verse;
using Verse.AI;
using Xunit;

namespace TVirus.Tests
{
    /// <summary>
    /// Tests the Tyrant, which arrives by firing its real incident, alongside the TVirusHunt driver
    /// run directly on colonists and the per-map assault points.
    /// </summary>
    public class TyrantTests
    {
        /// <summary>
        /// Fires the Tyrant incident, requires it to succeed, and returns the one Tyrant it
        /// spawned.
        /// </summary>
        private static Pawn Tyrant(Map map)
        {
            Assert.True(Program.Fire(map, "RE_TVirusTyrant"));
            return map.mapPawns.AllPawnsSpawned.Single(p => p.kindDef.defName == "RE_Tyrant");
        }

        [Fact]
        public void TyrantHuntsTheNearestColonistWithoutTheVirus()
        {
            Map map = Host.NewMap();
            Pawn[] colonists = { Host.Colonist(map, 15, 15), Host.Colonist(map, 16, 16) };
            Pawn tyrant = Tyrant(map);
            // Standing on the Tyrant's own cell, this colonist is the closest of all. Skipping it
            // shows the RE_Virus hediff takes a pawn out of the prey list.
            Pawn infected = Host.Colonist(map, tyrant.Position.x, tyrant.Position.z);
            infected.health.hediffSet.hediffs.Add(DefDatabase<HediffDef>.GetNamed("RE_Virus"));
            // Nearest is decided before any tick, from positions set at spawn.
            Pawn nearest = colonists.OrderBy(c => c.Position.DistanceTo(tyrant.Position)).First();

            Host.Run(1);
            Assert.Equal("TyrantHunt", tyrant.CurJobDef.defName);
            Assert.Same(nearest, tyrant.CurJob.targetA.Thing);
            Host.Run(400);
            Assert.True(nearest.Dead);
            Assert.False(infected.Dead);
        }

        [Fact]
        public void TyrantStrikesTheFirstBuildingOnThePathToAWalledColonist()
        {
            Map map = Host.NewMap();
            Pawn colonist = Program.Colony(map, 1, door: false).Single();
            Pawn tyrant = Tyrant(map);

            Host.Run(1);
            // With the colonist walled in, the first job targets a building instead of the
            // colonist.
            Assert.IsAssignableFrom<Building>(tyrant.CurJob.targetA.Thing);
            Host.Run(1500);
            Assert.True(colonist.Dead);
        }

        [Fact]
        public void TyrantWithNoPreyWandersWithin8Cells()
        {
            Map map = Host.NewMap();
            Pawn tyrant = Tyrant(map);
            for (int t = 0; t < 300; t++)
            {
                Host.Run(1);
                // Each Goto is checked against the Tyrant's position on the tick the job is seen,
                // and must end within 8 cells.
                if (tyrant.CurJobDef == JobDefOf.Goto)
                    Assert.InRange(tyrant.CurJob.targetA.Cell.DistanceTo(tyrant.Position), 0f, 8f);
            }
        }

        /// <summary>
        /// Starts a TVirusHunt job on the prey with the given attack limit. When loaded is passed,
        /// StartJob resumes with that restored driver instead of building a new one.
        /// </summary>
        private static JobDriver Hunt(Pawn hunter, Thing prey, int maxNumMeleeAttacks, JobDriver loaded = null)
        {
            var job = new Job(DefDatabase<JobDef>.GetNamed("TVirusHunt"), prey) { maxNumMeleeAttacks = maxNumMeleeAttacks };
            hunter.jobs.StartJob(job, null, loaded);
            return hunter.jobs.curDriver;
        }

        [Fact]
        public void TVirusHuntSucceedsOnItsLastHitAndKeepsItsCountThroughASave()
        {
            Map map = Host.NewMap();
            Pawn prey = Host.Colonist(map, 20, 5);
            JobDriver driver = Hunt(Host.Colonist(map, 5, 5), prey, 3);
            // Stops once the prey drops to 80 hit points or lower, so the save happens partway
            // through the allowed hits.
            for (int t = 0; t < 500 && prey.HitPoints > 80; t++)
                Host.Run(1);

            // The driver's state goes through Scribe into a new JobDriver_TVirusHunt. That new
            // driver is then handed back to StartJob by Hunt.
            string saved = Scribe.SaveToString(driver);
            var loaded = new JobDriver_TVirusHunt();
            Scribe.LoadFromString(saved, loaded);
            Hunt(driver.pawn, prey, 3, loaded);
            Host.Run(500);
            Assert.Equal(JobCondition.Succeeded, loaded.endCondition);
            // Success with the prey at exactly 70 is the check that the hit count survived the
            // save, rather than restarting from zero.
            Assert.Equal(70, prey.HitPoints);
        }

        [Fact]
        public void TVirusHuntTurnsOnTheBlockerAndEndsWhenItsPreyIsDowned()
        {
            Map map = Host.NewMap();
            Pawn prey = Program.Colony(map, 1, door: false).Single();
            Pawn hunter = Host.Colonist(map, 5, 13);
            // Starting from (5, 13), the job's target is no longer the prey but a building. The
            // driver has turned the hunt onto the blocker.
            Assert.IsAssignableFrom<Building>(Hunt(hunter, prey, 0).job.targetA.Thing);

            hunter.Position = new IntVec3(12, 13);
            // From (12, 13) the hunt is expected to reach the prey, down it, and end Incompletable
            // rather than Succeeded.
            JobDriver driver = Hunt(hunter, prey, 0);
            Host.Run(1500);
            Assert.Equal(JobCondition.Incompletable, driver.endCondition);
            Assert.True(prey.Downed);
        }

        [Fact]
        public void AssaultPointsRefreshNearOnesGiveTheClosestAndExpire()
        {
            Map map = Host.NewMap(100);
            var assault = map.GetComponent<MapComponent_ZombieAssault>();
            assault.AddPoint(new IntVec3(10, 10), 100);
            Host.Run(50);
            // Added 3 cells from (10, 10) at tick 50, this point refreshes the existing one
            // instead of adding a second.
            assault.AddPoint(new IntVec3(13, 10), 100);
            assault.AddPoint(new IntVec3(30, 10), 10);

            // From (12, 10), a separate (13, 10) point would be 1 cell away against 2. Getting
            // (10, 10) back shows the refresh merged the two.
            Assert.Equal(new IntVec3(10, 10), assault.GetClosestPoint(new IntVec3(12, 10)));
            Assert.Equal(new IntVec3(30, 10), assault.GetClosestPoint(new IntVec3(28, 10)));
            Assert.Equal(IntVec3.Invalid, assault.GetClosestPoint(new IntVec3(90, 90)));
            Host.Run(10);
            // At tick 60 both points remain. The point added with 10 at tick 50 is gone one tick
            // later, at tick 61.
            Assert.Equal(2, assault.assaultPoints.Count);
            Host.Run(1);
            Assert.Single(assault.assaultPoints);
            Host.Run(89);
            Assert.Single(assault.assaultPoints);
            Host.Run(1);
            // The refreshed point disappears at tick 151, 101 ticks after the refresh at tick 50.
            // Its lifetime of 100 was therefore counted from the refresh, not from tick 0.
            Assert.Empty(assault.assaultPoints);
        }
    }
}
