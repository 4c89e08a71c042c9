/*
 * Defines a flags enum whose three bits, 1, 2 and 4, combine into one signal value.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor
{
    [Flags]
    internal enum RaptorTeleporterBeamSignals
    {
        None = 0,
        Coroutine = 1,
        Cooldown = 2,
        Button = 4
    }
}
