// The start: does the host's part and no more. Boots the stand-in game, loads LansaZo the way
// BepInEx does, lets Jotunn register its items, starts the game, spawns the local player and runs a
// few frames; the plug-in's log lines are printed as they are written.
using LansaZo;
using UnityEngine;

Host.Boot();
Host.LoadPlugin<Plugin>();
Host.StartGame();
Host.SpawnPlayer(Vector3.zero, 90f);
Host.Frames(10);
