using UnityEngine;

namespace BriteTia
{
    /// <summary>
    /// Helautomatisk eld: håller spelaren avtryckaren nere skjuts ett nytt skott så fort pistolen är redo igen.
    /// </summary>
    internal class AutoFire : MonoBehaviour
    {
        private const float HoldDelay = 0.15f;   // så länge knappen hålls innan automatiken tar över
        private const float WaitTimeout = 0.3f;  // längsta väntan på att skottet kommer igång
        private ItemGun gun;
        private ItemToggle toggle;
        private PhysGrabObject grab;
        private float holdTime;
        private bool waiting;
        private float waitStart;

        private void Awake()
        {
            gun = GetComponent<ItemGun>();
            toggle = GetComponent<ItemToggle>();
            grab = GetComponent<PhysGrabObject>();
        }

        private void Update()
        {
            if (gun == null || toggle == null || grab == null) return;
            // Any of these resets the hold and the wait, so each new press starts the 0.15 s delay
            // again.
            if (!grab.heldByLocalPlayer || toggle.disabled || PlayerController.instance == null
                || PlayerController.instance.InputDisableTimer > 0f || !SemiFunc.InputHold(InputKey.Interact))
            {
                holdTime = 0f;
                waiting = false;
                return;
            }
            holdTime += Time.deltaTime;
            // Taps shorter than HoldDelay are left to the normal press.
            if (holdTime < HoldDelay) return;
            if (waiting)
            {
                // After a toggle, waits until the gun leaves Idle or 0.3 s pass, so it is not
                // toggled again before the shot starts.
                if (gun.stateCurrent != ItemGun.State.Idle || Time.time - waitStart > WaitTimeout) waiting = false;
                else return;
            }
            if (gun.stateCurrent != ItemGun.State.Idle || gun.stateStart) return;
            // Flips the toggle state for the local avatar, as a press would.
            toggle.ToggleItem(!toggle.toggleState, SemiFunc.PhotonViewIDPlayerAvatarLocal());
            waiting = true;
            waitStart = Time.time;
        }
    }
}
