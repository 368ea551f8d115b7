/*
 * Mirrors a RobotStudio station into an AGX Dynamics simulation and copies the results back into
 * the station. The constructor builds AGX rigid bodies for components that have a physics motion
 * control, handling non-cables before cables. It then adds cables and constraints and switches to
 * damped modeling mode. Two stepping paths share the same maps and clock: StepAsync advances the
 * simulation in play mode, while edits to kinematic components post a StepModelingSimulation call
 * through the captured SynchronizationContext outside play mode. Both paths push kinematic targets
 * into AGX, run stepTo on the AGX worker through AgxRuntime, and write dynamic body transforms and
 * cable positions back inside one "Physics" undo step. Event handlers for motion control,
 * material, constraint and settings changes keep the maps in step with the station.
 */
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using System.Collections.Generic;
using System;
using System.Threading;
using agx;
using RobotStudio.API.Core;
using System.Linq;
using ABB.Robotics.RobotStudio.Project;
using System.Threading.Tasks;
using System.Xml;

namespace RobotStudio.Services.Physics
{
    /// <summary>
    /// Creates the AGX objects for one station and keys each by the station object it represents,
    /// so event handlers can find, update or remove the AGX side. Dispose releases the bodies,
    /// cables, constraints and the simulation.
    /// </summary>
    internal class PhysicsSimulation : IDisposable
    {
        /// <summary>
        /// Dispose sets this to null; StepAsync checks it after its awaited step so it does not
        /// write results into a removed station.
        /// </summary>
        private global::ABB.Robotics.RobotStudio.Stations.Station _station;
        private agxSDK.Simulation _agxSimulation;
        private DynamicsSystem _agxDynSystem;

        /// <summary>
        /// Holds only non-cable components that own a body; cables live in _cableMap and their
        /// segment bodies in _cableSegmentMap. A Part below such a component adds geometry to that
        /// component's body and gets no entry of its own.
        /// </summary>
        private Dictionary<GraphicComponent, RigidBody> _gcToRigidBodyMap;
        /// <summary>
        /// Lets material and collision-shape updates reach a Part's AGX geometry directly; filled
        /// only for Parts that have a collision-level mesh.
        /// </summary>
        private Dictionary<Part, agxCollide.Geometry> _partToGeometryMap;
        private Dictionary<PhysicsConstraint, Constraint> _constraintMap;
        private Dictionary<global::RobotStudio.API.Internal.Cable, global::agxCable.Cable> _cableMap;
        /// <summary>
        /// Cache, so parts and cables that share one PhysicsMaterial also share one agx.Material;
        /// when the same PhysicsMaterial key is seen again, the cached entry is returned as it is.
        /// </summary>
        private Dictionary<PhysicsMaterial, agx.Material> _materialMap;
        /// <summary>
        /// Maps each station cable segment to the AGX body the cable iterator reports for it;
        /// picking, forces and segment transforms go through this map.
        /// </summary>
        private Dictionary<global::RobotStudio.API.Internal.CableSegment, global::agx.RigidBody> _cableSegmentMap;
        /// <summary>
        /// Simulation clock that is passed to stepTo; both stepping paths add their step length to
        /// it once stepTo has finished.
        /// </summary>
        private double _time;

        // Modeling
        private HashSet<GraphicComponent> _changedKinematicComponents = new HashSet<GraphicComponent>();
        /// <summary>
        /// True in modeling mode, where gravity is zeroed and every body gets velocity damping. It
        /// starts false, so the constructor's SetDampedModeling(true) call takes effect.
        /// </summary>
        private bool _dampedModeling;
        private const float _dampingFactor = PhysicsParameters.ModelingVelocityDamping;
        /// <summary>
        /// Clock value of the last play step that drove at least one kinematic body.
        /// </summary>
        private double _lastWakeUpTime = 0;

        private DataRecorderPhysicsSource _dataRecorderSource;

        // State
        private RigidBody _rbFloor;
        /// <summary>
        /// Height at which the current floor was built; UpdateSimulationProperties compares it with
        /// the station setting to decide whether to rebuild the floor.
        /// </summary>
        private double _floorheight;

        /// <summary>
        /// Merges many transform events into one posted modeling step: it is set when a callback is
        /// posted and cleared when that callback runs.
        /// </summary>
        private bool _updateScheduled;
        /// <summary>
        /// Captured in the constructor so modeling steps run on the thread that created the
        /// simulation; Post needs the constructor to have run on a thread with a current
        /// SynchronizationContext.
        /// </summary>
        private SynchronizationContext _syncContext;

        /// <summary>
        /// Order matters here. Simulation properties come first so the time step, gravity and floor
        /// exist. Non-cable bodies are built before cables because cable creation looks up attached
        /// bodies in _gcToRigidBodyMap, and RecreateCableFromSegments throws if one is missing.
        /// Constraints come last, when most of their bodies already exist.
        /// </summary>
        public PhysicsSimulation(Station stn, DataRecorderPhysicsSource dataRecorderSource)
        {
            _station = stn;
            _dataRecorderSource = dataRecorderSource;
            _gcToRigidBodyMap = new Dictionary<GraphicComponent, RigidBody>();
            _partToGeometryMap = new Dictionary<Part, agxCollide.Geometry>();
            _constraintMap = new Dictionary<PhysicsConstraint, Constraint>();
            _cableMap = new Dictionary<global::RobotStudio.API.Internal.Cable, global::agxCable.Cable>();
            _materialMap = new Dictionary<PhysicsMaterial, agx.Material>();
            _cableSegmentMap = new Dictionary<global::RobotStudio.API.Internal.CableSegment, global::agx.RigidBody>();

            _agxSimulation = new agxSDK.Simulation();
            _agxDynSystem = _agxSimulation.getDynamicsSystem();
            UpdateSimulationProperties();

            AddGraphicComponentsRec(stn.GraphicComponents, false);
            AddGraphicComponentsRec(stn.GraphicComponents, true);

            foreach (PhysicsConstraint c in stn.PhysicsConstraints)
            {
                OnConstraintAdded(c);
            }

            _syncContext = SynchronizationContext.Current;

            // _dampedModeling is still false at this point, so this call really applies zero
            // gravity and modeling damping to every body just created.
            SetDampedModeling(true);
        }

        /// <summary>
        /// Disposes bodies, cables and constraints before the simulation and dynamics system that
        /// hold them, then clears the maps. Clearing _station makes a StepAsync that is still
        /// awaiting its step return early instead of writing back.
        /// </summary>
        public void Dispose()
        {
            foreach (var kv in _gcToRigidBodyMap)
            {
                kv.Value.Dispose();
            }
            foreach (var kv in _cableMap)
            {
                kv.Value.Dispose();
            }
            foreach (var kv in _constraintMap)
            {
                kv.Value.Dispose();
            }
            _agxSimulation.Dispose();
            _agxSimulation = null;

            _agxDynSystem.Dispose();
            _agxDynSystem = null;

            _gcToRigidBodyMap.Clear();
            _partToGeometryMap.Clear();
            _materialMap.Clear();
            _cableMap.Clear();
            _constraintMap.Clear();

            _station = null;
        }

        public agxSDK.Simulation AgxSimulation { get { return _agxSimulation; } }

        /// <summary>
        /// True only while stepTo runs on the AGX worker; both stepping paths set and clear it
        /// around their step.
        /// </summary>
        public bool IsExecutingSimStep { get; private set; }

        /// <summary>
        /// Steps to an absolute time. When the target lies behind the clock, the clock and the AGX
        /// time stamp are reset to zero and the whole target is stepped. At _time 2.0 with time 1.5
        /// the step is 1.5; at _time 1.0 with time 1.5 it is 0.5.
        /// </summary>
        public Task StepAsyncTo(double time)
        {
            if (_time > time)
            {
                _time = 0;
                _agxSimulation.setTimeStamp(0);
            }
            return StepAsync(time - _time);
        }

        /// <summary>
        /// One play-mode step. Each kinematic body gets a moveTo target, so AGX derives the
        /// velocity that reaches the component's current pose within timeDelta. The solve then runs
        /// on the AGX worker, and after the await the results are copied back to the station on the
        /// caller's context.
        /// </summary>
        public async Task StepAsync(double timeDelta)
        {
            PhysicsService.RaiseBeforeTimeStep();

            bool trackChanges = false;
            foreach (var kv in _gcToRigidBodyMap)
            {
                if (kv.Key.PhysicsMotionControl == PhysicsMotionControl.Kinematic)
                {
                    var mat = kv.Key.Transform.GlobalMatrix;
                    kv.Value.moveTo(mat.ToAgxMatrix(), timeDelta);
                    trackChanges = true;
                }
            }

            if (trackChanges)
                _lastWakeUpTime = _time;

            // Step simulation on a dedicated thread
            IsExecutingSimStep = true;
            // The new time is computed before the worker starts, so the lambda only reads a
            // captured local.
            double newTime = _time + timeDelta;

            // While the method is suspended here, other code can use IsExecutingSimStep to see
            // that the solver is busy.
            await AgxRuntime.PushThreadWorkAsTask(() =>
            {
                _agxSimulation.stepTo(newTime);
            });

            IsExecutingSimStep = false;
            _time = newTime;

            // Play mode ends if Station is removed
            if (_station == null)
                return;

            // Every transform write of this step goes into one undo step named "Physics"; the
            // finally block closes that step even if a write throws.
            UndoContext.AppendToUndoStep("Physics");
            try
            {
                // In play mode every dynamic body's transform is written on every step. Outside
                // play mode a write happens only when the pose differs by more than the 1e-4
                // tolerance, so bodies at rest raise no change events.
                var inSmartGraphicsPlayMode = Simulator.State == SimulationState.Started;
                foreach (var kv in _gcToRigidBodyMap)
                {
                    if (kv.Value.getMotionControl() == RigidBody.MotionControl.DYNAMICS)
                    {
                        var agxMat = kv.Value.getTransform();
                        var rsMat = agxMat.ToRsMatrix();
                        if (inSmartGraphicsPlayMode ||
                            !rsMat.AlmostEquals(kv.Key.Transform.GlobalMatrix, 1e-4))
                        {
                            kv.Key.Transform.GlobalMatrix = rsMat;
                        }

                        // Recording paths use the component's UniqueId. The values are lengths of
                        // the velocity and acceleration vectors, so no direction is recorded.
                        if (_dataRecorderSource.IsSubscribed(kv.Key))
                        {
                            double vel = kv.Value.getVelocity().length();
                            double angVel = kv.Value.getAngularVelocity().length();
                            _dataRecorderSource.WriteValue(string.Format("PhysicsSource\\DynamicObjects\\{0}\\Velocity", kv.Key.UniqueId), vel);
                            _dataRecorderSource.WriteValue(string.Format("PhysicsSource\\DynamicObjects\\{0}\\AngularVelocity", kv.Key.UniqueId), angVel);

                            double acc = kv.Value.getAcceleration().length();
                            double angularAcc = kv.Value.getAngularAcceleration().length();
                            _dataRecorderSource.WriteValue(string.Format("PhysicsSource\\DynamicObjects\\{0}\\Acceleration", kv.Key.UniqueId), acc);
                            _dataRecorderSource.WriteValue(string.Format("PhysicsSource\\DynamicObjects\\{0}\\AngularAcceleration", kv.Key.UniqueId), angularAcc);
                        }
                    }
                }

                foreach (var kv in _cableMap)
                {
                    // Cable tension is gathered only when the recorder subscribes to that cable.
                    UpdateCablePositions(kv.Key, kv.Value, _dataRecorderSource.IsSubscribed(kv.Key));
                }
            }
            finally
            {
                UndoContext.EndUndoStep();
            }

            // Total energy of the dynamics system is recorded only when the recorder subscribes to
            // the station itself.
            if (_dataRecorderSource.IsSubscribed(_station))
            {
                var energy = _agxDynSystem.getTotalEnergy();
                _dataRecorderSource.WriteValue("PhysicsSource\\Global\\TotalEnergy", energy);
            }

            foreach (var kv in _constraintMap)
            {
                _dataRecorderSource.IsSubscribed(kv.Key);
            }

            PhysicsService.RaiseAfterTimeStep();
        }

        /// <summary>
        /// Only kinematic components are tracked; edits to static or dynamic components schedule no
        /// modeling step here.
        /// </summary>
        internal void OnGraphicComponentTransformChanged(GraphicComponent gc)
        {
            if (gc.PhysicsMotionControl == PhysicsMotionControl.Kinematic)
            {
                _changedKinematicComponents.Add(gc);

                ScheduleModelingTimeStep();
            }
        }

        /// <summary>
        /// Does nothing while play mode runs, because StepAsync drives AGX then, or when a step is
        /// already posted, so a burst of edits produces one step.
        /// </summary>
        public void ScheduleModelingTimeStep()
        {
            if (!_updateScheduled && Simulator.State != SimulationState.Started)
            {
                _syncContext.Post(UpdateCallback, null);
                _updateScheduled = true;
            }
        }

        /// <summary>
        /// The flag is cleared before stepping so that edits raised during the step can schedule
        /// the next one.
        /// </summary>
        private void UpdateCallback(object state)
        {
            _updateScheduled = false;
            StepModelingSimulation();
        }

        /// <summary>
        /// Modeling step outside play mode. The step length starts at ModelingExternalTimeStep and
        /// grows to the largest value ComputeRequiredTimeStep returns for the edited kinematic
        /// bodies. Unlike StepAsync, it blocks on the AGX worker with Wait and records no recorder
        /// values.
        /// </summary>
        private void StepModelingSimulation()
        {
            PhysicsService.RaiseBeforeTimeStep();

            // The motions we record in the interface are really smooth, however they are still small increments
            // that a 0.1 timestep generates from the jump from prev pos to current pos, and since we use velocity based
            // time stepping this causes a penetration correcting velocity proportional to the penetration depth to be
            // introduced. We want to avoid that, so determine the time range needed given required velocity, assuming
            // the move was performed in 0.1 seconds. If too large, we override the 0.1 step based on what we need.
            var timeStep = PhysicsParameters.ModelingExternalTimeStep;
            foreach (var gc in _changedKinematicComponents)
            {
                if (_gcToRigidBodyMap.TryGetValue(gc,  out var rb))
                {
                    var targetMat = gc.Transform.GlobalMatrix;
                    var rbMat = rb.getTransform().ToRsMatrix();

                    // If an edited body sits 0.5 away from its AGX pose, 0.5 is required; when
                    // that exceeds the current step length, 0.5 becomes the step for every body in
                    // this step.
                    var timeStepReq = ComputeRequiredTimeStep(rbMat, targetMat);
                    if (timeStepReq > timeStep)
                    {
                        timeStep = timeStepReq;
                    }
                }
            }

            foreach (var kv in _gcToRigidBodyMap)
            {
                var gc = kv.Key;
                var rb = kv.Value;
                if (gc.PhysicsMotionControl == PhysicsMotionControl.Kinematic)
                {
                    // Unchanged kinematic bodies get zero velocity, so a velocity left by an
                    // earlier moveTo does not carry them past their pose.
                    if (_changedKinematicComponents.Contains(gc))
                    {
                        var transform = gc.Transform.GlobalMatrix;
                        rb.moveTo(transform.ToAgxMatrix(), timeStep);
                    }
                    else
                    {
                        rb.setVelocity(0, 0, 0);
                    }
                }
            }

            // Step simulation on a dedicated thread
            IsExecutingSimStep = true;
            double newTime = _time + timeStep;
            // Wait blocks the posting thread until AGX finishes, which makes the whole step
            // synchronous; StepModelingSimulationForObject relies on this to run several steps in
            // a row.
            AgxRuntime.PushThreadWorkAsTask(() =>
            {
                _agxSimulation.stepTo(newTime);
            }).Wait();
            IsExecutingSimStep = false;
            _time = newTime;

            UndoContext.AppendToUndoStep("Physics");
            try
            {
                foreach (var kv in _gcToRigidBodyMap)
                {
                    if (kv.Value.getMotionControl() == RigidBody.MotionControl.DYNAMICS)
                    {
                        var agxMat = kv.Value.getTransform();
                        var rsMat = agxMat.ToRsMatrix();
                        // Only dynamic bodies are written back here; static and kinematic bodies
                        // follow the station, not the other way round.
                        if (!rsMat.AlmostEquals(kv.Key.Transform.GlobalMatrix, 1e-4))
                        {
                            kv.Key.Transform.GlobalMatrix = rsMat;
                        }
                    }
                }

                foreach (var kv in _cableMap)
                {
                    UpdateCablePositions(kv.Key, kv.Value, _dataRecorderSource.IsSubscribed(kv.Key));
                }
            }
            finally
            {
                UndoContext.EndUndoStep();
            }

            PhysicsService.RaiseAfterTimeStep();
        }

        /// <summary>
        /// Returns the distance between the two translations, which the caller uses as a step
        /// length: a move of 0.3 gives 0.3. Rotation does not count, so a pure rotation gives 0.
        /// </summary>
        private double ComputeRequiredTimeStep(Matrix4 prevMat, Matrix4 mat)
        {
            var posNeeded = mat.Translation - prevMat.Translation;
            var posNeededLength = posNeeded.Length();

            return posNeededLength;
        }

        /// <summary>
        /// Copies AGX segment end points back into the station cable. The positions array holds
        /// each segment's begin point plus the last segment's end point, so 3 segments give 4
        /// points. With reportTension, the largest tension and bend tension over all segments are
        /// written to the recorder.
        /// </summary>
        private void UpdateCablePositions(global::RobotStudio.API.Internal.Cable cable, agxCable.Cable agxCableInst, bool reportTension)
        {
            var numSegments = (int)agxCableInst.getNumSegments();
            var positions = new Vector3[numSegments + 1];

            double maxTension = 0;
            double maxBendTension = 0;

            int idx = 0;
            for (agxCable.CableIterator it = agxCableInst.begin(); !it.isEnd(); it.advance())
            {
                var beginPos = it.getBeginPosition().ToRsVector();
                var endPos = it.getEndPosition().ToRsVector();

                // Station segment idx is paired with the idx-th AGX segment, so both lists must
                // match in order and count.
                RobotStudio.API.Internal.CableHelper.UpdatePosition(cable.Segments[idx], beginPos, endPos);
                positions[idx] = beginPos;
                if (idx == numSegments - 1)
                    positions[idx + 1] = endPos;

                if (reportTension)
                {
                    var tension = it.getTension();
                    if (tension > maxTension)
                        maxTension = tension;
                    var bendTension = it.getBendTension();
                    if (bendTension > maxBendTension)
                        maxBendTension = bendTension;
                }

                idx++;
            }

            cable.Positions = positions;
            if (reportTension)
            {
                _dataRecorderSource.WriteValue(string.Format("PhysicsSource\\Cables\\{0}\\MaxTension", cable.UniqueId), maxTension);
                _dataRecorderSource.WriteValue(string.Format("PhysicsSource\\Cables\\{0}\\MaxBendTension", cable.UniqueId), maxBendTension);
            }
        }

        /// <summary>
        /// Get the rigid body for this graphic component.
        /// For Cables finds the rigid body that the hit point (pos) belongs to
        /// </summary>
        /// <returns>Rigid body or null</returns>
        internal RigidBody FindRigidBody(GraphicComponent gc, Vector3 pos)
        {
            if (gc is global::RobotStudio.API.Internal.Cable cable)
            {
                var segment = cable.FindSegment(pos);
                if (segment == null)
                    return null;

                return _cableSegmentMap.GetValue(segment);
            }
            else
            {
                return _gcToRigidBodyMap.GetValue(gc);
            }
        }

        /// <summary>
        /// Applies the station's physics settings. In play mode the time step comes from the
        /// settings, otherwise the fixed modeling step is used, and gravity points along -Z. The
        /// floor is rebuilt when it is switched on or off or its height changed: switching it on at
        /// height 0.2 removes nothing, creates a static plane body and stores 0.2.
        /// </summary>
        internal void UpdateSimulationProperties()
        {
            var simProps = _station.PhysicsSimulationProperties;
            _agxSimulation.setTimeStep(Simulator.State == SimulationState.Started ? 
                simProps.TimeStep : PhysicsParameters.ModelingInternalTimeStep);
            _agxSimulation.setUniformGravity(new Vec3(0, 0, -simProps.Gravity));

            // The first comparison is true exactly when the presence of a floor body differs from
            // the Floor setting.
            if ((_rbFloor != null) != simProps.Floor || !Globals.AlmostEquals(_floorheight, simProps.FloorHeight))
            {
                if (_rbFloor != null)
                {
                    _agxSimulation.remove(_rbFloor);
                    _rbFloor.Dispose();
                    _rbFloor = null;
                }

                if (simProps.Floor)
                {
                    // A plane with an upward normal, given the negated floor height as its offset,
                    // in a STATIC body so that no force moves it.
                    _rbFloor = new RigidBody(
                        new agxCollide.Geometry(
                            new agxCollide.Plane(new Vec3(0, 0, 1), -simProps.FloorHeight)));
                    _rbFloor.setMotionControl(RigidBody.MotionControl.STATIC);

                    _agxSimulation.add(_rbFloor);
                    _floorheight = simProps.FloorHeight;
                }
            }
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for a segment that has no mapped
        /// body.
        /// </summary>
        internal Matrix4 GetCableSegmentMatrix(CableSegment segment)
        {
            var cableSegment = _cableSegmentMap[segment];
            return cableSegment.getTransform().ToRsMatrix();
        }

        /// <summary>
        /// Places every body at its component's pose with setTransform, which teleports it without
        /// a velocity, unlike the moveTo calls in the stepping methods.
        /// </summary>
        public void UpdateAllRigidBodyTransforms()
        {
            foreach (var pair in _gcToRigidBodyMap)
            {
                var mat = pair.Key.Transform.GlobalMatrix.ToAgxMatrix();
                pair.Value.setTransform(mat);
            }
        }

        /// <summary>
        /// Ignores components of other projects, and any component that is neither a Part nor a
        /// Cable.
        /// </summary>
        public void OnPhysicsMaterialChanged(GraphicComponent gc)
        {
            if (gc.ContainingProject != _station)
                return;

            if (gc is global::ABB.Robotics.RobotStudio.Stations.Part part)
            {
                UpdatePartMaterial(part);
            }
            else if (gc is global::RobotStudio.API.Internal.Cable cable)
            {
                UpdateCableMaterial(cable);
            }
        }

        /// <summary>
        /// Returns when the cable has no AGX instance, as when its motion control is None. Sets the
        /// shared material first, then the cable's own Young's modulus and damping in all
        /// directions.
        /// </summary>
        private void UpdateCableMaterial(global::RobotStudio.API.Internal.Cable cable)
        {
            var cableInst = _cableMap.GetValue(cable);
            if (cableInst == null)
                return;

            var rsMaterial = cable.GetPhysicsMaterial();
            var agxMaterial = EnsureAgxMaterial(rsMaterial);
            cableInst.setMaterial(agxMaterial);

            var cblProperties = cableInst.getCableProperties();
            cblProperties.setYoungsModulus(rsMaterial.CableYoungsModulus, agxCable.CableProperties.Direction.ALL_DIRECTIONS);
            cblProperties.setDamping(rsMaterial.CableDamping, agxCable.CableProperties.Direction.ALL_DIRECTIONS);
        }

        /// <summary>
        /// Parts without collision geometry are not in _partToGeometryMap and are skipped.
        /// </summary>
        private void UpdatePartMaterial(Part part)
        {
            if (!_partToGeometryMap.TryGetValue(part, out var geo))
                return;

            var rsMaterial = part.GetPhysicsMaterial();
            var agxMaterial = EnsureAgxMaterial(rsMaterial);
            geo.setMaterial(agxMaterial);
        }

        /// <summary>
        /// A force on a cable needs a position to pick the segment; with no position, or no mapped
        /// segment at that point, nothing is applied. Other components get the force at the
        /// position when one is given, otherwise through addForce with no point.
        /// </summary>
        internal void AddForce(GraphicComponent gc, Vector3 forceVec, Vector3? position)
        {
            if (gc is global::RobotStudio.API.Internal.Cable cable)
            {
                if (position.HasValue)
                {
                    var segment = cable.FindSegment(position.Value);
                    if (segment != null)
                    {
                        if (!_cableSegmentMap.TryGetValue(segment, out var rb))
                            return;
                        rb.addForceAtPosition(forceVec.ToAgxVector(), position.Value.ToAgxVector());
                    }
                }
            }
            else
            {
                var rb = _gcToRigidBodyMap.GetValue(gc);
                if (rb == null)
                    return;

                if (position.HasValue)
                {
                    rb.addForceAtPosition(forceVec.ToAgxVector(), position.Value.ToAgxVector());
                }
                else
                {
                    rb.addForce(forceVec.ToAgxVector());
                }
            }
        }

        /// <summary>
        /// Creates, retypes or removes the AGX side of a component after its motion control
        /// changed. Cables accept only Dynamic or None; Kinematic or Static throws
        /// InvalidOperationException. A dynamic cable without an instance is rebuilt from its
        /// stored segments when it has any, otherwise created fresh from its control points.
        /// </summary>
        internal void OnPhysicsMotionControlChanged(GraphicComponent gc)
        {
            var motionControl = gc.PhysicsMotionControl;
            var rb = _gcToRigidBodyMap.GetValue(gc);

            if (gc is global::RobotStudio.API.Internal.Cable cable)
            {
                if (motionControl == PhysicsMotionControl.Kinematic || motionControl == PhysicsMotionControl.Static)
                {
                    throw new InvalidOperationException();
                }

                var cableInst = _cableMap.GetValue(cable);
                if (motionControl == PhysicsMotionControl.Dynamic && cableInst == null)
                {
                    if (CableHelper.GetSegments(cable).Count > 0)
                        RecreateCableFromSegments(cable);
                    else
                        CreateCable(cable);
                }
                else if (motionControl == PhysicsMotionControl.None)
                {
                    // The station segments are kept, so switching back to Dynamic rebuilds the
                    // cable through RecreateCableFromSegments.
                    if (cableInst != null)
                    {
                        _cableMap.Remove(cable);
                        _agxSimulation.remove(cableInst);
                        foreach (var theSegment in CableHelper.GetSegments(cable))
                            _cableSegmentMap.Remove(theSegment);
                    }
                }
            }
            else
            {
                // Non-cables get a body only when they belong to this station; an existing body is
                // reused and only its AGX motion control is switched.
                if (motionControl != PhysicsMotionControl.None && gc.ContainingProject == _station)
                {
                    if (rb == null)
                        rb = CreateRigidBody(gc);

                    switch (motionControl)
                    {
                        case PhysicsMotionControl.Static:
                            rb.setMotionControl(RigidBody.MotionControl.STATIC);
                            break;
                        case PhysicsMotionControl.Kinematic:
                            rb.setMotionControl(RigidBody.MotionControl.KINEMATICS);
                            break;
                        case PhysicsMotionControl.Dynamic:
                            rb.setMotionControl(RigidBody.MotionControl.DYNAMICS);
                            break;
                    }
                }
                else
                {
                    // Switching to None, or a component from another project, removes the body
                    // from the map and from the simulation.
                    if (rb != null && _gcToRigidBodyMap.ContainsKey(gc))
                    {
                        _gcToRigidBodyMap.Remove(gc);
                        _agxSimulation.remove(rb);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds a stored cable. Nodes come from the control points, then the i-th AGX segment
        /// is paired with the i-th stored segment, gets its stored transform and is reattached. A
        /// fixed attachment passes the full stored matrix; otherwise only its translation is
        /// passed. Throws InvalidOperationException when an attached component has no body.
        /// </summary>
        private void RecreateCableFromSegments(global::RobotStudio.API.Internal.Cable cable)
        {
            // The second argument is the number of segments per unit length: a MaxSegmentLength of
            // 0.05 gives 20.
            var cableInst = new agxCable.Cable(cable.Radius, 1.0 / cable.MaxSegmentLength);

            var material = EnsureAgxMaterial(cable.GetPhysicsMaterial());
            cableInst.setMaterial(material);

            var nodeMap = new Dictionary<agxCable.Node, CableControlPoint>();
            foreach (var controlPoint in CableHelper.GetControlPoints(cable))
            {
                var node = new agxCable.FreeNode(controlPoint.Position.ToAgxVector());
                cableInst.add(node);
                nodeMap.Add(node, controlPoint);
            }

            // The cable must be in _cableMap before UpdateCableMaterial runs, because that method
            // looks the instance up there and returns early if it is missing.
            _cableMap.Add(cable, cableInst);

            UpdateCableMaterial(cable);

            _agxSimulation.add(cableInst);

            var segments = CableHelper.GetSegments(cable);

            var i = 0;
            for (var it = cableInst.begin(); !it.isEnd(); it.advance())
            {
                var name = cable.Name + "_seg_" + i;

                var body = it.getBody();
                body.setName(name);

                var segment = segments[i];

                _cableSegmentMap.Add(segment, body);

                var mat = CableHelper.GetSegmentMatrixForPersistence(segment);
                body.setTransform(mat.ToAgxMatrix());

                if (segment.AttachedTo != null)
                {
                    var attachedBody = _gcToRigidBodyMap.GetValue(segment.AttachedTo);
                    if (attachedBody == null)
                    {
                        throw new InvalidOperationException();
                    }

                    if (segment.AttachmentFixed)
                    {
                        cableInst.attach(it, attachedBody, segment.AttachmentMatrix.ToAgxMatrix());
                    }
                    else
                    {
                        cableInst.attach(it, attachedBody, segment.AttachmentMatrix.Translation.ToAgxVector());
                    }
                }
                i++;
            }
        }

        /// <summary>
        /// Changes a cable's length by moving its first control point along the line from the
        /// second point to the first, then rebuilding the AGX cable and its segments. Returns false
        /// and changes nothing when there are fewer than two control points or an interior point is
        /// attached. The end segments keep their old transforms and attachments; interior ones get
        /// transforms blended from the old segments.
        /// </summary>
        internal bool AdjustCableLength(global::RobotStudio.API.Internal.Cable cable, double delta)
        {
            var controlPoints = CableHelper.GetControlPoints(cable);
            if (controlPoints.Count < 2)
                return false;       // Stopping if we end up with something that is not a proper cable

            // All control points must be without dynamic ends
            for (int cpIdx = 1; cpIdx < controlPoints.Count - 1; ++cpIdx)
            {
                if (controlPoints[cpIdx].AttachedTo != null)
                    return false;
            }

            // Save segment transforms for segment re-creation
            var oldSegments = CableHelper.GetSegments(cable).ToArray();
            // Transforms must be read before the old segments are unmapped, since
            // GetCableSegmentMatrix reads them through _cableSegmentMap.
            var segmentTransforms = oldSegments.ToDictionary(s => s, s => this.GetCableSegmentMatrix(s));

            var cableInst = _cableMap[cable];
            _agxSimulation.remove(cableInst);
            _cableMap.Remove(cable);
            foreach (var theSegment in oldSegments)
                _cableSegmentMap.Remove(theSegment);

            var startDir = controlPoints[1].Position - controlPoints[0].Position;
            startDir.Normalize();
            // A positive delta moves the first point away from the second. With points at (0,0,0)
            // and (1,0,0) and a delta of 0.2, the first point moves to (-0.2,0,0) and the cable
            // gains 0.2 of length; a negative delta shortens it.
            controlPoints[0].Position = controlPoints[0].Position - (startDir * delta);

            cableInst = new agxCable.Cable(cable.Radius, 1.0 / cable.MaxSegmentLength);

            var nodeMap = new Dictionary<agxCable.Node, CableControlPoint>();
            foreach (var controlPoint in CableHelper.GetControlPoints(cable))
            {
                var node = new agxCable.FreeNode(controlPoint.Position.ToAgxVector());
                cableInst.add(node);
                nodeMap.Add(node, controlPoint);
            }

            _agxSimulation.add(cableInst);

            _cableMap.Add(cable, cableInst);
            UpdateCableMaterial(cable);

            var segments = CableHelper.GetSegments(cable);
            // Station segments are cleared and refilled in AGX order, so segment i matches AGX
            // segment i again.
            segments.Clear();

            int i = 0;
            int numSegments = (int)cableInst.getNumSegments();
            for (var it = cableInst.begin(); !it.isEnd(); it.advance(), ++i)
            {
                var name = cable.Name + "_seg_" + i;

                var body = it.getBody();
                body.setName(name);

                // First and last are the only ones with the same transform as before
                if (i == 0 || i == numSegments - 1)
                {
                    // The first new segment takes the first old segment's pose and attachment, and
                    // the last takes the last one's; CreateSegment builds the new segment from the
                    // old one.
                    var oldSegment = i == 0 ? oldSegments.First() : oldSegments.Last();
                    var mat = segmentTransforms[oldSegment];
                    body.setTransform(mat.ToAgxMatrix());

                    if (oldSegment.AttachedTo != null)
                    {
                        var attachedBody = _gcToRigidBodyMap.GetValue(oldSegment.AttachedTo);
                        if (attachedBody == null)
                        {
                            throw new InvalidOperationException();
                        }

                        if (oldSegment.AttachmentFixed)
                        {
                            cableInst.attach(it, attachedBody, oldSegment.AttachmentMatrix.ToAgxMatrix());
                        }
                        else
                        {
                            cableInst.attach(it, attachedBody, oldSegment.AttachmentMatrix.Translation.ToAgxVector());
                        }
                    }

                    var newSegment = CableHelper.CreateSegment(oldSegment);
                    segments.Add(newSegment);

                    this._cableSegmentMap.Add(newSegment, body);
                }
                else
                {
                    // There is no 1:1 mapping in subsegments in agx from the previous segments,
                    // so create as intermediate transform between them.
                    var floatIdx = (double)i * oldSegments.Length / numSegments;
                    // Maps the new index to a fractional old index. With 4 old and 6 new segments,
                    // i=1 gives 0.667, a blend of old segments 0 and 1 at fraction 0.667, and i=3
                    // gives exactly 2 with fraction 0. The ceiling is clamped to the last old
                    // segment.
                    var idxFloor = (int)System.Math.Floor(floatIdx);
                    var idxCeil = System.Math.Min((int)System.Math.Ceiling(floatIdx), oldSegments.Length - 1);
                    var lengthFrac = floatIdx - idxFloor;

                    var mat1 = segmentTransforms[oldSegments[idxFloor]];
                    var mat2 = segmentTransforms[oldSegments[idxCeil]];

                    // Position is interpolated linearly and rotation by quaternion, both with the
                    // same fraction.
                    var interpolatedPropsPos = mat1.Translation.LinearInterpolate(mat2.Translation, lengthFrac);
                    var interpolatedPropsRot = mat1.Quaternion.Interpolate(mat2.Quaternion, lengthFrac);
                    var interpolatedMat = new Matrix4(interpolatedPropsPos, interpolatedPropsRot);
                    body.setTransform(interpolatedMat.ToAgxMatrix());

                    var newSegment = CableHelper.CreateSegment(it.getBeginPosition().ToRsVector(), it.getEndPosition().ToRsVector(), null);
                    segments.Add(newSegment);

                    this._cableSegmentMap.Add(newSegment, body);
                }
            }

            // The cable interface element must be updated
            ApiServices.Physics.OnPhysicsGeometryChanged(cable);

            // The heavily damped modeling steps let the rebuilt cable settle before the method
            // returns true.
            StepModelingSimulationForObject(cable);
            return true;
        }

        /// <summary>
        /// For a cable, sets velocity damping 10 on its segment bodies, runs the given number of
        /// synchronous modeling steps (4 by default), then restores the damping that matches the
        /// current mode. Other components are stepped without any damping change.
        /// </summary>
        private void StepModelingSimulationForObject(GraphicComponent gc, int steps = 4)
        {
            var cable = gc as global::RobotStudio.API.Internal.Cable;
            if (cable != null)
            {
                SetCableDamping(cable, 10);
            }

            for (int i = 0; i < steps; ++i)
                StepModelingSimulation();

            if (cable != null)
            {
                SetCableDamping(cable);
            }
        }

        /// <summary>
        /// Builds a new AGX cable from the control points and replaces the station cable's segment
        /// list with one segment per AGX segment. A segment whose body belongs to a control point's
        /// node takes that point's attachment, expressed in the attached body's frame. Ends by
        /// copying positions back and running damped modeling steps.
        /// </summary>
        private void CreateCable(global::RobotStudio.API.Internal.Cable cable)
        {
            var cableInst = new agxCable.Cable(cable.Radius, 1.0 / cable.MaxSegmentLength);

            var material = EnsureAgxMaterial(cable.GetPhysicsMaterial());
            cableInst.setMaterial(material);

            var nodeMap = new Dictionary<agxCable.Node, CableControlPoint>();
            foreach (var controlPoint in CableHelper.GetControlPoints(cable))
            {
                var node = new agxCable.FreeNode(controlPoint.Position.ToAgxVector());
                cableInst.add(node);
                nodeMap.Add(node, controlPoint);
            }

            // Registered before UpdateCableMaterial, which finds the instance through _cableMap.
            _cableMap.Add(cable, cableInst);

            UpdateCableMaterial(cable);

            _agxSimulation.add(cableInst);

            var segments = CableHelper.GetSegments(cable);
            segments.Clear();

            var i = 0;
            for (var it = cableInst.begin(); !it.isEnd(); it.advance())
            {
                var name = cable.Name + "_seg_" + (i++);

                var body = it.getBody();
                body.setName(name);

                // When no control-point node owns this body, FirstOrDefault returns a default pair
                // with a null Value, which leaves the segment unattached.
                var firstNodeKv = nodeMap.FirstOrDefault(par => par.Key.getRigidBody().getId() == body.getId());
                var attachedTo = firstNodeKv.Value?.AttachedTo;
                if (firstNodeKv.Value != null)
                    ABB.Robotics.RobotStudio.Logger.AddMessage($"CreateCable: Found cp for segment {i - 1}: {(attachedTo != null ? "Attached to " + attachedTo.Name : "Free") }");

                var newSegment = global::RobotStudio.API.Internal.CableHelper.CreateSegment(
                    it.getBeginPosition().ToRsVector(), 
                    it.getEndPosition().ToRsVector(),
                    attachedTo);

                segments.Add(newSegment);
                this._cableSegmentMap.Add(newSegment, body);

                if (attachedTo != null)
                {
                    // If the attached component has no body, the segment still records attachedTo,
                    // but no AGX attachment is made.
                    var linkedBody = _gcToRigidBodyMap.GetValue(attachedTo);
                    if (linkedBody != null)
                    {
                        var cp = firstNodeKv.Value;

                        var attachedMat = attachedTo.Transform.GlobalMatrix;
                        // The inverted global matrix maps the control point's world position into
                        // the attached body's frame: an unrotated body at (1,0,0) and a point at
                        // (1.5,0,0) give local (0.5,0,0).
                        attachedMat.InvertRigid();
                        var attachmentPoint = attachedMat.MultiplyPoint(cp.Position);

                        // With a direction, a frame is built whose third axis is the direction and
                        // whose other two axes come from Normal and Cross; the matrix overload of
                        // attach is used and the segment is marked AttachmentFixed. Without a
                        // direction, only the point is passed.
                        if (cp.Direction != Vector3.ZeroVector)
                        {
                            var attachmentDir = attachedMat.MultiplyVector(cp.Direction);
                            attachmentDir.Normalize();
                            var attachmentSide1 = attachmentDir.Normal();
                            var attachmentSide2 = attachmentDir.Cross(attachmentSide1);
                            var attachmentMat = new Matrix4(attachmentSide1, attachmentSide2, attachmentDir, attachmentPoint);
                            cableInst.attach(it, linkedBody, attachmentMat.ToAgxMatrix());

                            newSegment.AttachmentFixed = true;
                            newSegment.AttachmentMatrix = attachmentMat;
                        }
                        else
                        {
                            cableInst.attach(it, linkedBody, attachmentPoint.ToAgxVector());

                            newSegment.AttachmentFixed = false;
                            newSegment.AttachmentMatrix = new Matrix4(attachmentPoint);
                        }


                        // Cable matches radius when placed at a point, collision exclusion
                        // needed to prevent simulation error due to object starting inside.
                        EnableCollisions(linkedBody, body, false);
                    }
                }
            }

            // Copies the initial segment positions into the station before the settle steps, which
            // copy them again after every step.
            this.UpdateCablePositions(cable, cableInst, false);

            StepModelingSimulationForObject(cable);
        }

        /// <summary>
        /// Walks the component tree and passes each component that has a motion control to
        /// OnPhysicsMotionControlChanged; the cables flag limits a pass to cables or to everything
        /// else. Recursion stops at a component with a motion control, so its descendants become
        /// geometry of its body, and children of a component of the other kind are not visited in
        /// that pass.
        /// </summary>
        private void AddGraphicComponentsRec(GraphicComponentCollection graphicComponents, bool cables)
        {
            foreach (var gc in graphicComponents)
            {
                var isCable = gc is global::RobotStudio.API.Internal.Cable;
                if (cables == isCable)
                {
                    if (gc.PhysicsMotionControl != PhysicsMotionControl.None)
                    {
                        OnPhysicsMotionControlChanged(gc);
                    }
                    else if (gc is IHasGraphicComponents hgc)
                    {
                        AddGraphicComponentsRec(hgc.GraphicComponents, cables);
                    }
                }
            }
        }

        /// <summary>
        /// Puts the body in the map before building its geometry, gives it the damping of the
        /// current mode, places it at the component's global pose and tags it with a Uuid made from
        /// the component's UniqueId.
        /// </summary>
        private RigidBody CreateRigidBody(GraphicComponent gc)
        {
            var rb = new RigidBody();
            rb.setVelocityDamping(_dampedModeling ? _dampingFactor : 0f);
            _gcToRigidBodyMap[gc] = rb;
            CreateRigidBodyGeometryRec(gc, rb, Matrix4.Identity);

            var mat = gc.Transform.GlobalMatrix.ToAgxMatrix();
            rb.setTransform(mat);

            rb.setUuid(UniqueIdToAgxUuid(gc));
            _agxSimulation.add(rb);
            return rb;
        }

        /// <summary>
        /// Gathers collision geometry from every Part under gc into one body. parentMat is the
        /// Part's pose relative to the body's component, built by multiplying local transforms down
        /// the tree from Identity at the root. Parts without a collision-level mesh add nothing.
        /// </summary>
        private void CreateRigidBodyGeometryRec(GraphicComponent gc, RigidBody rb, Matrix4 parentMat)
        {
            // Note: 
            // 1. Recursive because graphicComponent do not contain the transform of the node when calling node.getGeometry().
            // 2. No bounding box update recursion - AGX will recompute bounding volume at initialize.
            if (gc is Part part)
            {
                if (part.Mesh.Closest(DetailLevels.Collision) != null)
                {
                    var geo = new agxCollide.Geometry();
                    geo.setTransform(parentMat.ToAgxMatrix());

                    var material = EnsureAgxMaterial(part.GetPhysicsMaterial());
                    geo.setMaterial(material);

                    _partToGeometryMap[part] = geo;
                    UpdateCollisionGeometry(part);
                    rb.add(geo);
                    geo.setUuid(UniqueIdToAgxUuid(part));
                }
            }
            else
            {
                foreach (var childGc in gc.ChildInstances)
                {
                    CreateRigidBodyGeometryRec(childGc, rb, parentMat * childGc.Transform.Matrix);
                }
            }
        }

        /// <summary>
        /// Replaces the geometry's shapes. If the Part's collision geometry task has already
        /// completed, each mesh face becomes a convex shape; otherwise the collision-level mesh
        /// bodies are added as triangle meshes, and a later call made after the task completes
        /// switches to convex shapes.
        /// </summary>
        internal void UpdateCollisionGeometry(Part part)
        {
            if (!_partToGeometryMap.TryGetValue(part, out var geo))
                return;

            // All existing shapes are removed first so repeated calls do not stack shapes.
            foreach (var shapeRef in geo.getShapes())
            {
                geo.remove(shapeRef.get());
            }

            int staticCollisionMesh = 0;
            Task<MeshPart> asyncCollisionTask = null;
            if (staticCollisionMesh == 0)
            {
                asyncCollisionTask = part.GetCollisionGeometry(true, -1);
            }

            if (asyncCollisionTask != null && asyncCollisionTask.IsCompleted)
            {
                asyncCollisionTask.Result.TraverseFaces((MeshFace face) =>
                {
                    var convex = AgxShapeHelper.ConvexShapeFromMeshFace(face, part.Name);
                    geo.add(convex);
                });
            }
            else
            {
                foreach (var stlBodyIn in part.Mesh.Closest(DetailLevels.Collision).Bodies)
                {
                    var triMesh = AgxShapeHelper.TrimeshShapeFromMeshBody(stlBodyIn);
                    geo.add(triMesh);
                }
            }
        }

        /// <summary>
        /// Returns the cached agx.Material for this PhysicsMaterial and creates it on the first
        /// request.
        /// </summary>
        private agx.Material EnsureAgxMaterial(PhysicsMaterial material)
        {
            if (!_materialMap.TryGetValue(material, out var agxMaterial))
            {
                agxMaterial = CreateAgxMaterial(material);
                _materialMap[material] = agxMaterial;
            }

            return agxMaterial;
        }

        /// <summary>
        /// Each AGX material is named with a fresh Guid.NewGuid in N format. Bulk viscosity is 1
        /// minus Restitution, so a restitution of 0.3 gives 0.7. Friction is switched on for every
        /// material created here.
        /// </summary>
        private agx.Material CreateAgxMaterial(PhysicsMaterial material)
        {
            var agxMaterial = new agx.Material(Guid.NewGuid().ToString("N"));

            using (var surfMaterial = agxMaterial.getSurfaceMaterial())
            {
                surfMaterial.setAdhesion(material.SurfaceAdhesion, material.SurfaceAdhesionOverlap);
                surfMaterial.setFrictionEnabled(true);
                surfMaterial.setRoughness(material.SurfaceRoughness);
                surfMaterial.setViscosity(material.SurfaceViscosity);
            }

            using (var bulkMaterial = agxMaterial.getBulkMaterial())
            {
                bulkMaterial.setDamping(material.Damping);
                bulkMaterial.setDensity(material.Density);
                bulkMaterial.setPoissonsRatio(material.PoissonsRatio);
                bulkMaterial.setViscosity(1 - material.Restitution);
                bulkMaterial.setYoungsModulus(material.YoungsModulus);
            }
            return agxMaterial;
        }

        /// <summary>
        /// Ignores constraints that touch components outside this station. Makes sure both
        /// components have bodies, builds the AGX joint, tags it with the constraint's id, stops
        /// collisions between the two bodies and adds the joint to the simulation.
        /// </summary>
        public void OnConstraintAdded(PhysicsConstraint constraint)
        {
            if (constraint.FirstComponent.ContainingProject != _station)
                return;

            if (constraint.SecondComponent != null && constraint.SecondComponent.ContainingProject != _station)
                return;

            if (!_gcToRigidBodyMap.ContainsKey(constraint.FirstComponent))
            {
                // Goes through ApiServices.Physics, so the component gains its body the same way a
                // motion control change would give it one.
                ApiServices.Physics.OnPhysicsMotionControlChanged(constraint.FirstComponent);
            }

            if (constraint.SecondComponent != null && !_gcToRigidBodyMap.ContainsKey(constraint.SecondComponent))
            {
                ApiServices.Physics.OnPhysicsMotionControlChanged(constraint.SecondComponent);
            }

            var agxConstraint = CreateConstraint(constraint);
            _constraintMap[constraint] = agxConstraint;
            agxConstraint.setUuid(UniqueIdToAgxUuid(constraint));

            // The two bodies stop colliding with each other here; OnConstraintRemoved turns
            // collisions back on.
            EnableConstraintCollisions(constraint, false);
            _agxSimulation.add(agxConstraint);
        }

        private void EnableConstraintCollisions(PhysicsConstraint constraint, bool enable)
        {
            if (constraint.SecondComponent == null)
                return;      // AGX dynamics default: no collision with world (static environments)
            if (!_gcToRigidBodyMap.ContainsKey(constraint.FirstComponent) || !_gcToRigidBodyMap.ContainsKey(constraint.SecondComponent))
                return;      // a body removed from the simulation took its geometries with it

            EnableCollisions(
                _gcToRigidBodyMap[constraint.FirstComponent],
                _gcToRigidBodyMap[constraint.SecondComponent],
                enable);
        }

        /// <summary>
        /// Sets the flag for every pair made of one geometry from each body: bodies with 3 and 4
        /// geometries give 12 calls.
        /// </summary>
        private void EnableCollisions(RigidBody rb1, RigidBody rb2, bool enable)
        {
            var geoms1 = rb1.getGeometries();
            var geoms2 = rb2.getGeometries();
            foreach (var geomRef1 in geoms1)
            {
                foreach (var geomRef2 in geoms2)
                {
                    geomRef1.setEnableCollisions(geomRef2.get(), enable);
                }
            }
        }

        /// <summary>
        /// Unknown constraints are ignored. Collisions are re-enabled before removal, while both
        /// bodies can still be looked up.
        /// </summary>
        public void OnConstraintRemoved(PhysicsConstraint constraint)
        {
            if (_constraintMap.TryGetValue(constraint, out var agxConstraint))
            {
                _constraintMap.Remove(constraint);

                EnableConstraintCollisions(constraint, true);
                _agxSimulation.remove(agxConstraint);
            }
        }

        /// <summary>
        /// Builds the AGX joint for the constraint type; a null SecondComponent selects the
        /// one-body constructor, which ties the first body to the world. Throws ArgumentException
        /// when a referenced component has no body, and NotSupportedException for any other type.
        /// </summary>
        private Constraint CreateConstraint(PhysicsConstraint constraint)
        {
            var first = _gcToRigidBodyMap.GetValue(constraint.FirstComponent);
            if (first == null)
            {
                throw new System.ArgumentException("FirstPart is not a rigid body");
            }

            var second = constraint.SecondComponent != null ?
                _gcToRigidBodyMap.GetValue(constraint.SecondComponent) : null;
            if (constraint.SecondComponent != null && second == null)
            {
                throw new System.ArgumentException("SecondPart is not a rigid body");
            }

            var firstFrame = new agx.Frame(constraint.FirstFrame.ToAgxMatrix());
            var secondFrame = second != null ? new agx.Frame(constraint.SecondFrame.ToAgxMatrix()) : null;

            Constraint agxConstraint = null;
            switch (constraint.ConstraintType)
            {
                case PhysicsConstraintType.Revolute:
                    agxConstraint = second != null
                        ? new Hinge(first, firstFrame, second, secondFrame)
                        : new Hinge(first, firstFrame);
                    break;

                case PhysicsConstraintType.Prismatic:
                    agxConstraint = second != null
                        ? new Prismatic(first, firstFrame, second, secondFrame)
                        : new Prismatic(first, firstFrame);
                    break;

                case PhysicsConstraintType.Cylindrical:
                    agxConstraint = second != null
                        ? new CylindricalJoint(first, firstFrame, second, secondFrame)
                        : new CylindricalJoint(first, firstFrame);
                    break;

                case PhysicsConstraintType.Ball:
                    agxConstraint = second != null
                        ? new BallJoint(first, firstFrame, second, secondFrame)
                        : new BallJoint(first, firstFrame);
                    break;

                case PhysicsConstraintType.Fix:
                    agxConstraint = second != null
                        ? new LockJoint(first, firstFrame, second, secondFrame)
                        : new LockJoint(first, firstFrame);
                    break;

                default:
                    throw new System.NotSupportedException();
            }

            ApplyConstraintParameters(constraint, agxConstraint);
            return agxConstraint;
        }

        /// <summary>
        /// Each elasticity value becomes the compliance of its row as its reciprocal: 1e8 gives
        /// 1e-8, and 0 gives positive infinity. Revolute and Prismatic also get motor, range and
        /// lock settings from parameter set 0. Cylindrical gets motors and ranges for DOF FIRST
        /// from set 0 and SECOND from set 1, but no lock. Ball and Fix get compliance only.
        /// </summary>
        private void ApplyConstraintParameters(PhysicsConstraint constraint, Constraint agxConstraint)
        {
            // constraint.ConstraintType is constant, only the value/angulars may change
            var elasticity = constraint.GetElasticity();
            for (int idx = 0; idx < elasticity.Length; ++idx)
            {
                agxConstraint.setCompliance(1.0 / elasticity[idx], idx);
            }

            switch (constraint.ConstraintType)
            {
                case PhysicsConstraintType.Revolute:
                case PhysicsConstraintType.Prismatic:
                    {
                        var c = Constraint1DOF.safeCast(agxConstraint);
                        var motor = constraint.GetMotorParameters(0);
                        var limit = constraint.GetLimitParameters(0);
                        var spring = constraint.GetSpringParameters(0);

                        SetMotorParams(c.getMotor1D(), motor);
                        SetRangeParams(c.getRange1D(), limit);
                        SetLockParams(c.getLock1D(), spring);
                        break;
                    }

                case PhysicsConstraintType.Cylindrical:
                    {
                        var c = Constraint2DOF.safeCast(agxConstraint);
                        var rotMotor = constraint.GetMotorParameters(0);
                        var posMotor = constraint.GetMotorParameters(1);
                        var rotLimit = constraint.GetLimitParameters(0);
                        var posLimit = constraint.GetLimitParameters(1);

                        SetMotorParams(c.getMotor1D(Constraint2DOF.DOF.FIRST), rotMotor);
                        SetMotorParams(c.getMotor1D(Constraint2DOF.DOF.SECOND), posMotor);
                        SetRangeParams(c.getRange1D(Constraint2DOF.DOF.FIRST), rotLimit);
                        SetRangeParams(c.getRange1D(Constraint2DOF.DOF.SECOND), posLimit);
                        break;
                    }
            }
        }

        private void SetMotorParams(TargetSpeedController agxMotor, PhysicsMotorParameters motor)
        {
            agxMotor.setEnable(motor.Enabled);
            agxMotor.setLockedAtZeroSpeed(motor.LockedAtZeroSpeed);
            agxMotor.setSpeed(motor.DesiredSpeed);
            agxMotor.setForceRange(motor.MinForce, motor.MaxForce);
        }

        /// <summary>
        /// The range controller's force range runs from 0 to MaxForce.
        /// </summary>
        private void SetRangeParams(RangeController agxRange, PhysicsLimitParameters limit)
        {
            agxRange.setEnable(limit.Enabled);
            agxRange.setRange(limit.MinLimit, limit.MaxLimit);
            agxRange.setForceRange(0, limit.MaxForce);
        }

        /// <summary>
        /// Elasticity and damping coefficient are converted to AGX compliance and spook damping
        /// with the library helpers; the damping conversion also takes the elasticity.
        /// </summary>
        private void SetLockParams(LockController agxLock, PhysicsSpringParameters spring)
        {
            agxLock.setEnable(spring.Enabled);
            agxLock.setPosition(spring.Position);
            agxLock.setCompliance(agx.agxSWIG.convertElasticityToCompliance(spring.Elasticity));
            agxLock.setDamping(agx.agxSWIG.convertDampingCoefficientToSpookDamping(spring.DampingCoefficient, spring.Elasticity));
            agxLock.setForceRange(0, spring.MaxForce);
        }

        /// <summary>
        /// Only the parameters are applied again; the joint, its frames and its bodies stay as they
        /// were created.
        /// </summary>
        internal void OnConstraintChanged(PhysicsConstraint constraint)
        {
            if (_constraintMap.TryGetValue(constraint, out var agxConstraint))
            {
                ApplyConstraintParameters(constraint, agxConstraint);
            }
        }

        /// <summary>
        /// Entering modeling mode zeroes gravity and gives every body and cable segment body the
        /// modeling damping. Leaving it restores gravity from the station settings and sets damping
        /// to 0. Calling it with the current value does nothing.
        /// </summary>
        public void SetDampedModeling(bool dampedModeling)
        {
            if (_dampedModeling == dampedModeling)
                return;

            _dampedModeling = dampedModeling;

            var simProps = _station.PhysicsSimulationProperties;
            var gravity = -simProps.Gravity;
            _agxSimulation.setUniformGravity(new Vec3(0, 0, dampedModeling ? 0 : gravity));

            foreach (var rb in _gcToRigidBodyMap.Values)
            {
                rb.setVelocityDamping(dampedModeling ? _dampingFactor : 0f);
            }
            foreach (var cbl in _cableMap.Values)
            {
                for (var it = cbl.begin(); !it.isEnd(); it.advance())
                {
                    it.getBody().setVelocityDamping(dampedModeling ? _dampingFactor : 0f);
                }
            }
        }

        /// <summary>
        /// Without an amount, the damping of the current mode is restored; cables without an AGX
        /// instance are ignored.
        /// </summary>
        public void SetCableDamping(global::RobotStudio.API.Internal.Cable cable, float? amount = null)
        {
            if (!_cableMap.TryGetValue(cable, out var cbl))
                return;

            for (var it = cbl.begin(); !it.isEnd(); it.advance())
            {
                var rb = it.getBody();

                rb.setVelocityDamping(amount ?? (_dampedModeling ? _dampingFactor : 0f));
            }
        }

        /// <summary>
        /// Cable bodies are not in _gcToRigidBodyMap, so a station whose only dynamic objects are
        /// cables yields false.
        /// </summary>
        public bool CanSimulate()
        {
            // Available object in scene with rigid bodies ?
            return _gcToRigidBodyMap.Any(kv => kv.Key.PhysicsMotionControl == PhysicsMotionControl.Dynamic);
        }

        /// <summary>
        /// Returns a default RigidBodyInformation when the component has no body; Velocity is the
        /// speed only, not a vector.
        /// </summary>
        public RigidBodyInformation GetRigidBodyInformation(GraphicComponent gc)
        {
            var result = new RigidBodyInformation();
            var rb = _gcToRigidBodyMap.GetValue(gc);
            if (rb != null)
            {
                result.Mass = rb.getMassProperties().getMass();
                result.Velocity = rb.getVelocity().length();
            }
            return result;
        }

        /// <summary>
        /// Drops the first and last characters of UniqueId and builds an agx.Uuid from the rest; an
        /// id shorter than 2 characters makes Substring throw.
        /// </summary>
        private agx.Uuid UniqueIdToAgxUuid(ProjectObject po)
        {
            return new agx.Uuid(po.UniqueId.Substring(1, po.UniqueId.Length - 2));
        }
    }
}
