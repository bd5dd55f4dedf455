/*
 * Server-side helpers for corrected ZDOs: Despawn drops any hold, takes ownership when needed and
 * destroys the ZDO, while MoveLocalInstance moves only the server's loaded GameObject.
 */
using UnityEngine;

namespace GetOffMyLawn;

internal static class ServerZdo
{
    public static void Despawn(ZDO zdo)
    {
        // Forgotten first so no hold outlives the destroyed ZDO.
        OwnershipHold.Forget(zdo.m_uid);
        if (!zdo.IsOwner())
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
        }

        ZDOMan.instance.DestroyZDO(zdo);
    }

    /// <summary>
    /// Moves the server's own instance of the ZDO to the target: clears the rigidbody's
    /// velocity, sets the body and transform positions, and syncs the transforms.
    /// </summary>
    public static void MoveLocalInstance(ZDO zdo, Vector3 target)
    {
        ZNetScene? scene = ZNetScene.instance;
        if (scene == null)
        {
            return;
        }

        GameObject? instance = scene.FindInstance(zdo.m_uid);
        if (instance == null)
        {
            return;
        }

        Rigidbody? body = instance.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.position = target;
        }

        instance.transform.position = target;
        // Pushes the new transform to the physics scene now instead of at the next simulation
        // step.
        Physics.SyncTransforms();
    }
}
