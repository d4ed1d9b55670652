/*
 * Gates a branch of the pawn's think tree so it runs only while the pawn is present, spawned, and
 * not downed, dead, in a mental state or drafted.
 */
using Verse;
using Verse.AI;

namespace TVirus
{
    public class ThinkNode_Conditional_TVirusActive : ThinkNode_Conditional
    {
        protected override bool Satisfied(Pawn pawn)
        {
            if (pawn == null)
                return false;

            if (!pawn.Spawned)
                return false;

            if (pawn.Downed)
                return false;

            if (pawn.Dead)
                return false;

            if (pawn.InMentalState)
                return false;

            if (pawn.Drafted)
                return false;

            return true;
        }
    }
}
