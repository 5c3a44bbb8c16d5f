/*
 * Player is an empty class in the Timeline namespace, with no members.
 */
namespace Octopus.Colori.Core.Timeline;

public class Player
{
}
