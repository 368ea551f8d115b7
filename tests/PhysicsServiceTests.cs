/*
 * Checks the physics service from start to end against a single shared AGX simulation: stepping
 * and events, the AGX worker thread, how the station is turned into bodies, shapes, materials and
 * a floor, modeling updates while the simulation is stopped, motion control changes, forces,
 * simulation properties, statistics and file saving. Each test opens a new active station with
 * Host.Open, changes parts or calls the API, then uses Host.Run to step the simulation and checks
 * the result through the API, the components, or lines of the saved AGX listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.Physics;
using Xunit;
using static Host;

public class PhysicsServiceTests
{
    [Fact]
    public void Run_DynamicPartFallsKinematicPartFollowsAndEarlierTimeRestarts()
    {
        var box = NewPart("Box", PhysicsMotionControl.Dynamic, new Vector3(0, 0, 1));
        var arm = NewPart("Arm", PhysicsMotionControl.Kinematic);
        Open(box, arm);
        // Gravity stays at zero until the simulation runs; once it is running the listing shows
        // -9.81.
        Assert.Contains("gravity=(0 0 0)", Listing());
        int before = 0, after = 0;
        EventHandler countBefore = (s, e) => before++, countAfter = (s, e) => after++;
        PhysicsService.BeforeTimeStep += countBefore;
        PhysicsService.AfterTimeStep += countAfter;
        Run(0.02, 0.04, 0.06, 0.08, 0.1);
        PhysicsService.BeforeTimeStep -= countBefore;
        PhysicsService.AfterTimeStep -= countAfter;

        // Five steps raise BeforeTimeStep and AfterTimeStep five times each.
        Assert.Equal((5, 5), (before, after));
        Assert.Contains("gravity=(0 0 -9.81)", Listing());
        // After 0.1 s of free fall from z=1 the drop is 0.5 times 9.81 times 0.01, about 0.049, so
        // z is about 0.951, inside the range.
        Assert.InRange(box.Transform.GlobalMatrix.Translation.z, 0.9, 0.96);

        arm.Transform.Matrix = new Matrix4(new Vector3(0, 0.5, 0));
        Run(0.12);
        Assert.Equal(0.5, Vec(BodyLine(arm), "position").y, 9);
        // Stepping to a time before the current one restarts the simulation at that time, so the
        // listing shows timeStamp 0.04.
        Run(0.04);
        Assert.Contains("timeStamp=0.04", Listing());
    }

    [Fact]
    public void Start_RegistersRecorderSourceAndStepsOnTheAgxThread()
    {
        Open(NewPart("Box", PhysicsMotionControl.Dynamic));
        Assert.Single(Simulator.DataRecorder.Sources.OfType<DataRecorderPhysicsSource>());
        Thread agxThread = null;
        var busy = new ManualResetEventSlim();
        // Keeps the AGX thread busy so the simulator step below cannot finish until the work is
        // released.
        AgxRuntime.PushThreadWorkAsTask(() => { agxThread = Thread.CurrentThread; busy.Wait(); });
        Simulator.State = SimulationState.Running;
        var step = Service.OnSimulatorStep(0.02);
        Assert.False(step.IsCompleted);
        busy.Set();
        Assert.True(step.Wait(10000));
        Assert.NotSame(Thread.CurrentThread, agxThread);
        Assert.True(agxThread.IsBackground);

        var failing = AgxRuntime.PushThreadWorkAsTask(() => throw new InvalidOperationException());
        // An exception thrown in queued AGX work comes back to the waiter wrapped in an
        // AggregateException.
        Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => failing.Wait(10000)).InnerException);
        // Steps once more to check the AGX thread still works after the failed work item.
        Run(0.04);
    }

    [Fact]
    public void Open_BuildsBodiesShapesMaterialsAndFloor()
    {
        var inner = NewPart("Inner", PhysicsMotionControl.Dynamic);
        var collapsed = new MeshFace();
        // This triangle's second vertex is only 1e-7 from the first, so the triangle is almost
        // flat.
        collapsed.Vertices.AddRange(new[] { new Vector3(0, 0, 0), new Vector3(1e-7, 0, 0), new Vector3(0, 0, 0.2) });
        collapsed.TriangleIndices.AddRange(new[] { 0, 1, 2 });
        inner.Mesh.Closest(DetailLevels.Collision).Bodies[0].Faces.Add(collapsed);
        var group = new ComponentGroup();
        group.GraphicComponents.Add(inner);
        // A motion control set on a group makes the whole group one body, and its child becomes a
        // geometry at its own offset.
        var rigidGroup = new ComponentGroup { PhysicsMotionControl = PhysicsMotionControl.Static };
        var child = NewPart("Child", PhysicsMotionControl.None, new Vector3(0, 0, 0.5));
        rigidGroup.GraphicComponents.Add(child);
        var ready = NewPart("Ready", PhysicsMotionControl.Static);
        ready.CollisionGeometry = MeshPart.CreateBox(new Vector3(1, 1, 1));
        ready.SetPhysicsMaterial(new PhysicsMaterial { Density = 7850, Restitution = 0.6 });
        var loose = NewPart("Loose", PhysicsMotionControl.None);
        var station = new Station();
        station.PhysicsSimulationProperties.Floor = true;
        station.PhysicsSimulationProperties.FloorHeight = 0.3;
        Open(station, group, rigidGroup, ready, loose);

        Assert.NotNull(BodyLine(inner));
        Assert.NotNull(BodyLine(rigidGroup));
        // A group with no motion control gets no body, but the Dynamic part inside it does, and a
        // None part gets nothing.
        Assert.Null(BodyLine(group));
        Assert.Null(BodyLine(loose));
        // Only the two box meshes appear, each with 8 vertices and 12 triangles, so the thin
        // triangle added to Inner does not change those counts.
        Assert.Equal(2, Lines("Shape Trimesh name=\"sourceName??\" vertices=8 triangles=12").Length);
        Assert.Contains("position=(0 0 0.5)", Lines($"Geometry uuid={Id(child)}").Single());
        // Ready's separate 1 by 1 by 1 collision geometry becomes six convex shapes of 4 vertices
        // and 2 triangles each, one for each face.
        Assert.Equal(6, Lines("Shape Convex name=\"Ready\" vertices=4 triangles=2").Length);
        Assert.Contains("density=7850 youngsModulus=0 poissonsRatio=0 damping=0 viscosity=0.4", Lines($"Geometry uuid={Id(ready)}").Single());
        // With a floor height of 0.3 the plane is z=0.3, written as normal (0 0 1) with d=-0.3.
        Assert.Single(Lines("Shape Plane normal=(0 0 1) d=-0.3"));
        Assert.True(Api.CanSimulate());

        Open(NewPart("Static", PhysicsMotionControl.Static));
        // A station with only a Static part cannot be simulated.
        Assert.False(Api.CanSimulate());
    }

    [Fact]
    public void Modeling_TransformChangeOfKinematicPartPostsOneModelingStep()
    {
        var arm = NewPart("Arm", PhysicsMotionControl.Kinematic);
        var box = NewPart("Box", PhysicsMotionControl.Dynamic);
        Open(arm, box);
        arm.Transform.Matrix = new Matrix4(new Vector3(0.3, 0, 0));
        // A transform change of a Dynamic part posts nothing, and neither does a Kinematic change
        // while the simulation is Started.
        Api.OnGraphicComponentTransformChanged(box);
        Simulator.State = SimulationState.Started;
        Api.OnGraphicComponentTransformChanged(arm);
        Assert.Empty(Ui.Posted);

        Simulator.State = SimulationState.Stopped;
        Api.OnGraphicComponentTransformChanged(arm);
        Api.OnGraphicComponentTransformChanged(arm);
        // While stopped, two changes in a row post only one modeling step, and the new position is
        // applied only when the UI queue runs.
        Assert.Single(Ui.Posted);
        Ui.Run();
        Assert.Equal(0.3, Vec(BodyLine(arm), "position").x, 9);
    }

    [Fact]
    public void MotionControl_AttributeChangeAddsSwitchesAndRemovesBodies()
    {
        var part = NewPart("Part", PhysicsMotionControl.None);
        var inner = NewPart("Inner", PhysicsMotionControl.Dynamic);
        var group = new ComponentGroup();
        group.GraphicComponents.Add(inner);
        var owned = NewCable(new Vector3(), new Vector3(0, 0, 0.2));
        owned.Attributes["OwnedBy"] = group;
        var station = Open(part, group, owned);
        var changed = new List<object>();
        EventHandler record = (s, e) => changed.Add(s);
        PhysicsService.ComponentMotionControlChanged += record;

        part.PhysicsMotionControl = PhysicsMotionControl.Dynamic;
        // A part switched to Dynamic gets a DYNAMICS body with damping 1000.
        Assert.Matches("motion=DYNAMICS .* damping=1000 ", BodyLine(part));
        part.PhysicsMotionControl = PhysicsMotionControl.Static;
        Assert.Contains("motion=STATIC", BodyLine(part));
        // The list of Dynamic components holds the part inside the group and the cable owned by
        // the group; Part is Static by this point.
        Assert.Equal(new GraphicComponent[] { inner, owned }, Api.GetGraphicComponents(PhysicsMotionControl.Dynamic));
        part.PhysicsMotionControl = PhysicsMotionControl.None;
        Assert.Null(BodyLine(part));
        PhysicsService.ComponentMotionControlChanged -= record;
        // Each of the three motion control changes raises the event once, with the part as sender.
        Assert.Equal(new object[] { part, part, part }, changed);

        station.GraphicComponents.Remove(group);
        // Removing the group also removes the cable it owns, through the OwnedBy attribute, and
        // the inner part's body.
        Api.OnComponentRemoved(group);
        Assert.DoesNotContain(owned, station.GraphicComponents);
        Assert.Null(BodyLine(inner));
    }

    [Fact]
    public void Materials_EqualMaterialsShareOneAgxMaterial()
    {
        var a = NewPart("A", PhysicsMotionControl.Dynamic);
        var b = NewPart("B", PhysicsMotionControl.Static);
        var cable = NewCable(new Vector3(), new Vector3(0, 0, 0.2));
        Open(a, b, cable);
        var material = new PhysicsMaterial { Density = 1000, CableYoungsModulus = 2e7, CableDamping = 0.2 };
        a.SetPhysicsMaterial(material);
        b.SetPhysicsMaterial(material);
        cable.SetPhysicsMaterial(material);
        // Reads the AGX material name from the geometry line of a part whose density is 1000.
        string AgxMaterial(Part p) => Regex.Match(Lines($"Geometry uuid={Id(p)}").Single(), @"material=(\w+) density=1000 ").Groups[1].Value;

        Assert.NotEqual("", AgxMaterial(a));
        Assert.Equal(AgxMaterial(a), AgxMaterial(b));
        Assert.Contains($"material={AgxMaterial(a)} ", Lines("Cable radius").Single());
        // The cable shows the Young's modulus and damping three times each, all taken from the
        // same material values.
        Assert.Contains("youngsModulus=20000000,20000000,20000000 damping=0.2,0.2,0.2", Lines("Cable radius").Single());
        b.SetPhysicsMaterial(new PhysicsMaterial { Density = 1000, Damping = 1 });
        // Once b's material differs, it gets its own AGX material.
        Assert.NotEqual(AgxMaterial(a), AgxMaterial(b));
    }

    [Fact]
    public void CollisionGeometry_EventsRaisedAndShapesRebuilt()
    {
        var part = NewPart("Part", PhysicsMotionControl.Dynamic);
        Open(part);
        var raised = new List<string>();
        EventHandler updating = (s, e) => raised.Add("updating " + ((Part)s).Name), updated = (s, e) => raised.Add("updated " + ((Part)s).Name);
        Api.CollisionGeometryUpdating += updating;
        Api.CollisionGeometryUpdated += updated;
        Api.OnCollisionGeometryUpdating(part);
        part.CollisionGeometry = MeshPart.CreateBox(new Vector3(1, 1, 1));
        Api.OnCollisionGeometryUpdated(part);
        Api.CollisionGeometryUpdating -= updating;
        Api.CollisionGeometryUpdated -= updated;

        // The updating and updated events are raised in that order, and each time the part is the
        // sender.
        Assert.Equal(new[] { "updating Part", "updated Part" }, raised);
        Assert.Empty(Lines("Shape Trimesh"));
        // The new box geometry takes the place of the trimesh and becomes six convex shapes.
        Assert.Equal(6, Lines("Shape Convex").Length);
    }

    [Fact]
    public void Forces_RigidBodyInformationAndForcesOnBodiesAndCableSegments()
    {
        var box = NewPart("Box", PhysicsMotionControl.Dynamic);
        box.SetPhysicsMaterial(new PhysicsMaterial { Density = 1000 });
        var loose = NewPart("Loose", PhysicsMotionControl.None);
        var cable = NewCable(new Vector3(1, 0, 0), new Vector3(1, 0, 0.2));
        var station = new Station();
        station.PhysicsSimulationProperties.Gravity = 0;
        Open(station, box, loose, cable);
        // A 0.2 cube has a volume of 0.008, and at a density of 1000 its mass is 8.
        Assert.Equal(8, Api.GetRigidBodyInformation(box).Mass, 9);
        // A part with no body gives an empty RigidBodyInformation.
        Assert.Equal(new RigidBodyInformation(), Api.GetRigidBodyInformation(loose));

        Api.AddForce(box, new Vector3(8, 0, 0), null);
        Run(0.02);
        // A force of 8 on a mass of 8 gives an acceleration of 1, so after 0.02 s the speed is
        // 0.02, with no spin because the force acts through the center.
        Assert.Equal(0.02, Api.GetRigidBodyInformation(box).Velocity, 9);
        Assert.Equal(0, Vec(BodyLine(box), "angularVelocity").z);
        // The force (0, 8, 0) applied 0.1 along x from the center gives the torque (0.1, 0, 0) ×
        // (0, 8, 0) = (0, 0, 0.8), so the body spins about +z.
        Api.AddForce(box, new Vector3(0, 8, 0), box.Transform.GlobalMatrix.Translation + new Vector3(0.1, 0, 0));
        Run(0.04);
        Assert.True(Vec(BodyLine(box), "angularVelocity").z > 0);

        var first = cable.Segments[0].Begin;
        var second = cable.Segments[1].Begin;
        Api.AddForce(cable, new Vector3(0, 0, 100), first);
        Run(0.06);
        // The force applied at the first segment's start moves that segment up, while the second
        // segment's start stays the same after one step.
        Assert.True(cable.Segments[0].Begin.z > first.z + 0.01);
        Assert.Equal(second, cable.Segments[1].Begin);
    }

    [Fact]
    public void SimulationProperties_TimeStepGravityAndFloorApplied()
    {
        var station = Open(NewPart("Box", PhysicsMotionControl.Dynamic));
        var properties = station.PhysicsSimulationProperties;
        properties.Gravity = 3;
        properties.Floor = true;
        properties.FloorHeight = 0.2;
        // A properties change for a station that is not active is ignored, so no floor is added.
        Api.OnSimulationPropertiesChanged(new Station());
        Assert.Empty(Lines("Shape Plane"));

        Api.OnSimulationPropertiesChanged(station);
        Assert.Contains("gravity=(0 0 -3)", Listing());
        Assert.Single(Lines("Shape Plane normal=(0 0 1) d=-0.2"));
        properties.FloorHeight = 0.4;
        Api.OnSimulationPropertiesChanged(station);
        Assert.Contains("d=-0.4", Lines("Shape Plane").Single());
        properties.Floor = false;
        properties.TimeStep = 0.005;
        // The floor removal and the time step are changed without calling
        // OnSimulationPropertiesChanged; they appear once the simulation state becomes Started.
        Simulator.State = SimulationState.Started;
        Assert.Empty(Lines("Shape Plane"));
        Assert.Contains("timeStep=0.005 ", Listing());
    }

    [Fact]
    public void Statistics_CountTheStepsTakenWhileEnabled()
    {
        Station.ActiveStation = null;
        // Statistics text is null when there is no active station.
        Assert.Null(Api.GetStatisticsText());
        Open(NewPart("Box", PhysicsMotionControl.Dynamic));
        int Steps() => int.Parse(Regex.Match(Api.GetStatisticsText(), @"Steps: (\d+)").Groups[1].Value);
        var steps = Steps();
        Api.EnableStatistics(true);
        Run(0.02, 0.04);
        // The step count goes up by one per step only while statistics are enabled.
        Assert.Equal(steps + 2, Steps());
        Api.EnableStatistics(false);
        Run(0.06);
        Assert.Equal(steps + 2, Steps());
    }

    [Fact]
    public void SaveAgxFile_WritesTheSimulation()
    {
        var box = NewPart("Box", PhysicsMotionControl.Dynamic, new Vector3(0, 0, 2));
        Open(box);
        Assert.Contains($"uuid={Id(box)} motion=DYNAMICS position=(0 0 2)", Listing());
    }
}
