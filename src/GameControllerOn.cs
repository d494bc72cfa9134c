/*
 * Builds a room's map on the server. Each call first despawns and forgets the items the room
 * already lists. It then instantiates itemPrefab at every configured position, spawns it into the
 * room's scene and adds it to room.Items, so the next reset can remove it.
 */
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameControllerOn : NetworkBehaviour
{
    public string roomId;
    [SerializeField] private GameObject itemPrefab;
    [SerializeField] private List<Vector3> itemPositions = new List<Vector3>();
    private Room room;

    public void InitializeGameForRoom(string id, Scene scene, Room room)
    {
        this.room = room;
        ResetMap();
        foreach (Vector3 position in itemPositions)
        {
            GameObject item = Instantiate(itemPrefab, position, Quaternion.identity);
            Spawn(item, null, scene);
            room.Items.Add(item);
        }
        Debug.Log($"Spawned {room.Items.Count} map items for room {id}");
    }

    /// <summary>
    /// The room field must already be set by InitializeGameForRoom.
    /// </summary>
    public void ResetMap()
    {
        foreach (GameObject item in room.Items)
        {
            item.GetComponent<NetworkObject>().Despawn();
        }
        room.Items.Clear();
    }
}
