/*
 * Builds sprite-shader materials and empty particle systems for the effects. The shader and a soft
 * round texture are made on first use and shared by every later material.
 */
using UnityEngine;

namespace BriteTia
{
    /// <summary>Gemensamt för våra egna partikelsystem: sprite-material gjort av kod.</summary>
    internal static class ParticleKit
    {
        private static Texture2D soft;
        private static Shader spriteShader;

        internal static Material Make(Color tint)
        {
            if (spriteShader == null)
            {
                // The shader comes from the default material of a throwaway SpriteRenderer,
                // destroyed right after.
                var probe = new GameObject("tmp");
                spriteShader = probe.AddComponent<SpriteRenderer>().sharedMaterial.shader;
                Object.Destroy(probe);
            }
            if (soft == null)
            {
                soft = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float r = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f)) / 32f;
                        float a = Mathf.Clamp01(1f - r);
                        // Alpha is (1 − r)², with r the distance from the centre over 32, so r =
                        // 0.5 gives 0.25.
                        soft.SetPixel(x, y, new Color(1, 1, 1, a * a)); // hård kärna, mjuk kant
                    }
                soft.Apply();
            }
            // Each call returns a new material, but they all share the cached shader and texture.
            return new Material(spriteShader) { mainTexture = soft, color = tint };
        }

        /// <summary>Tomt, stoppat system med rätt material.</summary>
        internal static ParticleSystem Create(string name, Vector3 pos, Color tint)
        {
            var go = new GameObject(name) { transform = { position = pos } };
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared, so the caller can set main, emission and shape before calling
            // Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = Make(tint);
            return ps;
        }
    }
}
