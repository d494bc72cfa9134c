/*
 * In batch mode, sets the transport port from a "-port=N" command-line argument, or from 7777 when
 * there is none; outside batch mode the transport is left unchanged.
 */
using System;
using FishNet.Managing;
using UnityEngine;

public class ServerPortConfig : MonoBehaviour
{
    [SerializeField] private NetworkManager _networkManager;

    private void Start()
    {
        if (Application.isBatchMode)
        {
            string[] args = Environment.GetCommandLineArgs();
            int port = 7777;
            foreach (string arg in args)
            {
                // Every argument is checked, so the last parsable "-port=" wins; "-port=abc" is
                // skipped.
                if (arg.StartsWith("-port=") && int.TryParse(arg.Substring("-port=".Length), out int parsedPort))
                {
                    port = parsedPort;
                }
            }
            // The cast keeps only the low 16 bits, so 70000 becomes 4464.
            _networkManager.TransportManager.Transport.SetPort((ushort)port);
            Debug.Log($"Server started with port: {port}");
        }
    }
}
