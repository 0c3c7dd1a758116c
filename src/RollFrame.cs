using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BriteTia
{
    /// <summary>
    /// Roll frame: a horizontally scrolling strip of rarity-weighted candidate icons inside a frame texture.
    /// The cell that stops in the middle is the prize. The spin decelerates over <see cref="SpinSeconds"/>;
    /// golden prizes stay masked until a short reveal.
    /// </summary>
    internal class RollFrame : MonoBehaviour
    {
        internal enum State { Idle, Spinning, Reveal, Done }

        internal State Current { get; private set; }
        internal System.Action OnDone;

        internal const float SpinSeconds = 4.6f;     // slot-style strip deceleration
        internal const float RevealSeconds = 1.1f;   // golden cards get a little more time

        private static Texture2D texFrame;
        internal static Texture2D FrameTexture { get { return texFrame ?? (texFrame = StarterRoll.LoadTexture("roll_frame.png")); } }

        private static Texture2D texCellBg;
        private const int Cells = 11;

        private readonly List<Cell> cells = new List<Cell>();
        private TextMeshProUGUI label;
        private float offset;
        private float spinFrom, spinTo, spinT, revealT;
        private float spacing;
        private int targetIndex = int.MinValue, lastTick;
        private Prize result;
        private bool revealed;

        private MenuPage soundPage;

        private class Cell
        {
            public RectTransform Rect;
            public RawImage Bg, Icon;
            public TextMeshProUGUI Mark;
        }

        /// <summary>Built in pixel coordinates of <paramref name="parent"/>, centred on <paramref name="center"/>.</summary>
        internal static RollFrame Create(RectTransform parent, Vector2 center, float width, float labelGap,
                                         float labelSize, MenuPage soundPage)
        {
            Texture2D tex = FrameTexture;
            // Returns null when the frame texture cannot be loaded. Callers must check for that.
            if (tex == null) return null;
            if (texCellBg == null) texCellBg = CellBackground();

            var font = FindFont();
            // Keeps the frame texture's aspect ratio.
            float height = width * tex.height / tex.width;

            RectTransform rt = NewRect("ObriDor Roll Frame", parent);
            Place(rt, center, new Vector2(width, height));
            var img = rt.gameObject.AddComponent<RawImage>();
            img.texture = tex;
            img.raycastTarget = false;

            var f = rt.gameObject.AddComponent<RollFrame>();
            f.soundPage = soundPage;

            // Strip viewport: the frame's inner lane, masked so the scroll enters/exits cleanly
            RectTransform vp = NewRect("Viewport", rt);
            vp.anchorMin = new Vector2(0.055f, 0.335f);
            vp.anchorMax = new Vector2(0.945f, 0.705f);
            vp.offsetMin = vp.offsetMax = Vector2.zero;
            vp.gameObject.AddComponent<RectMask2D>();

            // Square cells sized from the frame width, icon inset inside each cell
            float cell = width * 0.16f;
            // The spacing is wider than the 0.16 cell, leaving a gap of 2.5% of the frame width
            // between cards.
            f.spacing = width * 0.185f;
            float cellY = 0.44594595f;

            for (int i = 0; i < Cells; i++)
            {
                var c = new Cell();
                c.Rect = NewRect("Cell " + i, vp);
                c.Rect.anchorMin = c.Rect.anchorMax = new Vector2(0.5f, cellY);
                c.Rect.pivot = new Vector2(0.5f, 0.5f);
                c.Rect.sizeDelta = new Vector2(cell, cell);

                c.Bg = c.Rect.gameObject.AddComponent<RawImage>();
                c.Bg.texture = texCellBg;
                c.Bg.raycastTarget = false;

                RectTransform icon = NewRect("Icon", c.Rect);
                icon.anchorMin = Vector2.zero;
                icon.anchorMax = Vector2.one;
                // The bottom inset of 8% matches the opaque bright band at the bottom of the cell
                // background, so the icon leaves that edge visible.
                icon.offsetMin = new Vector2(cell * 0.04f, cell * 0.08f);
                icon.offsetMax = new Vector2(-cell * 0.04f, -cell * 0.02f);
                c.Icon = icon.gameObject.AddComponent<RawImage>();
                c.Icon.raycastTarget = false;

                RectTransform mk = NewRect("Mark", c.Rect);
                mk.anchorMin = Vector2.zero;
                mk.anchorMax = Vector2.one;
                mk.offsetMin = mk.offsetMax = Vector2.zero;
                c.Mark = mk.gameObject.AddComponent<TextMeshProUGUI>();
                if (font != null) c.Mark.font = font;
                c.Mark.text = "?";
                c.Mark.fontSize = cell * 0.8f;
                c.Mark.alignment = TextAlignmentOptions.Center;
                c.Mark.raycastTarget = false;

                f.cells.Add(c);
            }

            RectTransform lblRt = NewRect("Label", rt);
            lblRt.anchorMin = lblRt.anchorMax = new Vector2(0.5f, 0f);
            lblRt.pivot = new Vector2(0.5f, 0.5f);
            lblRt.anchoredPosition = new Vector2(0f, -labelGap);
            lblRt.sizeDelta = new Vector2(width * 1.2f, labelSize * 1.4f);
            f.label = lblRt.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) f.label.font = font;   // otherwise it falls back to LiberationSans (missing glyphs)
            f.label.fontSize = labelSize;
            f.label.alignment = TextAlignmentOptions.Center;
            f.label.textWrappingMode = TextWrappingModes.NoWrap;
            f.label.raycastTarget = false;
            f.label.text = "";

            // Resolve every candidate icon once up front, so the spin never waits on the icon resolver
            foreach (Item it in StarterRoll.AllItems) GunIcons.Get(it);
            f.UpdateCells();
            return f;
        }

        private static TMP_FontAsset FindFont()
        {
            if (MenuPageLobby.instance != null && MenuPageLobby.instance.roomNameText != null)
                return MenuPageLobby.instance.roomNameText.font;
            foreach (var t in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None))
                if (t.font != null) return t.font;
            return null;
        }

        private static Texture2D CellBackground()
        {
            // Near-white vertical gradient: RawImage.color tints it with the rarity colour
            var px = new Color32[4 * 64];
            for (int y = 0; y < 64; y++)
            {
                float t = y / 63f;                        // 0 = bottom, 1 = top
                // Rows below 8% of the height (rows 0 to 5 of 64) are fully opaque. Above that,
                // alpha fades from 0.75 to 0.18 toward the top.
                float a = t < 0.08f ? 1f : Mathf.Lerp(0.75f, 0.18f, (t - 0.08f) / 0.92f);
                float l = t < 0.08f ? 1f : 0.85f;         // bright bottom edge
                for (int x = 0; x < 4; x++) px[y * 4 + x] = new Color(l, l, l, a);
            }
            var tex = new Texture2D(4, 64, TextureFormat.RGBA32, false) { name = "ObriDor Cell" };
            // Clamp stops the top and bottom rows from bleeding into each other when the texture
            // is scaled.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(px);
            // The texture is made non-readable after upload, since it is never edited again.
            tex.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return tex;
        }

        internal static RectTransform NewRect(string name, Transform parent)
        {
            // Copying the parent's layer keeps the new UI on the same layer as the rest of that
            // canvas.
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            RectTransform r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            return r;
        }

        internal static void Place(RectTransform rt, Vector2 center, Vector2 size)
        {
            // With both anchors at the bottom-left, center is a pixel position measured from the
            // parent's bottom-left corner.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = center;
            rt.sizeDelta = size;
        }

        /// <summary>Start the deceleration towards <paramref name="prize"/> sitting in the middle.</summary>
        internal void Spin(Prize prize)
        {
            result = prize;
            Current = State.Spinning;
            revealed = !prize.Golden;   // golden prizes stay masked until the reveal
            spinFrom = offset;
            // The strip always travels 30 to 35 whole cells past the current position. For
            // example, offset 12.3 gives a target of 43 to 48, so the prize lands on an integer
            // index that is drawn at rel 0.
            targetIndex = Mathf.CeilToInt(offset) + 30 + UnityEngine.Random.Range(0, 6);
            spinTo = targetIndex;
            spinT = 0f;
            // The first tick sounds only once the strip crosses into a new cell, not on the very
            // first frame.
            lastTick = Mathf.RoundToInt(offset);
            label.text = "";
        }

        /// <summary>Present a finished result without animation or sound.</summary>
        internal void ShowResult(Prize prize)
        {
            result = prize;
            // The result is placed at index 0, and Finish moves offset there, so it appears in the
            // middle without a spin.
            targetIndex = 0;
            Finish(sound: false);
            UpdateCells();
        }

        private void Sound(MenuManager.MenuClickEffectType type, float pitch = -1f)
        {
            if (MenuManager.instance != null)
                MenuManager.instance.MenuEffectClick(type, soundPage, pitch);
        }

        private void Update()
        {
            switch (Current)
            {
                case State.Idle:
                    offset += Time.deltaTime * 0.6f;     // gentle wander through the pool
                    break;

                case State.Spinning:
                    spinT += Time.deltaTime / SpinSeconds;
                    float t = Mathf.Clamp01(spinT);
                    // This is an ease-out quartic. At t = 0.5 the strip has already covered 93.75%
                    // of the distance, so most of the time is spent on the last few cells.
                    offset = Mathf.Lerp(spinFrom, spinTo, 1f - Mathf.Pow(1f - t, 4f));   // slot-style deceleration
                    int tick = Mathf.RoundToInt(offset);
                    if (tick != lastTick)
                    {
                        lastTick = tick;
                        if (MenuManager.instance != null)
                            MenuManager.instance.MenuEffectHover(Mathf.Lerp(1.4f, 0.8f, t), 0.6f);  // cog ticks
                    }
                    if (t >= 1f)
                    {
                        // Snap to the exact integer so the winning cell sits precisely in the
                        // middle and floating-point drift cannot leave it a fraction off.
                        offset = targetIndex;
                        if (result.Golden) { Current = State.Reveal; revealT = 0f; }
                        else Finish(sound: true);
                    }
                    break;

                case State.Reveal:
                    revealT += Time.deltaTime / RevealSeconds;
                    // At 0.45 of RevealSeconds (about 0.5 s) the golden card is unmasked with a
                    // raised-pitch click. The card stays up until revealT reaches 1.
                    if (!revealed && revealT >= 0.45f)
                    {
                        revealed = true;
                        Sound(MenuManager.MenuClickEffectType.Action, 1.5f);
                    }
                    if (revealT >= 1f) Finish(sound: true);
                    break;
            }
            UpdateCells();
        }

        private void Finish(bool sound)
        {
            Current = State.Done;
            offset = targetIndex;
            revealed = true;
            label.text = result.Item.itemName.ToUpperInvariant();
            // TierColors is indexed by the prize tier, so Finish needs a non-null result with a
            // valid tier.
            label.color = Color.Lerp(StarterRoll.TierColors[result.Tier], Color.white, 0.25f);
            if (sound) Sound(MenuManager.MenuClickEffectType.Confirm);
            // CaseOverlay uses this callback to schedule its fade-out.
            if (OnDone != null) OnDone();
        }

        // ---- rendering ---------------------------------------------------------------------------------

        /// <summary>Cheap deterministic per-slot hash; it only decides background cards that are never the winner.</summary>
        internal static float Hash01(int index, uint salt)
        {
            int h = index * unchecked((int)0x9E3779B1) ^ (int)salt;
            h = (h ^ (h >>> 13)) * 0x5BD1E995;
            // The low 24 bits are divided by 2^24, so the result is in [0, 1). For example,
            // 8388608 gives 0.5.
            return (uint)((h ^ (h >>> 15)) & 0xFFFFFF) / 16777216f;
        }

        private Prize PrizeAt(int index)
        {
            // Only the chosen slot shows the real prize. Every other index comes from the
            // deterministic strip, so a cell keeps the same card from frame to frame.
            if (index == targetIndex && result != null) return result;
            return StripPrize(index);
        }

        internal static Prize StripPrize(int index)
        {
            // xorshift the per-slot hash: a pure Knuth multiply has its high bits barely move for consecutive indices
            return StarterRoll.Pick(Hash01(index, 0x9E3779B9u), Hash01(index, 0x85EBCA6Bu));
        }

        private void UpdateCells()
        {
            // Eleven cells cover floor(offset)-5 through floor(offset)+5. For example, offset 43
            // shows indices 38 to 48 with index 43 at rel 0.
            int first = Mathf.FloorToInt(offset) - Cells / 2;
            for (int i = 0; i < cells.Count; i++)
            {
                int index = first + i;
                float rel = index - offset;
                Cell c = cells[i];
                Prize prize = PrizeAt(index);
                // This relies on the enum order Idle, Spinning, Reveal, Done. During Spinning the
                // target counts as a plain strip cell, so a golden prize stays masked until the
                // reveal.
                bool target = index == targetIndex && Current >= State.Reveal;
                // Golden cards that are not the winner are always drawn masked. The golden winner
                // is unmasked only after the reveal sets revealed.
                bool masked = prize != null && prize.Golden && (!target || !revealed);

                c.Rect.anchoredPosition = new Vector2(rel * spacing, 0);
                // Scale and alpha reach their outer values one spacing from the centre. Only the
                // middle cell grows toward 1.12.
                float mag = Mathf.Min(1f, Mathf.Abs(rel));
                float scale = Mathf.Lerp(1.12f, 0.82f, mag);
                float alpha = Current == State.Done ? (Mathf.Abs(rel) < 0.5f ? 1f : 0.3f)
                            : Current == State.Reveal ? (target ? 1f : 0.3f)
                            : Current == State.Idle ? 0.55f
                            : Mathf.Lerp(1f, 0.55f, mag);
                if (target && Current == State.Reveal)
                {
                    // quick wobbling punch-in, then it settles back to normal size
                    float p = revealT < 0.45f ? Mathf.Sin(revealT / 0.45f * Mathf.PI * 3f) * 0.06f + (revealT / 0.45f) * 0.15f
                                              : Mathf.Lerp(0.3f, 0f, (revealT - 0.45f) / 0.55f);
                    scale *= 1f + p;
                }
                c.Rect.localScale = Vector3.one * scale;

                Color col = prize != null ? StarterRoll.TierColors[prize.Tier] : Color.gray;
                c.Bg.color = new Color(col.r, col.g, col.b, alpha * 0.9f);

                Texture2D icon = prize != null && !masked ? GunIcons.Get(prize.Item) : null;
                c.Icon.texture = icon;
                c.Icon.enabled = icon != null;
                c.Icon.color = new Color(1, 1, 1, alpha);

                c.Mark.enabled = masked;
                c.Mark.color = new Color(1f, 0.95f, 0.75f, alpha);
            }
        }

        /// <summary>
        /// Sorts our UI to just below the menu cursor in sibling order, so the cursor stays drawn on top.
        /// </summary>
        internal static void PlaceBelowCursor(RectTransform root)
        {
            Transform parent = root.parent;
            root.SetAsLastSibling();   // no menuCursor yet = accepted fallback
            for (Transform t = MenuCursor.instance != null ? MenuCursor.instance.transform : null; t != null; t = t.parent)
            {
                // Walk up from the cursor to the ancestor that shares root's parent. Taking that
                // ancestor's sibling index puts root directly beneath it in draw order. If the
                // cursor is not under the same parent, root stays last.
                if (t.parent == parent)
                {
                    if (t != root) root.SetSiblingIndex(t.GetSiblingIndex());
                    return;
                }
            }
        }
    }

    // ------------------------------------------------------------------------------------------------------

    /// <summary>
    /// Adds the starter-gun roll panel to the lobby page of a fresh run.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageLobby), "Start")]
    internal static class LobbyRollPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MenuPageLobby __instance)
        {
            try
            {
                if (!Plugin.StarterGun.Value || !StarterRoll.Available) return;
                // A non-zero loadLevel means the run is already past its start, so no roll panel
                // is added.
                if (RunManager.instance != null && RunManager.instance.loadLevel != 0) return;   // only on a fresh lobby
                __instance.gameObject.AddComponent<StarterRollUI>();
            }
            catch (System.Exception e) { Plugin.Log.LogError("Startvapen-UI: " + e); }
        }
    }

    /// <summary>
    /// The lobby roll panel: the roll frame and a button that rolls once, shown while the lobby page is open.
    /// </summary>
    internal class StarterRollUI : MonoBehaviour
    {
        private static Texture2D texUp, texDown;

        private MenuPage page;
        private RectTransform root, button;
        private RawImage buttonImg;
        private RollFrame frame;
        private bool used;          // true once a roll exists for this run — no rerolls
        private float hover;

        private void Start()
        {
            try { Build(); }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Startvapen-UI: " + e);
                // Tear down a half-built panel. With root null, Update does nothing from then on.
                if (root != null) Destroy(root.gameObject);
                root = null;
            }
        }

        private void Build()
        {
            page = GetComponent<MenuPage>();

            RectTransform hud = HUDCanvas.instance != null ? HUDCanvas.instance.rect : null;
            if (hud == null) { Plugin.Log.LogWarning("Startvapen: HUDCanvas saknas."); return; }

            if (texUp == null) texUp = StarterRoll.LoadTexture("roll_button_up.png");
            if (texDown == null) texDown = StarterRoll.LoadTexture("roll_button_down.png");
            // If any texture is missing, root stays null and the panel simply never appears.
            if (texUp == null || texDown == null || RollFrame.FrameTexture == null) return;

            // Full-screen root, sorted just under the cursor
            float W = hud.rect.width, H = hud.rect.height;
            RectTransform r = RollFrame.NewRect("ObriDor Starter Roll", hud);
            r.anchorMax = r.anchorMin = r.pivot = Vector2.zero;
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = new Vector2(W, H);
            RollFrame.PlaceBelowCursor(r);
            root = r;
            // Frame is 40% of the screen width, on the right side; the button sits below it
            float fw = W * 0.4f;
            float fh = fw * RollFrame.FrameTexture.height / RollFrame.FrameTexture.width;
            // The frame's bottom edge sits at 42% of the screen height.
            frame = RollFrame.Create(root, new Vector2(W * 0.735f, H * 0.42f + fh * 0.5f), fw,
                                     H * 0.035f, H * 0.045f, page);

            float bh = H * 0.32f;
            float bw = bh * texUp.width / texUp.height;
            button = RollFrame.NewRect("Button", root);
            // With H = 1080, the button spans about 32 to 378 px. The label centred 37.8 px below
            // the frame bottom (453.6) spans about 382 to 450 px, so it sits between the two.
            RollFrame.Place(button, new Vector2(W * 0.735f, H * 0.03f + bh * 0.5f), new Vector2(bw, bh));
            buttonImg = button.gameObject.AddComponent<RawImage>();
            buttonImg.texture = texUp;
            buttonImg.raycastTarget = false;

            // Already rolled this run: show the earned result instead of an empty roll screen. No sound, no flash.
            Prize earned = StarterRoll.LocalRoll;
            if (earned != null)
            {
                used = true;
                buttonImg.texture = texDown;
                frame.ShowResult(earned);
            }

            Plugin.Log.LogInfo(string.Format("Startvapen-UI skapad ({0:F0}x{1:F0}).", W, H));
        }

        private void OnDestroy() { if (root != null) Destroy(root.gameObject); }

        private bool Visible()
        {
            return page != null && MenuManager.instance != null
                   && MenuManager.instance.currentMenuPage == page;
        }

        private void Update()
        {
            if (root == null) return;
            bool visible = Visible();
            if (root.gameObject.activeSelf != visible)
            {
                root.gameObject.SetActive(visible);
                // Re-sort each time the page is shown, because the cursor may have been
                // re-parented or re-ordered in the meantime.
                if (visible) RollFrame.PlaceBelowCursor(root);   // cursor is back at the button each entry
            }
            if (!visible) return;

            // used blocks every later click, so each run allows exactly one roll.
            bool hot = !used && page.isInteractable && Hovering();
            // At 8 per second, the hover scale takes 0.125 s to go fully in or out.
            hover = Mathf.MoveTowards(hover, hot ? 1f : 0f, Time.deltaTime * 8f);
            if (hot && SemiFunc.InputDown(InputKey.Grab)) Roll();
            button.localScale = Vector3.one * (1f + hover * 0.05f);   // restrained: the gun icon is louder than the button
        }

        private bool Hovering()
        {
            Vector2 p = SemiFunc.UIMousePosToUIPos();
            // The mouse position is compared directly with anchoredPosition, which is in pixels
            // from the full-screen root's bottom-left. Both values must be in that same space.
            Vector2 c = button.anchoredPosition, s = button.sizeDelta * 0.5f;
            return Mathf.Abs(p.x - c.x) <= s.x && Mathf.Abs(p.y - c.y) <= s.y;
        }

        // ---- actions -----------------------------------------------------------------------------------

        private void Roll()
        {
            Prize prize = StarterRoll.RandomPrize();
            // Without a prize, the button stays usable and nothing is recorded.
            if (prize == null) return;
            used = true;
            // The roll is recorded before the animation, so leaving the lobby mid-spin still keeps
            // it. Build then shows it through LocalRoll.
            StarterRoll.SetLocalRoll(prize);
            buttonImg.texture = texDown;
            if (MenuManager.instance != null)
                MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Action, page);
            frame.Spin(prize);
        }
    }

    // ------------------------------------------------------------------------------------------------------

    /// <summary>
    /// A roll shown over the HUD: the frame spins to the prize, then fades out by itself.
    /// </summary>
    internal class CaseOverlay : MonoBehaviour
    {
        private RectTransform root;
        private CanvasGroup group;
        private float closeAt = -1f;

        internal static void Show(Prize prize)
        {
            RectTransform hud = HUDCanvas.instance != null ? HUDCanvas.instance.rect : null;
            if (hud == null || RollFrame.FrameTexture == null) return;

            float W = hud.rect.width, H = hud.rect.height;
            RectTransform r = RollFrame.NewRect("ObriDor Case Overlay", hud);
            r.anchorMin = r.anchorMax = r.pivot = Vector2.zero;
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = new Vector2(W, H);
            RollFrame.PlaceBelowCursor(r);

            var ov = r.gameObject.AddComponent<CaseOverlay>();
            ov.root = r;
            ov.group = r.gameObject.AddComponent<CanvasGroup>();
            // The overlay never takes clicks or focus away from the HUD underneath.
            ov.group.blocksRaycasts = false;
            ov.group.interactable = false;

            // Wide banner in the upper half of the screen
            RollFrame f = RollFrame.Create(r, new Vector2(W * 0.5f, H * 0.62f), W * 0.5f,
                                           H * 0.04f, H * 0.05f, null);
            if (f == null) { Destroy(r.gameObject); return; }
            // The result stays visible for 2.5 s after the spin finishes.
            f.OnDone = () => ov.closeAt = Time.time + 2.5f;
            f.Spin(prize);
        }

        private void Update()
        {
            if (closeAt < 0f) return;
            float left = closeAt - Time.time;
            // Fade out over the final 0.5 s. Destroying root also removes this component, since
            // the component lives on root.
            if (left < 0.5f) group.alpha = Mathf.Clamp01(left / 0.5f);
            if (left <= 0f) Destroy(root.gameObject);
        }
    }

    // ------------------------------------------------------------------------------------------------------

    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    internal static class RunStart
    {
        private static bool moneyPending;

        /// <summary>Starting money: the configured amount per player times the players in the room (at least one).</summary>
        internal static int StartMoney()
        {
            int players = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                ? PhotonNetwork.CurrentRoom.PlayerCount : 1;
            // For example, 500 per player with 3 players in the room gives 1500. When not in a
            // room, one player is assumed.
            return Plugin.StartMoneyPerPlayer.Value * System.Math.Max(1, players);
        }

        [HarmonyPrefix]
        private static void Prefix(RunManager __instance, bool _levelFailed, ref RunManager.ChangeLevelType _changeLevelType)
        {
            // Only the start of a fresh run from the main or lobby menu
            if (_levelFailed) return;
            if (_changeLevelType != RunManager.ChangeLevelType.RunLevel && _changeLevelType != RunManager.ChangeLevelType.Normal) return;
            if (__instance.levelCurrent != __instance.levelMainMenu && __instance.levelCurrent != __instance.levelLobbyMenu) return;
            if (__instance.levelsCompleted != 0 || __instance.loadLevel != 0) return;
            // Any balance means a run is already in progress (e.g. a rejoin): no new start
            if (SemiFunc.StatGetRunCurrency() > 0) return;
            if (Plugin.ShopFirst.Value)
            {
                // Changing the ref argument redirects this first level change to the shop.
                _changeLevelType = RunManager.ChangeLevelType.Shop;
                Plugin.Log.LogInfo("Ny run: första stoppet blir shoppen.");
            }
            // Only the master client or a singleplayer game starts a new run for StarterRoll.
            if (SemiFunc.IsMasterClientOrSingleplayer()) StarterRoll.OnNewRun();
            if (Plugin.StartMoneyPerPlayer.Value > 0 && SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Pay the start money now; OnShopInitialize restores it if the shop comes up with less
                SemiFunc.StatSetRunCurrency(StartMoney());
                // This lets OnShopInitialize check the balance once more on the first shop of this
                // run.
                moneyPending = true;
                Plugin.Log.LogInfo($"Startpengar: {StartMoney()}K.");
            }
        }

        [HarmonyPostfix]
        private static void Postfix(RunManager __instance)
        {
            // On the run's first level the starter roll has been handed on: the next fresh lobby rolls again.
            if (SemiFunc.RunIsLevel() && __instance.levelsCompleted == 0 && StarterRoll.LocalRoll != null)
                StarterRoll.SetLocalRoll(null);
        }

        internal static void OnShopInitialize()
        {
            if (!moneyPending) return;
            // The flag is cleared first, so the check runs at most once per run start, even when
            // the conditions below fail.
            moneyPending = false;
            // Master only, and only before the first completed level
            if (!SemiFunc.IsMasterClientOrSingleplayer() || RunManager.instance.levelsCompleted != 0) return;
            int want = StartMoney();
            if (SemiFunc.StatGetRunCurrency() < want)
            {
                SemiFunc.StatSetRunCurrency(want);
                // The shop's own total is updated as well, so the shop works with the restored
                // amount.
                ShopManager.instance.totalCurrency = want;
                Plugin.Log.LogInfo($"Startpengar återställda till {want}K.");
            }
        }
    }
}
