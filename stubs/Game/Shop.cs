// Stand-in for the game's shop (ShopManager): fills the shop's own item volumes with the registered items.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    public int totalCurrency;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopInitialize()
    {
        totalCurrency = SemiFunc.StatGetRunCurrency();
        // The shop's own volumes, not the ones inside items.
        var volumes = FindObjectsByType<ItemVolume>(FindObjectsSortMode.None)
            .Where(v => v.GetComponentInParent<ItemAttributes>() == null)
            .OrderBy(_ => Random.value).ToList();
        var stock = new List<Item>();
        foreach (var item in StatsManager.instance.itemDictionary.Values)
            if (!item.disabled && item.itemSecretShopType == SemiFunc.itemSecretShopType.NONE && item.prefab != null)
                for (int i = 0; i < item.maxAmountInShop; i++) stock.Add(item);
        foreach (var volume in volumes)
        {
            if (stock.Count == 0) break;
            int pick = Random.Range(0, stock.Count);
            var item = stock[pick];
            stock.RemoveAt(pick);
            PunManager.instance.ItemSpawnApply(new PunManager.ItemSpawn
            {
                prefab = item.prefab,
                position = volume.transform.position,
                rotation = volume.transform.rotation,
            });
        }
    }
}
