/*
 * Stands in for the host application in the tests. The service is created, registered with
 * ApiServices and initialized once, when the static fields are first touched, with its local data
 * directory set to a fresh temporary folder. The helpers build parts and cables, open a new active
 * station with a queueing UI context captured, step the simulation at given times, and read the
 * service's saved AGX listing so tests can match lines and parse vectors out of it. Tests run one
 * at a time because all of them share this single service and the global simulator state.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.Physics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Does RobotStudio's part: one service, registered and initialized once for all tests (AGX starts once).</summary>
internal static class Host
{
    /// <summary>
    /// A new temporary folder is made each time the test run starts; it holds the local data
    /// directory, the listing file and test files.
    /// </summary>
    public static readonly string Temp = Directory.CreateTempSubdirectory("physics-tests").FullName;
    public static readonly PhysicsService Service = Start();
    public static IApiPhysicsService Api => Service;

    /// <summary>The UI thread's context of the active station: what it posts waits until Run().</summary>
    public static UiContext Ui;

    private static PhysicsService Start()
    {
        // The data directory must be set before the service is constructed and initialized.
        ApiConfiguration.LocalAppDataDirectory = Temp;
        var service = new PhysicsService();
        ApiServices.Physics = service;
        service.Initialize();
        return service;
    }

    public static Part NewPart(string name, PhysicsMotionControl motion, Vector3 position = default, double size = 0.2)
    {
        var part = new Part { Name = name, PhysicsMotionControl = motion };
        // Every part gets a box collision mesh with size as its edge length, so the default is a
        // 0.2 cube.
        part.Mesh[DetailLevels.Collision] = MeshPart.CreateBox(new Vector3(size, size, size));
        part.Transform.Matrix = new Matrix4(position);
        return part;
    }

    public static Cable NewCable(params Vector3[] points)
    {
        // Segments are at most 0.1 long, so a cable of length L has about L/0.1 segments.
        var cable = new Cable { Name = "Hose", Radius = 0.01, MaxSegmentLength = 0.1, PhysicsMotionControl = PhysicsMotionControl.Dynamic };
        cable.ControlPoints.AddRange(points.Select(p => new CableControlPoint { Position = p }));
        return cable;
    }

    /// <summary>Makes a new station of the components the active one, with the simulation stopped.</summary>
    public static Station Open(params GraphicComponent[] components) => Open(new Station(), components);

    public static Station Open(Station station, params GraphicComponent[] components)
    {
        // Touching Service first makes sure the service is started before any station is
        // activated.
        _ = Service;
        Simulator.State = SimulationState.Stopped;
        foreach (var gc in components)
            station.GraphicComponents.Add(gc);
        // The UiContext is the current context only while the station is activated, so whatever
        // the service captures then posts into this queue; after that the context is cleared so
        // later posts do not run on the test thread.
        SynchronizationContext.SetSynchronizationContext(Ui = new UiContext());
        Station.ActiveStation = station;
        SynchronizationContext.SetSynchronizationContext(null);
        return station;
    }

    /// <summary>Runs the simulation, stepping to each time as RobotStudio's simulator does.</summary>
    public static void Run(params double[] times)
    {
        Simulator.State = SimulationState.Running;
        foreach (var t in times)
        {
            // CurrentTime is given in milliseconds, while the step takes seconds: 0.02 becomes 20.
            Simulator.CurrentTime = t * 1000;
            // Each step is waited for up to ten seconds, and the test fails if it does not finish.
            Assert.True(Service.OnSimulatorStep(t).Wait(10000));
        }
    }

    /// <summary>
    /// UniqueId is written with curly braces, and the listing shows ids without them.
    /// </summary>
    public static string Id(ProjectObject po) => po.UniqueId.Trim('{', '}');

    /// <summary>The AGX simulation's text listing.</summary>
    public static string Listing()
    {
        var path = Path.Combine(Temp, "simulation.agx");
        Assert.True(Service.SaveAgxFile(path));
        return File.ReadAllText(path);
    }

    /// <summary>
    /// Matches lines that contain the key anywhere, not only at the start.
    /// </summary>
    public static string[] Lines(string key) => Listing().Split('\n').Where(l => l.Contains(key)).ToArray();

    /// <summary>
    /// Body lines contain "uuid=&lt;id&gt; motion", so this finds the body of a component, or null
    /// if it has none.
    /// </summary>
    public static string BodyLine(ProjectObject po) => Lines($"uuid={Id(po)} motion").SingleOrDefault();

    public static Vector3 Vec(string line, string field)
    {
        // Reads "field=(x y z)" with the three numbers separated by spaces; for example
        // "position=(0 0.5 0)" gives (0, 0.5, 0). It uses invariant culture so that the decimal
        // point parses.
        var g = Regex.Match(line, field + @"=\((\S+) (\S+) ([^)]+)\)").Groups;
        double D(int i) => double.Parse(g[i].Value, CultureInfo.InvariantCulture);
        return new Vector3(D(1), D(2), D(3));
    }
}

internal sealed class UiContext : SynchronizationContext
{
    /// <summary>
    /// Posted callbacks wait here in order until Run is called.
    /// </summary>
    public readonly Queue<(SendOrPostCallback, object)> Posted = new Queue<(SendOrPostCallback, object)>();

    public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue((d, state));

    /// <summary>
    /// Runs callbacks until the queue is empty, including any that are posted while Run is working.
    /// </summary>
    public void Run()
    {
        while (Posted.Count > 0)
        {
            var (d, state) = Posted.Dequeue();
            d(state);
        }
    }
}
