// Stand-in for Lethal Company's own classes. It is not the game: each class does the game's plain
// part, with only the members that the plugin, the example and the tests call. The methods that
// the plugin patches are not inlined, or the patches would never run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// A moon.
/// </summary>
public class SelectableLevel : ScriptableObject
{
    public int levelID;
}

/// <summary>
/// An item type: what it is worth and what it spawns.
/// </summary>
public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public GameObject spawnPrefab;
    public int minValue;
    public int maxValue;
    public float weight = 1f;
    public float verticalOffset;
    public bool twoHanded;
    public bool twoHandedAnimation;
}

/// <summary>
/// Every item type of the game.
/// </summary>
public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

/// <summary>
/// Generates and clears each moon's round.
/// </summary>
public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
    }
}

/// <summary>
/// The ship's landings and take-offs.
/// </summary>
public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public SelectableLevel currentLevel;
    public AllItemsList allItemsList;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
    }
}

/// <summary>
/// The local player's connection.
/// </summary>
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDisconnect()
    {
        NetworkManager.Singleton.Shutdown();
    }
}

/// <summary>
/// Shows tips; here they are printed.
/// </summary>
public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Console.WriteLine($"[Tip] {headerText}: {bodyText}");
    }
}

/// <summary>
/// The crew's shared credits.
/// </summary>
public class Terminal : NetworkBehaviour
{
    public int groupCredits;
    public int numberOfItemsInDropship;

    public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

/// <summary>
/// A physical item: its value, who holds it, and its fall to the floor.
/// </summary>
public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isHeld;
    public PlayerControllerB playerHeldBy;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime = 1f;
    public bool hasHitGround;
    public bool reachedFloorTarget;

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
    }

    protected virtual void Update()
    {
        if (isHeld || fallTime >= 1f)
        {
            return;
        }

        fallTime = Mathf.Min(1f, fallTime + (Time.deltaTime * 2f));
        transform.position = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f)
        {
            hasHitGround = true;
            reachedFloorTarget = true;
        }
    }
}

/// <summary>
/// A present that holds another item.
/// </summary>
public class GiftBoxItem : GrabbableObject
{
    public GameObject objectInPresent;
    public Item objectInPresentItem;
    public int objectInPresentValue;
    public bool loadedItemFromSave;

    /// <summary>
    /// The present falls from startFallingPos to the floor found below it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenGiftBoxClientRpc(NetworkObjectReference netObjectRef, Vector3 startFallingPos)
    {
        if (!netObjectRef.TryGet(out NetworkObject present))
        {
            return;
        }

        GrabbableObject item = present.GetComponent<GrabbableObject>();
        item.startFallingPosition = startFallingPos;
        item.targetFloorPosition = UnityEngine.Physics.Raycast(startFallingPos, Vector3.down, out RaycastHit hit, 80f, ~0, QueryTriggerInteraction.Ignore)
            ? hit.point + (Vector3.up * item.itemProperties.verticalOffset)
            : startFallingPos;
        item.fallTime = 0f;
        item.hasHitGround = false;
        item.reachedFloorTarget = false;
    }
}

/// <summary>
/// Something a player can press E at.
/// </summary>
public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip;
    public string disabledHoverTip;
    public Sprite hoverIcon;
    public Sprite disabledHoverIcon;
    public bool interactable;
    public bool oneHandedItemAllowed;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public bool interactCooldown;
    public float cooldownTime;
    public InteractEvent onInteract;
    public InteractEvent onInteractEarly;
    public InteractEvent onInteractEarlyOtherClients;
    public InteractEvent onStopInteract;
    public InteractEventFloat holdingInteractEvent;

    public void Interact(Transform playerTransform)
    {
        onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }
}

/// <summary>
/// An interaction's event with the player.
/// </summary>
[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

/// <summary>
/// A held interaction's event with its progress.
/// </summary>
[Serializable]
public class InteractEventFloat : UnityEvent<float>
{
}

namespace GameNetcodeStuff
{
    /// <summary>
    /// A player: what it holds, its input locks, its HUD and camera, whether it lives.
    /// </summary>
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public GrabbableObject currentlyHeldObjectServer;
        public int currentItemSlot;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public bool disableMoveInput;
        public bool disableLookInput;
        public bool inSpecialInteractAnimation;
        public Transform localVisor;
        public Image cursorIcon;
        public TextMeshProUGUI cursorTip;
        public Camera gameplayCamera;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;

        /// <summary>
        /// Destroys the item in that slot and empties the hands.
        /// </summary>
        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            GrabbableObject item = ItemSlots[itemSlot];
            ItemSlots[itemSlot] = null;
            if (item == currentlyHeldObjectServer)
            {
                currentlyHeldObjectServer = null;
            }
            if (item != null)
            {
                Destroy(item.gameObject);
            }
        }
    }
}
