/*
 * Holds fixed physics settings as compile-time constants, in one group for modeling and one for
 * freehand.
 */
namespace RobotStudio.Services.Physics
{
    /// <summary>
    /// Contains various parameters defining the physics settings
    /// </summary>
    internal static class PhysicsParameters
    {
        public const float ModelingVelocityDamping = 1e3f;
        public const double ModelingExternalTimeStep = 1e-1;
        /// <summary>
        /// The external step of 0.1 is five times this internal step of 0.02.
        /// </summary>
        public const double ModelingInternalTimeStep = 2e-2;

        public const float FreehandVelocityDamping = 1e1f;
        public const double FreehandComplianceFactor = 5e2;
        /// <summary>
        /// This is 100 times the general freehand factor of 5e2.
        /// </summary>
        public const double FreehandCableComplianceFactor = 5e4;
        public const double FreehandForcedCableComplianceFactor = 1e3;
    }
}
