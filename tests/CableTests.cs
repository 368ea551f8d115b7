/*
 * Checks how a dynamic cable becomes physics segments and how those segments are kept in step with
 * the station. Each test builds parts and a cable through the shared Host helpers, opens them as
 * the active station, and then reads the results from the cable's segments and positions, the
 * service's API and the AGX text listing. The tests cover attachments at both ends, rebuilding
 * from stored segments, length adjustment, and the motion controls and adjustments that are
 * refused.
 */
using System;
using System.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using Xunit;
using static Host;

public class CableTests
{
    private sealed class GfxShape : IDisposable
    {
        public bool Disposed;
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public void Cables_CreatedFromControlPointsWithAttachmentsAndPositionsWrittenBack()
    {
        var box = NewPart("Box", PhysicsMotionControl.Dynamic);
        var arm = NewPart("Arm", PhysicsMotionControl.Kinematic, new Vector3(0, 0, 1));
        // The control points run along z from 0.2 through 0.6 to 1, so the cable is 0.8 long; with
        // MaxSegmentLength 0.1 from NewCable this gives 8 segments.
        var cable = NewCable(new Vector3(0.1, 0.1, 0.2), new Vector3(0.1, 0.1, 0.6), new Vector3(0.1, 0.1, 1));
        cable.ControlPoints[0].AttachedTo = box;
        cable.ControlPoints[0].Direction = new Vector3(0, 0, 2);
        cable.ControlPoints[2].AttachedTo = arm;
        Open(box, arm, cable);

        Assert.Equal(8, cable.Segments.Count);
        var first = cable.Segments[0];
        Assert.Same(box, first.AttachedTo);
        // Only the first control point has a Direction set, and only the first segment's
        // attachment is fixed.
        Assert.True(first.AttachmentFixed);
        // The box sits at the origin, so the first attachment offset is the control point itself;
        // the arm sits at z=1, so the last offset (0.1, 0.1, 1) minus (0, 0, 1) gives (0.1, 0.1,
        // 0).
        Assert.Equal(new Vector3(0.1, 0.1, 0.2), first.AttachmentMatrix.Translation);
        Assert.Equal(new Vector3(0, 0, 1), first.AttachmentMatrix.MultiplyVector(new Vector3(0, 0, 1)));
        var last = cable.Segments[7];
        Assert.Same(arm, last.AttachedTo);
        Assert.False(last.AttachmentFixed);
        Assert.Equal(new Vector3(0.1, 0.1, 0), last.AttachmentMatrix.Translation);
        Assert.Null(cable.Segments[4].AttachedTo);
        Assert.Contains($"attachedTo={Id(arm)} fixed=False", Lines("Segment Body").Last());

        var middle = cable.Positions[4];
        Run(0.02, 0.04);
        // There is one more position than segments: each segment's Begin, plus the last segment's
        // End as the ninth.
        Assert.Equal(9, cable.Positions.Length);
        Assert.NotEqual(middle, cable.Positions[4]);
        Assert.Equal(cable.Segments[4].Begin, cable.Positions[4]);
        Assert.Equal(cable.Segments[7].End, cable.Positions[8]);
    }

    [Fact]
    public void Cables_RecreatedFromStoredSegmentsWhenTheStationOpensAgainOrPhysicsIsSwitchedBackOn()
    {
        var box = NewPart("Box", PhysicsMotionControl.Kinematic);
        var cable = NewCable(new Vector3(), new Vector3(0, 0, 0.3));
        cable.ControlPoints[0].AttachedTo = box;
        var station = Open(box, cable);
        var segments = cable.Segments.ToList();
        // With no active station the cable's segments cannot be queried, so the matrix lookup
        // throws.
        Station.ActiveStation = null;
        Assert.Throws<InvalidOperationException>(() => Api.GetCableSegmentMatrix(cable, segments[0]));

        Station.ActiveStation = station;
        // Reopening the station reuses the stored segments; it does not create new ones, and their
        // stored matrices match the live ones to 1e-9.
        Assert.Equal(segments, cable.Segments);
        Assert.All(segments, s => Assert.True(CableHelper.GetSegmentMatrixForPersistence(s).AlmostEquals(Api.GetCableSegmentMatrix(cable, s), 1e-9)));
        Assert.Contains($"attachedTo={Id(box)} fixed=False", Lines("Segment Body")[0]);

        // Setting motion control to None removes the cable from the simulation, and setting it
        // back to Dynamic adds exactly one cable again.
        cable.PhysicsMotionControl = PhysicsMotionControl.None;
        Assert.Empty(Lines("Cable radius"));
        cable.PhysicsMotionControl = PhysicsMotionControl.Dynamic;
        Assert.Single(Lines("Cable radius"));
        Assert.True(CableHelper.GetSegmentMatrixForPersistence(segments[1]).AlmostEquals(Api.GetCableSegmentMatrix(cable, segments[1]), 1e-9));
    }

    [Fact]
    public void Cables_AdjustLengthMovesTheStartAndRebuildsSegmentsAndGraphics()
    {
        var cable = NewCable(new Vector3(), new Vector3(0, 0, 0.5));
        Open(cable);
        var shape = new GfxShape();
        cable.Gfx.Shape = shape;
        Assert.True(Api.AdjustCableLength(cable, 0.1));
        // Adjusting by 0.1 moves the first control point from z=0 to z=-0.1, so the 0.5 cable
        // becomes 0.6 long and is split into 6 segments.
        Assert.Equal(-0.1, cable.ControlPoints[0].Position.z, 9);
        Assert.Equal(6, cable.Segments.Count);
        Assert.True(shape.Disposed);
        Assert.Null(cable.Gfx.Shape);
    }

    [Fact]
    public void Cables_RefuseStaticOrKinematicControlAndImproperLengthAdjustment()
    {
        var cable = NewCable(new Vector3(), new Vector3(0, 0, 0.2));
        Open(cable);
        // A cable accepts only None or Dynamic; Static and Kinematic are rejected.
        Assert.Throws<InvalidOperationException>(() => cable.PhysicsMotionControl = PhysicsMotionControl.Static);
        Assert.Throws<InvalidOperationException>(() => cable.PhysicsMotionControl = PhysicsMotionControl.Kinematic);
        // A cable with a single control point cannot have its length adjusted.
        Assert.False(Api.AdjustCableLength(NewCable(new Vector3()), 0.1));
        var held = NewCable(new Vector3(), new Vector3(0, 0, 1), new Vector3(0, 0, 2));
        // A control point held by a Static part also blocks the adjustment.
        held.ControlPoints[1].AttachedTo = NewPart("Holder", PhysicsMotionControl.Static);
        Assert.False(Api.AdjustCableLength(held, 0.1));
    }
}
