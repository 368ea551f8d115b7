// Stand-in for AGX Dynamics' collision shapes (namespace agxCollide), written for this project from what the
// physics service calls: not AGX Dynamics' code. Shapes keep what they are given; nothing collides.
using System.Collections.Generic;
using System.Linq;
using agx;

namespace agxCollide
{
    public abstract class Shape
    {
        /// <summary>What the shape is; a reference from getShapes() gives the shape itself.</summary>
        public Shape get() => this;

        internal abstract double Volume { get; }
    }

    public abstract class Mesh : Shape
    {
        protected Mesh(Vec3Vector vertices, UInt32Vector indices, string name)
        {
            Vertices = vertices;
            Indices = indices;
            Name = name;
        }

        internal Vec3Vector Vertices { get; }
        internal UInt32Vector Indices { get; }
        internal string Name { get; }

        /// <summary>The volume of the bounding box.</summary>
        internal override double Volume => Vertices.Count == 0 ? 0 :
            (Vertices.Max(v => v.x) - Vertices.Min(v => v.x)) * (Vertices.Max(v => v.y) - Vertices.Min(v => v.y)) * (Vertices.Max(v => v.z) - Vertices.Min(v => v.z));

        public override string ToString() => $"Shape {GetType().Name} name=\"{Name}\" vertices={Vertices.Count} triangles={Indices.Count / 3}";
    }

    public class Trimesh : Mesh
    {
        public Trimesh(Vec3Vector vertices, UInt32Vector indices, string name) : base(vertices, indices, name) { }
    }

    public class Convex : Mesh
    {
        public Convex(Vec3Vector vertices, UInt32Vector indices, string name) : base(vertices, indices, name) { }
    }

    /// <summary>The plane normal . p = d.</summary>
    public class Plane : Shape
    {
        private readonly Vec3 _normal;
        private readonly double _d;

        public Plane(Vec3 normal, double d)
        {
            _normal = normal;
            _d = d;
        }

        internal override double Volume => 0;

        public override string ToString() => System.FormattableString.Invariant($"Shape Plane normal={_normal} d={_d}");
    }

    public class Geometry
    {
        private readonly List<Shape> _shapes = new List<Shape>();
        private readonly HashSet<Geometry> _noCollisions = new HashSet<Geometry>();
        private AffineMatrix4x4 _transform = new AffineMatrix4x4();
        private Material _material;
        private Uuid _uuid;

        public Geometry() { }

        public Geometry(Shape shape)
        {
            add(shape);
        }

        /// <summary>What the geometry is; a reference from getGeometries() gives the geometry itself.</summary>
        public Geometry get() => this;

        public void setTransform(AffineMatrix4x4 transform) => _transform = transform.Copy();
        public void setMaterial(Material material) => _material = material;
        public void setUuid(Uuid uuid) => _uuid = uuid;
        public void add(Shape shape) => _shapes.Add(shape);
        public void remove(Shape shape) => _shapes.Remove(shape);
        public List<Shape> getShapes() => _shapes.ToList();

        public void setEnableCollisions(Geometry other, bool enable)
        {
            if (enable)
            {
                _noCollisions.Remove(other);
                other._noCollisions.Remove(this);
            }
            else
            {
                _noCollisions.Add(other);
                other._noCollisions.Add(this);
            }
        }

        internal double Mass => (_material?.getBulkMaterial().Density ?? 0) * _shapes.Sum(s => s.Volume);

        internal IEnumerable<string> Describe()
        {
            yield return $"  Geometry uuid={_uuid} position={_transform.Translation} material={_material}";
            foreach (var shape in _shapes)
                yield return "    " + shape;
            if (_noCollisions.Count > 0)
                yield return "    noCollisionWith=" + string.Join(",", _noCollisions.Select(g => g._uuid));
        }
    }
}
