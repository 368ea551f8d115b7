/*
 * Checks that the physics data recorder source lists signals for the open station and records
 * values only while the simulation is running. The test subscribes to every signal except the
 * cable ones, steps the service once in the Started state and then through Host.Run in the Running
 * state, and counts the recorded values. It ends by unsubscribing both while a station is active
 * and after the active station is cleared.
 */
using System.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Core;
using RobotStudio.Services.Physics;
using Xunit;
using static Host;

public class DataRecorderTests
{
    [Fact]
    public void DataRecorder_WritesSubscribedSignalsOnlyWhileRunning()
    {
        var box = NewPart("Box", PhysicsMotionControl.Dynamic);
        var cable = NewCable(new Vector3(1, 0, 0), new Vector3(1, 0, 0.2));
        var station = new Station();
        station.PhysicsConstraints.Add(new PhysicsConstraint(PhysicsConstraintType.Ball) { FirstComponent = box });
        Open(station, box, NewPart("", PhysicsMotionControl.Dynamic), cable);
        var signals = Simulator.DataRecorder.Sources.OfType<DataRecorderPhysicsSource>().Single().GetSignals();
        // The signal list includes the unnamed part and the cable, as well as the box and the
        // global signals.
        Assert.Equal(1 + 4 + 2 + 1, signals.Count);

        var recorder = Simulator.DataRecorder;
        var subscribed = signals.Where(s => !s.Id.Contains("Cables")).ToList();
        recorder.Subscribe(subscribed);
        recorder.Values.Clear();
        Simulator.State = SimulationState.Started;
        // A step in the Started state records nothing; only Running steps write values.
        Assert.True(Service.OnSimulatorStep(0.02).Wait(10000));
        Assert.Empty(recorder.Values);
        Run(0.04, 0.06);
        // Two running steps, 0.04 and 0.06, each write one value for each of the five subscribed
        // signals.
        Assert.Equal(2 * 5, recorder.Values.Count);
        Assert.Contains(recorder.Values, v => v.Time == 0.06 && v.SignalId == $"PhysicsSource\\DynamicObjects\\{box.UniqueId}\\Velocity");
        Assert.Contains(recorder.Values, v => v.Time == 0.06 && v.SignalId == "PhysicsSource\\Global\\TotalEnergy");

        recorder.Unsubscribe(subscribed);
        recorder.Values.Clear();
        Run(0.08);
        Assert.Empty(recorder.Values);
        recorder.Subscribe(subscribed);
        Station.ActiveStation = null;
        // Unsubscribing must still work after the active station has been cleared.
        recorder.Unsubscribe(subscribed);
    }
}
