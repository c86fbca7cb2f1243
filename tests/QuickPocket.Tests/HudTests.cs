/*
 * Tests when the pocket HUD appears, hides and fades its messages, and how a pocketed item is
 * hidden again after something re-enables it. Each test builds a level through HostTest helpers,
 * drives time with EngineLoop, and reads the drawn HUD text or label alpha. The HUD shows only
 * when loading, the level flag and the settings all allow it, and it hides when any one of them
 * stops allowing it.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace QuickPocket.Tests
{
    /// <summary>A behaviour whose type name marks it for suppression while pocketed.</summary>
    public class MapBlip : Behaviour { }

    public class HudTests : HostTest
    {
        [Fact]
        public void Hud_ShowsOnlyAfterTheLoadingAnimationTwoSecondsAndFiveStableFrames()
        {
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
            Loading = new GameObject("Loading UI").AddComponent<LoadingUI>();
            Loading.StartLoading();
            SemiFunc.InLevel = true;
            SpawnPlayer(Vector3.zero);
            // Three seconds in the level while loading is still running leave the HUD empty, so
            // elapsed time alone does not show it; the level animation must complete first.
            EngineLoop.StepSeconds(3f);
            Assert.Equal("", Hud);

            Loading.LevelAnimationComplete();
            EngineLoop.StepSeconds(1.98f);
            Assert.Equal("", Hud);
            // At 1.98 s after the animation, and again four frames later, the HUD is still empty;
            // two more frames make it appear, so both the two-second wait and the run of stable
            // frames must finish.
            EngineLoop.Step(4);
            Assert.Equal("", Hud);
            EngineLoop.Step(2);
            Assert.Equal("QuickPocket: 0/3", Hud);
        }

        [Theory]
        [InlineData("StartLoading")]
        [InlineData("scene load")]
        [InlineData("leaving the level")]
        [InlineData("ShowPocketHUD off")]
        public void Hud_HidesAgain(string when)
        {
            StartLevel();
            switch (when)
            {
                case "StartLoading": Loading.StartLoading(); break;
                case "scene load": SceneManager.LoadScene("Level 2"); break;
                case "leaving the level": SemiFunc.InLevel = false; break;
                case "ShowPocketHUD off": Set(QuickPocketPlugin.ShowPocketHUD, false); break;
            }

            EngineLoop.Step();

            Assert.Equal("", Hud);
        }

        [Fact]
        public void Hud_MessageFadesOverTheLastPartOfItsTime()
        {
            StartLevel();
            Set(QuickPocketPlugin.HudFadeSeconds, 2f);   // fades over its final 0.4 s
            Press(Item("Valuable Vase"));                   // 0.48 s after the message
            const string message = "Guardado: Valuable Vase (1/3)";
            Assert.Equal(1f, Alpha(message));

            // Press leaves the message 0.48 s old; 1.32 s more makes 1.8 s, which is 0.2 s into
            // the fade that starts at 1.6 s, so alpha is about 0.5; 0.2 s later the 2 s are up and
            // only the counter remains.
            EngineLoop.StepSeconds(1.32f);
            Assert.Equal(0.5f, Alpha(message), 1);
            EngineLoop.StepSeconds(0.2f);
            Assert.Equal("QuickPocket: 1/3", Hud);

            // With HudAlwaysVisible on, the expired message is drawn again at full alpha after one
            // frame.
            Set(QuickPocketPlugin.HudAlwaysVisible, true);
            EngineLoop.Step();
            Assert.Equal(1f, Alpha(message));
        }

        /// <summary>
        /// Takes the highest alpha among labels drawn with exactly this text, or 0 when none was
        /// drawn.
        /// </summary>
        private static float Alpha(string text) =>
            GUI.DrawnLabels.Where(l => l.text == text).Select(l => l.alpha).DefaultIfEmpty(0f).Max();

        [Fact]
        public void KeptHidden_AnUndoneHiddenStateIsHiddenAgain()
        {
            StartLevel();
            PhysGrabObject item = Item("Valuable Vase");
            Press(item);
            item.GetComponent<Renderer>().enabled = true;
            item.GetComponent<Collider>().enabled = true;
            item.gameObject.layer = 0;

            EngineLoop.StepSeconds(1.1f);

            Assert.True(IsHidden(item));
        }

        [Theory]
        [InlineData("body")]
        [InlineData("audio")]
        [InlineData("behaviour")]
        [InlineData("marker")]
        public void KeptHidden_EachUndonePartIsCaught(string part)
        {
            StartLevel();
            PhysGrabObject item = Item("Valuable Vase");
            AudioSource audio = item.gameObject.AddComponent<AudioSource>();
            MapBlip blip = item.gameObject.AddComponent<MapBlip>();
            Press(item);
            Rigidbody body = item.GetComponent<Rigidbody>();
            // Only one part is undone per case, yet all four asserts run, so the periodic check
            // must restore the undone part and leave the others hidden, all within 1.1 s.
            switch (part)
            {
                case "body": body.isKinematic = false; body.detectCollisions = true; break;
                case "audio": audio.mute = false; audio.volume = 1f; break;
                case "behaviour": blip.enabled = true; break;
                case "marker": MarkerSprite(item).enabled = true; break;
            }

            EngineLoop.StepSeconds(1.1f);

            Assert.True(body.isKinematic && !body.detectCollisions);
            Assert.True(audio.mute);
            Assert.False(blip.enabled);
            Assert.False(MarkerShown(item));
        }
    }
}
