// Stand-in for AGX Dynamics (namespace agx), written for this project from what the physics service calls:
// not AGX Dynamics' code. A plain engine: bodies keep what they are given and move under gravity and forces;
// there are no contacts and constraints are not solved.
using System;
using System.Collections.Generic;
using System.Linq;

namespace agx
{
    /// <summary>
    /// A struct here, so every assignment copies it; in AGX Dynamics' .NET bindings Vec3 is a class
    /// wrapping a native vector.
    /// </summary>
    public struct Vec3
    {
        public double x, y, z;

        public Vec3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double length() => Math.Sqrt(Dot(this));

        internal double Dot(Vec3 v) => x * v.x + y * v.y + z * v.z;
        internal Vec3 Cross(Vec3 v) => new Vec3(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        internal Vec3 Normalized() => length() > 0 ? this * (1 / length()) : this;

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vec3 operator *(Vec3 v, double d) => new Vec3(v.x * d, v.y * d, v.z * d);
        public override string ToString() => FormattableString.Invariant($"({x:0.######} {y:0.######} {z:0.######})");
    }

    public class Vec3Vector : List<Vec3>
    {
        public Vec3Vector() { }
        public Vec3Vector(int capacity) : base(capacity) { }
    }

    public class UInt32Vector : List<uint>
    {
        public UInt32Vector() { }
        public UInt32Vector(int capacity) : base(capacity) { }
    }

    /// <summary>Row-vector convention: rows 0 to 2 are the axes, row 3 the translation; p' = p * M.</summary>
    public class AffineMatrix4x4
    {
        private readonly double[] _m = new double[16];

        public AffineMatrix4x4()
            : this(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1) { }

        public AffineMatrix4x4(params double[] rowByRow)
        {
            Array.Copy(rowByRow, _m, 16);
        }

        public double at(int row, int col) => _m[row * 4 + col];

        public void setTranslate(Vec3 t)
        {
            _m[12] = t.x;
            _m[13] = t.y;
            _m[14] = t.z;
        }

        internal AffineMatrix4x4 Copy() => new AffineMatrix4x4(_m);
        internal Vec3 Row(int r) => new Vec3(_m[r * 4], _m[r * 4 + 1], _m[r * 4 + 2]);
        internal Vec3 Translation => Row(3);
        internal Vec3 TransformVector(Vec3 v) => Row(0) * v.x + Row(1) * v.y + Row(2) * v.z;
        internal Vec3 TransformPoint(Vec3 p) => TransformVector(p) + Translation;

        internal static AffineMatrix4x4 FromRows(Vec3 x, Vec3 y, Vec3 z, Vec3 t) =>
            new AffineMatrix4x4(x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, z.x, z.y, z.z, 0, t.x, t.y, t.z, 1);

        /// <summary>This transform applied first, then m.</summary>
        internal AffineMatrix4x4 Then(AffineMatrix4x4 m) =>
            FromRows(m.TransformVector(Row(0)), m.TransformVector(Row(1)), m.TransformVector(Row(2)), m.TransformPoint(Translation));

        internal AffineMatrix4x4 InverseRigid()
        {
            var t = Translation;
            return FromRows(new Vec3(_m[0], _m[4], _m[8]), new Vec3(_m[1], _m[5], _m[9]), new Vec3(_m[2], _m[6], _m[10]),
                new Vec3(-Row(0).Dot(t), -Row(1).Dot(t), -Row(2).Dot(t)));
        }

        /// <summary>The rotation turned by angle about the unit axis (world), the translation kept.</summary>
        internal AffineMatrix4x4 Rotated(Vec3 axis, double angle)
        {
            Vec3 Rotate(Vec3 v) => v * Math.Cos(angle) + axis.Cross(v) * Math.Sin(angle) + axis * (axis.Dot(v) * (1 - Math.Cos(angle)));
            return FromRows(Rotate(Row(0)), Rotate(Row(1)), Rotate(Row(2)), Translation);
        }
    }

    public class Frame
    {
        public Frame(AffineMatrix4x4 matrix)
        {
            Matrix = matrix.Copy();
        }

        internal AffineMatrix4x4 Matrix { get; }
    }

    public class Uuid
    {
        private readonly string _text;

        public Uuid(string text)
        {
            _text = text;
        }

        public override string ToString() => _text;
    }

    public class SurfaceMaterial : IDisposable
    {
        internal double Adhesion, AdhesiveOverlap, Roughness, Viscosity;
        internal bool FrictionEnabled;

        public void setAdhesion(double adhesion, double adhesiveOverlap)
        {
            Adhesion = adhesion;
            AdhesiveOverlap = adhesiveOverlap;
        }

        public void setFrictionEnabled(bool enabled) => FrictionEnabled = enabled;
        public void setRoughness(double roughness) => Roughness = roughness;
        public void setViscosity(double viscosity) => Viscosity = viscosity;

        /// <summary>Releases the wrapper only; the material keeps its values.</summary>
        public void Dispose() { }
    }

    public class BulkMaterial : IDisposable
    {
        internal double Damping, Density, PoissonsRatio, Viscosity, YoungsModulus;

        public void setDamping(double damping) => Damping = damping;
        public void setDensity(double density) => Density = density;
        public void setPoissonsRatio(double poissonsRatio) => PoissonsRatio = poissonsRatio;
        public void setViscosity(double viscosity) => Viscosity = viscosity;
        public void setYoungsModulus(double youngsModulus) => YoungsModulus = youngsModulus;

        /// <summary>Releases the wrapper only; the material keeps its values.</summary>
        public void Dispose() { }
    }

    public class Material
    {
        private readonly SurfaceMaterial _surface = new SurfaceMaterial();
        private readonly BulkMaterial _bulk = new BulkMaterial();

        public Material(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public SurfaceMaterial getSurfaceMaterial() => _surface;
        public BulkMaterial getBulkMaterial() => _bulk;

        public override string ToString()
        {
            var s = _surface;
            var b = _bulk;
            return FormattableString.Invariant(
                $"{Name} density={b.Density} youngsModulus={b.YoungsModulus} poissonsRatio={b.PoissonsRatio} damping={b.Damping} viscosity={b.Viscosity} roughness={s.Roughness} surfaceViscosity={s.Viscosity} adhesion={s.Adhesion} adhesiveOverlap={s.AdhesiveOverlap} friction={s.FrictionEnabled}");
        }
    }

    public class MassProperties
    {
        private readonly double _mass;

        internal MassProperties(double mass)
        {
            _mass = mass;
        }

        public double getMass() => _mass;
    }

    public class RigidBody : IDisposable
    {
        public enum MotionControl { STATIC, KINEMATICS, DYNAMICS }

        private static uint _nextId;
        private readonly List<agxCollide.Geometry> _geometries = new List<agxCollide.Geometry>();
        private AffineMatrix4x4 _transform = new AffineMatrix4x4();
        private Vec3 _velocity, _angularVelocity, _acceleration, _angularAcceleration, _force, _torque;
        private MotionControl _motionControl = MotionControl.DYNAMICS;
        private readonly uint _id = ++_nextId;

        public RigidBody() { }

        public RigidBody(agxCollide.Geometry geometry)
        {
            add(geometry);
        }

        internal string Name { get; private set; } = "";
        internal Uuid Uuid { get; private set; }
        internal double VelocityDamping { get; private set; }

        /// <summary>Set for a cable segment: its mass from the cable's material; else taken from the shapes.</summary>
        internal double? FixedMass { get; set; }

        public void setMotionControl(MotionControl motionControl) => _motionControl = motionControl;
        public MotionControl getMotionControl() => _motionControl;
        public void setTransform(AffineMatrix4x4 transform) => _transform = transform.Copy();
        public AffineMatrix4x4 getTransform() => _transform.Copy();
        public void setVelocity(double x, double y, double z) => _velocity = new Vec3(x, y, z);
        public Vec3 getVelocity() => _velocity;
        public Vec3 getAngularVelocity() => _angularVelocity;
        public Vec3 getAcceleration() => _acceleration;
        public Vec3 getAngularAcceleration() => _angularAcceleration;
        public void setVelocityDamping(float damping) => VelocityDamping = damping;
        public void setName(string name) => Name = name;
        public uint getId() => _id;
        public void setUuid(Uuid uuid) => Uuid = uuid;
        public void add(agxCollide.Geometry geometry) => _geometries.Add(geometry);
        public List<agxCollide.Geometry> getGeometries() => _geometries.ToList();

        /// <summary>Density of each geometry's material times the volume of its shapes; 1 where that gives nothing.</summary>
        public MassProperties getMassProperties()
        {
            var mass = FixedMass ?? _geometries.Sum(g => g.Mass);
            return new MassProperties(mass > 0 ? mass : 1);
        }

        /// <summary>Gives the velocity that brings the body to the target's position in dt; it takes the target's rotation at once.</summary>
        public void moveTo(AffineMatrix4x4 target, double dt)
        {
            _velocity = (target.Translation - _transform.Translation) * (1 / dt);
            var rotation = target.Copy();
            rotation.setTranslate(_transform.Translation);
            _transform = rotation;
        }

        public void addForce(Vec3 force) => _force += force;

        public void addForceAtPosition(Vec3 force, Vec3 position)
        {
            _force += force;
            _torque += (position - _transform.Translation).Cross(force);
        }

        /// <summary>Releases the wrapper only: the body's memory is managed.</summary>
        public void Dispose() { }

        internal void Step(double dt, Vec3 gravity)
        {
            if (_motionControl == MotionControl.DYNAMICS)
            {
                var mass = getMassProperties().getMass();
                var damping = 1 / (1 + VelocityDamping * dt);
                var velocity = (_velocity + (gravity + _force * (1 / mass)) * dt) * damping;
                var angularVelocity = (_angularVelocity + _torque * (dt / mass)) * damping;
                _acceleration = (velocity - _velocity) * (1 / dt);
                _angularAcceleration = (angularVelocity - _angularVelocity) * (1 / dt);
                _velocity = velocity;
                _angularVelocity = angularVelocity;
            }
            _force = _torque = new Vec3();
            if (_motionControl == MotionControl.STATIC)
                return;
            var angle = _angularVelocity.length() * dt;
            if (angle > 0)
                _transform = _transform.Rotated(_angularVelocity.Normalized(), angle);
            _transform.setTranslate(_transform.Translation + _velocity * dt);
        }

        /// <summary>Placed by what it is attached to.</summary>
        internal void Follow(AffineMatrix4x4 transform, RigidBody leader)
        {
            _transform = transform;
            _velocity = leader._velocity;
            _angularVelocity = leader._angularVelocity;
        }

        internal double Energy(Vec3 gravity)
        {
            var mass = getMassProperties().getMass();
            return 0.5 * mass * (_velocity.Dot(_velocity) + _angularVelocity.Dot(_angularVelocity)) - mass * gravity.Dot(_transform.Translation);
        }

        internal string Describe() => FormattableString.Invariant(
            $"Body name=\"{Name}\" uuid={Uuid} motion={_motionControl} position={_transform.Translation} velocity={_velocity} angularVelocity={_angularVelocity} damping={VelocityDamping} mass={getMassProperties().getMass()}");
    }

    public class DynamicsSystem : IDisposable
    {
        private readonly agxSDK.Simulation _simulation;

        internal DynamicsSystem(agxSDK.Simulation simulation)
        {
            _simulation = simulation;
        }

        /// <summary>Kinetic and potential energy of the dynamic bodies.</summary>
        public double getTotalEnergy()
        {
            return _simulation.AllBodies
                .Where(b => b.getMotionControl() == RigidBody.MotionControl.DYNAMICS)
                .Sum(b => b.Energy(_simulation.Gravity));
        }

        /// <summary>
        /// Empty here; in AGX Dynamics, Dispose releases the wrapper's hold on the native object.
        /// </summary>
        public void Dispose() { }
    }

    public class ElementaryConstraint
    {
        internal bool Enabled;
        internal double MinForce = double.NegativeInfinity, MaxForce = double.PositiveInfinity;

        public void setEnable(bool enable) => Enabled = enable;

        public void setForceRange(double min, double max)
        {
            MinForce = min;
            MaxForce = max;
        }

        internal virtual string Values => "";

        public override string ToString() =>
            FormattableString.Invariant($"{GetType().Name} enabled={Enabled} forceRange=({MinForce} {MaxForce}){Values}");
    }

    public class TargetSpeedController : ElementaryConstraint
    {
        internal bool LockedAtZeroSpeed;
        internal double Speed;

        public void setLockedAtZeroSpeed(bool locked) => LockedAtZeroSpeed = locked;
        public void setSpeed(double speed) => Speed = speed;
        internal override string Values => FormattableString.Invariant($" speed={Speed} lockedAtZeroSpeed={LockedAtZeroSpeed}");
    }

    public class RangeController : ElementaryConstraint
    {
        internal double Min, Max;

        public void setRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        internal override string Values => FormattableString.Invariant($" range=({Min} {Max})");
    }

    public class LockController : ElementaryConstraint
    {
        internal double Position, Compliance, Damping;

        public void setPosition(double position) => Position = position;
        public void setCompliance(double compliance) => Compliance = compliance;
        public void setDamping(double damping) => Damping = damping;
        internal override string Values => FormattableString.Invariant($" position={Position} compliance={Compliance} damping={Damping}");
    }

    public class Constraint : IDisposable
    {
        private readonly double[] _compliance;

        /// <summary>Each body with its frame, in the body's coordinates; the second body may be null (the world).</summary>
        protected Constraint(int constrainedDofs, RigidBody rb1, AffineMatrix4x4 frame1, RigidBody rb2, AffineMatrix4x4 frame2)
        {
            _compliance = Enumerable.Repeat(1e-8, constrainedDofs).ToArray();
            Bodies = new[] { rb1, rb2 };
            Frames = new[] { frame1, frame2 };
        }

        internal RigidBody[] Bodies { get; }
        internal AffineMatrix4x4[] Frames { get; }
        internal Uuid Uuid { get; private set; }
        internal virtual IEnumerable<ElementaryConstraint> Controllers => Enumerable.Empty<ElementaryConstraint>();

        public void setUuid(Uuid uuid) => Uuid = uuid;
        public void setCompliance(double compliance, int dof) => _compliance[dof] = compliance;
        public double getCompliance(uint dof) => _compliance[dof];

        /// <summary>
        /// Empty here; in AGX Dynamics, Dispose releases the wrapper's hold on the native
        /// constraint.
        /// </summary>
        public void Dispose() { }

        internal string Describe() => FormattableString.Invariant(
            $"Constraint {GetType().Name} uuid={Uuid} bodies={Bodies[0]?.Uuid},{Bodies[1]?.Uuid} frames={Frames[0]?.Translation},{Frames[1]?.Translation} compliance={string.Join(",", _compliance)}");

        protected static AffineMatrix4x4 PointFrame(Vec3 point)
        {
            var m = new AffineMatrix4x4();
            m.setTranslate(point);
            return m;
        }
    }

    public class Constraint1DOF : Constraint
    {
        private readonly TargetSpeedController _motor = new TargetSpeedController();
        private readonly RangeController _range = new RangeController();
        private readonly LockController _lock = new LockController();

        protected Constraint1DOF(RigidBody rb1, Frame f1, RigidBody rb2, Frame f2)
            : base(5, rb1, f1.Matrix, rb2, f2?.Matrix) { }

        public static Constraint1DOF safeCast(Constraint c) => c as Constraint1DOF;

        public TargetSpeedController getMotor1D() => _motor;
        public RangeController getRange1D() => _range;
        public LockController getLock1D() => _lock;
        internal override IEnumerable<ElementaryConstraint> Controllers => new ElementaryConstraint[] { _motor, _range, _lock };
    }

    public class Constraint2DOF : Constraint
    {
        public enum DOF { FIRST, SECOND }

        private readonly TargetSpeedController[] _motors = { new TargetSpeedController(), new TargetSpeedController() };
        private readonly RangeController[] _ranges = { new RangeController(), new RangeController() };

        protected Constraint2DOF(RigidBody rb1, Frame f1, RigidBody rb2, Frame f2)
            : base(4, rb1, f1.Matrix, rb2, f2?.Matrix) { }

        public static Constraint2DOF safeCast(Constraint c) => c as Constraint2DOF;

        public TargetSpeedController getMotor1D(DOF dof) => _motors[(int)dof];
        public RangeController getRange1D(DOF dof) => _ranges[(int)dof];
        internal override IEnumerable<ElementaryConstraint> Controllers => _motors.Concat<ElementaryConstraint>(_ranges);
    }

    public class Hinge : Constraint1DOF
    {
        public Hinge(RigidBody rb1, Frame f1, RigidBody rb2 = null, Frame f2 = null) : base(rb1, f1, rb2, f2) { }
    }

    public class Prismatic : Constraint1DOF
    {
        public Prismatic(RigidBody rb1, Frame f1, RigidBody rb2 = null, Frame f2 = null) : base(rb1, f1, rb2, f2) { }
    }

    public class CylindricalJoint : Constraint2DOF
    {
        public CylindricalJoint(RigidBody rb1, Frame f1, RigidBody rb2 = null, Frame f2 = null) : base(rb1, f1, rb2, f2) { }
    }

    public class BallJoint : Constraint
    {
        public BallJoint(RigidBody rb1, Frame f1, RigidBody rb2 = null, Frame f2 = null)
            : base(3, rb1, f1.Matrix, rb2, f2?.Matrix) { }

        public BallJoint(RigidBody rb1, Vec3 point1, RigidBody rb2, Vec3 point2)
            : base(3, rb1, PointFrame(point1), rb2, PointFrame(point2)) { }
    }

    public class LockJoint : Constraint
    {
        public LockJoint(RigidBody rb1, Frame f1, RigidBody rb2 = null, Frame f2 = null)
            : base(6, rb1, f1.Matrix, rb2, f2?.Matrix) { }
    }

    public static class agxSWIG
    {
        /// <summary>The stand-in needs no start-up, threads or thread-safety setting.</summary>
        public static void init() { }
        public static void shutdown() { }
        public static void setNumThreads(int n) { }
        public static void setEntityCreationThreadSafe(bool safe) { }

        public static double convertElasticityToCompliance(double elasticity) => 1 / elasticity;

        public static double convertDampingCoefficientToSpookDamping(double dampingCoefficient, double elasticity) => dampingCoefficient / elasticity;
    }

    /// <summary>The stand-in has no thread-bound state: registering a thread only gives it a handle.</summary>
    public class Thread
    {
        public static Thread registerAsAgxThread() => new Thread();
        public static void makeCurrentThreadMainThread() { }
        public static void unregisterAsAgxThread() { }
    }

    public class Statistics
    {
        private static readonly Statistics _instance = new Statistics();
        private int _steps;
        private double _simulatedTime;
        private TimeSpan _wallTime;
        private int _bodies, _constraints;

        public static Statistics instance() => _instance;

        internal void Record(double dt, TimeSpan wallTime, int bodies, int constraints)
        {
            _steps++;
            _simulatedTime += dt;
            _wallTime += wallTime;
            _bodies = bodies;
            _constraints = constraints;
        }

        public string printed() => FormattableString.Invariant(
            $"Steps: {_steps}\nSimulated time: {_simulatedTime:0.###} s\nStep time: {_wallTime.TotalMilliseconds:0.###} ms\nBodies: {_bodies}\nConstraints: {_constraints}\n");
    }
}
