using UnityEngine;
using UnityEngine.UI;

namespace BriteTia
{
    /// <summary>
    /// Ett vitt täcke över skärmen, Screen Overlay längst upp i renderingsordningen. Används till blixten
    /// från ljusgranaterna: en stadigvarande nivå kan sättas, blixten lägger sig ovanpå och klingar ut.
    /// </summary>
    internal class ScreenOverlay : MonoBehaviour
    {
        private static ScreenOverlay inst;
        private Image image;
        private float target = -1f;   // stadigvarande nivå när blixten inte är igång
        // fade starts above zero, so a Clear before any flash leaves alpha 0, not 0 × infinity (NaN).
        private float hold, fade = 1f, peak, holdEnd;

        /// <summary>
        /// Created on first use and kept across scene loads; every call shares this one instance.
        /// </summary>
        private static ScreenOverlay Get()
        {
            if (inst != null) return inst;
            var go = new GameObject("ObriDor Overlay");
            DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Screen-space overlay with a very high sorting order, so it draws over canvases with
            // a lower order.
            canvas.sortingOrder = 32000;
            var child = new GameObject("White");
            child.transform.SetParent(go.transform, false);
            var rt = child.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            inst = go.AddComponent<ScreenOverlay>();
            inst.image = child.AddComponent<Image>();
            // Clicks still reach the UI underneath.
            inst.image.raycastTarget = false;
            inst.image.color = new Color(1, 1, 1, 0);
            return inst;
        }

        /// <summary>Blixt: stark i ansiktet, klingar ut. Tar över från det stadigvarande täcket.</summary>
        internal static void Flash(float strength, float holdSeconds, float fadeSeconds)
        {
            var o = Get();
            // Compares with the alpha currently on screen, so a steady level above the new
            // strength also drops the flash.
            if (strength < o.CurrentAlpha()) return; // svagare blixt ersätter aldrig en starkare som hinner
            // A flash removes the steady level, and the level does not return afterwards.
            o.target = -1f;
            o.peak = Mathf.Clamp01(strength);
            o.hold = holdSeconds;
            // The floor keeps the fade division in Update away from zero.
            o.fade = Mathf.Max(0.01f, fadeSeconds);
            o.holdEnd = Time.time + holdSeconds;
        }

        /// <summary>Stadigvarande nivå. Kvarstår tills vidare.</summary>
        internal static void SetLevel(float alpha)
        {
            Get().target = Mathf.Clamp01(alpha);
        }

        internal static void Clear()
        {
            if (inst == null) return;
            inst.target = -1f;
            inst.peak = 0f;
            inst.holdEnd = 0f;
        }

        private float CurrentAlpha()
        {
            return image != null ? image.color.a : 0f;
        }

        private void Update()
        {
            float a;
            // A steady level wins over the flash. After the hold, the flash fades linearly: peak
            // 0.8 with fade 2.5 s shows 0.4 at 1.25 s past holdEnd.
            if (target >= 0f) a = target;
            else if (Time.time < holdEnd) a = peak;
            else a = Mathf.Max(0f, peak * (1f - (Time.time - holdEnd) / fade));
            image.color = new Color(1f, 1f, 1f, a);
        }
    }
}
