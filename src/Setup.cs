/*
 * A MonoBehaviour whose Start and Update do nothing.
 */
using Lofelt.NiceVibrations;
using UnityEngine;

public class Setup : MonoBehaviour
{
    void Start()
    {
    }

    void Update()
    {
        
    }
}
