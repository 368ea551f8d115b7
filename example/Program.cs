// Does RobotStudio's part for the physics service: creates and registers it, opens a station, runs a simulation
// for one second and prints what the station and the data recorder received.
using System;
using System.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Core;
using RobotStudio.API.Internal;
using RobotStudio.Services.Physics;

public static class Program
{
    public static void Main()
    {
        var service = new PhysicsService();
        ApiServices.Physics = service;
        service.Initialize();

        // First throws when no library item matches, so every material name used below must be in
        // PhysicsMaterialLibrary.Materials.
        PhysicsMaterial Material(Func<PhysicsMaterialLibraryItem, bool> match) => PhysicsMaterialLibrary.Materials.First(match).Material;
        var station = new Station { Name = "Cell" };
        station.PhysicsSimulationProperties.Floor = true;
        // Each part is a cube of edge size, placed by translation alone, with its material looked
        // up by name; the returned part is what the hinge and cable refer to.
        Part AddPart(string name, PhysicsMotionControl motion, double size, Vector3 position, string material)
        {
            var part = new Part { Name = name };
            part.Mesh[DetailLevels.Collision] = MeshPart.CreateBox(new Vector3(size, size, size));
            part.Transform.GlobalMatrix = new Matrix4(position);
            part.SetPhysicsMaterial(Material(m => m.Name == material));
            part.PhysicsMotionControl = motion;
            station.GraphicComponents.Add(part);
            return part;
        }
        AddPart("Table", PhysicsMotionControl.Static, 0.8, new Vector3(-0.4, -0.4, 0), "Wood");
        var box = AddPart("Box", PhysicsMotionControl.Dynamic, 0.2, new Vector3(0, 0, 1), "Steel");
        var arm = AddPart("Arm", PhysicsMotionControl.Kinematic, 0.1, new Vector3(0.6, 0, 1.2), "Aluminium");
        station.PhysicsConstraints.Add(new PhysicsConstraint(PhysicsConstraintType.Revolute)
        {
            Name = "Hinge", FirstComponent = box, SecondComponent = arm, FirstFrame = new Matrix4(new Vector3(0.2, 0.1, 0.2))
        });
        var cable = new Cable { Name = "Hose", Radius = 0.01, MaxSegmentLength = 0.1 };
        // The cable is attached to the box at the first point, free in the middle and attached to
        // the arm at the last; the straight path through the three points is about 0.36 + 0.34 =
        // 0.69 long.
        cable.ControlPoints.Add(new CableControlPoint { Position = new Vector3(0.1, 0.1, 1.2), Direction = new Vector3(0, 0, 1), AttachedTo = box });
        cable.ControlPoints.Add(new CableControlPoint { Position = new Vector3(0.35, 0.05, 1.45) });
        cable.ControlPoints.Add(new CableControlPoint { Position = new Vector3(0.65, 0.05, 1.3), AttachedTo = arm });
        cable.SetPhysicsMaterial(Material(m => m.IsCableMaterial));
        cable.PhysicsMotionControl = PhysicsMotionControl.Dynamic;
        station.GraphicComponents.Add(cable);

        // Printed again once the station is active, so the two lines show what opening it does to
        // the box's placement.
        Console.WriteLine($"Box placed at {box.Transform.GlobalMatrix.Translation}");
        Station.ActiveStation = station;
        Console.WriteLine($"Station opened: box at {box.Transform.GlobalMatrix.Translation}, cable of {cable.Segments.Count} segments, can simulate: {service.CanSimulate()}");

        // Single throws unless exactly one physics source is registered with the recorder.
        var source = Simulator.DataRecorder.Sources.OfType<DataRecorderPhysicsSource>().Single();
        Simulator.DataRecorder.Subscribe(source.GetSignals());
        Simulator.State = SimulationState.Running;
        // Fifty steps of 20 ms make one second: CurrentTime takes milliseconds (20 to 1000) and
        // OnSimulatorStep takes seconds (0.02 to 1.00); Wait finishes each step before the next
        // one starts and before positions are read.
        for (int step = 1; step <= 50; step++)
        {
            Simulator.CurrentTime = step * 20;
            service.OnSimulatorStep(step * 0.02).Wait();
            if (step % 10 == 0)
                Console.WriteLine($"t = {step * 0.02:0.00} s: box at {box.Transform.GlobalMatrix.Translation}");
        }
        Simulator.State = SimulationState.Stopped;

        Console.WriteLine("Recorded:    time   total energy   box velocity   cable max tension");
        var values = Simulator.DataRecorder.Values.ToLookup(v => v.Time);
        // Indices 9, 19 and so on keep every tenth distinct recorded time, which is 0.20 to 1.00 s
        // when each step records one time.
        foreach (var time in values.Select(g => g.Key).Where((t, i) => i % 10 == 9))
        {
            // Ids are the source id and the signal path joined by backslashes; First throws for a
            // signal missing at this time, and the cast throws unless the value is a boxed double.
            double Value(string signal) => (double)values[time].First(v => v.SignalId == $"{source.Id}\\{signal}").Value;
            Console.WriteLine(FormattableString.Invariant(
                $"          {time,8:0.00} {Value("Global\\TotalEnergy"),14:0.000} {Value($"DynamicObjects\\{box.UniqueId}\\Velocity"),14:0.000} {Value($"Cables\\{cable.UniqueId}\\MaxTension"),19:0.000}"));
        }

        service.Dispose();
        Console.WriteLine($"Service disposed; user materials saved in {ApiConfiguration.LocalAppDataDirectory}");
    }
}
