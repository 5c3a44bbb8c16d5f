/*
 * Adds a direction test for PlaybackVelocity. Only values whose integer form is positive count as
 * forward, so zero and negative values count as backward.
 */
using OpenTK.Mathematics;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Project;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Core.Playback
{
    public static class Extensions
    {
        public static bool IsForward(this PlaybackVelocity velocity)
        {
            return (int)velocity > 0;
        }
    }
}
