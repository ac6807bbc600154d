// Stand-in for the game's grabbable items and the vanilla shotgun.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool grabbable = true;
    public bool isHeld;
    public bool isPocketed;
    public bool isInShipRoom;
    public bool isInElevator;
    public int scrapValue;
    public bool meshesVisible = true;

    public virtual void Start()
    {
    }

    /// <summary>A held item goes where its holder goes.</summary>
    public virtual void Update()
    {
        if (playerHeldBy != null) transform.position = playerHeldBy.transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void GrabItem()
    {
    }

    public virtual void EquipItem()
    {
        isPocketed = false;
    }

    public virtual void PocketItem()
    {
        isPocketed = true;
    }

    public virtual void DiscardItem()
    {
        playerHeldBy = null;
        isHeld = false;
        isPocketed = false;
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    public virtual void ItemInteractLeftRight(bool right)
    {
    }

    public void EnableItemMeshes(bool enable)
    {
        meshesVisible = enable;
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
    }
}

public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded = 2;
    public bool safetyOn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start() => base.Start();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update() => base.Update();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EquipItem() => base.EquipItem();

    /// <summary>A press with the safety off fires one loaded shell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (buttonDown && !safetyOn && shellsLoaded > 0) shellsLoaded--;
    }

    /// <summary>Left toggles the safety, right reloads.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemInteractLeftRight(bool right)
    {
        // In the game, a reload needs a shell item in the inventory, uses it up and loads one
        // shell after an animation. This stub sets two shells at once, with no shell item.
        if (right) shellsLoaded = 2;
        else safetyOn = !safetyOn;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DiscardItem() => base.DiscardItem();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void PocketItem() => base.PocketItem();
}
