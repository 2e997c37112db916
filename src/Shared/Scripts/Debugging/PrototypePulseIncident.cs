/*
 * Networked incident that tints a renderer while it is active. It writes _BaseColor through a
 * MaterialPropertyBlock, so the shared material asset stays unchanged, and restores the colour
 * when the incident ends.
 */
using Gameplay;
using PurrNet;
using UnityEngine;

namespace Debugging
{
    [UnityEngine.Scripting.Preserve]
    public sealed class PrototypePulseIncident : NetworkIncident
    {
        [SerializeField] private Renderer target;
        [SerializeField] private Color activeColor = new(.91f, .36f, .31f);
        private MaterialPropertyBlock block;
        private Color restColor = Color.white;

        /// <summary>
        /// Captures the rest colour from the shared material before tinting. If the material lacks
        /// _BaseColor, white is restored later.
        /// </summary>
        protected override void OnIncidentStarted()
        {
            if (!target) return;
            block = new MaterialPropertyBlock();
            target.GetPropertyBlock(block);
            if (target.sharedMaterial && target.sharedMaterial.HasProperty("_BaseColor"))
                restColor = target.sharedMaterial.GetColor("_BaseColor");
            block.SetColor("_BaseColor", activeColor);
            target.SetPropertyBlock(block);
        }

        protected override void OnIncidentEnded(bool cancelled)
        {
            // Skips if tinting never happened. Reading the block back first keeps any other
            // overrides on the renderer.
            if (!target || block == null) return;
            target.GetPropertyBlock(block);
            block.SetColor("_BaseColor", restColor);
            target.SetPropertyBlock(block);
        }
    }
}
