/*
 * Connects the host's project, station and simulator events to a single AGX-backed physics
 * simulation that belongs to the active station. Initialize subscribes to project, project-object
 * and simulator state changes, starts the AGX runtime and registers one data recorder source. The
 * simulation object is rebuilt whenever the active project changes, and most public entry points
 * forward to it only while it exists. Simulator state changes switch the simulation between damped
 * modeling and normal running. The Freehand region lets the user drag a picked rigid body through
 * a helper body joined to it by a ball joint, moved along the pick ray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.Math;
using System.Xml.Linq;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using Vector3 = ABB.Robotics.Math.Vector3;

namespace RobotStudio.Services.Physics
{
    public class PhysicsService : IApiPhysicsService, IDisposable
    {
        /// <summary>
        /// Null until a project with an active station becomes active, and null again if a later
        /// project has none; the null-checked forwarders below then do nothing.
        /// </summary>
        private PhysicsSimulation _physicsSimulation;
        /// <summary>
        /// Created once in Initialize and passed to every PhysicsSimulation built later, so the
        /// recorder's source list holds one instance across project switches.
        /// </summary>
        private DataRecorderPhysicsSource _dataRecorderSource;

        public void Initialize()
        {
            Project.ActiveProjectChanged += Project_ActiveProjectChanged;
            // The runtime started here is shut down only in Dispose, after the simulation has been
            // disposed.
            AgxRuntime.Initialize();

            _dataRecorderSource = new DataRecorderPhysicsSource();
            Simulator.DataRecorder.Sources.Add(_dataRecorderSource);
            ProjectObject.ProjectObjectChanged += ProjectObject_ProjectObjectChanged;

            Simulator.StateChanged += Simulator_StateChanged;
        }

        /// <summary>
        /// Damped modeling is turned off only while the simulator is Running and on in every other
        /// state; both branches resync rigid body transforms, and properties are refreshed
        /// afterwards in either case.
        /// </summary>
        private void Simulator_StateChanged(object sender, EventArgs e)
        {
            if (_physicsSimulation == null)
                return;

            if (Simulator.State == SimulationState.Running)
            {
                _physicsSimulation.SetDampedModeling(false);
                _physicsSimulation.UpdateAllRigidBodyTransforms();
            }
            else
            {
                _physicsSimulation.SetDampedModeling(true);
                _physicsSimulation.UpdateAllRigidBodyTransforms();
            }
            _physicsSimulation.UpdateSimulationProperties();
        }

        /// <summary>
        /// The simulation is disposed and user materials are saved before the AGX runtime shuts
        /// down, so no AGX objects outlive the runtime.
        /// </summary>
        public void Dispose()
        {
            Project.ActiveProjectChanged -= Project_ActiveProjectChanged;
            if (_physicsSimulation != null)
            {
                _physicsSimulation.Dispose();
                _physicsSimulation = null;
            }
            PhysicsMaterialLibrary.SaveUserMaterials(null);
            AgxRuntime.Shutdown();
        }

        /// <summary>
        /// Only AttributeValue changes on GraphicComponent objects are handled. Both material and
        /// motion control are refreshed because the changed attribute may concern either, and the
        /// motion control path also raises ComponentMotionControlChanged.
        /// </summary>
        private void ProjectObject_ProjectObjectChanged(object sender, ProjectObjectChangedEventArgs e)
        {
            var c = e.ChangedObject as GraphicComponent;
            if (c == null)
                return;

            switch (e.ChangeType)
            {
                case ProjectObjectChangeType.AttributeValue:
                    if (_physicsSimulation != null)
                        _physicsSimulation.OnPhysicsMaterialChanged(c);
                    OnPhysicsMotionControlChanged(c);
                    break;
            }
        }

        private void Project_ActiveProjectChanged(object sender, EventArgs e)
        {
            // The old simulation is disposed before a new one is built, so at most one exists at a
            // time.
            if (_physicsSimulation != null)
            {
                _physicsSimulation.Dispose();
                _physicsSimulation = null;
            }
            var activeStation = Station.ActiveStation;
            if (activeStation != null)
            {
                _physicsSimulation = new PhysicsSimulation(activeStation, _dataRecorderSource);
            }
        }

        public void OnGraphicComponentTransformChanged(GraphicComponent c)
        {
            if (_physicsSimulation != null)
                _physicsSimulation.OnGraphicComponentTransformChanged(c);
        }

        public void OnPhysicsMaterialChanged(GraphicComponent c)
        {
            if (_physicsSimulation != null)
                _physicsSimulation.OnPhysicsMaterialChanged(c);
        }

        /// <summary>
        /// The static event is raised only when a simulation exists, with the component as sender.
        /// </summary>
        public void OnPhysicsMotionControlChanged(GraphicComponent c)
        {
            if (_physicsSimulation != null)
            {
                _physicsSimulation.OnPhysicsMotionControlChanged(c);
                ComponentMotionControlChanged?.Invoke(c, EventArgs.Empty);
            }
        }

        public void OnPhysicsGeometryChanged(GraphicComponent c)
        {
            var cable = c as API.Internal.Cable;
            // Only cables are handled; other components are ignored.
            if (cable != null)   // cache for cable shapes is destroyed as well as shape
            {
                var gfx = (IGfxObject)cable;
                var shape = gfx.Gfx.Shape;
                // The shape is detached before it is disposed, so the graphics object never holds
                // a disposed shape, and invalidation then triggers a rebuild.
                gfx.Gfx.Shape = null;
                if (shape != null)
                    shape.Dispose();
                GfxEvents.InvalidateShape(gfx);
            }
        }

        public event EventHandler CollisionGeometryUpdating;

        public event EventHandler CollisionGeometryUpdated;

        public static event EventHandler ComponentMotionControlChanged;

        public void OnCollisionGeometryUpdating(Part part)
        {
            CollisionGeometryUpdating?.Invoke(part, EventArgs.Empty);
        }

        /// <summary>
        /// Listeners are notified before the simulation rebuilds the part's collision geometry.
        /// </summary>
        public void OnCollisionGeometryUpdated(Part part)
        {
            CollisionGeometryUpdated?.Invoke(part, EventArgs.Empty);

            if(_physicsSimulation != null)
            {
                _physicsSimulation.UpdateCollisionGeometry(part);
            }
        }

        public bool SaveAgxFile(string fileName)
        {
            // Requires an active simulation: _physicsSimulation is used here without a null check.
            // Returns the result of the AGX file writer.
            return agxIO.agxIOSWIG.writeFile(fileName, _physicsSimulation.AgxSimulation);
        }

        public void OnConstraintAdded(PhysicsConstraint constraint)
        {
            if (_physicsSimulation != null)
                _physicsSimulation.OnConstraintAdded(constraint);
        }

        public void OnConstraintRemoved(PhysicsConstraint constraint)
        {
            if (_physicsSimulation != null)
                _physicsSimulation.OnConstraintRemoved(constraint);
        }

        public void EnableModelingSimulation(bool enable)
        { }

        public void OnConstraintChanged(PhysicsConstraint constraint)
        {
            if (_physicsSimulation != null)
                _physicsSimulation.OnConstraintChanged(constraint);
        }

        /// <summary>
        /// Completes at once when no simulation exists; otherwise waits until the physics has
        /// stepped up to the given simulator time.
        /// </summary>
        public async Task OnSimulatorStep(double time)
        {
            if (_physicsSimulation != null)
                await _physicsSimulation.StepAsyncTo(time);
        }

        public bool CanSimulate()
        {
            if (_physicsSimulation == null)
                return false;
            return _physicsSimulation.CanSimulate();
        }

        public RigidBodyInformation GetRigidBodyInformation(GraphicComponent c)
        {
            if (_physicsSimulation != null)
                return _physicsSimulation.GetRigidBodyInformation(c);
            // Without a simulation, a default-constructed RigidBodyInformation is returned.
            return new RigidBodyInformation();
        }

        public void AddForce(GraphicComponent c, Vector3 forceVec, Vector3? position)
        {
            if (_physicsSimulation != null)
                _physicsSimulation.AddForce(c, forceVec, position);
        }

        public void EnableStatistics(bool enable)
        {
            if (_physicsSimulation != null)
            {
                _physicsSimulation.AgxSimulation.setEnableStatistics(enable);
            }
        }

        /// <summary>
        /// Returns null when no simulation exists; otherwise the text comes from the AGX statistics
        /// singleton.
        /// </summary>
        public string GetStatisticsText()
        {
            string s = null;
            if (_physicsSimulation != null)
            {
                s = agx.Statistics.instance().printed();
            }
            return s;
        }

        public IEnumerable<GraphicComponent> GetGraphicComponents(PhysicsMotionControl motc)
        {
            // Requires an active station. The first predicate selects components whose motion
            // control equals motc; the second limits the search to objects that contain graphic
            // components.
            return Station.ActiveStation.FindObjects(
                po => po is GraphicComponent && ((GraphicComponent)po).PhysicsMotionControl == motc,
                po => po is IHasGraphicComponents)
                .Cast<GraphicComponent>();
        }

        public void OnSimulationPropertiesChanged(Station stn)
        {
            // Changes to stations other than the active one are ignored.
            if (stn != Station.ActiveStation)  // not our station
                return;
            if (_physicsSimulation != null)
            {
                _physicsSimulation.UpdateSimulationProperties();
            }
        }

        public static event EventHandler BeforeTimeStep;

        public static event EventHandler AfterTimeStep;

        /// <summary>
        /// Both time-step events are static and raised with a null sender.
        /// </summary>
        internal static void RaiseBeforeTimeStep()
        {
            if (BeforeTimeStep != null)
                BeforeTimeStep(null, EventArgs.Empty);
        }

        internal static void RaiseAfterTimeStep()
        {
            if (AfterTimeStep != null)
                AfterTimeStep(null, EventArgs.Empty);
        }

        public Matrix4 GetCableSegmentMatrix(Cable cable, CableSegment segment)
        {
            if (_physicsSimulation != null)
                return _physicsSimulation.GetCableSegmentMatrix(segment);
            // Cable segment matrices come only from a live simulation; without one this throws.
            throw new InvalidOperationException();
        }

        #region Freehand

        /// <summary>
        /// The freehand fields are set by ActivateFreehand. The drag body and joint are cleared by
        /// DeactivateFreehand, while the target body is left set. _freehandLocalPos is the picked
        /// point in the target body's frame.
        /// </summary>
        private agx.RigidBody _freehandTargetBody;
        private agx.RigidBody _freehandDragBody;
        private agx.BallJoint _freehandConstraint;
        private Vector3 _freehandLocalPos;

        public bool ActivateFreehand(GraphicComponent c, Vector3 pickedPosition, bool force)
        {
            // Only one drag can be active at a time; activating again before DeactivateFreehand
            // throws.
            if (_freehandDragBody != null || _freehandConstraint != null) throw new InvalidOperationException();
            _freehandTargetBody = _physicsSimulation.FindRigidBody(c, pickedPosition);
            if (_freehandTargetBody == null)
                return false;

            // A pure translation to the picked world point, which becomes the drag body's starting
            // pose.
            var pickedMat = new Matrix4(pickedPosition);

            _freehandDragBody = new agx.RigidBody();
            _freehandDragBody.setMotionControl(agx.RigidBody.MotionControl.DYNAMICS);
            _physicsSimulation.AgxSimulation.add(_freehandDragBody);
            _freehandDragBody.setTransform(pickedMat.ToAgxMatrix());

            // Inverse target transform times pickedMat gives the picked point in body coordinates.
            // For example, an unrotated body at (1,0,0) picked at (1,2,0) gives a local position
            // of (0,2,0).
            var targetTm = _freehandTargetBody.getTransform().ToRsMatrix();
            targetTm.InvertRigid();
            targetTm *= pickedMat;

            _freehandLocalPos = targetTm.Translation;

            // The joint attaches the target at the local picked point and the drag body at its own
            // origin, which starts on that same point, so the joint begins satisfied.
            _freehandConstraint = new agx.BallJoint(
                _freehandTargetBody, _freehandLocalPos.ToAgxVector(),
                _freehandDragBody, new agx.Vec3());
                
            // Scales the compliance of each of the ball joint's three rows. Cables use their own
            // factor, and force selects the forced-cable factor.
            for (int i = 0; i < 3; i++)
            {
                double factor = PhysicsParameters.FreehandComplianceFactor;
                if (c is Cable)
                {
                    factor = force ? PhysicsParameters.FreehandForcedCableComplianceFactor : PhysicsParameters.FreehandCableComplianceFactor;
                }
                var compliance = _freehandConstraint.getCompliance((uint)i);
                _freehandConstraint.setCompliance(compliance * factor, i);
            }

            _physicsSimulation.AgxSimulation.add(_freehandConstraint);

            var cable = c as Cable;
            if (cable != null)
            {
                // Cable damping stays overridden for the whole drag and is reset to null in
                // DeactivateFreehand.
                _physicsSimulation.SetCableDamping(cable, PhysicsParameters.FreehandVelocityDamping);
            }
            return true;
        }

        public void DeactivateFreehand(GraphicComponent c)
        {
            if (_freehandConstraint != null)
            {
                // The constraint is removed before the drag body it references.
                _physicsSimulation.AgxSimulation.remove(_freehandConstraint);
                _freehandConstraint.Dispose();
                _freehandConstraint = null;
            }

            if (_freehandDragBody != null)
            {
                _physicsSimulation.AgxSimulation.remove(_freehandDragBody);
                _freehandDragBody.Dispose();
                _freehandDragBody = null;
            }

            var cable = c as Cable;
            if (cable != null)
            {
                _physicsSimulation.SetCableDamping(cable, null);
            }
        }

        /// <summary>
        /// Requires an active freehand drag, because the target and drag bodies are used without
        /// checks.
        /// </summary>
        public void UpdateFreehand(Ray pickedRay)
        {
            var dir = pickedRay.direction;
            dir.Normalize();
            var tm = _freehandTargetBody.getTransform().ToRsMatrix();

            // point to drag in RS coordinates
            var localPointWs = tm.MultiplyPoint(_freehandLocalPos);

            // the movement plane is defined by pickPoint and the hit normal
            // find point on plane along direction vector so that transition becomes minimal
            var offset = localPointWs - pickedRay.origin;
            // t is the projection of the dragged point onto the normalized ray, so newPos is the
            // closest point on the ray. With the ray origin at (0,0,0), direction (0,0,1) and the
            // point at (0.05,0,1), t is 1, giving newPos (0,0,1) and diff (-0.05,0,0).
            var t = offset.Dot(dir);
            var newPos = pickedRay.origin + t * dir;

            // now node is moved towards intersection point
            var diff = newPos - localPointWs;
            if (diff.Length() < 1e-10)
                return;  // same point, do nothing

            // Each call moves the point by at most 0.1: a diff of length 0.5 is cut to 0.1 along
            // the same direction.
            if (diff.Length() > 0.1)
            {
                // clamp movement
                diff.Normalize();
                newPos = localPointWs + diff * 0.1;
            }

            // Only the drag body's translation changes; its rotation is kept.
            var newTm = _freehandDragBody.getTransform();
            newTm.setTranslate(newPos.ToAgxVector());
            _freehandDragBody.setTransform(newTm);

            if (_physicsSimulation != null)
            {
                _physicsSimulation.ScheduleModelingTimeStep();
            }
        }

        #endregion

        /// <summary>
        /// Refreshes motion control for the component first and then for every nested child, depth
        /// first.
        /// </summary>
        public void OnComponentAdded(GraphicComponent component)
        {
            // motion control
            OnPhysicsMotionControlChanged(component);

            // recursively check for children containers
            var igcs = component as IHasGraphicComponents;
            if(igcs != null)
            {
                foreach(var child in igcs.GraphicComponents)
                {
                    OnComponentAdded(child);
                }
            }
        }

        public void OnComponentRemoved(GraphicComponent component)
        {
            var station = Station.ActiveStation;
            OnPhysicsMotionControlChanged(component);

             // remove cables owned by a structure group
            if (station != null)
            {
                // ToArray copies the cables first, so removing from station.GraphicComponents does
                // not disturb the loop; cables whose OwnedBy attribute is this component are
                // removed.
                foreach (var cable in station.GraphicComponents.OfType<Cable>().ToArray())
                {
                    ProjectObject ownedBy;
                    if (cable.Attributes.TryGetValue("OwnedBy", out ownedBy) && ownedBy == component)
                    {
                        station.GraphicComponents.Remove(cable);
                    }
                }
            }

            // recursively update children containers
            var igcs = component as IHasGraphicComponents;
            // The recursion also removes cables owned by nested child components.
            if (igcs != null)
            {
                foreach (var child in igcs.GraphicComponents)
                {
                    OnComponentRemoved(child);
                }
            }
        }

        public bool AdjustCableLength(Cable cable, double delta)
        {
            // Returns false when no simulation exists.
            return _physicsSimulation?.AdjustCableLength(cable, delta) ?? false;
        }
    }
}
