using UnityEngine;

namespace BriteTia
{
    /// <summary>
    /// Ljusgranatens blixt: en vit Screen Overlay som lägger sig över synfältet och klingar ut,
    /// starkast nära explosionen och rakt framför kameran.
    /// </summary>
    internal static class Flash
    {
        private const float Range = 16f;

        /// <summary>Blinda den lokala spelaren om kameran ser explosionen.</summary>
        internal static void Blind(Vector3 pos)
        {
            var cam = Camera.main;
            if (cam == null) return;
            Vector3 to = pos - cam.transform.position;
            float d = to.magnitude;
            if (d > Range) return;
            // The end point is pulled 0.3 m toward the camera, so the surface the grenade lies on
            // does not count as cover.
            if (Physics.Linecast(cam.transform.position, pos + (cam.transform.position - pos).normalized * 0.3f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)) return;
            // Starkast rakt in i ansiktet, svagare från sidan
            float facing = Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(Vector3.Dot(cam.transform.forward, to.normalized)));
            // Strength is full within 3.2 m. At 8 m, facing the explosion, it is 0.7 with a 1.26 s
            // hold.
            float strength = Mathf.Clamp01(1.2f - d / Range) * facing;
            ScreenOverlay.Flash(strength, 1.8f * strength, 2.5f);
        }
    }
}
