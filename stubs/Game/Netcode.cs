/*
 * Stand-in for Unity.Netcode, which is served by no registry: only the members the plugin uses.
 * There is no network here; the host says whether a behaviour runs on the server.
 */
namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool IsServer { get; set; }
    }

    public class NetworkObject : UnityEngine.MonoBehaviour
    {
        public bool IsSpawned { get; private set; } = true;

        /// <summary>Despawns the object; with destroy true its GameObject is destroyed too.</summary>
        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }
}
