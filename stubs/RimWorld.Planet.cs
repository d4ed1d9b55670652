/*
 * Stand-in of the host game (RimWorld.Planet): what an incident can target.
 */
namespace RimWorld.Planet;

public interface IIncidentTarget
{
    int Tile { get; }
}
