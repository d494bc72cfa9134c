/*
 * A player's hole, steered by the server through TargetRpcs for the connection passed in: they set
 * its room id, start or pause play and place it. While play is on, the owning client moves it on x
 * and z each frame by the input axes.
 */
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

public class HoleControllerOn : NetworkBehaviour
{
    public string roomId;
    [SerializeField] private float speed = 5f;
    private bool isPlaying;

    private void Update()
    {
        if (!IsOwner || !isPlaying) return;
        // With speed 5, axis 1 and a 0.1 s frame, the hole moves 5 × 1 × 0.1 = 0.5 per frame.
        transform.position += new Vector3(Input.GetAxis("Horizontal"), 0, Input.GetAxis("Vertical")) * speed * Time.deltaTime;
    }

    [TargetRpc]
    public void ClientUpdateRoomID(NetworkConnection conn, string id)
    {
        roomId = id;
    }

    [TargetRpc]
    public void ClientStartGame(NetworkConnection conn)
    {
        isPlaying = true;
    }

    [TargetRpc]
    public void ClientWaitGame(NetworkConnection conn)
    {
        isPlaying = false;
    }

    [TargetRpc]
    public void SetPositionLocal(NetworkConnection conn, Vector3 position)
    {
        transform.position = position;
    }

    [TargetRpc]
    public void SetPositionClient(NetworkConnection conn, Vector3 position)
    {
        transform.position = position;
    }
}
