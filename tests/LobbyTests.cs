/*
 * Runs the console program on command lines and checks the port the dedicated server takes from
 * its arguments, and the lobby's answer to each play.
 */
using Xunit;

public class LobbyTests
{
    [Theory]
    [InlineData("-batchmode -port=8888", "8888")]
    [InlineData("-batchmode -port=abc", "7777")]
    [InlineData("-batchmode", "7777")]
    public void DedicatedServerListensOnThePortFromTheCommandLine(string arguments, string port)
    {
        // The third command, play, connects only if the server listens on the expected port. Both
        // -port=abc and no -port leave the Transport's 7777.
        string output = Start.Run(arguments, "ip 127.0.0.1", "port " + port, "play");

        Assert.Contains($"Server started with port: {port}", output);
        Assert.Equal("Connected to Server! | lobby shown", Start.Frames(output, 2)[0]);
    }

    [Fact]
    public void PlayConnectsToTheServerAndRefusesBadAddresses()
    {
        // Each refused play carries one fault. There is no address yet, then a non-numeric port,
        // then 9000 while the server listens on 8888, then a host that is neither localhost nor
        // loopback, which ClientManager.Tick answers with Stopped.
        string output = Start.Run("-batchmode -port=8888",
            "play", "ip 127.0.0.1", "port abc", "play", "port 9000", "play", "ip server.invalid", "port 8888", "play",
            "ip 127.0.0.1", "play", "play", "create", "quit", "play");
        string[] frames = Start.Frames(output, 0);

        Assert.Equal("Please enter a valid IP address and port! | lobby shown", frames[0]);
        Assert.StartsWith("Invalid port!", frames[3]);
        Assert.StartsWith("Disconnected from Server!", frames[5]);
        Assert.StartsWith("Disconnected from Server!", frames[8]);
        Assert.StartsWith("Connected to Server!", frames[10]);
        Assert.Contains("The play button is hidden", output);
        Assert.StartsWith("Room name cannot be empty!", frames[12]);
        Assert.StartsWith("Disconnected from Server!", frames[13]);
        Assert.StartsWith("Connected to Server!", frames[14]);
    }
}
