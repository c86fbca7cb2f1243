using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using QuickPocket;
using UnityEngine;
using Xunit;

// Host state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickPocket.Tests
{
    /// <summary>
    /// Plays the loader and the game around each test: the plug-in is loaded once per run from a
    /// cfg file, and the scene, clock, input, room and the settings a test changed are reset.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected const string PluginGuid = "com.priverel.quickpocket";
        private static List<string> _loadLog;
        private readonly List<Action> _restoreSettings = new List<Action>();
        protected LoadingUI Loading;

        protected HostTest()
        {
            EngineLoop.Reset();
            PhotonNetwork.Reset();
            SemiFunc.HeldObject = null;
            SemiFunc.InLevel = false;
            if (_loadLog == null) LoadPlugin();
            ManualLogSource.Lines.Clear();
        }

        public void Dispose()
        {
            foreach (Action restore in _restoreSettings) restore();
        }

        /// <summary>What the plug-in logged while the loader created it.</summary>
        protected static IReadOnlyList<string> LoadLog => _loadLog;

        private static void LoadPlugin()
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, PluginGuid + ".cfg"),
                "## Settings file\n[General]\nPocketKey = J\nMaxPocketSlots = 3\nPocketCooldown = 0\n\n[HUD]\nHudFadeSeconds = 30\n");
            Paths.ConfigPath = dir;
            new GameObject("BepInEx_Manager").AddComponent<QuickPocketPlugin>();
            _loadLog = ManualLogSource.Lines.ToList();
        }

        protected void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            _restoreSettings.Add(() => entry.Value = old);
            entry.Value = value;
        }

        protected static KeyCode PocketKey => QuickPocketPlugin.PocketKey.Value.MainKey;

        protected static string Hud => string.Join(" | ", GUI.DrawnLabels.Select(l => l.text).Distinct());

        protected static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));

        /// <summary>The slots in use, read where the HUD does not show them.</summary>
        protected static int PocketCount =>
            ((List<int>)typeof(PocketManager).GetField("_localPocket", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(PocketManager.Instance)).Count;

        // ----- The level -----

        protected static GameObject Box(string name, Vector3 position, Vector3 size, float tiltDegrees = 0f)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            go.transform.rotation = Quaternion.AngleAxis(tiltDegrees, Vector3.right);
            go.AddComponent<Collider>().size = size;
            return go;
        }

        /// <summary>A floor, the loading screen, the local player at the origin facing +z, and the HUD unlocked.</summary>
        protected PlayerAvatar StartLevel(int ownerActor = 0, bool floor = true)
        {
            if (floor) Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
            Loading = new GameObject("Loading UI").AddComponent<LoadingUI>();
            Loading.StartLoading();
            SemiFunc.InLevel = true;
            PlayerAvatar player = SpawnPlayer(Vector3.zero, ownerActor);
            EngineLoop.Step(5);
            Loading.LevelAnimationComplete();
            EngineLoop.StepSeconds(2.2f);
            return player;
        }

        /// <summary>A player avatar; with an owner actor it has a PhotonView owned by that actor.</summary>
        protected static PlayerAvatar SpawnPlayer(Vector3 position, int ownerActor = 0)
        {
            GameObject go = new GameObject("Player");
            go.transform.position = position;
            if (ownerActor != 0)
            {
                PhotonView view = go.AddComponent<PhotonView>();
                view.ViewID = ownerActor * 1000 + 1;
                view.OwnerActorNr = ownerActor;
            }
            go.AddComponent<PlayerHealth>();
            return go.AddComponent<PlayerAvatar>();
        }

        /// <summary>A valuable cube floating in front of the player, with its map marker, and a view when viewID is set.</summary>
        protected static PhysGrabObject Item(string name, float size = 0.3f, int viewID = 0)
        {
            GameObject go = new GameObject(name + "(Clone)");
            go.transform.position = new Vector3(0f, 1f, 0.5f);
            go.AddComponent<Collider>().size = Vector3.one * size;
            go.AddComponent<Renderer>().size = Vector3.one * size;
            go.AddComponent<Rigidbody>();
            if (viewID != 0) go.AddComponent<PhotonView>().ViewID = viewID;
            ValuableObject valuable = go.AddComponent<ValuableObject>();
            PhysGrabObject pgo = go.AddComponent<PhysGrabObject>();
            pgo.itemWidthX = pgo.itemHeightY = pgo.itemLengthZ = size;
            GameObject marker = new GameObject(name + " Marker");
            marker.AddComponent<SpriteRenderer>();
            marker.AddComponent<MapValuable>().target = valuable;
            return pgo;
        }

        /// <summary>Holds the item (null: empty hands), presses the pocket key and lets half a second pass.</summary>
        protected static void Press(PhysGrabObject held)
        {
            SemiFunc.HeldObject = held;
            Input.PressKey(PocketKey);
            EngineLoop.StepSeconds(0.5f);
        }

        protected static bool IsHidden(PhysGrabObject item)
        {
            GameObject go = item.gameObject;
            return !go.GetComponent<Renderer>().enabled && !go.GetComponent<Collider>().enabled &&
                   go.layer == 2 && go.GetComponent<Rigidbody>().isKinematic && !go.GetComponent<Rigidbody>().detectCollisions;
        }

        protected static bool IsVisible(PhysGrabObject item)
        {
            GameObject go = item.gameObject;
            return go.GetComponent<Renderer>().enabled && go.GetComponent<Collider>().enabled &&
                   go.layer == 0 && !go.GetComponent<Rigidbody>().isKinematic;
        }

        protected static SpriteRenderer MarkerSprite(PhysGrabObject item) =>
            UnityEngine.Object.FindObjectsByType<MapValuable>(FindObjectsSortMode.None)
                .First(m => m.target == item.GetComponent<ValuableObject>()).GetComponent<SpriteRenderer>();

        protected static bool MarkerShown(PhysGrabObject item) => MarkerSprite(item).enabled;

        // ----- The room -----

        protected static Hashtable Data(params object[] keysAndValues)
        {
            Hashtable data = new Hashtable();
            for (int i = 0; i < keysAndValues.Length; i += 2) data[keysAndValues[i]] = keysAndValues[i + 1];
            return data;
        }

        protected static SentEvent LastSent(byte code) => PhotonNetwork.SentEvents.LastOrDefault(e => e.Code == code);

        protected static object RoomProperty(string key) =>
            PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object value) ? value : null;
    }
}
