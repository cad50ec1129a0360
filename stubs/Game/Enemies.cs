/*
 * Stand-in for the game's enemy classes, which are the game's own and can't be had: only the
 * members the plugin reaches, directly or by reflection under the names it gives.
 */
using System.Runtime.CompilerServices;
using Unity.Netcode;

public class EnemyType
{
    public string enemyName;
}

public class EnemyBehaviourState
{
    public string name;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public int currentBehaviourStateIndex;
    public NetworkObject thisNetworkObject;
    public int enemyHP = 3;

    public void SwitchToBehaviourState(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    /// <summary>Normal damage. Never inlined, so a Harmony prefix on it always runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemyServerRpc(int force, int playerWhoHit)
    {
        enemyHP -= force;
    }
}

public class JesterAI : EnemyAI
{
    public float popUpTimer;
}
