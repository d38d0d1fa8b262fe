// Stand-in for Cinemachine's UnityVectorExtensions (Cinemachine.Utility), the Vector3 helpers UnityQuaternionExtensions calls.
using UnityEngine;

namespace Cinemachine.Utility
{
    public static class UnityVectorExtensions
    {
        private const float Epsilon = 0.0001f;

        // Shorter than Epsilon.
        public static bool AlmostZero(this Vector3 v) => v.sqrMagnitude < Epsilon * Epsilon;

        // The vector with its part along planeNormal removed (not normalised).
        public static Vector3 ProjectOntoPlane(this Vector3 vector, Vector3 planeNormal)
        {
            float n = planeNormal.sqrMagnitude;
            if (n == 0f)
                return vector;
            return vector - planeNormal * (Vector3.Dot(vector, planeNormal) / n);
        }

        // The angle in degrees from one vector to the other, signed as the turn about refNormal
        // that Quaternion.AngleAxis makes, e.g. forward to right about up is +90.
        public static float SignedAngle(this Vector3 from, Vector3 to, Vector3 refNormal)
        {
            float angle = Vector3.Angle(from, to);
            return Vector3.Dot(Vector3.Cross(from, to), refNormal) < 0f ? -angle : angle;
        }
    }
}
