// The example: plays the host and no more. The game starts, the chainloader loads the plug-in, the
// shop level loads, frames run until the drone catalog is bound, and the shop list is printed.
// Usage: dotnet run --project example [-- <language code, e.g. ja>]
using System;
using BepInEx.Bootstrap;
using Lorrato.RepoUtilityDrones;
using UnityEngine;

if (args.Length > 0) SemiFunc.localeCode = args[0];
GameHost.Start();
Chainloader.LoadPlugins(typeof(Plugin).Assembly);
GameHost.LoadLevel(GameHost.ShopLevel);
for (int frame = 0; frame < 500 && !DroneAssets.Ready; frame++) EngineLoop.Frame();
ShopManager.instance.GetAllItemsFromStatsManager();
Console.WriteLine("Catalog: " + DroneAssets.Status);
Console.WriteLine("Shop (" + SemiFunc.LocaleGetCode() + "):");
foreach (Item item in ShopManager.instance.shopItems)
    Console.WriteLine($"  {item.name,-26} {item.itemName,-24} ${item.value.valueMax,6:0}  stock {item.maxAmountInShop}");
