// The rules, branches and error paths that the jobs rest on.
using Dawn;
using DrawableWhiteboard.Behaviours;
using Unity.Netcode;
using Xunit;

namespace Tests;

/// <summary>
/// These tests check single rules directly instead of whole jobs: the byte layout and range checks
/// of WhiteboardPoint, how point and tool saves load, fall back or fail, the sender and range
/// checks the host applies to RPCs, how undo and clear interact, how brush and eraser sizes are
/// clamped, and how the hex field filters input. Save and contract data are written through DawnLib
/// before Start, so the load paths run with that data in place.
/// </summary>
public class RuleTests
{
  [Fact]
  public void PointBytesRoundTripAndValidity()
  {
    var bytes = new byte[10];
    new WhiteboardPoint(300, 65535, 3, 1, 2, 3, 200).WriteBytes(bytes, 1);
    // Writing starts at offset 1 and leaves byte 0 untouched. X 300 is written low byte first as
    // 44, 1, and Y 65535 as 255, 255. The flag byte, the three colour bytes and the radius follow,
    // one byte each, for nine bytes.
    Assert.Equal(new byte[] { 0, 44, 1, 255, 255, 3, 1, 2, 3, 200 }, bytes);
    var point = WhiteboardPoint.ReadBytes(bytes, 1);
    Assert.Equal(new WhiteboardPoint(300, 65535, 3, 1, 2, 3, 200), point);
    // Flag 3 sets both the stroke-start bit and the erase bit.
    Assert.True(point.HasValidSaveValues && point.StartsStroke && point.Erases);
    Assert.True(new WhiteboardPoint(0, 0, 0, 0, 0, 0, 10).HasValidSaveValues);
    // The asserts accept flags up to 3 and radii from 10 to 200 tenths, and reject 4, 9 and 201.
    Assert.False(new WhiteboardPoint(0, 0, 4, 0, 0, 0, 10).HasValidSaveValues);
    Assert.False(new WhiteboardPoint(0, 0, 0, 0, 0, 0, 9).HasValidSaveValues);
    Assert.False(new WhiteboardPoint(0, 0, 0, 0, 0, 0, 201).HasValidSaveValues);
  }

  /// <summary>
  /// One extra byte after three points makes the length 28, which is not a multiple of nine.
  /// </summary>
  [Theory]
  [InlineData(3, 1, "Whiteboard save has a bad point list")]
  [InlineData(49153, 0, "Whiteboard save is over the point limit")]
  [InlineData(5, 0, "Whiteboard save has a bad point list")]
  public void BadPointSavesLeaveTheBoardAsItWas(int points, int extraBytes, string error)
  {
    using var s = new Session();
    // Case 5 zeroes one radius, which is below the minimum of 10.
    var data = Session.PointBytes(points);
    if (points == 5) data[3 * 9 + 8] = 0; // the fourth point's radius
    DawnLib.GetCurrentSave().Set(Session.SaveKey, extraBytes == 0 ? data : [.. data, .. new byte[extraBytes]]);
    s.Start();
    Assert.Contains(error, s.Output);
    // In every case the load fails as a whole, and none of the points load.
    Assert.Equal(0, s.Points);
  }

  [Fact]
  public void BadToolBytesAreLoggedAndThePointsStillLoad()
  {
    using var s = new Session();
    DawnLib.GetCurrentSave().Set(Session.SaveKey, Session.PointBytes(2));
    // The tool save is rejected, but the points load on their own, so two points remain and the
    // colour stays at the configured black.
    DawnLib.GetCurrentSave().Set(Session.ToolSaveKey, new byte[] { 255, 0, 0, 30, 30, 0 });
    s.Start().Run("use");
    Assert.Contains("Whiteboard tool save is invalid", s.Output);
    Assert.Equal(2, s.Points);
    Assert.Contains("colour=#000000", s.Print());
  }

  [Fact]
  public void OlderFiveByteToolSaveKeepsTheConfiguredStep()
  {
    using var s = new Session();
    // The older five-byte tool save holds the colour, a 2.5 px brush and a 4.0 px eraser but no
    // step, so the configured 0.1 step stays in use.
    DawnLib.GetCurrentSave().Set(Session.ToolSaveKey, new byte[] { 255, 0, 0, 25, 40 });
    s.Start().Run("use");
    Assert.DoesNotContain("invalid", s.Output);
    Assert.Contains("tooltip=\"Brush: 2.5 px    [Wheel] Resize by 0.1 px", s.Print());
    s.Run("click toolButton");
    Assert.Contains("Eraser: 4.0 px", s.Print());
    Assert.Contains("colour=#FF0000", s.Print());
  }

  [Fact]
  public void ContractDataMovesOnlyWhereTheSaveLacksIt()
  {
    using var s = new Session();
    var contract = DawnLib.GetCurrentContract();
    contract.Set(Session.SaveKey, Session.PointBytes(4));
    contract.Set(Session.ToolSaveKey, new byte[] { 0, 0, 255, 50, 50, 5 });
    // The save already has points but no tools. The save's single point wins, and only the
    // contract's tools are used.
    DawnLib.GetCurrentSave().Set(Session.SaveKey, Session.PointBytes(1));
    s.Start().Run("use");
    Assert.Equal(1, s.Points);
    Assert.Contains("Brush: 5.0 px    [Wheel] Resize by 0.5 px", s.Print());
    Assert.True(new PersistentDataContainer("DawnSave.json").TryGet(Session.ToolSaveKey, out byte[] moved));
    // The tools taken from the contract are written into DawnSave.json unchanged.
    Assert.Equal(new byte[] { 0, 0, 255, 50, 50, 5 }, moved);
  }

  [Fact]
  public void ServerRpcsCheckTheSenderAndTheRanges()
  {
    using var s = new Session().Start();
    s.Run("use");
    s.Stroke(600, 680);
    var network = NetworkManager.Singleton;
    var point = new WhiteboardPoint(100, 100, 1, 0, 0, 0, 30);
    // Sender 1 is not the drawer, so its point, undo, clear and release are all ignored.
    network.DeliverRpc(s.Board, "SendPointRpc", 1, point, true);
    network.DeliverRpc(s.Board, "UndoRpc", 1);
    network.DeliverRpc(s.Board, "ClearWhiteboardRpc", 1);
    network.DeliverRpc(s.Board, "ReleaseBoardRpc", 1, 0u, (byte)30, (byte)30, (byte)1);
    // The drawer's point with radius 0 is refused, so the count stays at the stroke's three.
    network.DeliverRpc(s.Board, "SendPointRpc", 0, new WhiteboardPoint(100, 100, 1, 0, 0, 0, 0), true);
    Assert.StartsWith("drawer=0 points=3", s.Print());
    // A release with 5 in the fifth argument is refused, as is one with 201 in the last argument,
    // so client 0 keeps the board and its next valid point lands as the fourth.
    network.DeliverRpc(s.Board, "ReleaseBoardRpc", 0, 0u, (byte)5, (byte)30, (byte)1);
    network.DeliverRpc(s.Board, "ReleaseBoardRpc", 0, 0u, (byte)30, (byte)30, (byte)201);
    network.DeliverRpc(s.Board, "SendPointRpc", 0, point, true);
    Assert.StartsWith("drawer=0 points=4", s.Print());
    network.DeliverRpc(s.Board, "ReleaseBoardRpc", 0, 0x12FF8000u, (byte)30, (byte)30, (byte)1);
    Assert.StartsWith("drawer=none", s.Print());
    // The stored colour keeps only 0xFF8000 of the sent 0x12FF8000.
    Assert.Equal(0xFF8000u, Example.CommandRunner.Field<NetworkVariable<uint>>(s.Board, "lastSelectedColour").Value);
  }

  [Fact]
  public void UndoTakesOneActionAtATimeAndNothingAfterAClear()
  {
    using var s = new Session().Start();
    s.Run("use");
    s.Stroke(600, 620);
    s.Stroke(640, 660);
    s.Stroke(680, 700);
    // Nine points minus two undone strokes leaves three.
    s.Run("key ctrl+z", "key ctrl+z");
    Assert.Equal(3, s.Points);
    s.Stroke(640, 660);
    // The undo after a confirmed clear brings nothing back.
    s.Run("click clearButton", "click confirmClearButton", "key ctrl+z");
    Assert.Equal(0, s.Points);
    s.Stroke(600, 620);
    // The first undo removes the new stroke. The second finds nothing to undo and does not restore
    // the cleared points.
    s.Run("key ctrl+z", "key ctrl+z");
    Assert.Equal(0, s.Points);
  }

  [Fact]
  public void RadiusAndStepStayInRangeAndEachToolKeepsItsOwnSize()
  {
    using var s = new Session();
    s.Config("Drawable Whiteboard Options", "Starting Brush Size", "20");
    // At the 20.0 px maximum the wheel does nothing, and minus cannot take the step below 0.1.
    s.Start().Run("use", "move 640 360", "scroll 1", "key minus");
    Assert.Contains("Brush: 20.0 px    [Wheel] Resize by 0.1 px", s.Print());
    s.Run("click toolButton", "move 640 360", "key equals", "scroll -1", "scroll -1");
    // The eraser also starts at 20.0. Two wheel steps of 0.2 take it to 19.6.
    Assert.Contains("Eraser: 19.6 px    [Wheel] Resize by 0.2 px", s.Print());
    for (int i = 0; i < 100; i++) s.Run("scroll -1");
    // One hundred steps down stop at the 1.0 px minimum.
    Assert.Contains("Eraser: 1.0 px", s.Print());
    s.Run("click toolButton");
    Assert.Contains("Brush: 20.0 px", s.Print());
  }

  [Fact]
  public void HexInputTakesOnlyHexDigitsWithTheHashFirst()
  {
    using var s = new Session().Start();
    // The G, the z and the second hash are dropped, leaving #123456.
    s.Run("use", "click colourButton", "click colourHexInput", "type #12G#34z56");
    Assert.Contains("colour=#123456", s.Print());
    // Input without a hash is accepted and shown in upper case.
    s.Run("click colourHexInput", "type ab12cd");
    Assert.Contains("colour=#AB12CD", s.Print());
  }
}
