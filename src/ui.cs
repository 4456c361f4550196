using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Utils;
using Texture2D = UnityEngine.Texture2D;

namespace QUAVEVIO
{
    /// <summary>
    /// Swallows the drags that start on the box, so what is underneath never sees them.
    ///
    /// Set only where nothing listens otherwise, because any handler changes what the
    /// event system routes to the object on the way past.
    /// </summary>
    internal class QuavevioDragSink : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        // Deliberately drags only. Presses and hovers still pass, so the box and the
        // rows under the pointer behave as usual.
        public void OnBeginDrag(PointerEventData e) { }
        /// <summary>
        /// Empty bodies are enough. Implementing the interfaces is what keeps the drag here.
        /// </summary>
        public void OnDrag(PointerEventData e) { }
        public void OnEndDrag(PointerEventData e) { }
    }

    /// <summary>
    /// Textures drawn with 9 slicing instead of covering their own rectangle.
    ///
    /// A 9 slicing sprite keeps its corners at actual size and stretches its middle, so
    /// a large image is still drawn with small corners rather than as a picture
    /// stretched over all of it. The images are embedded in the dll and decoded with
    /// Jotunn.
    /// </summary>
    internal static class Skin
    {
        /// <summary>
        /// Set before loading, so an image that is missing or fails to decode is not tried again
        /// and its sprite stays null.
        /// </summary>
        static bool _tried;

        /// <summary>
        /// Any of these may be null when its image could not be loaded.
        /// </summary>
        public static Sprite Backing, Frame, Panel, Light;

        public static void Load()
        {
            if (_tried) return;
            _tried = true;

            Backing = Slice(Read("backing.png"), 64f);
            Frame = Slice(Read("frame.png"), 80f);
            Light = Slice(Read("light.png"), 80f);
            Panel = Slice(Read("well.png"), 22f);
        }

        static Texture2D Read(string name)
        {
            // Looked up by this exact name, which must equal the resource's manifest name.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    QUAVEVIOPlugin.Log.LogWarning("skin image " + name + " is not in the dll; that part of the window is plain");
                    return null;
                }

                MemoryStream mem = new MemoryStream();
                stream.CopyTo(mem);
                byte[] data = mem.ToArray();
                // No mipmaps, and not linear. The 2 by 2 size is replaced by the decoded image's
                // size.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);

                if (!AssetUtils.LoadImage(tex, data))
                {
                    QUAVEVIOPlugin.Log.LogWarning("could not decode skin image " + name);
                    return null;
                }

                // Clamp keeps bilinear sampling at an edge from picking up the opposite side.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                return tex;
            }
        }

        static Sprite Slice(Texture2D tex, float border)
        {
            if (tex == null) return null;

            // The corners at most two fifths of the image each way, so a small image is
            // not one corner laid over the whole of it.
            float b = Mathf.Min(border, Mathf.Min(tex.width, tex.height) * 0.4f);
            return Sprite.Create(
                tex,
                new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f),
                100f,
                0,
                SpriteMeshType.FullRect,
                new Vector4(b, b, b, b)
            );
        }
    }
}
