// Stand-in for RobotStudio's internal API (services, configuration, cables, graphics), written for this project
// from what the physics service calls: not RobotStudio's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.API.Core
{
    public enum PhysicsConstraintType { Revolute, Prismatic, Cylindrical, Ball, Fix }

    public struct PhysicsMotorParameters
    {
        public bool Enabled;
        public bool LockedAtZeroSpeed;
        public double DesiredSpeed;
        public double MinForce;
        public double MaxForce;
    }

    public struct PhysicsLimitParameters
    {
        public bool Enabled;
        public double MinLimit;
        public double MaxLimit;
        public double MaxForce;
    }

    public struct PhysicsSpringParameters
    {
        public bool Enabled;
        public double Position;
        public double Elasticity;
        public double DampingCoefficient;
        public double MaxForce;
    }
}

namespace RobotStudio.API.Internal
{
    public struct PhysicsMaterial
    {
        public double Damping;
        public double Density;
        public double PoissonsRatio;
        public double Restitution;
        public double SurfaceAdhesion;
        public double SurfaceAdhesionOverlap;
        public double SurfaceRoughness;
        public double SurfaceViscosity;
        public double YoungsModulus;
        public double CableDamping;
        public double CableYoungsModulus;
    }

    public struct RigidBodyInformation
    {
        public double Mass;
        public double Velocity;
    }

    public static class ApiConfiguration
    {
        private static string _localAppDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ABB", "RobotStudio");

        /// <summary>The folder the program runs from.</summary>
        public static string BinDirectory { get; set; } = AppContext.BaseDirectory;

        public static string DataDirectory { get; set; } = AppContext.BaseDirectory;

        /// <summary>The user's own folder; it exists once asked for.</summary>
        public static string LocalAppDataDirectory
        {
            get => Directory.CreateDirectory(_localAppDataDirectory).FullName;
            set => _localAppDataDirectory = value;
        }
    }

    public static class ApiServices
    {
        public static IApiPhysicsService Physics { get; set; }
    }

    /// <summary>What RobotStudio calls on the physics service.</summary>
    public interface IApiPhysicsService
    {
        event EventHandler CollisionGeometryUpdating;
        event EventHandler CollisionGeometryUpdated;
        void Initialize();
        void OnGraphicComponentTransformChanged(GraphicComponent c);
        void OnPhysicsMaterialChanged(GraphicComponent c);
        void OnPhysicsMotionControlChanged(GraphicComponent c);
        void OnPhysicsGeometryChanged(GraphicComponent c);
        void OnCollisionGeometryUpdating(Part part);
        void OnCollisionGeometryUpdated(Part part);
        bool SaveAgxFile(string fileName);
        void OnConstraintAdded(PhysicsConstraint constraint);
        void OnConstraintRemoved(PhysicsConstraint constraint);
        void OnConstraintChanged(PhysicsConstraint constraint);
        void EnableModelingSimulation(bool enable);
        Task OnSimulatorStep(double time);
        bool CanSimulate();
        RigidBodyInformation GetRigidBodyInformation(GraphicComponent c);
        void AddForce(GraphicComponent c, Vector3 forceVec, Vector3? position);
        void EnableStatistics(bool enable);
        string GetStatisticsText();
        IEnumerable<GraphicComponent> GetGraphicComponents(PhysicsMotionControl motc);
        void OnSimulationPropertiesChanged(Station stn);
        Matrix4 GetCableSegmentMatrix(Cable cable, CableSegment segment);
        bool ActivateFreehand(GraphicComponent c, Vector3 pickedPosition, bool force);
        void DeactivateFreehand(GraphicComponent c);
        void UpdateFreehand(Ray pickedRay);
        void OnComponentAdded(GraphicComponent component);
        void OnComponentRemoved(GraphicComponent component);
        bool AdjustCableLength(Cable cable, double delta);
    }

    public class Gfx
    {
        /// <summary>The shape drawn for the object; the renderer is not part of the stand-in.</summary>
        public IDisposable Shape { get; set; }
    }

    public interface IGfxObject
    {
        Gfx Gfx { get; }
    }

    public static class GfxEvents
    {
        /// <summary>Asks the renderer to draw the object again; the stand-in has no renderer.</summary>
        public static void InvalidateShape(IGfxObject obj)
        {
        }
    }

    public class CableControlPoint
    {
        public Vector3 Position { get; set; }

        /// <summary>The direction the cable leaves an attachment in; ZeroVector when free.</summary>
        public Vector3 Direction { get; set; }

        public GraphicComponent AttachedTo { get; set; }
    }

    public class CableSegment
    {
        public Vector3 Begin { get; set; }
        public Vector3 End { get; set; }
        public GraphicComponent AttachedTo { get; set; }
        public bool AttachmentFixed { get; set; }
        public Matrix4 AttachmentMatrix { get; set; }
    }

    public class Cable : GraphicComponent, IGfxObject
    {
        public double Radius { get; set; }
        public double MaxSegmentLength { get; set; }
        public List<CableControlPoint> ControlPoints { get; } = new List<CableControlPoint>();
        public List<CableSegment> Segments { get; } = new List<CableSegment>();
        public Vector3[] Positions { get; set; }
        public Gfx Gfx { get; } = new Gfx();

        /// <summary>The segment nearest to the point; null when there are none.</summary>
        public CableSegment FindSegment(Vector3 point)
        {
            return Segments.OrderBy(s => Distance(s, point)).FirstOrDefault();
        }

        private static double Distance(CableSegment s, Vector3 p)
        {
            var d = s.End - s.Begin;
            var f = d.Dot(d) > 0 ? Math.Clamp((p - s.Begin).Dot(d) / d.Dot(d), 0, 1) : 0;
            return s.Begin.LinearInterpolate(s.End, f).SquareDistance(p);
        }
    }

    public static class CableHelper
    {
        public static List<CableSegment> GetSegments(Cable cable) => cable.Segments;

        public static List<CableControlPoint> GetControlPoints(Cable cable) => cable.ControlPoints;

        public static void UpdatePosition(CableSegment segment, Vector3 begin, Vector3 end)
        {
            segment.Begin = begin;
            segment.End = end;
        }

        /// <summary>A frame at the segment's begin with z along the segment.</summary>
        public static Matrix4 GetSegmentMatrixForPersistence(CableSegment segment)
        {
            var z = segment.End - segment.Begin;
            z.Normalize();
            var x = z.Normal();
            return new Matrix4(x, z.Cross(x), z, segment.Begin);
        }

        public static CableSegment CreateSegment(CableSegment old)
        {
            return new CableSegment
            {
                Begin = old.Begin,
                End = old.End,
                AttachedTo = old.AttachedTo,
                AttachmentFixed = old.AttachmentFixed,
                AttachmentMatrix = old.AttachmentMatrix
            };
        }

        public static CableSegment CreateSegment(Vector3 begin, Vector3 end, GraphicComponent attachedTo)
        {
            return new CableSegment { Begin = begin, End = end, AttachedTo = attachedTo };
        }
    }
}
