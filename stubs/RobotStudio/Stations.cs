// Stand-in for RobotStudio's project objects and stations, written for this project from what the physics
// service calls: not RobotStudio's code. It keeps the host's bookkeeping (components, transforms, events).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.Math;
using RobotStudio.API.Core;
using RobotStudio.API.Internal;

namespace ABB.Robotics.RobotStudio
{
    public enum ProjectObjectChangeType { AttributeValue }

    public class ProjectObjectChangedEventArgs : EventArgs
    {
        public ProjectObjectChangedEventArgs(ProjectObject changedObject, ProjectObjectChangeType changeType)
        {
            ChangedObject = changedObject;
            ChangeType = changeType;
        }

        public ProjectObject ChangedObject { get; }
        public ProjectObjectChangeType ChangeType { get; }
    }

    public class ProjectObjectAttributes : Dictionary<string, object>
    {
        public bool TryGetValue<T>(string name, out T value)
        {
            var found = base.TryGetValue(name, out object o) && o is T;
            value = found ? (T)o : default(T);
            return found;
        }
    }

    public class ProjectObject
    {
        public static event EventHandler<ProjectObjectChangedEventArgs> ProjectObjectChanged;

        public string Name { get; set; } = "";

        public string UniqueId { get; } = Guid.NewGuid().ToString("B");

        public ProjectObjectAttributes Attributes { get; } = new ProjectObjectAttributes();

        /// <summary>The object that holds this one: a station or a group.</summary>
        public ProjectObject Parent { get; internal set; }

        /// <summary>The station this object sits in, at any depth; null when it sits in none.</summary>
        public global::ABB.Robotics.RobotStudio.Stations.Project ContainingProject =>
            Parent as global::ABB.Robotics.RobotStudio.Stations.Project ?? Parent?.ContainingProject;

        /// <summary>An object that belongs to no project raises no change.</summary>
        protected void OnAttributeChanged()
        {
            if (ContainingProject != null)
                ProjectObjectChanged?.Invoke(this, new ProjectObjectChangedEventArgs(this, ProjectObjectChangeType.AttributeValue));
        }
    }
}

namespace ABB.Robotics.RobotStudio.Stations
{
    public enum PhysicsMotionControl { None, Static, Kinematic, Dynamic, SupportChanges = Dynamic }

    public enum DetailLevels { Collision }

    public class Project : ProjectObject
    {
        public static event EventHandler ActiveProjectChanged;

        protected static void RaiseActiveProjectChanged() => ActiveProjectChanged?.Invoke(null, EventArgs.Empty);
    }

    public interface IHasGraphicComponents
    {
        GraphicComponentCollection GraphicComponents { get; }
    }

    public class PhysicsSimulationProperties
    {
        public double TimeStep { get; set; } = 0.01;
        public double Gravity { get; set; } = 9.81;
        public bool Floor { get; set; }
        public double FloorHeight { get; set; }
    }

    public class Station : Project, IHasGraphicComponents
    {
        private static Station _activeStation;

        public Station()
        {
            GraphicComponents = new GraphicComponentCollection(this);
        }

        public static Station ActiveStation
        {
            get => _activeStation;
            set
            {
                if (_activeStation == value)
                    return;
                _activeStation = value;
                RaiseActiveProjectChanged();
            }
        }

        public GraphicComponentCollection GraphicComponents { get; }

        public List<PhysicsConstraint> PhysicsConstraints { get; } = new List<PhysicsConstraint>();

        public PhysicsSimulationProperties PhysicsSimulationProperties { get; } = new PhysicsSimulationProperties();

        /// <summary>Components that match, walking into those where recurse is true.</summary>
        public IEnumerable<ProjectObject> FindObjects(Func<ProjectObject, bool> match, Func<ProjectObject, bool> recurse)
        {
            return Find(GraphicComponents, match, recurse);
        }

        private static IEnumerable<ProjectObject> Find(GraphicComponentCollection gcs, Func<ProjectObject, bool> match, Func<ProjectObject, bool> recurse)
        {
            foreach (var gc in gcs)
            {
                if (match(gc))
                    yield return gc;
                if (recurse(gc) && gc is IHasGraphicComponents group)
                {
                    foreach (var child in Find(group.GraphicComponents, match, recurse))
                        yield return child;
                }
            }
        }

        public IEnumerable<GraphicComponent> FindGraphicComponentsByType(Type type)
        {
            return FindObjects(type.IsInstanceOfType, po => true).Cast<GraphicComponent>();
        }

        public ProjectObject GetObjectFromUniqueId(string id)
        {
            return FindObjects(po => true, po => true).Concat(PhysicsConstraints).FirstOrDefault(po => po.UniqueId == id);
        }
    }

    public class GraphicComponentCollection : IEnumerable<GraphicComponent>
    {
        private readonly ProjectObject _owner;
        private readonly List<GraphicComponent> _items = new List<GraphicComponent>();

        internal GraphicComponentCollection(ProjectObject owner)
        {
            _owner = owner;
        }

        public void Add(GraphicComponent gc)
        {
            _items.Add(gc);
            gc.Parent = _owner;
        }

        public bool Remove(GraphicComponent gc)
        {
            if (!_items.Remove(gc))
                return false;
            gc.Parent = null;
            return true;
        }

        public IEnumerator<GraphicComponent> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Transform
    {
        private readonly GraphicComponent _owner;

        internal Transform(GraphicComponent owner)
        {
            _owner = owner;
        }

        /// <summary>Relative to the parent component (or the station).</summary>
        public Matrix4 Matrix { get; set; } = Matrix4.Identity;

        public Matrix4 GlobalMatrix
        {
            get => ParentMatrix * Matrix;
            set
            {
                var inverse = ParentMatrix;
                inverse.InvertRigid();
                Matrix = inverse * value;
            }
        }

        private Matrix4 ParentMatrix => _owner.Parent is GraphicComponent parent ? parent.Transform.GlobalMatrix : Matrix4.Identity;
    }

    public class GraphicComponent : ProjectObject
    {
        private PhysicsMotionControl _physicsMotionControl;
        private PhysicsMaterial _physicsMaterial;

        public GraphicComponent()
        {
            Transform = new Transform(this);
        }

        public Transform Transform { get; }

        public PhysicsMotionControl PhysicsMotionControl
        {
            get => _physicsMotionControl;
            set
            {
                _physicsMotionControl = value;
                OnAttributeChanged();
            }
        }

        public virtual IEnumerable<GraphicComponent> ChildInstances => Enumerable.Empty<GraphicComponent>();

        public PhysicsMaterial GetPhysicsMaterial() => _physicsMaterial;

        public void SetPhysicsMaterial(PhysicsMaterial material)
        {
            _physicsMaterial = material;
            OnAttributeChanged();
        }
    }

    /// <summary>A group of components, each placed relative to the group.</summary>
    public class ComponentGroup : GraphicComponent, IHasGraphicComponents
    {
        public ComponentGroup()
        {
            GraphicComponents = new GraphicComponentCollection(this);
        }

        public GraphicComponentCollection GraphicComponents { get; }

        public override IEnumerable<GraphicComponent> ChildInstances => GraphicComponents;
    }

    public class Part : GraphicComponent
    {
        public PartMesh Mesh { get; } = new PartMesh();

        /// <summary>The collision geometry the host computed; null while it is still computing.</summary>
        public MeshPart CollisionGeometry { get; set; }

        public Task<MeshPart> GetCollisionGeometry(bool convex, int maxFaces)
        {
            return CollisionGeometry != null ? Task.FromResult(CollisionGeometry) : new TaskCompletionSource<MeshPart>().Task;
        }
    }

    public class PartMesh
    {
        private readonly Dictionary<DetailLevels, MeshPart> _levels = new Dictionary<DetailLevels, MeshPart>();

        public MeshPart this[DetailLevels level]
        {
            set => _levels[level] = value;
        }

        /// <summary>The mesh of that level, else of any level; null when the part has no mesh.</summary>
        public MeshPart Closest(DetailLevels level)
        {
            return _levels.TryGetValue(level, out var part) ? part : _levels.Values.FirstOrDefault();
        }
    }

    public class MeshPart
    {
        public List<MeshBody> Bodies { get; } = new List<MeshBody>();

        public void TraverseFaces(Action<MeshFace> action)
        {
            foreach (var face in Bodies.SelectMany(b => b.Faces))
                action(face);
        }

        /// <summary>A closed box with one corner at the origin: six faces of four vertices and two triangles.</summary>
        public static MeshPart CreateBox(Vector3 size)
        {
            var body = new MeshBody();
            for (int axis = 0; axis < 3; axis++)
            {
                for (int side = 0; side < 2; side++)
                {
                    var face = new MeshFace();
                    foreach (var (u, v) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
                    {
                        var c = new double[3];
                        c[axis] = side;
                        c[(axis + 1) % 3] = side == 0 ? v : u;
                        c[(axis + 2) % 3] = side == 0 ? u : v;
                        face.Vertices.Add(new Vector3(c[0] * size.x, c[1] * size.y, c[2] * size.z));
                    }
                    face.TriangleIndices.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
                    body.Faces.Add(face);
                }
            }
            var part = new MeshPart();
            part.Bodies.Add(body);
            return part;
        }
    }

    public class MeshBody
    {
        public List<MeshFace> Faces { get; } = new List<MeshFace>();
    }

    public class MeshFace
    {
        public List<Vector3> Vertices { get; } = new List<Vector3>();
        public List<int> TriangleIndices { get; } = new List<int>();
    }

    public class PhysicsConstraint : ProjectObject
    {
        private readonly double[] _elasticity;
        private readonly PhysicsMotorParameters[] _motors = new PhysicsMotorParameters[2];
        private readonly PhysicsLimitParameters[] _limits = new PhysicsLimitParameters[2];
        private readonly PhysicsSpringParameters[] _springs = new PhysicsSpringParameters[2];

        public PhysicsConstraint(PhysicsConstraintType type)
        {
            ConstraintType = type;
            var constrainedDofs = new[] { 5, 5, 4, 3, 6 }[(int)type];
            _elasticity = Enumerable.Repeat(1e10, constrainedDofs).ToArray();
        }

        public PhysicsConstraintType ConstraintType { get; }
        public GraphicComponent FirstComponent { get; set; }
        public GraphicComponent SecondComponent { get; set; }
        public Matrix4 FirstFrame { get; set; } = Matrix4.Identity;
        public Matrix4 SecondFrame { get; set; } = Matrix4.Identity;

        /// <summary>One elasticity per constrained degree of freedom.</summary>
        public double[] GetElasticity() => (double[])_elasticity.Clone();
        public void SetElasticity(int dof, double value) => _elasticity[dof] = value;

        public PhysicsMotorParameters GetMotorParameters(int dof) => _motors[dof];
        public void SetMotorParameters(int dof, PhysicsMotorParameters value) => _motors[dof] = value;
        public PhysicsLimitParameters GetLimitParameters(int dof) => _limits[dof];
        public void SetLimitParameters(int dof, PhysicsLimitParameters value) => _limits[dof] = value;
        public PhysicsSpringParameters GetSpringParameters(int dof) => _springs[dof];
        public void SetSpringParameters(int dof, PhysicsSpringParameters value) => _springs[dof] = value;
    }
}
