/*
 * The per-connection player object, whose ServerRpcs let a client create, join or leave a room
 * through RoomManager. Replies go back only to the owner, as TargetRpcs that copy the room id to
 * the client or call a named method on the lobby's HomeOnMn.
 */
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

public class PlayerNetwork : NetworkBehaviour
{
    public string roomId;

    [ServerRpc]
    public void SetRoomIdServerRpc(string id)
    {
        if (RoomManager.Instance.CheckRoomExists(id))
        {
            TargetLobby(Owner, nameof(HomeOnMn.RoomExist));
            return;
        }
        RoomManager.Instance.CreateRoom(id, Owner);
        // The server copy's roomId is set too, because LeaveRoomServerRpc later reads it to find
        // the room to leave.
        TargetSetRoomId(Owner, roomId = id);
        TargetLobby(Owner, nameof(HomeOnMn.CreateRoomComplete));
    }

    [ServerRpc]
    public void JoinRoomServerRpc(string id)
    {
        if (RoomManager.Instance.JoinRoom(id, Owner))
        {
            TargetSetRoomId(Owner, roomId = id);
        }
        else
        {
            // A failed join gets the "not exists" notice whatever the reason RoomManager refused
            // it.
            TargetLobby(Owner, nameof(HomeOnMn.RoomNotExist));
        }
    }

    [ServerRpc]
    public void LeaveRoomServerRpc(bool backToLobby)
    {
        RoomManager.Instance.RemovePlayerFromRoom(roomId, Owner);
        TargetSetRoomId(Owner, roomId = "");
        if (backToLobby)
        {
            TargetSetActiveCanvas(Owner, true);
        }
    }

    [TargetRpc]
    public void TargetSetActiveCanvas(NetworkConnection conn, bool active)
    {
        TargetLobby(conn, active ? nameof(HomeOnMn.LoadLobbyScene) : nameof(HomeOnMn.LoadGameScene));
    }

    [TargetRpc]
    private void TargetSetRoomId(NetworkConnection conn, string id)
    {
        roomId = id;
    }

    [TargetRpc]
    private void TargetLobby(NetworkConnection conn, string method)
    {
        // The method runs by SendMessage on the first HomeOnMn found; nameof keeps the sent names
        // tied to that class.
        FindObjectOfType<HomeOnMn>().gameObject.SendMessage(method);
    }
}
