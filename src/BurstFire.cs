/*
 * Adds the extra shots of a burst after a successful gun shot. The Harmony postfix on Shoot runs
 * only on the master client or in singleplayer. It finds a BurstFire on the same object and calls
 * Begin, whose coroutine fires the remaining shots at fixed intervals: as an RPC to all clients in
 * multiplayer, or as a direct ShootRPC call otherwise.
 */
using System.Collections;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BriteTia
{
    /// <summary>
    /// Salvoeld: efter ett lyckat skott skjuter värden fler skott med kort mellanrum, tills salvan är full
    /// eller batteriet är tomt.
    /// </summary>
    internal class BurstFire : MonoBehaviour
    {
        public int shots = 3;
        public float interval = 0.1f;

        private ItemGun gun;
        private ItemBattery battery;
        private PhotonView view;
        private Coroutine running;

        private void Awake()
        {
            gun = GetComponent<ItemGun>();
            battery = GetComponent<ItemBattery>();
            view = GetComponent<PhotonView>();
        }

        internal void Begin()
        {
            // A new successful shot during a burst restarts the count instead of running two
            // bursts side by side.
            if (running != null) StopCoroutine(running);
            running = StartCoroutine(Fire());
        }

        private IEnumerator Fire()
        {
            // Starts at 1 because the triggering shot counts as the first, so shots = 3 gives two
            // extra.
            for (int i = 1; i < shots; i++)
            {
                yield return new WaitForSeconds(interval);
                if (gun == null || battery == null || battery.batteryLife <= 0f) break;
                if (SemiFunc.IsMultiplayer()) view.RPC("ShootRPC", RpcTarget.All);
                else gun.ShootRPC(default(PhotonMessageInfo));
            }
            running = null;
        }
    }

    [HarmonyPatch(typeof(ItemGun), "Shoot")]
    internal static class BurstFirePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemGun __instance, bool __result)
        {
            if (!__result || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            var burst = __instance.GetComponent<BurstFire>();
            if (burst != null) burst.Begin();
        }
    }
}
