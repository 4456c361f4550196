using System.Collections.Generic;
using UnityEngine;

namespace QUAVEVIO
{
    /// <summary>
    /// Turns off the rendering of the character's own model for the frame being drawn.
    /// Dev only.
    ///
    /// The model is not removed, because the skeleton under it is what drives the swing
    /// and the hit. Forcing the renderers off stops them drawing and leaves every
    /// transform exactly as it was.
    ///
    /// Set and cleared round one frame's cull and render, and cleared again on disable,
    /// so nothing is left behind.
    /// </summary>
    internal class QuavevioHidePlayer : MonoBehaviour
    {
        /// <summary>
        /// Only what this component switched off, so OnPostRender turns back on exactly those and
        /// nothing else.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();

        // Taken fresh every frame, because the model rebuilds. Reused rather than
        // allocated, so there is no new list for the garbage collector every frame.
        private readonly List<Renderer> _all = new List<Renderer>();

        /// <summary>
        /// Unity sends OnPreCull and OnPostRender only to components on a camera, under the
        /// built-in render pipeline.
        /// </summary>
        private void OnPreCull()
        {
            // Cleared first, so a frame with no local player leaves nothing to restore.
            _hidden.Clear();

            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Everything under the character is turned off and taken back after the
            // draw: the model, the held item and its particles together. Renderers that
            // were already off are left alone.
            player.GetComponentsInChildren<Renderer>(_all);

            foreach (Renderer r in _all)
            {
                // A renderer already off is not added, so OnPostRender never turns on what
                // something else turned off.
                if (r == null || r.forceRenderingOff) continue;
                r.forceRenderingOff = true;
                _hidden.Add(r);
            }
        }

        private void OnPostRender()
        {
            foreach (Renderer r in _hidden)
            {
                // A renderer destroyed between cull and render compares equal to null and is
                // skipped.
                if (r != null) r.forceRenderingOff = false;
            }
            _hidden.Clear();
        }

        private void OnDisable()
        {
            // OnPostRender may not come once the component is off, so this takes it
            // back regardless.
            OnPostRender();
        }
    }
}
