// Stand-in for AGX Dynamics' cables (namespace agxCable), written for this project from what the physics service
// calls: not AGX Dynamics' code. A cable is routed through its nodes as a chain of dynamic bodies (segments);
// nothing holds the segments together, so their tension shows how far they have come apart.
using System;
using System.Collections.Generic;
using System.Linq;
using agx;

namespace agxCable
{
    public abstract class Node
    {
        protected Node(Vec3 position)
        {
            Position = position;
        }

        internal Vec3 Position { get; }

        /// <summary>The segment that starts at the node (the last node: the last segment); null before routing.</summary>
        internal RigidBody Body { get; set; }

        public RigidBody getRigidBody() => Body;
    }

    public class FreeNode : Node
    {
        public FreeNode(Vec3 position) : base(position) { }
    }

    public class CableProperties
    {
        public enum Direction { BEND, TWIST, STRETCH, ALL_DIRECTIONS }

        internal readonly double[] YoungsModulus = new double[3];
        internal readonly double[] Damping = new double[3];

        public void setYoungsModulus(double value, Direction direction) => Set(YoungsModulus, value, direction);
        public void setDamping(double value, Direction direction) => Set(Damping, value, direction);

        private static void Set(double[] values, double value, Direction direction)
        {
            for (int i = 0; i < 3; i++)
            {
                if (direction == Direction.ALL_DIRECTIONS || (int)direction == i)
                    values[i] = value;
            }
        }
    }

    internal class Segment
    {
        public RigidBody Body;
        public double Length;
        public RigidBody AttachedTo;
        public AffineMatrix4x4 AttachmentFrame;
        public Vec3 LocalPoint;
        public bool FixedRotation;

        public Vec3 Begin => Body.getTransform().Translation;
        public Vec3 End => Body.getTransform().TransformPoint(new Vec3(0, 0, Length));

        /// <summary>Keeps the attached point on the body it is attached to, and with a fixed attachment its rotation.</summary>
        public void Follow()
        {
            var anchor = AttachmentFrame.Then(AttachedTo.getTransform());
            var m = FixedRotation ? anchor : Body.getTransform();
            m.setTranslate(anchor.Translation - m.TransformVector(LocalPoint));
            Body.Follow(m, AttachedTo);
        }
    }

    public class CableIterator
    {
        private readonly List<Segment> _segments;
        private readonly CableProperties _properties;
        private readonly double _radius;
        private int _index;

        internal CableIterator(List<Segment> segments, CableProperties properties, double radius)
        {
            _segments = segments;
            _properties = properties;
            _radius = radius;
        }

        internal Segment Segment => _segments[_index];

        public bool isEnd() => _index >= _segments.Count;
        public void advance() => _index++;
        public RigidBody getBody() => Segment.Body;
        public Vec3 getBeginPosition() => Segment.Begin;
        public Vec3 getEndPosition() => Segment.End;

        /// <summary>Stretch stiffness times the gap to the next segment; 0 for the last segment.</summary>
        public double getTension()
        {
            if (_index + 1 >= _segments.Count)
                return 0;
            var gap = (_segments[_index + 1].Begin - Segment.End).length();
            return _properties.YoungsModulus[(int)CableProperties.Direction.STRETCH] * Math.PI * _radius * _radius * gap / Segment.Length;
        }

        /// <summary>Bend stiffness times the angle to the next segment; 0 for the last segment.</summary>
        public double getBendTension()
        {
            if (_index + 1 >= _segments.Count)
                return 0;
            var cos = Segment.Body.getTransform().Row(2).Dot(_segments[_index + 1].Body.getTransform().Row(2));
            var angle = Math.Acos(Math.Clamp(cos, -1, 1));
            return _properties.YoungsModulus[(int)CableProperties.Direction.BEND] * Math.PI * Math.Pow(_radius, 4) / 4 * angle / Segment.Length;
        }
    }

    public class Cable : IDisposable
    {
        private readonly double _radius;
        private readonly double _resolution;
        private readonly List<Node> _nodes = new List<Node>();
        private readonly CableProperties _properties = new CableProperties();
        private Material _material;

        /// <summary>Resolution: segments per length unit.</summary>
        public Cable(double radius, double resolution)
        {
            _radius = radius;
            _resolution = resolution;
        }

        internal List<Segment> Segments { get; } = new List<Segment>();

        public void add(Node node) => _nodes.Add(node);

        public void setMaterial(Material material)
        {
            _material = material;
            UpdateMasses();
        }

        public CableProperties getCableProperties() => _properties;
        public uint getNumSegments() => (uint)Segments.Count;
        public CableIterator begin() => new CableIterator(Segments, _properties, _radius);

        /// <summary>Holds the segment's frame at the frame given in the body's coordinates.</summary>
        public void attach(CableIterator it, RigidBody body, AffineMatrix4x4 localFrame) => Attach(it.Segment, body, localFrame, true);

        /// <summary>Holds the segment's point that lies at the body's local point there.</summary>
        public void attach(CableIterator it, RigidBody body, Vec3 localPoint)
        {
            var frame = new AffineMatrix4x4();
            frame.setTranslate(localPoint);
            Attach(it.Segment, body, frame, false);
        }

        private static void Attach(Segment segment, RigidBody body, AffineMatrix4x4 localFrame, bool fixedRotation)
        {
            segment.AttachedTo = body;
            segment.AttachmentFrame = localFrame.Copy();
            segment.FixedRotation = fixedRotation;
            var anchor = localFrame.Then(body.getTransform()).Translation;
            segment.LocalPoint = segment.Body.getTransform().InverseRigid().TransformPoint(anchor);
            segment.Follow();
        }

        public void Dispose() { }

        /// <summary>Splits each span between two nodes into segments no longer than 1 / resolution.</summary>
        internal void Route()
        {
            Segments.Clear();
            for (int i = 0; i + 1 < _nodes.Count; i++)
            {
                var span = _nodes[i + 1].Position - _nodes[i].Position;
                var length = span.length();
                var count = Math.Max(1, (int)Math.Ceiling(length * _resolution - 1e-9));
                var z = length > 0 ? span.Normalized() : new Vec3(0, 0, 1);
                var x = z.Cross(Math.Abs(z.x) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0)).Normalized();
                for (int k = 0; k < count; k++)
                {
                    var body = new RigidBody();
                    body.setTransform(AffineMatrix4x4.FromRows(x, z.Cross(x), z, _nodes[i].Position + span * ((double)k / count)));
                    Segments.Add(new Segment { Body = body, Length = length / count });
                    if (k == 0)
                        _nodes[i].Body = body;
                }
            }
            if (_nodes.Count > 0)
                _nodes[_nodes.Count - 1].Body = Segments.LastOrDefault()?.Body;
            UpdateMasses();
        }

        private void UpdateMasses()
        {
            foreach (var s in Segments)
                s.Body.FixedMass = (_material?.getBulkMaterial().Density ?? 0) * Math.PI * _radius * _radius * s.Length;
        }

        internal void FollowAttachments()
        {
            foreach (var s in Segments.Where(s => s.AttachedTo != null))
                s.Follow();
        }

        internal IEnumerable<string> Describe()
        {
            yield return FormattableString.Invariant(
                $"Cable radius={_radius} resolution={_resolution} segments={Segments.Count} material={_material} youngsModulus={string.Join(",", _properties.YoungsModulus)} damping={string.Join(",", _properties.Damping)}");
            foreach (var s in Segments)
                yield return $"  Segment {s.Body.Describe()} end={s.End} attachedTo={s.AttachedTo?.Uuid} fixed={s.FixedRotation}";
        }
    }
}
