/*
 * Stand-in for the engine's rendering and UI pieces: textures, cameras, canvases, lights, audio,
 * UnityEngine.UI's graphics, scrollbars, scroll rects and canvas scalers, the event system, and
 * UnityEvent with persistent listeners. Nothing is drawn; each keeps the state that its callers
 * read. A ScrollRect sets its scrollbar's size to the share of its text's lines that fit.
 */
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point,
        Bilinear,
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    public class Texture : Object
    {
        public int width { get; set; }

        public int height { get; set; }

        public FilterMode filterMode { get; set; }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Nothing is rendered here, so there is no buffer to allocate or free.</summary>
        public bool Create() => true;

        public void Release()
        {
        }
    }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public Camera worldCamera { get; set; }

        public float scaleFactor { get; set; } = 1f;

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        /// <summary>Lays out every scroll view again, as the canvases' rebuild does.</summary>
        public static void ForceUpdateCanvases()
        {
            foreach (UI.ScrollRect scroll in FindObjectsOfType<UI.ScrollRect>())
            {
                scroll.Refresh();
            }
        }
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public sealed class AudioSource : Behaviour
    {
        public bool isPlaying { get; set; }

        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public sealed class Image : MaskableGraphic
    {
    }

    public sealed class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public sealed class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;

        public virtual void Select() => EventSystems.EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    public sealed class Scrollbar : Selectable
    {
        private float position;
        private float share = 1f;

        /// <summary>1 shows the top of the content, 0 the bottom.</summary>
        public float value
        {
            get => position;
            set => position = Mathf.Clamp01(value);
        }

        /// <summary>The share of the content that fits in the view.</summary>
        public float size
        {
            get => share;
            set => share = Mathf.Clamp01(value);
        }
    }

    /// <summary>A view over text: its scrollbar's size is the share of the text's lines that fit.</summary>
    public sealed class ScrollRect : MonoBehaviour
    {
        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public Scrollbar verticalScrollbar { get; set; }

        public float verticalNormalizedPosition
        {
            get => verticalScrollbar.value;
            set => verticalScrollbar.value = value;
        }

        internal void Refresh()
        {
            TMPro.TMP_Text text = content == null ? null : content.GetComponentInChildren<TMPro.TMP_Text>();
            if (text == null || verticalScrollbar == null)
            {
                return;
            }
            float height = text.preferredHeight;
            verticalScrollbar.size = height <= viewport.rect.height ? 1f : viewport.rect.height / height;
        }

        private void LateUpdate() => Refresh();
    }

    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize,
        }

        public ScaleMode uiScaleMode { get; set; }

        public float scaleFactor { get; set; } = 1f;

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        /// <summary>A constant pixel size scaler sets its canvas's factor, as the real one does.</summary>
        private void Update()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas != null && uiScaleMode == ScaleMode.ConstantPixelSize)
            {
                canvas.scaleFactor = scaleFactor;
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : Behaviour
    {
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void Awake() => current = this;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 argument);

    /// <summary>Listeners added at run time, and persistent ones that target an object as set up in the editor.</summary>
    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> persistent = new List<UnityAction<T0>>();
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        /// <summary>A listener saved with the scene; its target is the object whose method it calls.</summary>
        public void AddPersistentListener(UnityAction<T0> call) => persistent.Add(call);

        public int GetPersistentEventCount() => persistent.Count;

        public Object GetPersistentTarget(int index) => persistent[index].Target as Object;

        public void Invoke(T0 argument)
        {
            foreach (UnityAction<T0> call in persistent.ToArray())
            {
                call(argument);
            }
            foreach (UnityAction<T0> call in listeners.ToArray())
            {
                call(argument);
            }
        }
    }
}
