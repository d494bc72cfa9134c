/*
 * Keeps server-side rooms of up to two players. A room starts with its creator as the only player.
 * A join into a room with no scene yet parks the room in pendingRooms and loads "OnlineMode" for
 * its players. When FishNet's load-end event reports a scene whose load data matches,
 * SpawnObjectForGame records the scene, spawns a hole per player and a game controller, and starts
 * play once both players are present. A join into a room that already has a scene spawns the
 * newcomer's hole and loads them into that scene instance. Leaving or disconnecting despawns the
 * player's hole and resets the map, and empty rooms are deleted.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Plain data for one room, shared by reference between the rooms list and pendingRooms.
/// </summary>
public class Room
{
    public string RoomId;
    public GameControllerOn GameController;
    public List<NetworkConnection> Players = new List<NetworkConnection>();
    /// <summary>
    /// A room holding two or more players counts as full.
    /// </summary>
    public bool IsFull => Players.Count >= 2;
    /// <summary>
    /// Maps each connection to the hole object it owns; entries are added at spawn time and removed
    /// when that player leaves.
    /// </summary>
    public Dictionary<NetworkConnection, HoleControllerOn> holeObjects = new Dictionary<NetworkConnection, HoleControllerOn>();
    public List<GameObject> Items = new List<GameObject>();
    /// <summary>
    /// Stored so the load-end handler can tie a finished load back to this room by comparing it
    /// with the event's queue data.
    /// </summary>
    public SceneLoadData SceneLoadData;

    public Room(string id, GameControllerOn ctl = null)
    {
        RoomId = id;
        GameController = ctl;
    }

    public void SetGameManager(GameControllerOn ctl)
    {
        GameController = ctl;
    }
}

public class RoomManager : NetworkBehaviour
{
    /// <summary>
    /// Assigned in Awake, so a later instance overwrites an earlier one.
    /// </summary>
    public static RoomManager Instance;

    [SerializeField] private GameObject holeObject;
    [SerializeField] private GameObject gameCTL;

    /// <summary>
    /// rooms holds every live room, pendingRooms holds rooms whose scene is still loading, and
    /// roomScenes maps a room id to its loaded scene instance.
    /// </summary>
    private List<Room> rooms = new List<Room>();
    private Dictionary<string, Room> pendingRooms = new Dictionary<string, Room>();
    private Dictionary<string, Scene> roomScenes = new Dictionary<string, Scene>();
    /// <summary>
    /// Start positions by join order: index 0 for the first player and index 1 for the second.
    /// </summary>
    public static List<Vector3> beginHolePos = new List<Vector3>()
    { 
        new Vector3(0, 0, 0),
        new Vector3(5, 0, 5),
    };
    private void Awake()
    {
        Instance = this;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        base.ServerManager.OnRemoteConnectionState += ServerManager_OnRemoteConnectionState;
        // Both handlers are attached only while the server runs and are detached again in
        // OnStopServer.
        base.NetworkManager.SceneManager.OnLoadEnd += SceneManager_OnSceneLoaded;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        base.ServerManager.OnRemoteConnectionState -= ServerManager_OnRemoteConnectionState;
        base.NetworkManager.SceneManager.OnLoadEnd -= SceneManager_OnSceneLoaded;
    }

    private void SceneManager_OnSceneLoaded(SceneLoadEndEventArgs args)
    {
        foreach (Scene scene in args.LoadedScenes)
        {
            // Stacking lets several rooms load "OnlineMode" at once, so the name alone can't
            // identify the room; the load data is matched as well.
            if (scene.name == "OnlineMode")
            {
                // Matched ids are collected and removed after the loop, because removing entries
                // from a Dictionary while enumerating it throws.
                var processedRooms = new List<string>();
                foreach (var kvp in pendingRooms)
                {
                    var roomId = kvp.Key;
                    var room = kvp.Value;
                    // The ContainsKey check keeps a room that already has a scene from being given
                    // a second one.
                    if (!roomScenes.ContainsKey(roomId) && room.SceneLoadData == args.QueueData.SceneLoadData)
                    {
                        roomScenes[roomId] = scene;
                        SpawnObjectForGame(room, scene, roomId);
                        processedRooms.Add(roomId);
                    }
                }
                foreach (var roomId in processedRooms)
                {
                    pendingRooms.Remove(roomId);
                }
            }
        }
    }
    [Server]
    private void ServerManager_OnRemoteConnectionState(NetworkConnection conn, RemoteConnectionStateArgs args)
    {
        // Only a fully stopped remote connection is handled; every other state returns at once.
        if (args.ConnectionState != RemoteConnectionState.Stopped)
            return;

        // Any exception during cleanup is logged with its stack trace and does not leave the event
        // handler.
        try
        {
            Debug.Log($"Client {conn.ClientId} disconnected from server at {System.DateTime.Now}");

            List<Room> roomsToRemove = new List<Room>();

            // Empty rooms are removed after the loop through roomsToRemove, so rooms is not
            // changed while it is being iterated.
            foreach (var room in rooms.ToList())
            {
                if (room.Players.Contains(conn))
                {
                    if (room.holeObjects.TryGetValue(conn, out HoleControllerOn holePlayer) && holePlayer != null)
                    {
                        holePlayer.NetworkObject.Despawn();
                        room.holeObjects.Remove(conn);
                        Debug.Log($"Despawned HoleControllerOn for player {conn.ClientId} in room {room.RoomId}");
                    }

                    room.Players.Remove(conn);
                    Debug.Log($"Removed player {conn.ClientId} from room {room.RoomId}");

                    // When the last player is gone, the room is queued for removal and its scene
                    // is unloaded directly through Unity's SceneManager.
                    if (room.Players.Count == 0)
                    {
                        roomsToRemove.Add(room);

                        if(roomScenes.ContainsKey(room.RoomId))
                        {
                            UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(roomScenes[room.RoomId]);
                            Debug.Log($"Unloaded scene for room {room.RoomId} (handle: {roomScenes[room.RoomId].handle})");
                            roomScenes.Remove(room.RoomId);
                        }
                    }
                    else if (room.Players.Count > 0)
                    {
                        // The one remaining player is now Players[0]. The map resets and that
                        // player's hole is told to wait; GetValueOrDefault with ?. turns a missing
                        // hole into a no-op.
                        if (room.GameController != null)
                        {
                            room.GameController.ResetMap();
                        }
                        room.holeObjects.GetValueOrDefault(room.Players[0])?.ClientWaitGame(room.Players[0]);
                    }
                }
            }

            foreach (var room in roomsToRemove)
            {
                rooms.Remove(room);
                Debug.Log($"Room {room.RoomId} is empty and removed.");
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError($"Error in ServerManager_OnRemoteConnectionState for client {conn.ClientId}: {e.Message}\n{e.StackTrace}");
        }
    }


    [Server]
    public bool CheckRoomExists(string roomId)
    {
        // Ids are compared with exact, case-sensitive string equality.
        return rooms.FirstOrDefault(item => item.RoomId == roomId) != null;
    }

    [Server]
    public Room GetRoomById(string roomId)
    {
        return rooms.FirstOrDefault(item => item.RoomId == roomId);
    }

    [Server]
    public void CreateRoom(string roomId, NetworkConnection owner)
    {
        if (!CheckRoomExists(roomId))
        {
            Room newRoom = new Room(roomId);
            newRoom.Players.Add(owner);
            rooms.Add(newRoom);
            Debug.Log($"Room {newRoom.RoomId} created by {owner.ClientId}");
        }
    }

    [Server]
    public bool JoinRoom(string roomId, NetworkConnection player)
    {
        if (!CheckRoomExists(roomId))
            return false;

        Room room = GetRoomById(roomId);

        if (room.IsFull)
            return false;

        // The player is added before the branch, so Players.Count below already includes the
        // newcomer.
        room.Players.Add(player);
        Debug.Log($"Player {player.ClientId} joined room {roomId}");

        if (roomScenes.ContainsKey(roomId))
        {
            var existingScene = roomScenes[roomId];
            // Looking the scene up by handle targets this room's existing instance instead of
            // loading a new copy of "OnlineMode".
            SceneLoadData sceneLoadData = new SceneLoadData(new SceneLookupData(existingScene.handle))
            {
                ReplaceScenes = ReplaceOption.OnlineScene,
                Options = new LoadOptions { LocalPhysics = LocalPhysicsMode.Physics2D, AllowStacking = true, AutomaticallyUnload = true }
            };
            Debug.Log($"Loading player {player.ClientId} into existing OnlineMode scene (handle: {roomScenes[roomId].handle}) for room {roomId}");
            // Position comes from the player count: with 2 players it is 5 × (1,0,1) = (5,0,5),
            // matching beginHolePos[1]; with 1 player it is (0,0,0).
            Vector3 posBegin = 5 * new Vector3(room.Players.Count - 1, 0, room.Players.Count - 1);
            GameObject newObject = Instantiate(holeObject, posBegin, Quaternion.identity);
            // The hole is spawned with the newcomer as owner, directly into the room's scene.
            base.Spawn(newObject, player, roomScenes[roomId]);
            PlayerNetwork playerNetwork = player.FirstObject.GetComponent<PlayerNetwork>();
            HoleControllerOn holePlayer = newObject.GetComponent<HoleControllerOn>();
            if (holePlayer)
            {
                holePlayer.roomId = roomId;
                holePlayer.ClientUpdateRoomID(player, roomId);
                room.holeObjects.Add(player, holePlayer);
            }
            base.SceneManager.LoadConnectionScenes(player, sceneLoadData);
            if (playerNetwork != null)
            {
                playerNetwork.TargetSetActiveCanvas(player, false);
            }
            // A join that fills the room initializes the controller and starts every hole. Each
            // player is then positioned at beginHolePos by list order, through SetPositionLocal
            // for the newcomer's hole and SetPositionClient for the other player's hole.
            if (room.Players.Count == 2)
            {
                if (room.GameController)
                {
                    room.GameController.InitializeGameForRoom(roomId, roomScenes[roomId], room);
                }

                int i = 0;
                foreach (var p in room.Players)
                {
                    room.holeObjects[p].ClientStartGame(p);
                    if (room.holeObjects[p] == holePlayer)
                    {
                        room.holeObjects[p].SetPositionLocal(p, beginHolePos[i]);
                    }
                    else
                    {
                        room.holeObjects[p].SetPositionClient(p, beginHolePos[i]);
                    }
                    i++;
                }
            }
        }
        else
        {
            Debug.Log($"Roomscene not found, loading new scene for room {roomId}");
            // With no scene yet, the room becomes pending, and spawning waits for the load-end
            // event.
            LoadOnlineModeSceneForRoom(roomId);
        }

        return true;
    }

    [Server]
    private void SpawnObjectForGame(Room currentRoom, Scene loadedScene, string roomId)
    {
        int i = 0;
        if (currentRoom.holeObjects == null || currentRoom.holeObjects.Count == 0)
        {
            foreach (NetworkConnection p in currentRoom.Players)
            {
                // A player without a first object gets no hole. Because i only advances for
                // spawned holes, the next player takes the skipped start position.
                if (p.FirstObject != null)
                {
                    GameObject newObject = Instantiate(holeObject, beginHolePos[i], Quaternion.identity);
                    base.Spawn(newObject, p, loadedScene);
                    Debug.Log("Spawn Hold for player : " + p);
                    HoleControllerOn holePlayer = newObject.GetComponent<HoleControllerOn>();
                    if (holePlayer != null)
                    {
                        holePlayer.roomId = roomId;
                        holePlayer.ClientUpdateRoomID(p, roomId);
                        currentRoom.holeObjects.Add(p, holePlayer); // Lưu HoleControllerOn vào danh sách
                    }
                    PlayerNetwork playerNetwork = p.FirstObject.GetComponent<PlayerNetwork>();
                    if (playerNetwork != null)
                    {
                        playerNetwork.TargetSetActiveCanvas(p, false);
                    }
                    i++;
                    Debug.Log("Scene of hole : " + newObject.scene.handle.ToString());

                }

            }
        }

        // A room that already has a controller keeps it. Otherwise one is spawned into the room
        // scene with no owning connection and initialized once.
        if (currentRoom.GameController == null)
        {
            GameObject ctl = Instantiate(gameCTL, Vector3.zero, Quaternion.identity);
            base.Spawn(ctl, null, loadedScene);
            currentRoom.GameController = ctl.GetComponent<GameControllerOn>();
            currentRoom.GameController.roomId = roomId;
            currentRoom.GameController.InitializeGameForRoom(roomId, loadedScene, currentRoom);
        }
        // Play starts here only when both players are present once the scene is ready.
        if (currentRoom.Players.Count == 2)
        {
            foreach (var p in currentRoom.Players)
            {
                currentRoom.holeObjects[p].ClientStartGame(p);
            }
        }
    }

    [Server]
    public void RemovePlayerFromRoom(string roomId, NetworkConnection player)
    {
        if (!CheckRoomExists(roomId))
            return;

        Room currentRoom = GetRoomById(roomId);

        // If the room is still waiting for its scene and this is its last player, the pending
        // entry is dropped, so a later load-end event spawns nothing for it.
        if (pendingRooms.Keys.Contains(roomId) && currentRoom.Players.Count == 1)
        {
            pendingRooms.Remove(roomId);
        }

        if (currentRoom.holeObjects.TryGetValue(player, out HoleControllerOn holePlayer) && holePlayer != null)
        {
            holePlayer.NetworkObject.Despawn();
            currentRoom.holeObjects.Remove(player);
            Debug.Log($"Despawned HoleControllerOn for player {player.ClientId} in room {roomId}");
        }

        currentRoom.Players.Remove(player);
        // The map is reset on every departure, even when the room is about to be removed.
        currentRoom.GameController?.ResetMap();
        Debug.Log($"Player {player.ClientId} left room {roomId}");

        // An empty room has any remaining holes and its controller despawned. The room is then
        // removed from rooms and its id from roomScenes; no unload call is made here.
        if (currentRoom.Players.Count == 0)
        {
            if (currentRoom.holeObjects.Keys.Count > 0)
            {
                foreach (var p in currentRoom.holeObjects.Values)
                {
                    if (p != null)
                    {
                        p.NetworkObject.Despawn();
                        Debug.Log("Despawned HoleControllerOn for player in room " + roomId);
                    }
                }
            }
            currentRoom.holeObjects.Clear();
            if (currentRoom.Players.Count > 0)
            {
                currentRoom.Players.Clear();
            }

            currentRoom.GameController?.NetworkObject.Despawn();
            currentRoom.GameController = null;
            rooms.Remove(currentRoom);

            if (roomScenes.ContainsKey(roomId))
            {
                roomScenes.Remove(roomId);
            }
            Debug.Log($"Room {roomId} removed (empty)");
        }
        else if (currentRoom.Players.Count > 0)
        {
            // The one player left is sent back to the waiting state, the same as in the disconnect
            // path.
            currentRoom.holeObjects.GetValueOrDefault(currentRoom.Players[0])?.ClientWaitGame(currentRoom.Players[0]);
        }
    }

    [Server]
    private void LoadOnlineModeSceneForRoom(string roomId)
    {
        if (!CheckRoomExists(roomId))
            return;

        Room room = GetRoomById(roomId);

        pendingRooms[roomId] = room;

        SceneLoadData sld = new SceneLoadData("OnlineMode")
        {
            ReplaceScenes = ReplaceOption.OnlineScene,
            Options = new LoadOptions { LocalPhysics = LocalPhysicsMode.Physics2D, AllowStacking = true, AutomaticallyUnload = true }
        };
        // This same load data object is also passed to the load call, and the handler matches
        // rooms on it.
        room.SceneLoadData = sld;

        // Loads the scene for every current player in one request.
        base.SceneManager.LoadConnectionScenes(room.Players.ToArray(), sld);

        foreach (NetworkConnection player in room.Players)
        {
            // Each player's lobby canvas is hidden through a target RPC on their PlayerNetwork.
            player.FirstObject.GetComponent<PlayerNetwork>().TargetSetActiveCanvas(player, false);
        }
    }

    [Server]
    public Scene GetRoomScene(string roomId)
    {
        if (roomScenes.TryGetValue(roomId, out Scene scene))
        {
            return scene;
        }
        Debug.LogError($"No scene found for room {roomId}");
        return default;
    }
}
