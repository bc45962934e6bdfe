// The host's part: BepInEx loads the plugins, the game starts in its real order and a few frames run.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

string dir = AppContext.BaseDirectory;
Chainloader.Initialize(Path.Combine(dir, "BepInEx"));
Chainloader.Start(Path.Combine(dir, "Jotunn.dll"), Path.Combine(dir, "MelbeVik.dll"));
Valheim.LoadGameData();
Valheim.LoadScene();
Loop.Run(1f);
