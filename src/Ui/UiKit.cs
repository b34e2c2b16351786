using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace DrainTarPit.Ui
{
    // ------------------------------------------------------------------
    //  UiKit: UI Toolkit panel with styling defaults. All visuals in this
    //  mod go through here. Everything is measured against reference
    //  resolution 1920x1080, scaled with the screen size and matched to
    //  its height.
    // ------------------------------------------------------------------
    internal static class UiKit
    {
        internal static PanelSettings Settings { get; private set; }
        private static UIDocument _doc;

        // The palette, taken from the chosen frame.
        internal static readonly Color Panel = new Color(0.075f, 0.058f, 0.043f, 0.96f);
        internal static readonly Color PanelLight = new Color(0.125f, 0.098f, 0.072f, 0.96f);
        internal static readonly Color PanelHover = new Color(0.19f, 0.145f, 0.098f, 0.96f);
        internal static readonly Color Border = new Color(0.45f, 0.33f, 0.17f, 0.95f);
        internal static readonly Color Gold = new Color(1.00f, 0.72f, 0.36f, 1f);
        internal static readonly Color GoldDim = new Color(0.72f, 0.52f, 0.26f, 1f);
        internal static readonly Color Text = new Color(0.92f, 0.87f, 0.77f, 1f);
        internal static readonly Color TextDim = new Color(0.70f, 0.64f, 0.55f, 1f);
        internal static readonly Color Track = new Color(0.030f, 0.025f, 0.020f, 1f);
        internal static readonly Color OnDark = new Color(0.10f, 0.07f, 0.03f, 1f);

        // Sizes, in reference pixels (1920x1080). Everything scales from
        // these, so nothing below has to care about the window size.
        internal const int TitleSize = 34;
        internal const int SectionSize = 24;
        internal const int FontSize = 22;
        internal const int ButtonSize = 21;
        internal const int SmallSize = 18;

        internal static VisualElement Root
        {
            get
            {
                if (_doc == null) Create();
                return _doc != null ? _doc.rootVisualElement : null;
            }
        }

        internal static void Reset()
        {
            if (_doc != null) UnityEngine.Object.DestroyImmediate(_doc.gameObject);
            _doc = null;
        }

        private static void Create()
        {
            try
            {
                var ps = ScriptableObject.CreateInstance<PanelSettings>();
                ps.name = "DTP_PanelSettings";
                ps.scaleMode = PanelScaleMode.ScaleWithScreenSize;
                ps.referenceResolution = new Vector2Int(1920, 1080);
                ps.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
                ps.match = 1.0f; // the height: menus are laid out to it
                ps.sortingOrder = 500f;
                Settings = ps;

                var go = new GameObject("DTP_UI");
                if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(go);
                _doc = go.AddComponent<UIDocument>();
                _doc.panelSettings = ps;

                var root = _doc.rootVisualElement;
                root.style.position = Position.Absolute;
                root.style.left = 0;
                root.style.top = 0;
                root.style.right = 0;
                root.style.bottom = 0;
                // Invisible to the mouse: the panel spans the whole screen,
                // and the window covers only its middle, so the game world
                // keeps the mouse everywhere in between.
                root.pickingMode = PickingMode.Ignore;

                string fonts = LoadFonts();

                // Body font, shared (inherited) by every label and button.
                Font(root, false);
                root.style.color = Text;
                root.style.fontSize = FontSize;

                UiLog.Verbose("UiKit: UI Toolkit panel made (scale with screen " + Screen.width + "x" + Screen.height +
                              " from 1920x1080, " + fonts + ")");
            }
            catch (Exception e)
            {
                UiLog.Error("UiKit: UI Toolkit could not be started - the DrainTarPit menus are not available: " + e);
                _doc = null;
            }
        }

        // The two Valheim fonts, 'Norse' and 'Norsebold', are found among
        // the loaded Font objects by name. From each, a font asset is built
        // with an emoji font behind it as a fallback: the loaded
        // 'NotoEmoji-Regular' if there is one, otherwise an OS emoji font.
        // The title face is the bold cut, 'Norsebold'; the body face is
        // 'Norse'. If only one is found it serves for both.
        private static Font _bodyFont, _titleFont;
        private static FontAsset _bodyAsset, _titleAsset;

        private static string LoadFonts()
        {
            Font emojiFont = null;
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
            {
                if (f == null) continue;
                string n = f.name;
                if (n == "Norse") _bodyFont = f;
                else if (n == "Norsebold") _titleFont = f;
                else if (n == "NotoEmoji-Regular") emojiFont = f;
            }
            if (_titleFont == null) _titleFont = _bodyFont;
            if (_bodyFont == null) _bodyFont = _titleFont;
            if (emojiFont == null)
                emojiFont = UnityEngine.Font.CreateDynamicFontFromOSFont(
                    new[] { "Segoe UI Emoji", "Segoe UI Symbol", "Noto Emoji" }, 32);

            FontAsset emoji = MakeAsset(emojiFont, null);
            _bodyAsset = MakeAsset(_bodyFont, emoji);
            _titleAsset = _titleFont == _bodyFont ? _bodyAsset : MakeAsset(_titleFont, emoji);

            return "text font " + Describe(_bodyFont, _bodyAsset) + ", title font " + Describe(_titleFont, _titleAsset) +
                   ", emoji font " + Describe(emojiFont, emoji);
        }

        private static string Describe(Font f, FontAsset a)
        {
            return f == null
                ? "MISSING"
                : "'" + f.name + "'" + (a != null ? " (font asset made)" : " (legacy font, no emoji fallback)");
        }

        private static FontAsset MakeAsset(Font f, FontAsset fallback)
        {
            if (f == null) return null;
            try
            {
                FontAsset a = FontAsset.CreateFontAsset(f);
                if (a == null)
                {
                    UiLog.Warn("UiKit: font asset from '" + f.name + "' could not be made");
                    return null;
                }
                a.name = "DTP_" + f.name;
                if (fallback != null)
                {
                    if (a.fallbackFontAssetTable == null) a.fallbackFontAssetTable = new List<FontAsset>();
                    a.fallbackFontAssetTable.Add(fallback);
                }
                return a;
            }
            catch (Exception e)
            {
                UiLog.Warn("UiKit: font asset from '" + f.name + "' failed: " + e.Message);
                return null;
            }
        }

        internal static void Font(VisualElement e, bool title)
        {
            FontAsset a = title ? _titleAsset : _bodyAsset;
            Font f = title ? _titleFont : _bodyFont;
            if (a != null) e.style.unityFontDefinition = FontDefinition.FromSDFFont(a);
            else if (f != null) e.style.unityFont = f;
        }

        // ------------------------------------------------------------------
        //  Style helpers
        // ------------------------------------------------------------------
        internal static void Radius(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = r;
            e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r;
            e.style.borderBottomRightRadius = r;
        }

        internal static void Borders(VisualElement e, float w, Color c)
        {
            e.style.borderTopWidth = w;
            e.style.borderRightWidth = w;
            e.style.borderBottomWidth = w;
            e.style.borderLeftWidth = w;
            e.style.borderTopColor = c;
            e.style.borderRightColor = c;
            e.style.borderBottomColor = c;
            e.style.borderLeftColor = c;
        }

        internal static void Pad(VisualElement e, float v, float h)
        {
            e.style.paddingTop = v;
            e.style.paddingBottom = v;
            e.style.paddingLeft = h;
            e.style.paddingRight = h;
        }

        // Colours glide instead of snapping when they change.
        internal static void Fade(VisualElement e, params string[] props)
        {
            var p = new List<StylePropertyName>();
            foreach (string s in props) p.Add(new StylePropertyName(s));
            e.style.transitionProperty = p;
            e.style.transitionDuration = new List<TimeValue> { new TimeValue(0.12f, TimeUnit.Second) };
        }

        internal static Label Label(string text, float size, Color color, bool title = false)
        {
            var l = new Label(text);
            l.pickingMode = PickingMode.Ignore;
            l.style.fontSize = size;
            l.style.color = color;
            if (title) Font(l, true);
            return l;
        }

        // ------------------------------------------------------------------
        //  Window chrome. Every window in the mod is the same shape: dark
        //  panel, gold border, gold title, X, content area, footer line.
        //  The panel is 760 reference pixels wide (at most 60% of the
        //  screen) and 70% of the height, and opens 5% in from the right
        //  edge with 15% of screen height above it. The content area
        //  scrolls when it is taller than that.
        // ------------------------------------------------------------------
        internal static VisualElement Window(string title, string footer, Action onClose, out UiScroll body)
        {
            var win = new VisualElement { name = "dtp-window" };
            win.style.position = Position.Absolute;
            win.style.width = 760f;
            win.style.maxWidth = Length.Percent(60);
            win.style.height = Length.Percent(70);
            win.style.right = Length.Percent(5);
            win.style.left = StyleKeyword.Auto;
            win.style.top = Length.Percent(15);
            UiLog.Verbose("UiKit: window '" + title + "' opened 5% from the right edge, 15% from the top");
            win.style.backgroundColor = Panel;
            Radius(win, 8);
            Borders(win, 2, Border);
            win.style.borderTopColor = Gold;
            win.style.flexDirection = FlexDirection.Column;
            win.pickingMode = PickingMode.Position;
            // Anything under the window is stopped here too.
            win.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());

            // --- the title bar. This is the window's handle. ---
            var bar = new VisualElement();
            bar.style.flexDirection = FlexDirection.Row;
            bar.style.justifyContent = Justify.SpaceBetween;
            bar.style.alignItems = Align.Center;
            bar.style.flexShrink = 0;
            Pad(bar, 12, 18);
            bar.style.borderBottomWidth = 1;
            bar.style.borderBottomColor = Border;

            var t = Label(title.ToUpperInvariant(), TitleSize, Gold, title: true);
            t.style.letterSpacing = 2;
            bar.Add(t);
            bar.Add(UiControls.Button("X", onClose));
            win.Add(bar);

            Drag(bar, win);

            body = new UiScroll(title);
            Pad(body.Content, 14, 18);
            win.Add(body.Root);

            // --- the footer line ---
            var foot = Label(footer ?? "", SmallSize, TextDim);
            foot.style.alignSelf = Align.Center;
            foot.style.marginTop = 4;
            foot.style.marginBottom = 8;
            foot.style.flexShrink = 0;
            win.Add(foot);

            return win;
        }

        // Dragging: move the window by its title bar. The position is
        // clamped so a window can never be lost off the edge of the screen.
        private static void Drag(VisualElement handle, VisualElement target)
        {
            bool dragging = false;
            Vector2 pointerAnchor = Vector2.zero, panelAnchor = Vector2.zero;

            handle.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0 || e.target is Button) return;
                dragging = true;
                pointerAnchor = e.position;
                panelAnchor = new Vector2(target.layout.x, target.layout.y);
                // Pinned by its left edge where it stands now, so a press with no move leaves it put.
                target.style.left = panelAnchor.x;
                target.style.right = StyleKeyword.Auto;
                PointerCaptureHelper.CapturePointer(handle, e.pointerId);
            }, TrickleDown.NoTrickleDown);

            handle.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (!dragging) return;
                Vector2 topLeft = panelAnchor + (Vector2)e.position - pointerAnchor;
                VisualElement parent = target.parent;
                float maxRight = parent != null ? parent.resolvedStyle.width - 80f : 2000f;
                float maxDown = parent != null ? parent.resolvedStyle.height - 40f : 2000f;
                target.style.left = Mathf.Clamp(topLeft.x, -target.resolvedStyle.width + 80f, maxRight);
                target.style.top = Mathf.Clamp(topLeft.y, 0f, maxDown);
            }, TrickleDown.NoTrickleDown);

            handle.RegisterCallback<PointerUpEvent>(e =>
            {
                if (!dragging) return;
                dragging = false;
                PointerCaptureHelper.ReleasePointer(handle, e.pointerId);
                UiLog.Verbose("UiKit: window moved to " + target.resolvedStyle.left.ToString("0") + ", " +
                              target.resolvedStyle.top.ToString("0"));
            }, TrickleDown.NoTrickleDown);
        }
    }

    // ------------------------------------------------------------------
    //  Logging, routed. These write to the Unity log by default and can
    //  be retargeted by replacing the sinks.
    // ------------------------------------------------------------------
    public static class UiLog
    {
        public static Action<string> VerboseSink = s => UnityEngine.Debug.Log("[DTP UI] " + s);
        public static Action<string> WarnSink = s => UnityEngine.Debug.LogWarning("[DTP UI] " + s);
        public static Action<string> ErrorSink = s => UnityEngine.Debug.LogError("[DTP UI] " + s);

        public static void Verbose(string s) => VerboseSink?.Invoke(s);
        public static void Warn(string s) => WarnSink?.Invoke(s);
        public static void Error(string s) => ErrorSink?.Invoke(s);
    }

    // ------------------------------------------------------------------
    //  UiScroll - the window's content area, scrolling by offsetting its
    //  content rather than by UnityEngine.UIElements.ScrollView, so the
    //  scrollbar's look is the mod's own and not the toolkit's default.
    //  The content is laid out on its own: the viewport clips, the inner
    //  block holds the real height, and the offset moves the block.
    // ------------------------------------------------------------------
    internal sealed class UiScroll
    {
        private const float BarWidth = 8f;
        private const float WheelStep = 60f;
        private const float MinThumb = 28f;

        internal readonly VisualElement Root;
        internal readonly VisualElement Content;
        private readonly VisualElement _viewport, _bar, _thumb;
        private float _offset;
        private readonly string _name;

        internal UiScroll(string name)
        {
            _name = name;
            Root = new VisualElement { name = "dtp-scroll", userData = this };
            Root.style.flexDirection = FlexDirection.Row;
            Root.style.flexGrow = 1;
            Root.style.flexShrink = 1;
            Root.style.minHeight = 40;

            _viewport = new VisualElement();
            _viewport.style.flexGrow = 1;
            _viewport.style.flexShrink = 1;
            _viewport.style.overflow = Overflow.Hidden;
            Root.Add(_viewport);

            Content = new VisualElement();
            Content.style.position = Position.Absolute;
            Content.style.left = 0;
            Content.style.right = 0;
            Content.style.top = 0;
            Content.style.flexDirection = FlexDirection.Column;
            _viewport.Add(Content);

            _bar = new VisualElement();
            _bar.style.width = BarWidth;
            _bar.style.flexShrink = 0;
            _bar.style.marginLeft = 4;
            _bar.style.marginRight = 4;
            _bar.style.marginTop = 6;
            _bar.style.marginBottom = 6;
            _bar.style.backgroundColor = UiKit.Track;
            UiKit.Radius(_bar, 4);

            _thumb = new VisualElement();
            _thumb.style.position = Position.Absolute;
            _thumb.style.left = 0;
            _thumb.style.right = 0;
            _thumb.style.top = 0;
            _thumb.style.height = MinThumb;
            _thumb.style.backgroundColor = UiKit.GoldDim;
            UiKit.Radius(_thumb, 4);
            _thumb.RegisterCallback<PointerEnterEvent>(e => _thumb.style.backgroundColor = UiKit.Gold);
            _thumb.RegisterCallback<PointerLeaveEvent>(e => _thumb.style.backgroundColor = UiKit.GoldDim);

            _bar.Add(_thumb);
            Root.Add(_bar);

            _viewport.RegisterCallback<GeometryChangedEvent>(e => Clamp());
            Content.RegisterCallback<GeometryChangedEvent>(e => Clamp());

            Root.RegisterCallback<WheelEvent>(e => { ScrollBy(e.delta.y * WheelStep / 3f); e.StopPropagation(); });
            Drag();
        }

        private float ContentH => Content.layout.height;
        private float ViewH => _viewport.layout.height;
        private float Max { get { float m = ContentH - ViewH; return m > 0 && !float.IsNaN(m) ? m : 0; } }

        internal void ScrollBy(float d) { _offset += d; Clamp(); }
        internal void ScrollTo(float y) { _offset = y; Clamp(); }

        private void Clamp()
        {
            float max = Max;
            _offset = Mathf.Clamp(_offset, 0, max);
            Content.style.top = -_offset;

            bool need = max > 0.5f;
            _bar.style.display = need ? DisplayStyle.Flex : DisplayStyle.None;
            if (!need) return;

            // The thumb's height is the visible share of the content, never
            // less than MinThumb, and it travels the rest of the bar.
            float barH = _bar.layout.height;
            if (float.IsNaN(barH) || barH <= 0f) return;
            float thumb = Mathf.Max(MinThumb, barH * ViewH / Mathf.Max(1f, ContentH));
            _thumb.style.height = thumb;
            _thumb.style.top = (barH - thumb) * (_offset / max);
        }

        // The thumb can be dragged, and clicking the track jumps by a page.
        private void Drag()
        {
            bool dragging = false;
            float startY = 0, startOffset = 0;
            _thumb.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                dragging = true;
                startY = e.position.y;
                startOffset = _offset;
                PointerCaptureHelper.CapturePointer(_thumb, e.pointerId);
                e.StopPropagation();
            }, TrickleDown.NoTrickleDown);
            _thumb.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (!dragging) return;
                float travel = _bar.layout.height - _thumb.layout.height;
                if (travel > 1f) ScrollTo(startOffset + (e.position.y - startY) / travel * Max);
            }, TrickleDown.NoTrickleDown);
            _thumb.RegisterCallback<PointerUpEvent>(e =>
            {
                if (!dragging) return;
                dragging = false;
                PointerCaptureHelper.ReleasePointer(_thumb, e.pointerId);
                UiLog.Verbose("UiScroll '" + _name + "': dragged to " + _offset.ToString("0") + " of " + Max.ToString("0"));
            }, TrickleDown.NoTrickleDown);

            _bar.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.target != _bar) return;
                ScrollBy(e.localPosition.y < _thumb.layout.y ? -ViewH * 0.9f : ViewH * 0.9f);
            }, TrickleDown.NoTrickleDown);
        }
    }
}
