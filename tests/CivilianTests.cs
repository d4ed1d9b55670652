/*
 * Infected civilians acting through their race's think tree from the Defs, as the game runs it.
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
    /// Each test starts a fresh game and map through Host.NewMap. It then checks zombie behaviour
    /// in one of two ways: by asking the race's think tree for a single job with Host.Think, or by
    /// running real ticks and inspecting the job the game actually started.
    /// </summary>
    public class CivilianTests
    {
        [Fact]
        public void TVirusActiveRunsTheBranchOnlyForAnActivePawn()
        {
            Map map = Host.NewMap();
            Pawn zombie = Host.Zombie(map, 5, 5);
            Host.Colonist(map, 8, 5);
            // A colonist three cells away gives an active zombie something to do, so a non-null
            // job shows the conditional let the tree reach its givers.
            Assert.NotNull(Host.Think(zombie));

            // Drafting alone makes the whole tree return null. It is undone before the next case,
            // so only the mental state is in play there.
            zombie.Drafted = true;
            Assert.Null(Host.Think(zombie));
            zombie.Drafted = false;
            // A Manhunter mental state also closes the branch, even though the nearby colonist is
            // still there.
            zombie.mindState.mentalStateHandler.TryStartMentalState(MentalStateDefOf.Manhunter, null, false, false, false, null, false, false, false);
            Assert.Null(Host.Think(zombie));
        }

        [Fact]
        public void TVirusAttackChasesTheNearestPreyAndKillsIt()
        {
            Map map = Host.NewMap();
            Pawn zombie = Host.Zombie(map, 5, 5);
            Pawn far = Host.Colonist(map, 25, 5);
            Pawn near = Host.Colonist(map, 20, 5);

            // One tick is enough for the zombie to pick a job. The near colonist is 15 cells away
            // and the far one 20, so the nearer is expected.
            Host.Run(1);
            Assert.Same(near, zombie.CurJob.targetA.Thing);
            Host.Run(2000);
            Assert.True(near.Dead);
            // The far colonist surviving the same 2000 ticks shows that only the chosen target was
            // attacked.
            Assert.False(far.Dead);
        }

        [Fact]
        public void TVirusAttackKeepsAChaseTo40CellsAndTakesNoInfectedOrOwnFaction()
        {
            Map map = Host.NewMap(60);
            var giver = new JobGiver_TVirusAttack();
            Pawn zombie = Host.Zombie(map, 5, 5);
            // A null faction name matches no faction, so this civilian spawns without one. It is
            // still infected by kind.
            Host.SpawnPawn(map, "RE_Zombie_civilian", 6, 5, null);
            Host.SpawnPawn(map, "Colonist", 7, 5, "RE_TVirusFaction");
            Host.Colonist(map, 40, 5);
            // With only an infected pawn, a same-faction pawn and a colonist 35 cells off, the
            // giver issues no job.
            Assert.Null(giver.TryIssueJob(zombie, out _));

            Pawn chased = Host.Colonist(map, 44, 5);
            // Starting AttackMelee on a colonist 39 cells away makes it the current chase. The
            // giver then returns null and keeps that chase, even though a colonist 3 cells away is
            // added next.
            zombie.jobs.StartJob(JobMaker.MakeJob(JobDefOf.AttackMelee, chased));
            Pawn near = Host.Colonist(map, 8, 5);
            Assert.Null(giver.TryIssueJob(zombie, out _));
            // At 46 the chased pawn is 41 cells off, past the 40-cell limit, so the giver drops it
            // and targets the near colonist.
            chased.Position = new IntVec3(46, 5);
            Assert.Same(near, giver.TryIssueJob(zombie, out _).targetA.Thing);
        }

        [Fact]
        public void TVirusBreakDoorsStrikesTheDoorToPreySeenThroughAFenceAndGoesThrough()
        {
            Map map = Host.NewMap();
            Pawn colonist = Program.Colony(map, 1).Single();
            // The test relies on Program.Colony putting the colony's door at (16, 13).
            Thing door = map.EdificeAt(new IntVec3(16, 13));
            Pawn[] zombies = { Host.Zombie(map, 6, 13), Host.Zombie(map, 6, 12), Host.Zombie(map, 6, 14) };

            Host.Run(1);
            Assert.All(zombies, z => Assert.Same(door, z.CurJob.targetA.Thing));
            Host.Run(1500);
            Assert.True(door.Destroyed);
            // Hit points below 100 after the door falls show that the zombies went through and
            // reached the colonist.
            Assert.True(colonist.HitPoints < 100);
        }

        [Fact]
        public void TVirusFightEnemyGivesAMeleeJobOnAHostileWithin25CellsThatAFenceAloneKeepsOut()
        {
            Map map = Host.NewMap(50);
            Pawn colonist = Program.Colony(map, 1, door: false).Single();
            Pawn zombie = Host.Zombie(map, 6, 13);

            Job job = Host.Think(zombie);
            Assert.Same(colonist, job.targetA.Thing);
            // The melee job must expire somewhere between 240 and 540 ticks and must not kill a
            // downed target.
            Assert.InRange(job.expiryInterval, 240, 540);
            Assert.False(job.killIncappedTarget);
            zombie.Position = new IntVec3(13, 40);
            // Clearing enemyTarget stops the first call's target from carrying over. From (13, 40)
            // the tree must then answer with some job other than AttackMelee.
            zombie.mindState.enemyTarget = null;
            Assert.NotEqual(JobDefOf.AttackMelee, Host.Think(zombie).def);
        }

        [Fact]
        public void TVirusHerdWanderAmblesPausesAndStrikesANearBuildingTogether()
        {
            Map map = Host.NewMap(40);
            Thing wall = Program.Build(map, "Wall", new IntVec3(20, 20));
            Pawn[] herd = { Host.Zombie(map, 15, 15), Host.Zombie(map, 24, 24), Host.Zombie(map, 16, 25) };
            // The last job seen per zombie, so each new job is checked only once, when it first
            // appears.
            var jobs = herd.ToDictionary(z => z, z => (Job)null);
            bool paused = false;
            for (int t = 0; t < 6000 && !wall.Destroyed; t++)
            {
                Host.Run(1);
                foreach (Pawn z in herd.Where(z => z.CurJob != jobs[z]))
                {
                    Job job = jobs[z] = z.CurJob;
                    // Every Goto must amble and lead at most 10 cells from where the zombie stood
                    // when the job was first seen.
                    if (job?.def == JobDefOf.Goto)
                        Assert.True(job.locomotionUrgency == LocomotionUrgency.Amble && job.targetA.Cell.DistanceTo(z.Position) <= 10f);
                    // A Wait of at most 140 ticks counts as a pause. The flag is OR-ed, so one
                    // pause by any zombie is enough.
                    paused |= job?.def == JobDefOf.Wait && job.expiryInterval <= 140;
                }
            }
            Assert.True(paused && wall.Destroyed);
        }
    }
}
