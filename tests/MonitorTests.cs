/*
 * The radar kept on and the sharper monitors, then Enlarge's cap and skips and the
 * overlays' three ways of keeping their size.
 */
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace LinuxTerminal.Tests
{
    /// <summary>
    /// Each test starts a fresh session through Session.Start, so mod state, patches and history
    /// from other tests do not carry over.
    /// </summary>
    public class MonitorTests
    {
        [Fact]
        public void RadarStaysOnAfterLeavingWhileThePlayerIsInTheShip()
        {
            var session = Session.Start().Open();
            // "view monitor" is entered and Escape then quits the terminal; two frames let the
            // quit settle before anything is checked.
            session.Enter("view monitor").Press(KeyCode.Escape).Frames(2);
            GameObject screen = session.Terminal.terminalUIScreen.gameObject;
            Camera map = session.Round.mapScreen.mapCamera;

            // After quitting inside the ship, the terminal screen object stays active and the map
            // camera keeps rendering, yet the input field must have lost focus and no UI object
            // may stay selected.
            Assert.True(screen.activeSelf && map.enabled);
            Assert.False(session.Terminal.screenText.isFocused);
            Assert.Null(EventSystem.current.currentSelectedGameObject);
            // Leaving the ship room turns both the screen and the map camera off within two
            // frames, and coming back turns both on again, so the radar follows isInHangarShipRoom
            // after the terminal is closed.
            session.Player.isInHangarShipRoom = false;
            session.Frames(2);
            Assert.False(screen.activeSelf || map.enabled);
            session.Player.isInHangarShipRoom = true;
            session.Frames(2);
            Assert.True(screen.activeSelf && map.enabled);
        }

        [Fact]
        public void WithoutKeepRadarOnLeavingTurnsTheRadarOff()
        {
            // The text becomes the mod's config file, so a [Monitor] section with KeepRadarOn =
            // false switches the radar-keeping off for this session.
            var session = Session.Start("[Monitor]\nKeepRadarOn = false\n").Open();
            session.Enter("view monitor").Press(KeyCode.Escape).Frames(2);

            // A single assert covers both: it fails if either the screen object or the map camera
            // is still on after quitting.
            Assert.False(session.Terminal.terminalUIScreen.gameObject.activeSelf || session.Round.mapScreen.mapCamera.enabled);
        }

        [Fact]
        public void MonitorsAreSharperUntilTheModGoes()
        {
            // The terminal is never opened here; four frames are enough for MonitorResolution on
            // the terminal to raise both cameras' textures.
            var session = Session.Start().Frames(4);
            RenderTexture map = session.Round.mapScreen.mapCamera.targetTexture;
            RenderTexture body = session.Round.mapScreen.headMountedCam.targetTexture;

            // The map goes from 512x512 to 1024x1024, twice each side, and its filter from Point
            // to Bilinear. The body cam goes from 480x270 to 1440x810, three times each side,
            // which matches the default BodycamResolution = 3. The map overlay canvas is scaled by
            // the same 2.
            Assert.Equal((1024, 1024, FilterMode.Bilinear), (map.width, map.height, map.filterMode));
            Assert.Equal((1440, 810), (body.width, body.height));
            Assert.Equal(2f, GameObject.Find("MapOverlay").GetComponent<Canvas>().scaleFactor);
            Assert.Contains("Radar resolution: 512x512 -> 1024x1024", session.Log);
            Assert.Contains("Body cam resolution: 480x270 -> 1440x810", session.Log);

            // The map and body textures were read before the component was destroyed and are
            // checked again without a new lookup, so the earlier sizes and Point filter go back
            // onto the same RenderTexture objects. No frame runs between the destroy and the
            // asserts.
            Object.Destroy(session.Terminal.GetComponent<MonitorResolution>());
            Assert.Equal((512, 512, FilterMode.Point), (map.width, map.height, map.filterMode));
            Assert.Equal((480, 270), (body.width, body.height));

            // On the map screen itself it raises the map once, and an overlay with no scaler keeps
            // the doubled factor instead of being taken back.
            Object.Destroy(GameObject.Find("MapOverlay").GetComponent<CanvasScaler>());
            // The map texture is back at 512 at this point, so one raise on the map screen gives
            // 1024. The overlay, now without a scaler, goes from 2 to 4.
            session.Round.mapScreen.gameObject.AddComponent<MonitorResolution>();
            session.Frames(6);
            Assert.Equal((1024, 4f), (map.width, GameObject.Find("MapOverlay").GetComponent<Canvas>().scaleFactor));
        }

        [Fact]
        public void EnlargeIsCappedAndLeavesRaisedOrUnscaledTexturesAlone()
        {
            var session = Session.Start("[Monitor]\nMapResolution = 1\n");
            Assert.Equal(512, session.Round.mapScreen.mapCamera.targetTexture.width);
            var monitor = session.Terminal.GetComponent<MonitorResolution>();
            // Enlarge is a private instance method, so it is found by reflection. It takes a name,
            // a camera and a factor, and it returns the scale it used.
            MethodInfo enlarge = typeof(MonitorResolution).GetMethod("Enlarge", BindingFlags.NonPublic | BindingFlags.Instance);
            Camera wide = new GameObject("Wide").AddComponent<Camera>();
            wide.targetTexture = new RenderTexture(3000, 1000, 0);

            // A factor of 4 would make the texture 12000 wide, so the larger side is capped at
            // 4096. The scale becomes 4096 / 3000 ≈ 1.3653, and the height is 1000 × 1.3653 ≈
            // 1365.3, which gives 1365. The scale is compared to 4 decimal places.
            Assert.Equal(4096f / 3000f, (float)enlarge.Invoke(monitor, new object[] { "Wide", wide, 4 }), 4);
            Assert.Equal((4096, 1365), (wide.targetTexture.width, wide.targetTexture.height));
            // The second call on the texture that was already raised returns 1 and leaves its
            // width at 4096.
            Assert.Equal(1f, enlarge.Invoke(monitor, new object[] { "Wide", wide, 4 }));
            Assert.Equal(4096, wide.targetTexture.width);

            // This texture is already 4096 wide, so the cap leaves no room to grow and Enlarge
            // returns a scale of 1 with the width unchanged.
            wide.targetTexture = new RenderTexture(4096, 100, 0);
            Assert.Equal(1f, enlarge.Invoke(monitor, new object[] { "Wide", wide, 4 }));
            Assert.Equal(4096, wide.targetTexture.width);
        }

        [Fact]
        public void OverlaysKeepTheirSizeThroughTheirScaler()
        {
            var session = Session.Start();
            var monitor = session.Terminal.GetComponent<MonitorResolution>();
            // The helper builds a canvas with scaleFactor 1.5 and, when a mode is given, a
            // CanvasScaler with that mode and the same 1.5. It then runs the static
            // KeepOverlaySize coroutine with 3 on the terminal's component and returns the canvas.
            Canvas Overlay(CanvasScaler.ScaleMode? mode)
            {
                var canvas = new GameObject("Overlay", typeof(Canvas)).GetComponent<Canvas>();
                canvas.scaleFactor = 1.5f;
                if (mode != null)
                {
                    var scaler = canvas.gameObject.AddComponent<CanvasScaler>();
                    scaler.uiScaleMode = mode.Value;
                    scaler.scaleFactor = 1.5f;
                }
                monitor.StartCoroutine((IEnumerator)Session.Call(typeof(MonitorResolution), "KeepOverlaySize", canvas, 3f));
                return canvas;
            }
            Canvas bare = Overlay(null);
            CanvasScaler pixels = Overlay(CanvasScaler.ScaleMode.ConstantPixelSize).GetComponent<CanvasScaler>();
            CanvasScaler screen = Overlay(CanvasScaler.ScaleMode.ScaleWithScreenSize).GetComponent<CanvasScaler>();
            CanvasScaler physical = Overlay(CanvasScaler.ScaleMode.ConstantPhysicalSize).GetComponent<CanvasScaler>();
            // Three frames give the four coroutines time to act before their results are read.
            session.Frames(3);

            // Both the bare canvas and the constant-pixel scaler go from 1.5 to 3. The screen-size
            // scaler has its reference resolution halved from the default 800x300... from the
            // default 800x600 to 400x300. The physical-size scaler keeps its factor and reference
            // width.
            Assert.Equal(3f, bare.scaleFactor);
            Assert.Equal(3f, pixels.scaleFactor);
            Assert.Equal((400f, 300f), (screen.referenceResolution.x, screen.referenceResolution.y));
            Assert.Equal((1.5f, 800f), (physical.scaleFactor, physical.referenceResolution.x));
        }
    }
}
