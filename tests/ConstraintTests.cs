/*
 * Checks how station physics constraints become AGX joints and controllers, and how freehand
 * dragging adds a temporary ball joint. Constraints are passed to the service by hand through
 * OnConstraintAdded, OnConstraintChanged and OnConstraintRemoved after the station opens. Each
 * result is then found by matching text in the saved AGX listing, keyed on the constraint's or
 * body's id. A constraint with no second component is joined to the world, which shows as an empty
 * second body id.
 */
using System;
using System.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Core;
using Xunit;
using static Host;

public class ConstraintTests
{
    /// <summary>
    /// Each data row pairs a station constraint type with the AGX joint name expected in the
    /// listing.
    /// </summary>
    [Theory]
    [InlineData(PhysicsConstraintType.Revolute, "Hinge")]
    [InlineData(PhysicsConstraintType.Prismatic, "Prismatic")]
    [InlineData(PhysicsConstraintType.Cylindrical, "CylindricalJoint")]
    [InlineData(PhysicsConstraintType.Ball, "BallJoint")]
    [InlineData(PhysicsConstraintType.Fix, "LockJoint")]
    public void Constraints_EachTypeMapsToItsJointWithoutCollisionsBetweenItsBodies(PhysicsConstraintType type, string joint)
    {
        var a = NewPart("A", PhysicsMotionControl.Dynamic);
        var b = NewPart("B", PhysicsMotionControl.Dynamic);
        var c = NewPart("C", PhysicsMotionControl.Dynamic);
        Open(a, b, c);
        var pair = new PhysicsConstraint(type) { FirstComponent = a, SecondComponent = b };
        // An elasticity of 1e6 on the first degree of freedom shows as a compliance of 1E-06, its
        // reciprocal; the second value is left unset and shows as 1E-10.
        pair.SetElasticity(0, 1e6);
        var toWorld = new PhysicsConstraint(type) { FirstComponent = c };
        Api.OnConstraintAdded(pair);
        Api.OnConstraintAdded(toWorld);

        var line = Lines($"Constraint {joint} uuid={Id(pair)} ").Single();
        Assert.Contains($"bodies={Id(a)},{Id(b)} ", line);
        Assert.Contains("compliance=1E-06,1E-10", line);
        // The trailing comma with nothing after it is the missing second body of a constraint
        // joined to the world.
        Assert.Single(Lines($"Constraint {joint} uuid={Id(toWorld)} bodies={Id(c)}, "));
        // A joint between two bodies also turns off collisions between them; removing the joint
        // removes that exclusion as well.
        Assert.Contains($"noCollisionWith={Id(b)}", Lines("noCollisionWith").First());
        Api.OnConstraintRemoved(pair);
        Assert.Empty(Lines($"uuid={Id(pair)}"));
        Assert.Empty(Lines("noCollisionWith"));
    }

    [Fact]
    public void Constraints_ControllerValuesAppliedAndForeignOrBodilessComponentsRefused()
    {
        var a = NewPart("A", PhysicsMotionControl.Dynamic);
        var b = NewPart("B", PhysicsMotionControl.Dynamic);
        var loose = NewPart("Loose", PhysicsMotionControl.None);
        Open(a, b, loose);
        var hinge = new PhysicsConstraint(PhysicsConstraintType.Revolute) { FirstComponent = a, SecondComponent = b };
        hinge.SetMotorParameters(0, new PhysicsMotorParameters { Enabled = true, DesiredSpeed = 2, MinForce = -5, MaxForce = 5 });
        hinge.SetLimitParameters(0, new PhysicsLimitParameters { Enabled = true, MinLimit = -1, MaxLimit = 1, MaxForce = 7 });
        hinge.SetSpringParameters(0, new PhysicsSpringParameters { Enabled = true, Position = 0.5, Elasticity = 100, DampingCoefficient = 10, MaxForce = 9 });
        var cylinder = new PhysicsConstraint(PhysicsConstraintType.Cylindrical) { FirstComponent = b };
        cylinder.SetMotorParameters(1, new PhysicsMotorParameters { DesiredSpeed = 3 });
        cylinder.SetLimitParameters(1, new PhysicsLimitParameters { MinLimit = -4, MaxLimit = 4 });
        Api.OnConstraintAdded(hinge);
        Api.OnConstraintAdded(cylinder);

        var listing = Listing();
        // Motor MinForce and MaxForce become the force range (-5 5); the limit's MaxForce 7
        // becomes the range (0 7).
        Assert.Contains("TargetSpeedController enabled=True forceRange=(-5 5) speed=2 ", listing);
        Assert.Contains("RangeController enabled=True forceRange=(0 7) range=(-1 1)", listing);
        // The spring's Elasticity 100 and DampingCoefficient 10 show as their reciprocals,
        // compliance 0.01 and damping 0.1.
        Assert.Contains("LockController enabled=True forceRange=(0 9) position=0.5 compliance=0.01 damping=0.1", listing);
        var cylindrical = listing.Split('\n').SkipWhile(l => !l.StartsWith("Constraint CylindricalJoint")).ToArray();
        Assert.Contains("speed=3 ", cylindrical[2]);
        Assert.Contains("range=(-4 4)", cylindrical[4]);
        // New motor parameters with only DesiredSpeed set leave Enabled false and the forces at
        // zero, and the listing shows this after OnConstraintChanged.
        hinge.SetMotorParameters(0, new PhysicsMotorParameters { DesiredSpeed = 6 });
        Api.OnConstraintChanged(hinge);
        Assert.Contains("TargetSpeedController enabled=False forceRange=(0 0) speed=6 ", Listing());
        // The hinge is still removed after one of its parts leaves the simulation.
        a.PhysicsMotionControl = PhysicsMotionControl.None;
        Api.OnConstraintRemoved(hinge);
        Assert.Empty(Lines($"uuid={Id(hinge)}"));

        var elsewhere = NewPart("Elsewhere", PhysicsMotionControl.Dynamic);
        // A part in another station is not in the active simulation, so a constraint on it is
        // skipped without error.
        new Station().GraphicComponents.Add(elsewhere);
        var foreign = new PhysicsConstraint(PhysicsConstraintType.Ball) { FirstComponent = elsewhere };
        Api.OnConstraintAdded(foreign);
        Assert.Empty(Lines($"uuid={Id(foreign)}"));
        // A constraint on a part whose motion control is None throws an ArgumentException instead
        // of being skipped.
        Assert.Throws<ArgumentException>(() => Api.OnConstraintAdded(new PhysicsConstraint(PhysicsConstraintType.Fix) { FirstComponent = loose }));
    }

    [Fact]
    public void Freehand_DragsTheBodyPickedAndReleasesIt()
    {
        var box = NewPart("Box", PhysicsMotionControl.Dynamic);
        var loose = NewPart("Loose", PhysicsMotionControl.None);
        var cable = NewCable(new Vector3(1, 0, 0), new Vector3(1, 0, 0.2));
        var station = new Station();
        // Gravity is turned off so the dragged body moves only under the freehand pull.
        station.PhysicsSimulationProperties.Gravity = 0;
        Open(station, box, loose, cable);
        // A part with no body cannot be grabbed; a second grab while one is active throws.
        Assert.False(Api.ActivateFreehand(loose, new Vector3(), false));
        Assert.True(Api.ActivateFreehand(box, new Vector3(0.1, 0.1, 0.1), false));
        // The ball joint connects the box at the grab point, given in the box frame, to an unnamed
        // drag body at its origin, with compliance 5E-06 on each axis.
        Assert.Contains($"bodies={Id(box)}, frames=(0.1 0.1 0.1),(0 0 0) compliance=5E-06,5E-06,5E-06", Lines("Constraint BallJoint").Single());
        Assert.Throws<InvalidOperationException>(() => Api.ActivateFreehand(box, new Vector3(), false));

        // Moving the ray repositions the unnamed drag body and posts one callback to the UI
        // context.
        Api.UpdateFreehand(new Ray(new Vector3(0.5, 0.1, 1), new Vector3(0, 0, -2)));
        Assert.Equal(new Vector3(0.2, 0.1, 0.1), Vec(Lines("Body name=\"\" uuid= ").Single(), "position"));
        Assert.Single(Ui.Posted);
        Api.DeactivateFreehand(box);
        Assert.Empty(Lines("BallJoint"));
        Assert.Empty(Lines("Body name=\"\" uuid= "));

        // Grabbing a cable uses compliance 1E-05 and lowers the damping of every segment to 10;
        // releasing it puts the damping back to 1000.
        Assert.True(Api.ActivateFreehand(cable, new Vector3(1, 0, 0), true));
        Assert.Contains("compliance=1E-05,1E-05,1E-05", Lines("Constraint BallJoint").Single());
        Assert.All(Lines("Segment Body"), l => Assert.Contains(" damping=10 ", l));
        Api.DeactivateFreehand(cable);
        Assert.All(Lines("Segment Body"), l => Assert.Contains(" damping=1000 ", l));
    }
}
