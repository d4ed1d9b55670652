/*
 * Configures the game's standard fight-enemy job giver for infected pawns. Targets are picked up
 * within 25 cells and kept up to 50, non-combatants are ignored, ability verbs are off, and melee
 * jobs expire after 240–540 ticks.
 */
using RimWorld;
using Verse;
using Verse.AI;

namespace TVirus
{
    public class JobGiver_TVirusFightEnemy : JobGiver_AIFightEnemy
    {
        public JobGiver_TVirusFightEnemy()
        {
            targetAcquireRadius = 25f;
            targetKeepRadius = 50f;
            chaseTarget = true;
            ignoreNonCombatants = true;
        }

        protected override IntRange ExpiryInterval_Melee => CheckInterval;
        protected override int TicksSinceEngageToLoseTarget => 4200;
        protected override bool DisableAbilityVerbs => true;

        /// <summary>
        /// This override and the three below only call the base class and change nothing.
        /// </summary>
        protected override Job TryGiveJob(Pawn pawn)
        {
            return base.TryGiveJob(pawn);
        }

        protected override Thing FindAttackTarget(Pawn pawn)
        {
            return base.FindAttackTarget(pawn);
        }

        protected override Job MeleeAttackJob(Pawn pawn, Thing enemyTarget)
        {
            return base.MeleeAttackJob(pawn, enemyTarget);
        }

        protected override bool ShouldLoseTarget(Pawn pawn)
        {
            return base.ShouldLoseTarget(pawn);
        }

        /// <summary>
        /// Never reports a shooting position, so the base giver gets no ranged spot from this
        /// class.
        /// </summary>
        protected override bool TryFindShootingPosition(Pawn pawn, out IntVec3 dest, Verb verbToUse = null)
        {
            dest = IntVec3.Invalid;
            return false;
        }

        private static readonly IntRange CheckInterval = new IntRange(240, 540);
    }
}
