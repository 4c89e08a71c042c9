/*
 * Declares a byte enum of monster choices and a byte flags enum whose six separate bits, 1 through
 * 32, can be combined.
 */
using System;
using UnityEngine.AI;

namespace LethalRaptor
{
    internal enum ContainedMonsterChoice : byte { None, Living, Masked, Cadaver }

    [Flags]
    internal enum RaptorContainedItemFlags : byte
    {
        None = 0,
        FlashlightOn = 1,
        Apparatus = 1 << 1,
        FancyLampOn = 1 << 2,
        BoomboxPlaying = 1 << 3,
        ProFlashlight = 1 << 4,
        WalkieOn = 1 << 5
    }
}
