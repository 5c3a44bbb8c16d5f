/*
 * Names the D50 and D65 white points, with Video an alias of D65.
 */
using Octopus.Colori.Core.Maths.Color;
using OpenTK.Mathematics;

namespace Octopus.Colori.Core.Maths
{
    namespace Color
    {
        /* WHITE POINT */
        public enum WhitePoint
        {
            D50,

            D65,
            Video = D65
        }
    }
}
