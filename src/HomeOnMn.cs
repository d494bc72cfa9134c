/*
 * Drives the client's lobby screen. The Play button points the FishNet transport at the typed
 * address and port and starts a client connection. The connection-state event then switches
 * between the connect controls and the room panel. The create, join and leave buttons take the
 * PlayerNetwork component from the local connection's first object and send the room request
 * through it as a server RPC. Results arrive through the public methods, which set the notice text
 * and toggle the room panel, the leave button and the lobby canvas. Button listeners are added in
 * Awake. The connection handler is added in Start and removed in OnDestroy.
 */
using System;
using TMPro;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class HomeOnMn : MonoBehaviour
{
    [SerializeField] private Button playBtn;
    [SerializeField] private TextMeshProUGUI notify;
    [SerializeField] private GameObject roomPanel;
    [SerializeField] private TMP_InputField ipAddressInputField;
    [SerializeField] private string ipAddress = "203.0.113.10";
    [SerializeField] private TMP_InputField portInputField;
    [SerializeField] private ushort port = 9999;
    [SerializeField] private Button createRoomBtn;
    [SerializeField] private Button leaveRoomBtn;
    [SerializeField] private Button joinRoomBtn;
    [SerializeField] private TMP_InputField roomInputField;
    [SerializeField] private GameObject gameScene;
    [SerializeField] private GameObject canvasLobbyObject;

    private void Awake()
    {
        playBtn.onClick.AddListener(OnPlayButtonClicked);
        createRoomBtn.onClick.AddListener(OnCreateRoomClicked);
        joinRoomBtn.onClick.AddListener(OnJoinRoomClicked);
        leaveRoomBtn.onClick.AddListener(LeaveRoomOnClick);
        // Clears the notice so no text shows before the first action.
        SetNotifyText("");
    }

    void Start()
    {
        // Paired with the removal in OnDestroy, so the ClientManager stops calling into this
        // component once it is destroyed.
        InstanceFinder.ClientManager.OnClientConnectionState += OnClientConnectionState;
    }

    private void OnDestroy()
    {
        // InstanceFinder may no longer find a ClientManager during teardown, so the handler is
        // only removed when one still exists.
        if (InstanceFinder.ClientManager != null)
        {
            InstanceFinder.ClientManager.OnClientConnectionState -= OnClientConnectionState;
        }
    }

    private void OnPlayButtonClicked()
    {
        string enteredIp = ipAddressInputField.text.Trim();
        string enteredPort = portInputField.text.Trim();

        // Both inputs are trimmed first, so an entry made only of spaces counts as empty here.
        if (string.IsNullOrEmpty(enteredIp) || string.IsNullOrEmpty(enteredPort))
        {
            SetNotifyText("Please enter a valid IP address and port!");
            return;
        }

        // Parsing as ushort rejects anything outside 0 to 65535, so "70000", "-1" or "abc" all
        // show "Invalid port!" and no connection is attempted.
        if (!ushort.TryParse(enteredPort, out ushort parsedPort))
        {
            SetNotifyText("Invalid port!");
            return;
        }

        // Address and port go onto the transport before StartConnection, because the connection
        // uses whatever the transport holds when it starts.
        Transport transport = InstanceFinder.NetworkManager.TransportManager.Transport;
        transport.SetClientAddress(enteredIp);

        transport.SetPort(parsedPort);

        InstanceFinder.ClientManager.StartConnection();
        // This only reports that a request was made; success or loss is reported later through
        // OnClientConnectionState.
        SetNotifyText("Connecting...");
    }

    private void OnClientConnectionState(ClientConnectionStateArgs args)
    {
        // Only Started and Stopped change the UI. Started hides the address, port and Play
        // controls and shows the room panel, and Stopped reverses that. Other states change
        // nothing.
        if (args.ConnectionState == LocalConnectionState.Started)
        {
            SetNotifyText("Connected to Server!");

            playBtn.gameObject.SetActive(false);
            ipAddressInputField.gameObject.SetActive(false);
            portInputField.gameObject.SetActive(false);
            roomPanel.gameObject.SetActive(true);
        }
        else if (args.ConnectionState == LocalConnectionState.Stopped)
        {
            SetNotifyText("Disconnected from Server!");

            playBtn.gameObject.SetActive(true);
            ipAddressInputField.gameObject.SetActive(true);
            portInputField.gameObject.SetActive(true);
            roomPanel.gameObject.SetActive(false);
        }
    }

    private void OnCreateRoomClicked()
    {
        string roomName = roomInputField.text.Trim();

        // ValidateRoomName writes its own notice, so the caller only has to return on false.
        if (!ValidateRoomName(roomName)) return;

        // The PlayerNetwork on the connection's first object carries the RPC. If that component is
        // missing, nothing is sent and the notice is left as it was.
        if (InstanceFinder.ClientManager.Connection.IsActive)
        {
            PlayerNetwork pnw = InstanceFinder.ClientManager.Connection.FirstObject.GetComponent<PlayerNetwork>();
            if (pnw != null)
            {
                // The notice only says the request went out; CreateRoomComplete or RoomExist sets
                // the text for the outcome.
                pnw.SetRoomIdServerRpc(roomName);
                SetNotifyText($"Creating room '{roomName}'...");
            }
        }
        else
        {
            SetNotifyText("Not connected to server!");
        }
    }

    private void OnJoinRoomClicked()
    {
        string roomName = roomInputField.text.Trim();

        if (!ValidateRoomName(roomName)) return;

        if (InstanceFinder.ClientManager.Connection.IsActive)
        {
            PlayerNetwork pnw = InstanceFinder.ClientManager.Connection.FirstObject.GetComponent<PlayerNetwork>();
            if (pnw != null)
            {
                // A failed join is reported later through RoomNotExist.
                pnw.JoinRoomServerRpc(roomName);
                SetNotifyText($"Joining room '{roomName}'...");
            }
        }
        else
        {
            SetNotifyText("Not connected to server!");
        }
    }

    private void LeaveRoomOnClick()
    {
        if (InstanceFinder.ClientManager.Connection.IsActive)
        {
            PlayerNetwork pnw = InstanceFinder.ClientManager.Connection.FirstObject.GetComponent<PlayerNetwork>();
            // The local roomId decides whether leaving is allowed; a null or empty id shows "No
            // room assigned!". When the connection is inactive, nothing happens and no notice is
            // shown.
            if (pnw != null && !string.IsNullOrEmpty(pnw.roomId))
            {
                // The room panel is shown again at once, without waiting for any reply from the
                // server.
                pnw.LeaveRoomServerRpc(false);
                SetNotifyText("Left Room!");
                roomPanel.SetActive(true);
                leaveRoomBtn.gameObject.SetActive(false);
            }
            else
            {
                SetNotifyText("No room assigned!");
            }
        }
    }

    private bool ValidateRoomName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            SetNotifyText("Room name cannot be empty!");
            return false;
        }
        // Length counts UTF-16 characters, so a 15-character name passes and a 16-character name
        // fails.
        if (name.Length > 15)
        {
            SetNotifyText("Room name must be 15 characters or fewer!");
            return false;
        }
        return true;
    }
    private void SetNotifyText(string text)
    {
        // If notify is not assigned, every message is dropped without an error.
        if (notify != null)
        {
            notify.text = text;
        }
    }

    /// <summary>
    /// Hides the room panel and shows the leave button, the opposite of what a successful leave
    /// does.
    /// </summary>
    public void CreateRoomComplete()
    {
        SetNotifyText("Room created successfully! Waiting for other players...");
        roomPanel.SetActive(false);
        leaveRoomBtn.gameObject.SetActive(true);
    }

    public void RoomExist()
    {
        SetNotifyText("Room already exists!");
    }

    public void RoomNotExist()
    {
        SetNotifyText("Room not exists!");
    }

    /// <summary>
    /// Only hides the lobby canvas; no scene is loaded here.
    /// </summary>
    public void LoadGameScene()
    {
        canvasLobbyObject.SetActive(false);
    }

    /// <summary>
    /// Returns the lobby to room selection: the canvas and room panel are shown and the leave
    /// button is hidden.
    /// </summary>
    public void LoadLobbyScene()
    {
        canvasLobbyObject.SetActive(true);
        leaveRoomBtn.gameObject.SetActive(false);
        roomPanel.SetActive(true);
    }
}
