using UnityEngine;

namespace Cinemachine.Utility
{
    /// <summary>
    /// Just a few simple extensions to aid in transitioning between Quaternions and 
    /// the Euler angles they represent.
    /// </summary>
    public static class UnityQuaternionExtensions
    {
        /// <summary>
        /// A reference-up-vector aware Slerp.  This function performs 
        /// a spherical interpolation between two quaternions A and B, with 
        /// reference to a specified up vector.  If the angle between A and B
        /// around the up vector is > 180 degrees, then Slerp would make a mistake
        /// moving from left to right.  This method interpolates the Euler angles
        /// of both orientations expressed in a frame aligned with the up vector.
        /// The result is a slerp that produces the expected
        /// left/right motion around a globally-up axis.
        /// <param name="qA">Quaternion A</param>
        /// <param name="qB">Quaternion B</param>
        /// </summary>
        public static Quaternion SlerpWithReferenceUp(Quaternion qA, Quaternion qB, float t, Vector3 up)
        {
            // Project the orientation onto the horizontal plane as much as possible
            var fA = (qA * Vector3.forward).ProjectOntoPlane(up);
            // Both forwards are flattened onto the plane normal to up so that only their heading
            // around up is compared.
            var fB = (qB * Vector3.forward).ProjectOntoPlane(up);
            // A forward parallel to up projects to zero, and no up-aligned frame can be built from
            // it, so plain Slerp is used instead.
            if (fA.AlmostZero() || fB.AlmostZero())  // up is parallel to at least one of our vectors
            {
                return Quaternion.Slerp(qA, qB, t); // do the best we can...
            }

            // Make local quaternions with up vector as the 'up'
            var refFrame = Quaternion.LookRotation(fA, up);
            // In this frame A's heading is straight ahead and up is local y, so the Euler y angle
            // of each orientation is its heading around up.
            var qAlocal = Quaternion.Inverse(refFrame) * qA;
            var qBlocal = Quaternion.Inverse(refFrame) * qB;

            // Do the math in local space
            var eA = qAlocal.eulerAngles;
            var eB = qBlocal.eulerAngles;
            // LerpAngle takes the short way round for each angle, so 350 to 10 at t = 0.5 gives 0,
            // not 180.
            return refFrame * Quaternion.Euler(
                Mathf.LerpAngle(eA.x, eB.x, t),            
                Mathf.LerpAngle(eA.y, eB.y, t),
                Mathf.LerpAngle(eA.z, eB.z, t));
        }

        /// <summary>
        /// Returns the normalized value of the quaternion
        /// </summary>
        public static Quaternion Normalized(this Quaternion q)
        {
            var v = new Vector4(q.x, q.y, q.z, q.w).normalized;
            return new Quaternion(v.x, v.y, v.z, v.w);
        }

        /// <summary>
        /// Do the math to get a delta-rotation that can be applied and will result
        /// in the camera transitioning to aim at a target.
        /// </summary>
        /// <param name="orient">The camera's orientation</param>
        /// <param name="lookAtDir">The direction to the target</param>
        /// <param name="worldUp">The global 'up' direction</param>
        /// <returns>The amount by which to rotate the camera to face the desired direction.
        /// Components are (x=pitch,y=yaw).</returns>
        public static Vector2 GetCameraRotationToTarget(
            this Quaternion orient, Vector3 lookAtDir, Vector3 worldUp)
        {
            // A zero direction has no heading or pitch, so no rotation is returned.
            if (lookAtDir.AlmostZero())
                return Vector2.zero;

            // Work in local space
            var inv = Quaternion.Inverse(orient);
            // In camera-local space the camera looks along Vector3.forward, so both angles are
            // measured from it.
            var up = inv * worldUp;
            lookAtDir = inv * lookAtDir;

            // Compute relative heading and pitch
            var heading = 0f;
            var fwdLookAt = lookAtDir.ProjectOntoPlane(up); // project onto a horizontal plane
            if (!fwdLookAt.AlmostZero())
            {
                // xz = 0 plane
                var fwdCamera = Vector3.forward.ProjectOntoPlane(up);
                // When the camera looks along up, its forward flattens to zero. Its own down or up
                // axis, whichever is opposite the look direction, then serves as the heading
                // reference.
                if (fwdCamera.AlmostZero())
                {
                    // At a pole, looking straight up or down.
                    if (Vector3.Dot(Vector3.forward, up) > 0)
                        fwdCamera = Vector3.down.ProjectOntoPlane(up);
                    else
                        fwdCamera = Vector3.up.ProjectOntoPlane(up);
                }
                heading = fwdCamera.SignedAngle(fwdLookAt, up);
            }

            // Rotate vertically to eliminate heading error
            var headingRot = Quaternion.AngleAxis(heading, up);
            // Pitch is measured after the heading turn, about the turned right axis, so the two
            // angles do not mix.
            var pitch = (headingRot * Vector3.forward).SignedAngle(lookAtDir, headingRot * Vector3.right);
            return new Vector2(pitch, heading);
        }

        /// <summary>
        /// Apply a delta rotation to this orientation.
        /// </summary>
        /// <param name="orient">The camera's orientation</param>
        /// <param name="rot">The delta rotation. Components are (pitch, yaw).
        /// This must be a rotation returned by GetCameraRotationToTarget() </param>
        /// <param name="worldUp">This must be the same up vector that was passed to
        /// GetCameraRotationToTarget()</param>
        public static Quaternion ApplyCameraRotation(this Quaternion orient, Vector2 rot, Vector3 worldUp)
        {
            // Rotate horizontally about the world up
            var pitchRot = Quaternion.AngleAxis(rot.x, Vector3.right);
            // The order matters: heading on the left turns about world up, and pitch on the right
            // turns about the camera's own right axis. This undoes how GetCameraRotationToTarget
            // measured them.
            var headingRot = Quaternion.AngleAxis(rot.y, worldUp);
            return headingRot * orient * pitchRot;
        }
    }
}
