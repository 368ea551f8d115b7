using System.Collections.Generic;
using System;
using System.Linq;

namespace RobotStudio.Services.Physics
{
    internal static class AgxShapeHelper
    {
        private const double DistanceTolerance = 1e-5;
        /// <summary>
        /// Squared so the merge test can compare against SquareDistance without a square root: 1e-5
        /// squared is 1e-10.
        /// </summary>
        private const double SquareDistanceTolerance = DistanceTolerance * DistanceTolerance;

        public static agxCollide.Shape TrimeshShapeFromMeshBody(ABB.Robotics.RobotStudio.Stations.MeshBody body)
        {
            var mesh = AgxMeshFromMeshBody(body);
            return new agxCollide.Trimesh(mesh.Item1, mesh.Item2, "sourceName??");
        }

        public static agxCollide.Convex ConvexShapeFromMeshFace(ABB.Robotics.RobotStudio.Stations.MeshFace face, string name)
        {
            var vertices = new agx.Vec3Vector(face.Vertices.Count);
            var triangles = new agx.UInt32Vector(face.TriangleIndices.Count);
            foreach(var v in face.Vertices)
            {
                vertices.Add(new agx.Vec3(v.x, v.y, v.z));
            }
            foreach (var tri in face.TriangleIndices)
            {
                triangles.Add((uint)tri);
            }
            return new agxCollide.Convex(vertices, triangles, name);
        }

        /// <summary>
        /// Keeps the vertex's position in the concatenated list so triangle indices still resolve
        /// after the list is sorted.
        /// </summary>
        private struct IndexedVertex
        {
            public int Index;
            public ABB.Robotics.Math.Vector3 Vertex;
            public IndexedVertex(int i, ABB.Robotics.Math.Vector3 v)
            {
                Index = i;
                Vertex = v;
            }
            public override string ToString()
            {
                return $"Index={Index} Vertex={Vertex}";
            }
        }

        /// <summary>
        /// Converts MeshBody to Agx Mesh.
        /// </summary>
        /// <param name="meshBody"></param>
        /// <returns></returns>
        private static Tuple<agx.Vec3Vector, agx.UInt32Vector> AgxMeshFromMeshBody(ABB.Robotics.RobotStudio.Stations.MeshBody meshBody)
        {
            // First, make all the vertices and triangles absolute.
            // Put the vertices and triangles in a single list
            var vertices = new List<IndexedVertex>();
            var triangles = new List<int>();
            // Face triangle indices are face-local. Adding the vertex count of earlier faces makes
            // them global: after a 4-vertex face, the next face's index 0 becomes 4.
            int start = 0; // Offset to be added to all points in a face
            // Advances in step with start plus the local index, so each Index equals the global
            // index the triangles use.
            int tmpCounter = 0;
            foreach (var face in meshBody.Faces)
            {
                foreach(var v in face.Vertices)
                {
                    vertices.Add(new IndexedVertex(tmpCounter++, v));
                }
                foreach (var triangle in face.TriangleIndices)
                {
                    triangles.Add(triangle + start);
                }
                start += face.Vertices.Count;
            }


            // Then we'll make a new vertex list where each vertex is unique.
            // But first, sort the input vertices to be able to do a binary search in the neighborhood
            // In theory, smarter culling could be possible by checking z and y as well.


            var agxVertices = new agx.Vec3Vector();
            var agxTriangles = new agx.UInt32Vector();

            // Maps from initial vertex index to optimized vertex index
            int index = 0; 
            var indexMapping = new Dictionary<int, int>();

            // Orders by x alone. Vertices with equal x compare as equal, and their relative order
            // is left to the sort.
            var comparer = Comparer<IndexedVertex>.Create((IndexedVertex v1, IndexedVertex v2) => {
                if (v1.Vertex.x > v2.Vertex.x)
                    return 1;
                else if (v1.Vertex.x < v2.Vertex.x)
                    return -1;
                else
                    return 0;
            });

            vertices.Sort(comparer); // This guarantees that we can cull based on x distance.
            for (int i = 0; i < vertices.Count; i++)
            {
                var v = vertices[i].Vertex;
                int j = i; // j will go backwards 

                // Stop looking when j==0, or when the next vertex shown to test is too far away from v
                bool replaced = false;
                while (j-- > 0)
                {
                    // The list is ascending in x, so once an earlier vertex lies more than the
                    // tolerance below v, no earlier one can be within range.
                    if (vertices[j].Vertex.x < v.x - DistanceTolerance)
                        break;
                    if (vertices[j].Vertex.SquareDistance(v) < SquareDistanceTolerance)
                    {
                        // vertices[j] was handled earlier in this loop, so its mapping exists. v
                        // shares its output index instead of adding a vertex.
                        indexMapping.Add(vertices[i].Index, indexMapping[vertices[j].Index]);
                        replaced = true;
                        break;
                    }
                }

                if (!replaced)
                {
                    agxVertices.Add(new agx.Vec3(v.x, v.y, v.z));
                    indexMapping.Add(vertices[i].Index, index);
                    index++;
                }
            }

            for (int i = 0; i < triangles.Count; i+=3)
            {
                // Map initial vertex indices to optimized vertex indices
                // Skip any collapsed triangles (i.e. triangles where two or more vertices have ended up at same position)
                var t1 = indexMapping[triangles[i + 0]];
                var t2 = indexMapping[triangles[i + 1]];
                var t3 = indexMapping[triangles[i + 2]];
                // Drops triangles that merging collapsed, so the output can hold fewer triangles
                // than the input.
                if (t1 != t2  && t1 != t3 && t2 != t3)
                {
                    agxTriangles.Add((uint)t1);
                    agxTriangles.Add((uint)t2);
                    agxTriangles.Add((uint)t3);
                }
            }

            return Tuple.Create(agxVertices, agxTriangles);
        }
    }
}
