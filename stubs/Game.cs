// Stand-in for the game's own classes (global namespace): the player, the run, the loading screen,
// the grabbable objects and SemiFunc. Not the game: plain holders of the state the plug-in reads.
// The methods the plug-in patches are real, single, non-inlined methods, so every postfix runs.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class PlayerHealth : MonoBehaviour
{
    /// <summary>The player dies; what follows is the patches' part.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Death() { }
}

public class RunManager : MonoBehaviour
{
    /// <summary>The run moves on to the next level; what follows is the patches' part.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel() { }
}

/// <summary>The main menu; its Start runs on the first frame after it is added.</summary>
public class MainMenuOpen : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

/// <summary>The loading screen: levelAnimationCompleted is false from StartLoading until LevelAnimationComplete.</summary>
public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;

#pragma warning disable CS0414 // read by the plug-in through reflection
    private bool levelAnimationCompleted;
#pragma warning restore CS0414

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartLoading() => levelAnimationCompleted = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelAnimationComplete() => levelAnimationCompleted = true;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool isGun;
    public bool isMelee;
    public bool isEnemy;
    public float itemWidthX;
    public float itemHeightY;
    public float itemLengthZ;
    public Rigidbody rb;
}

public class ItemAttributes : MonoBehaviour
{
    /// <summary>Numbered as QuickPocket's ItemTypeIds (0 drone, 1 orb, 6 grenade, 7 melee, 9 gun, ...).</summary>
    public int itemType;
}

/// <summary>The map marker of a valuable; its sprite is the SpriteRenderer on the same object.</summary>
public class MapValuable : MonoBehaviour
{
    public ValuableObject target;

    private SpriteRenderer spriteRenderer;

    private void Awake() => spriteRenderer = GetComponent<SpriteRenderer>();
}

public class ValuableObject : MonoBehaviour { }

public class EnemyParent : MonoBehaviour { }

public static class SemiFunc
{
    /// <summary>What the local player holds (null: empty hands), set by the caller.</summary>
    public static PhysGrabObject HeldObject { get; set; }

    /// <summary>A level is being played (not the lobby, shop or menu), set by the caller.</summary>
    public static bool InLevel { get; set; }

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static bool PhysGrabberLocalIsGrabbing() => HeldObject != null;

    public static PhysGrabObject PhysGrabberLocalGetGrabbedPhysGrabObject() => HeldObject;

    /// <summary>Offline the only avatar; online the one whose PhotonView is mine.</summary>
    public static PlayerAvatar PlayerAvatarLocal()
    {
        foreach (PlayerAvatar avatar in Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
        {
            if (!IsMultiplayer()) return avatar;
            PhotonView view = avatar.GetComponent<PhotonView>();
            if (view != null && view.IsMine) return avatar;
        }
        return null;
    }

    public static bool RunIsLevel() => InLevel;
}
