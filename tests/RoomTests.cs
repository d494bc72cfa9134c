/*
 * Plays rooms through a connected lobby client and named guests. It checks each frame's notice,
 * lobby state and hole position, and the server's log of spawns, scene loads and unloads.
 */
using Xunit;

public class RoomTests
{
    [Fact]
    public void CreateMakesARoomAndShowsLeave()
    {
        // Guest b takes "taken" first. An empty name and the 16-character 1234567890123456 are
        // refused, and after r1 is created the create button is hidden.
        string output = Start.Connected("guest b create taken", "room taken", "create", "room", "create",
            "room 1234567890123456", "create", "room r1", "create", "create");
        string[] frames = Start.Frames(output);

        Assert.StartsWith("Room already exists!", frames[2]);
        Assert.StartsWith("Room name cannot be empty!", frames[4]);
        Assert.StartsWith("Room name must be 15 characters or fewer!", frames[6]);
        Assert.Equal("Room created successfully! Waiting for other players... | lobby shown", frames[8]);
        Assert.Contains("The create button is hidden", output);
    }

    [Fact]
    public void JoinStartsTheGameInTheRoomScene()
    {
        // The lobby's join of "full", which guests c and d hold, fails with the same notice as
        // "none". ClientIds follow connection order: Id [0] is the lobby and Id [3] is guest b.
        string output = Start.Connected("room none", "join", "guest c create full", "guest d join full", "room full", "join",
            "guest b create r1", "room r1", "join", "move 0 0", "move 1 0");
        string[] frames = Start.Frames(output);

        Assert.StartsWith("Room not exists!", frames[1]);
        Assert.StartsWith("Room not exists!", frames[5]);
        Assert.Contains("Spawn Hold for player : Id [3]", output);
        Assert.Contains("Spawn Hold for player : Id [0]", output);
        Assert.Contains("Spawned 3 map items for room r1", output);
        Assert.Equal("Joining room 'r1'... | lobby hidden", frames[8]);
        // By the first move frame the hole stands at (5, 0, 5), and axis 1 then moves it 0.5 along
        // x.
        Assert.EndsWith("hole (5, 0, 5)", frames[9]);
        Assert.EndsWith("hole (5.5, 0, 5)", frames[10]);

        // Two rooms loading at once: each gets its own scene.
        output = Start.Connected("guest b create r1", "guest c create r2", "room r2", "guest d join r1", "join", "move 0 0");
        Assert.Contains("Scene of hole : 2", output);
    }

    [Fact]
    public void LeaveRemovesTheRoom()
    {
        // The second leave finds the button hidden. Guest b (client 1) can then create r1 again,
        // so leaving removed it.
        string output = Start.Connected("room r1", "create", "leave", "leave", "guest b create r1", "create");
        string[] frames = Start.Frames(output);

        Assert.Equal("Left Room! | lobby shown", frames[2]);
        Assert.Contains("The leave button is hidden", output);
        Assert.Contains("Room r1 created by 1", output);
        Assert.StartsWith("Room already exists!", frames[5]);
    }

    [Fact]
    public void APlayerLeavingARunningGameMakesTheOtherWaitUntilSomeoneJoins()
    {
        // After guest b quits, the lobby's hole stays at (5, 0, 5). Guest c's join reuses scene 1,
        // spawns the items again, puts the hole at the origin and restarts play.
        string output = Start.Connected("guest b create r1", "room r1", "join", "move 0 0", "guest b quit", "move 1 0", "guest c join r1", "move 1 0");
        string[] frames = Start.Frames(output);

        Assert.Contains("Despawned HoleControllerOn for player 1 in room r1", output);
        Assert.EndsWith("hole (5, 0, 5)", frames[5]);
        Assert.Contains("Loading player 2 into existing OnlineMode scene (handle: 1) for room r1", output);
        Assert.Equal(2, output.Split("Spawned 3 map items for room r1").Length - 1);
        Assert.EndsWith("hole (0, 0, 0)", frames[6]);
        Assert.EndsWith("hole (0.5, 0, 0)", frames[7]);

        // The other leaves while the scene is still loading: it loads for the one left, who waits.
        output = Start.Connected("guest b create r1", "room r1", "join", "guest b leave", "guest c join r1", "move 1 0");
        Assert.DoesNotContain("Spawned 6", output);
        Assert.EndsWith("hole (0.5, 0, 0)", Start.Frames(output)[5]);
    }

    [Fact]
    public void TheLastPlayerLeavingRemovesTheRoomAndUnloadsItsScene()
    {
        // Once guest b and the lobby are gone, r1's scene is unloaded and the room removed, so
        // guest c (client 2) creates it anew.
        string output = Start.Connected("guest b create r1", "room r1", "join", "guest b quit", "quit", "guest c create r1");
        string[] frames = Start.Frames(output);

        Assert.Contains("Unloaded scene for room r1 (handle: 1)", output);
        Assert.Contains("Room r1 is empty and removed.", output);
        Assert.Equal("Disconnected from Server! | lobby hidden", frames[4]);
        Assert.Contains("Room r1 created by 2", output);
        Assert.DoesNotContain("Error", output);
    }
}
