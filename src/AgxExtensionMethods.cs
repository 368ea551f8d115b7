/*
 * Converts matrices and 3D vectors between the RobotStudio math types and the agx types. It also
 * provides a dictionary lookup that returns the value type's default instead of throwing when a
 * key is missing.
 */
namespace RobotStudio.Services.Physics
{
    public static class AgxExtensionMethods
    {
        public static agx.AffineMatrix4x4 ToAgxMatrix(this ABB.Robotics.Math.Matrix4 m)
        {
            // The members x, y, z and t each supply four consecutive constructor arguments, in
            // that order.
            return new agx.AffineMatrix4x4(
                m.x.x, m.x.y, m.x.z, m.x.w,
                m.y.x, m.y.y, m.y.z, m.y.w,
                m.z.x, m.z.y, m.z.z, m.z.w,
                m.t.x, m.t.y, m.t.z, m.t.w);
        }

        public static ABB.Robotics.Math.Matrix4 ToRsMatrix(this agx.AffineMatrix4x4 m)
        {
            return new ABB.Robotics.Math.Matrix4(
                new ABB.Robotics.Math.Vector4(m.at(0, 0), m.at(0, 1), m.at(0, 2), m.at(0, 3)),
                new ABB.Robotics.Math.Vector4(m.at(1, 0), m.at(1, 1), m.at(1, 2), m.at(1, 3)),
                new ABB.Robotics.Math.Vector4(m.at(2, 0), m.at(2, 1), m.at(2, 2), m.at(2, 3)),
                new ABB.Robotics.Math.Vector4(m.at(3, 0), m.at(3, 1), m.at(3, 2), m.at(3, 3)));
        }

        public static agx.Vec3 ToAgxVector(this ABB.Robotics.Math.Vector3 vec)
        {
            return new agx.Vec3(vec.x, vec.y, vec.z);
        }

        public static ABB.Robotics.Math.Vector3 ToRsVector(this agx.Vec3 vec)
        {
            return new ABB.Robotics.Math.Vector3(vec.x, vec.y, vec.z);
        }

        public static U GetValue<T, U>(this System.Collections.Generic.IDictionary<T, U> dict, T key) 
        {
            U u;
            // The TryGetValue result is ignored, so a missing key leaves u at default(U), e.g. 0
            // for int or null for a reference type.
            dict.TryGetValue(key, out u);
            return u;
        }

    }
}
