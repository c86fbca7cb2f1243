// The start: does the loader's and the game's part for one singleplayer session on the stand-ins
// in stubs/, and prints the plug-in's log lines and the HUD after each step.
using System;
using System.Linq;
using QuickPocket;
using UnityEngine;

// The loader creates the plug-in (its Config reads BepInEx/config/com.priverel.quickpocket.cfg
// when that file exists).
new GameObject("BepInEx_Manager").AddComponent<QuickPocketPlugin>();

// The level: a floor, the loading screen, the local player, a small item with its map marker and
// an item too large for the pocket.
GameObject floor = new GameObject("Floor");
floor.transform.position = new Vector3(0f, -0.5f, 0f);
floor.AddComponent<Collider>().size = new Vector3(20f, 1f, 20f);
LoadingUI loading = new GameObject("Loading UI").AddComponent<LoadingUI>();
loading.StartLoading();
SemiFunc.InLevel = true;
GameObject player = new GameObject("Player");
PlayerHealth health = player.AddComponent<PlayerHealth>();
player.AddComponent<PlayerAvatar>();
PhysGrabObject small = Item("Valuable Pocket Watch(Clone)", new Vector3(0.2f, 0.1f, 0.2f), new Vector3(0.3f, 1f, 0.6f));
PhysGrabObject large = Item("Valuable Grandfather Clock(Clone)", new Vector3(0.6f, 2.2f, 0.5f), new Vector3(-1f, 1.1f, 2f));

Step("Loading screen shows", () => EngineLoop.Step(10));
Step("Loading animation completes", () =>
{
    loading.LevelAnimationComplete();
    EngineLoop.StepSeconds(2.5f);
});
Step("Holds the pocket watch and presses H", () => Press(small));
Step("Holds the grandfather clock and presses H", () => Press(large));
Step("Empty hands, presses H", () => Press(null));
Step("Holds the pocket watch again and presses H", () => Press(small));
Step("Walks to (3, 0, 3) and dies", () =>
{
    player.transform.position = new Vector3(3f, 0f, 3f);
    health.Death();
    EngineLoop.Step();
});
return 0;

static PhysGrabObject Item(string name, Vector3 size, Vector3 position)
{
    GameObject go = new GameObject(name);
    go.transform.position = position;
    go.AddComponent<Collider>().size = size;
    go.AddComponent<Renderer>().size = size;
    go.AddComponent<Rigidbody>();
    ValuableObject valuable = go.AddComponent<ValuableObject>();
    PhysGrabObject pgo = go.AddComponent<PhysGrabObject>();
    pgo.itemWidthX = size.x;
    pgo.itemHeightY = size.y;
    pgo.itemLengthZ = size.z;
    GameObject marker = new GameObject(name + " Map Marker");
    marker.AddComponent<SpriteRenderer>();
    marker.AddComponent<MapValuable>().target = valuable;
    return pgo;
}

static void Press(PhysGrabObject held)
{
    SemiFunc.HeldObject = held;
    Input.PressKey(KeyCode.H);
    EngineLoop.StepSeconds(1f);
}

void Step(string what, Action action)
{
    Console.WriteLine();
    Console.WriteLine($"== {what}");
    action();
    string hud = string.Join(" | ", GUI.DrawnLabels.Select(l => l.text).Distinct());
    Console.WriteLine($"HUD: {(hud.Length > 0 ? hud : "(hidden)")}");
    Console.WriteLine($"Pocket watch: {(small.GetComponent<Renderer>().enabled ? "visible at " + small.transform.position : "hidden")}");
}
