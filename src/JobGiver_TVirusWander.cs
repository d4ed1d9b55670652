/*
 * Wanders within 8 cells of the pawn's current position, so the root moves with the pawn and it
 * drifts freely, pausing 60–180 ticks between moves.
 */
using Verse;
using Verse.AI;
using RimWorld;

namespace TVirus
{
    public class JobGiver_TVirusWander : JobGiver_Wander
    {
        public JobGiver_TVirusWander()
        {
            wanderRadius = 8f;
            ticksBetweenWandersRange = new IntRange(60, 180);
            maxDanger = Danger.Deadly;
        }

        protected override IntVec3 GetWanderRoot(Pawn pawn)
        {
            return pawn.Position;
        }
    }
}
