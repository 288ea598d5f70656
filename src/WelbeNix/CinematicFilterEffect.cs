using UnityEngine;

namespace WelbeNix
{
    [RequireComponent(typeof(Camera))]
    public class CinematicFilterEffect : MonoBehaviour
    {
        // Material applied to the rendered image; passthrough when null
        public Material filterMaterial = null;

        /// <summary>
        /// Unity calls this after the camera renders; a blit must always write dst, or the output
        /// goes black.
        /// </summary>
        void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            var mat = filterMaterial;
            if (mat != null)
            {
                // Delegate directly to Unity's blit system.
                Graphics.Blit(src, dst, mat);
            }
            else
            {
                // Fallback: passthrough blit.
                Graphics.Blit(src, dst);
            }
        }
    }
}
