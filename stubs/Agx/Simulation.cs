// Stand-in for AGX Dynamics' simulation and file I/O (namespaces agxSDK, agxIO), written for this project from
// what the physics service calls: not AGX Dynamics' code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using agx;

namespace agxSDK
{
    public class Simulation : IDisposable
    {
        private readonly List<RigidBody> _bodies = new List<RigidBody>();
        private readonly List<Constraint> _constraints = new List<Constraint>();
        private readonly List<agxCable.Cable> _cables = new List<agxCable.Cable>();
        private double _timeStep = 1.0 / 60;
        private double _timeStamp;
        private bool _statistics;

        internal Vec3 Gravity { get; private set; } = new Vec3(0, 0, -9.81);

        /// <summary>The bodies, the cables' segments among them.</summary>
        internal IEnumerable<RigidBody> AllBodies => _bodies.Concat(_cables.SelectMany(c => c.Segments).Select(s => s.Body));

        public DynamicsSystem getDynamicsSystem() => new DynamicsSystem(this);

        public void add(RigidBody body) => _bodies.Add(body);
        public void remove(RigidBody body) => _bodies.Remove(body);
        public void add(Constraint constraint) => _constraints.Add(constraint);
        public void remove(Constraint constraint) => _constraints.Remove(constraint);

        public void add(agxCable.Cable cable)
        {
            cable.Route();
            _cables.Add(cable);
        }

        public void remove(agxCable.Cable cable) => _cables.Remove(cable);

        public void setTimeStep(double timeStep) => _timeStep = timeStep;
        public void setTimeStamp(double timeStamp) => _timeStamp = timeStamp;
        public void setUniformGravity(Vec3 gravity) => Gravity = gravity;
        public void setEnableStatistics(bool enable) => _statistics = enable;

        /// <summary>Takes steps of the time step (the last one shorter) until the time stamp reaches t.</summary>
        public void stepTo(double t)
        {
            while (_timeStamp < t - 1e-9)
            {
                var dt = Math.Min(_timeStep, t - _timeStamp);
                var watch = Stopwatch.StartNew();
                var bodies = AllBodies.ToList();
                foreach (var body in bodies)
                    body.Step(dt, Gravity);
                foreach (var cable in _cables)
                    cable.FollowAttachments();
                _timeStamp += dt;
                if (_statistics)
                    Statistics.instance().Record(dt, watch.Elapsed, bodies.Count, _constraints.Count);
            }
        }

        /// <summary>
        /// Empty here; in AGX Dynamics, Dispose releases the wrapper's hold on the native
        /// simulation.
        /// </summary>
        public void Dispose() { }

        internal IEnumerable<string> Describe()
        {
            yield return FormattableString.Invariant($"Simulation timeStep={_timeStep} gravity={Gravity} timeStamp={_timeStamp}");
            foreach (var body in _bodies)
            {
                yield return body.Describe();
                foreach (var line in body.getGeometries().SelectMany(g => g.Describe()))
                    yield return line;
            }
            foreach (var constraint in _constraints)
            {
                yield return constraint.Describe();
                foreach (var controller in constraint.Controllers)
                    yield return "  " + controller;
            }
            foreach (var line in _cables.SelectMany(c => c.Describe()))
                yield return line;
        }
    }
}

namespace agxIO
{
    public class FilePath
    {
        internal List<string> Paths { get; } = new List<string>();

        public void clear() => Paths.Clear();
        public void pushbackPath(string path) => Paths.Add(path);
    }

    public class Environment
    {
        public enum Type { RESOURCE_PATH, RUNTIME_PATH }

        private static readonly Environment _instance = new Environment();
        private readonly FilePath[] _paths = { new FilePath(), new FilePath() };

        public static Environment instance() => _instance;

        public FilePath getFilePath(Type type) => _paths[(int)type];
    }

    public static class agxIOSWIG
    {
        /// <summary>Writes a plain text listing of the simulation; false when the file cannot be written.</summary>
        public static bool writeFile(string path, agxSDK.Simulation simulation)
        {
            try
            {
                File.WriteAllLines(path, simulation.Describe());
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
