// The start: plays the Unity host's part in a console. It builds what the scene and prefabs hold,
// runs Awake and Start, starts the server, then reads one command a line from standard input
// (the user's clicks and typing, and players on other machines) and runs one frame after each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

internal static class Program
{
    private static void Main()
    {
        var networkManager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // ServerPortConfig receives the manager through its private _networkManager field, as a
        // scene reference would give it.
        Serialize(networkManager.gameObject.AddComponent<ServerPortConfig>(), "_networkManager", networkManager);
        // ServerManager.Accept clones this prefab for each accepted connection, and the clone's
        // NetworkObject becomes that connection's FirstObject.
        networkManager.PlayerPrefab = Prefab<PlayerNetwork>("Player");
        GameObject gameController = Prefab<GameControllerOn>("GameController");
        // Three positions, so every room map gets three items: "Spawned 3 map items" in the tests.
        Serialize(gameController.GetComponent<GameControllerOn>(), "itemPrefab", Prefab<NetworkObject>("MapItem"),
            "itemPositions", new List<Vector3> { new Vector3(2, 0, -2), new Vector3(-3, 0, 1), new Vector3(1, 0, 4) });
        // RoomManager gets prefabs, not scene objects. Prefabs stay in GameObject.all, so they too
        // receive Awake, Start and Update.
        Serialize(new GameObject("RoomManager").AddComponent<RoomManager>(), "holeObject", Prefab<HoleControllerOn>("Hole"), "gameCTL", gameController);

        var canvas = new GameObject("CanvasLobby");
        var roomPanel = new GameObject("RoomPanel");
        var fields = new[] { "ip", "port", "room" }.ToDictionary(name => name, name => new GameObject(name).AddComponent<TMP_InputField>());
        var buttons = new[] { "play", "create", "join", "leave" }.ToDictionary(name => name, name => new GameObject(name).AddComponent<Button>());
        var notify = new GameObject("Notify").AddComponent<TextMeshProUGUI>();
        Serialize(new GameObject("Lobby").AddComponent<HomeOnMn>(), "playBtn", buttons["play"], "notify", notify, "roomPanel", roomPanel,
            "ipAddressInputField", fields["ip"], "portInputField", fields["port"], "roomInputField", fields["room"],
            "createRoomBtn", buttons["create"], "joinRoomBtn", buttons["join"], "leaveRoomBtn", buttons["leave"], "canvasLobbyObject", canvas);
        // The room panel and the leave button start hidden, so create, join and leave can't be
        // clicked until something activates them.
        roomPanel.SetActive(false);
        buttons["leave"].gameObject.SetActive(false);

        // Awake must reach NetworkManager before any NetworkBehaviour asks InstanceFinder for it.
        // Every object gets Awake before any gets Start.
        Broadcast("Awake");
        Broadcast("Start");
        // The server starts before the first line is read, since ClientManager.Tick refuses every
        // client while the server is not started.
        networkManager.ServerManager.StartConnection();
        // Read after the server starts, so guests aim at the port it listens on.
        ushort serverPort = networkManager.TransportManager.Transport.GetPort();
        // Players on other machines: one ClientManager per guest name. They share this process and
        // the server but are not the lobby's client.
        var guests = new Dictionary<string, ClientManager>();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ');
            // Everything after the first space: "room my room" gives "my room". A bare word gives
            // "", which is how an empty room name is entered.
            string rest = line.Length > words[0].Length ? line.Substring(words[0].Length + 1) : "";
            try
            {
                switch (words[0])
                {
                    case "ip":
                    case "port":
                    case "room":
                        fields[words[0]].text = rest;
                        break;
                    case "play":
                    case "create":
                    case "join":
                    case "leave":
                        Button button = buttons[words[0]];
                        bool onRoomPanel = words[0] == "create" || words[0] == "join";
                        // The stub's activeSelf ignores parents, so the canvas and, for create and
                        // join, the room panel are checked here. A hidden button gets a message
                        // instead of a click.
                        if (button.gameObject.activeSelf && canvas.activeSelf && (!onRoomPanel || roomPanel.activeSelf))
                            button.onClick.Invoke();
                        else
                            Console.WriteLine($"The {words[0]} button is hidden and can't be clicked.");
                        break;
                    case "move":
                        // Axes last one frame and are cleared after it, so "move 1 0" moves the
                        // hole once.
                        Input.axes["Horizontal"] = float.Parse(words[1]);
                        Input.axes["Vertical"] = float.Parse(words[2]);
                        break;
                    case "guest":
                        if (!guests.TryGetValue(words[1], out ClientManager guest))
                        {
                            guests[words[1]] = guest = new ClientManager(networkManager);
                            guest.StartConnection("127.0.0.1", serverPort);
                            // This frame lets ClientManager.Tick accept the guest and spawn its
                            // player, so FirstObject is set before an RPC is called on it.
                            Frame();
                        }
                        PlayerNetwork player = guest.Connection.FirstObject.GetComponent<PlayerNetwork>();
                        // These RPCs are held by the Rpc stub and run in the frame at the end of
                        // this line.
                        if (words[2] == "create") player.SetRoomIdServerRpc(words[3]);
                        if (words[2] == "join") player.JoinRoomServerRpc(words[3]);
                        if (words[2] == "leave") player.LeaveRoomServerRpc(false);
                        if (words[2] == "quit")
                        {
                            guest.StopConnection();
                            // Forgetting the name lets a later guest command with it connect anew.
                            guests.Remove(words[1]);
                        }
                        break;
                    case "quit":
                        // Only the lobby's own client disconnects; the server and the guests keep
                        // running.
                        networkManager.ClientManager.StopConnection();
                        break;
                    default:
                        Console.WriteLine($"Unknown command: {line}");
                        break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                Console.WriteLine($"Can't read: {line}");
            }
            // Every line gets one frame, even unknown or unreadable ones, so the printed lines
            // match the commands one to one.
            Frame();
            Input.axes.Clear();
            // IsOwner compares with the lobby's own ClientManager connection, so a guest's hole is
            // never picked. When there is none, the hole part is left out.
            HoleControllerOn hole = Object.FindObjectsOfType<HoleControllerOn>().FirstOrDefault(h => h.IsOwner);
            Console.WriteLine($"> {notify.text} | lobby {(canvas.activeSelf ? "shown" : "hidden")}" + (hole ? $" | hole {hole.transform.position}" : ""));
        }
        networkManager.ServerManager.StopConnection(true);
    }

    private static void Frame()
    {
        // A fixed 0.1 s frame, so a hole at speed 5 with axis 1 moves 0.5 per frame.
        Time.deltaTime = 0.1f;
        Broadcast("Update");
    }

    private static void Broadcast(string message)
    {
        // The array is taken before any Update runs. The check skips objects that an earlier
        // Update in the same pass has destroyed.
        foreach (Transform transform in Object.FindObjectsOfType<Transform>())
            if (transform) transform.gameObject.SendMessage(message);
    }

    private static GameObject Prefab<T>(string name) where T : Component, new()
    {
        var prefab = new GameObject(name);
        // NetworkObject is always added, and added first, since spawning and ownership read it.
        // The if keeps a NetworkObject prefab from getting two.
        prefab.AddComponent<NetworkObject>();
        if (typeof(T) != typeof(NetworkObject)) prefab.AddComponent<T>();
        return prefab;
    }

    // Sets [SerializeField] fields as Unity's serializer does: name, value, name, value...
    private static void Serialize(object component, params object[] namesAndValues)
    {
        // Arguments come in name/value pairs. A name that is not a private instance field makes
        // GetField return null, and SetValue then throws.
        for (int i = 0; i < namesAndValues.Length; i += 2)
            component.GetType().GetField((string)namesAndValues[i], BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, namesAndValues[i + 1]);
    }
}
