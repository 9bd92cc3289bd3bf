using System.Globalization;
using UnityEngine;

namespace Mk.Common
{
    /// <summary>
    /// A point or direction on the map: grid coordinates, or world x and z.
    /// </summary>
    public struct MkVector2
    {
        public static readonly MkVector2 zero = new MkVector2(0f, 0f);

        public float x;
        public float y;

        public MkVector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// The world point (x, 0, y).
        /// </summary>
        public Vector3 toVector3 => new Vector3(x, 0f, y);

        public MkVector2 AddX(float dx) => new MkVector2(x + dx, y);

        public bool isNaN() => float.IsNaN(x) || float.IsNaN(y);

        public static MkVector2 operator +(MkVector2 a, MkVector2 b) => new MkVector2(a.x + b.x, a.y + b.y);

        public override string ToString()
        {
            return "(" + x.ToString("0.##", CultureInfo.InvariantCulture) + ", " + y.ToString("0.##", CultureInfo.InvariantCulture) + ")";
        }
    }
}
