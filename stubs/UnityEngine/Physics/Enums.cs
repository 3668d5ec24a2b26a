// Stand-in for Unity (UnityEngine): physics enums (query triggers, rigidbody settings, controller flags).
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>
    /// Unity also defines None (0) and Extrapolate; this stub defines only Interpolate.
    /// </summary>
    public enum RigidbodyInterpolation { Interpolate = 1 }

    public enum CollisionDetectionMode { ContinuousDynamic = 2 }

    [Flags]
    public enum RigidbodyConstraints
    {
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64
    }

    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }
}
