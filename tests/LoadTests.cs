/*
 * Loading the repo's mod folder as the game does gives every def of the mod, with its classes.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace TVirus.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingTheModFolderGivesEachDefWithItsClassesResolved()
        {
            Assert.Equal("TVirus", Host.Mod.name);
            Assert.True(DefDatabase<FactionDef>.GetNamed("RE_TVirusFaction").permanentEnemy);
            Assert.Equal(50f, DefDatabase<PawnKindDef>.GetNamed("RE_Zombie_civilian").combatPower);
            Assert.NotNull(DefDatabase<HediffDef>.GetNamed("RE_Virus"));
            Assert.Equal(typeof(JobDriver_TyrantHunt), DefDatabase<JobDef>.GetNamed("TyrantHunt").driverClass);
            Assert.Equal(typeof(JobDriver_TVirusHunt), DefDatabase<JobDef>.GetNamed("TVirusHunt").driverClass);
            Assert.Contains(DefDatabase<IncidentDef>.AllDefs, d => d.Worker is IncidentWorker_TVirusHorde);
            Assert.Contains(DefDatabase<IncidentDef>.AllDefs, d => d.Worker is IncidentWorker_TVirusTyrant);

            ThingDef civilian = DefDatabase<PawnKindDef>.GetNamed("RE_Zombie_civilian").race;
            ThingDef tyrant = DefDatabase<PawnKindDef>.GetNamed("RE_Tyrant").race;
            Assert.Contains("zombie", civilian.defName.ToLower());
            Assert.Contains("zombie", tyrant.defName.ToLower());
            Assert.Equal(civilian.defName, civilian.race.thinkTreeMain.defName);
            ThinkNode active = civilian.race.thinkTreeMain.thinkRoot.subNodes.Single();
            Assert.IsType<ThinkNode_Conditional_TVirusActive>(active);
            Assert.Equal(new[] { typeof(JobGiver_TVirusAttack), typeof(JobGiver_TVirusBreakDoors), typeof(JobGiver_TVirusFightEnemy), typeof(JobGiver_TVirusHerdWander) },
                active.subNodes.Select(n => n.GetType()));
            Assert.Equal(new[] { typeof(JobGiver_TyrantAttack), typeof(JobGiver_TVirusWander) },
                tyrant.race.thinkTreeMain.thinkRoot.subNodes.Select(n => n.GetType()));
        }
    }
}
