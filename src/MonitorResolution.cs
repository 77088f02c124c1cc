/*
 * Enlarges the render textures behind the ship's radar and body-cam cameras by the configured
 * factors, resizing each RenderTexture in place. Start waits for the game's setup, then handles
 * the ship's map screen and the renderer on this object. Enlarge records each texture's original
 * size and filter in a shared list; that list lets it skip a texture it has already raised and
 * lets OnDestroy put everything back. Canvases drawn through the map camera are captured with
 * their scale before the resize and are rescaled a couple of frames later by coroutines, so the
 * overlays keep pace with the larger texture.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LinuxTerminal;

/// <summary>
/// Raises the resolution of the render textures the radar and body cam screens show,
/// resizing the existing <see cref="RenderTexture"/>s in place so nothing that uses them
/// has to be re-assigned, and scales the radar's overlay canvases to match.
/// </summary>
internal sealed class MonitorResolution : MonoBehaviour {
  /// <summary>
  /// One render texture that was resized, with the shape to put back if it has to be
  /// undone.
  /// </summary>
  private sealed class Change {
    /// <summary>
    /// The camera is kept so the restore can detach it from the texture while resizing.
    /// </summary>
    internal RenderTexture Texture;
    internal Camera Camera;
    /// <summary>
    /// The original size, restored in OnDestroy.
    /// </summary>
    internal int Width, Height;
    internal FilterMode Filter;
  }

  /// <summary>
  /// The cap on the longer side, in pixels.
  /// </summary>
  private const int MaxSize = 4096;

  /// <summary>
  /// Shared by Enlarge, which uses it to skip a texture it already raised, and OnDestroy, which
  /// uses it to restore.
  /// </summary>
  private readonly List<Change> changes = new List<Change>();


  private IEnumerator Start() {
    // Waits two frames so the game has set up its cameras first.
    yield return null;
    yield return null;

    // Without a round there is nothing to resize, and the list stays empty for OnDestroy.
    if (StartOfRound.Instance == null) {
      yield break;
    }
    Raise(StartOfRound.Instance.mapScreen);

    // This may be the same renderer or texture as the map screen. Enlarge then returns 1 instead
    // of raising it twice.
    Raise(GetComponent<ManualCameraRenderer>());
  }

  private void OnDestroy() {
    // Sizes and filtering are put back on every texture this changed.
    foreach (var change in changes) {
      // A texture destroyed in the meantime is skipped.
      if (change.Texture == null) {
        continue;
      }
      // Restoring recreates the texture, so its contents are empty until the camera renders into
      // it again.
      Resize(change.Camera, change.Texture, change.Width, change.Height);
      change.Texture.filterMode = change.Filter;
    }
    changes.Clear();
  }

  private void Raise(ManualCameraRenderer radar) {
    if (radar == null) {
      return;
    }
    // Overlay canvases that render on the map camera are scaled by as much as its
    // texture grew.
    var map = radar.mapCamera != null ? radar.mapCamera : radar.cam;
    // Collected before the resize, so the stored factors are the original ones.
    var overlays = FindOverlays(map);
    // A camera that is left alone gives 1, and its overlays are left alone too, so a second call
    // for a camera already raised does not take them back to the factor they had before.
    float scale = Enlarge("Radar", map, Plugin.MapResolution.Value);
    foreach (var pair in overlays) {
      // For example, an overlay at factor 1.5 on a texture doubled in size is taken to 3.
      if (scale > 1f) {
        StartCoroutine(KeepOverlaySize(pair.Key, pair.Value * scale));
      }
    }

    // The body cam's multiplier is not used, since no overlays are gathered for it.
    Enlarge("Body cam", radar.headMountedCam, Plugin.BodycamResolution.Value);
  }

  /// <summary>
  /// Multiplies a camera's render texture by <paramref name="factor"/>, capped at
  /// <see cref="MaxSize"/> on the longer axis, and returns the resulting multiplier.
  /// A factor of 1 or below, a texture this has already raised, or a camera with no
  /// target texture, are all left alone.
  /// </summary>
  private float Enlarge(string label, Camera camera, int factor) {
    var texture = camera == null ? null : camera.targetTexture;
    if (texture == null || factor <= 1 || changes.Exists(change => change.Texture == texture)) {
      return 1f;
    }

    int width = texture.width;
    int height = texture.height;
    // For example, 512x512 with factor 4 gives min(4, 8) = 4, so 2048x2048. 2048x1024 with factor
    // 4 gives min(4, 2) = 2, so 4096x2048. A texture already 4096 wide gives 1 and is left alone.
    float scale = Mathf.Min(factor, (float)MaxSize / Mathf.Max(width, height));
    if (scale <= 1f) {
      return 1f;
    }

    // The original shape is recorded before anything changes, so OnDestroy can restore it.
    changes.Add(new Change {
      Texture = texture,
      Camera = camera,
      Width = width,
      Height = height,
      Filter = texture.filterMode,
    });
    Resize(camera, texture, Mathf.RoundToInt(width * scale), Mathf.RoundToInt(height * scale));

    // Bilinear filtering smooths the larger texture when it is drawn on the screen.
    texture.filterMode = FilterMode.Bilinear;
    Plugin.Log.LogInfo(label + " resolution: " + width + "x" + height + " -> "
        + texture.width + "x" + texture.height);
    return scale;
  }

  /// <summary>
  /// A render texture's size cannot be changed while the camera is rendering into it,
  /// so that is stepped out of around the change.
  /// </summary>
  private static void Resize(Camera camera, RenderTexture texture, int width, int height) {
    // The camera is detached only if it is currently rendering into this texture.
    bool targeted = camera != null && camera.targetTexture == texture;
    if (targeted) {
      camera.targetTexture = null;
    }
    // Release frees the old buffer so the size can be set; Create then allocates it at the new
    // size, discarding the old contents.
    texture.Release();
    texture.width = width;
    texture.height = height;
    texture.Create();
    if (targeted) {
      camera.targetTexture = texture;
    }
  }

  /// <summary>
  /// The root canvases that render in screen space on the map camera, with their current
  /// scale factor.
  /// </summary>
  private static Dictionary<Canvas, float> FindOverlays(Camera map) {
    var overlays = new Dictionary<Canvas, float>();
    // FindObjectsOfType returns active objects only, so a canvas that is inactive at this point is
    // not scaled.
    foreach (var canvas in FindObjectsOfType<Canvas>()) {
      if (map != null
          && canvas.isRootCanvas
          && canvas.renderMode == RenderMode.ScreenSpaceCamera
          && canvas.worldCamera == map) {
        // Keyed by canvas, so each is scheduled once per call with the factor it has now.
        overlays[canvas] = canvas.scaleFactor;
      }
    }
    return overlays;
  }

  /// <summary>
  /// Brings an overlay's scale to <paramref name="wanted"/>, through its scaler when it
  /// has one.
  /// </summary>
  private static IEnumerator KeepOverlaySize(Canvas canvas, float wanted) {
    // Two frames, so the canvas has its current scale factor.
    yield return null;
    yield return null;

    // A destroyed canvas, or a factor of zero or less, stops here, which also avoids dividing by
    // zero below.
    if (canvas == null || canvas.scaleFactor <= 0) {
      yield break;
    }
    // For example, wanting 3 from a current factor of 1.5 gives a multiplier of 2.
    float factor = wanted / canvas.scaleFactor;
    // A change within 1% is not worth applying.
    if (Mathf.Abs(factor - 1f) < 0.01f) {
      yield break;
    }

    // A scaler in any other mode, such as ConstantPhysicalSize, is left unchanged.
    var scaler = canvas.GetComponent<CanvasScaler>();
    if (scaler == null || !scaler.enabled) {
      // Without an active scaler, the canvas factor is set directly.
      canvas.scaleFactor = wanted;
    } else if (scaler.uiScaleMode == CanvasScaler.ScaleMode.ConstantPixelSize) {
      // The scaler sets the canvas factor itself, so its own factor is multiplied instead.
      scaler.scaleFactor *= factor;
    } else if (scaler.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize) {
      // A smaller reference resolution enlarges the overlay.
      scaler.referenceResolution /= factor;
    }
  }
}
