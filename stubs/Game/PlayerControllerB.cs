// Stand-in for the game's player controller: movement, looking, inventory, damage and death.
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public CauseOfDeath causeOfDeath;
        public int health = 100;
        public float sprintMeter = 1f;
        public float carryWeight = 1f;
        public Vector2 moveInputVector;
        public float movementSpeed = 4.6f;
        public float grabDistance = 3f;
        public Camera gameplayCamera;
        public Transform localArmsTransform;
        public Collider playerCollider;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;

        private float cameraUp;

        /// <summary>The local player walks by its move input.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (isPlayerDead || StartOfRound.Instance == null || StartOfRound.Instance.localPlayerController != this) return;
            Vector3 move = new Vector3(moveInputVector.x, 0f, moveInputVector.y) * (movementSpeed * Time.deltaTime);
            transform.position += transform.rotation * move;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject()
        {
            StartOfRound.Instance.localPlayerController = this;
            isPlayerControlled = true;
        }

        /// <summary>Turns the body by x and pitches the camera by y degrees.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateNormalLookingInput(Vector2 inputVector)
        {
            transform.localRotation = transform.localRotation * Quaternion.Euler(0f, inputVector.x, 0f);
            cameraUp = Mathf.Clamp(cameraUp - inputVector.y, -90f, 90f);
            gameplayCamera.transform.localEulerAngles = new Vector3(cameraUp, 0f, 0f);
        }

        /// <summary>Takes the nearest free item within reach into the current slot, if it is empty.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            if (isPlayerDead || ItemSlots[currentItemSlot] != null) return;
            // The game picks the object with a raycast from the camera along the view, within
            // grabDistance. This stub instead takes the nearest free object in any direction.
            var item = FindObjectsOfType<GrabbableObject>()
                .Where(g => g.grabbable && g.playerHeldBy == null && Vector3.Distance(g.transform.position, transform.position) <= grabDistance)
                .OrderBy(g => Vector3.Distance(g.transform.position, transform.position)).FirstOrDefault();
            if (item == null) return;
            ItemSlots[currentItemSlot] = item;
            currentlyHeldObjectServer = item;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.GrabItem();
            item.EquipItem();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            item.transform.position = transform.position;
            item.DiscardItem();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScrollMouse_performed(InputAction.CallbackContext context)
        {
            if (isPlayerDead) return;
            // The game reads the scroll direction from the callback context and can move either
            // way. This stub ignores the context and always moves to the next slot, wrapping from
            // 3 back to 0.
            SwitchToItemSlot((currentItemSlot + 1) % ItemSlots.Length);
        }

        /// <summary>Pockets the item held so far and equips the one in the slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            var previous = currentlyHeldObjectServer;
            currentItemSlot = slot;
            currentlyHeldObjectServer = ItemSlots[slot];
            if (previous != null && previous != currentlyHeldObjectServer) previous.PocketItem();
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != previous) currentlyHeldObjectServer.EquipItem();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, bool fallDamage = false)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health == 0) KillPlayer(Vector3.zero, true, causeOfDeath, 0, default, false);
        }

        /// <summary>Marks the player dead and drops every item it carries.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool keepItems = false)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            currentlyHeldObjectServer = null;
            for (int i = 0; i < ItemSlots.Length && !keepItems; i++)
            {
                var item = ItemSlots[i];
                if (item == null) continue;
                ItemSlots[i] = null;
                item.transform.position = transform.position;
                item.DiscardItem();
            }
        }
    }
}
