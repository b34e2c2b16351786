/*
 * Builds the mod's UI Toolkit controls (buttons, text and number inputs, switches, sliders,
 * drop-downs and a colour picker) and gives every one the same colours and borders from UiKit.
 * Each factory builds a small element tree, wires pointer, focus and key callbacks to it, and
 * returns the outer element for the caller to place. State such as a switch's on/off, a slider's
 * value or a picker's colour is held in locals captured by those callbacks, not in fields. The
 * caller's callback runs only after a user action, and the user action is logged through
 * UiLog.Verbose. The drop-down and colour picker are built from the simpler controls in this
 * class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace DrainTarPit.Ui {
    // The little widgets of the mod's windows: buttons, fields, toggles, sliders and colour
    // wells, built in the house style and with every click written to the log.
    internal static class UiControls {
        /// <summary>
        /// Spacing used to size a drop-down list and to work out how far to scroll it to the
        /// current option; it is not the drawn item height, which is set to 36 below.
        /// </summary>
        private const float ItemHeight = 40f;          // one row in a drop-down's list
        /// <summary>
        /// Cap on a drop-down list's height, so a long option list scrolls inside the box instead
        /// of running off the screen.
        /// </summary>
        private const float ListMax    = 400f;         // tallest a drop-down list is allowed
        /// <summary>
        /// Fixed swatch colours for the colour picker, as HTML hex strings. Each one is parsed with
        /// ColorUtility when the swatch is built.
        /// </summary>
        private static readonly string[] Palette = {
            "#FFFFFF", "#000000", "#E8D5A9", "#FFB85C", "#C0392B", "#E67E22",
            "#F1C40F", "#2ECC71", "#1ABC9C", "#00FFFF", "#3498DB", "#9B59B6", "#FF33FF", "#7F8C8D"
        };

        // ---- Button ---------------------------------------------------------------------
        // A labelled button. primary makes it the gold-filled way out.
        internal static Button Button(string text, Action onClick, bool primary = false) {
            // The logging lambda captures text at creation, so the log line names the label the
            // button was made with.
            var b = new Button(() => { UiLog.Verbose("Ui: button '" + text + "' pressed"); onClick?.Invoke(); }) { text = text };
            // Both colours are picked once here, so the enter and leave callbacks below only swap
            // between them and never test primary again.
            Color bg  = primary ? UiKit.GoldDim : UiKit.PanelLight;
            Color hot = primary ? UiKit.Gold : UiKit.PanelHover;
            b.style.backgroundColor = bg;
            b.style.color           = primary ? UiKit.OnDark : UiKit.Text;
            b.style.fontSize        = UiKit.ButtonSize;
            UiKit.Borders(b, 1f, UiKit.Border);
            UiKit.Radius(b, 4f);
            UiKit.Pad(b, 6f, 14f);
            b.style.flexShrink = 0f;
            b.style.marginLeft = b.style.marginRight = 3f;
            b.style.marginTop = b.style.marginBottom = 3f;
            UiKit.Fade(b, "background-color");
            // Hover lights the button and leaving puts back the resting colour; the Fade call
            // above lets the change animate.
            b.RegisterCallback<PointerEnterEvent>(_ => b.style.backgroundColor = hot);
            b.RegisterCallback<PointerLeaveEvent>(_ => b.style.backgroundColor = bg);
            return b;
        }

        // A button that looks like a text field - for opening a drop-down from the value it shows.
        internal static Button Field(string text, Action onClick) {
            // Dropdown reuses this for its face and later changes b.text, but this log line still
            // shows the text given here.
            var b = new Button(() => { UiLog.Verbose("Ui: field '" + text + "' opened"); onClick?.Invoke(); }) { text = text };
            b.style.backgroundColor = UiKit.Track;
            b.style.color = UiKit.Gold;
            b.style.fontSize = UiKit.FontSize;
            UiKit.Borders(b, 1f, UiKit.Border);
            UiKit.Radius(b, 4f);
            UiKit.Pad(b, 5f, 10f);
            b.style.unityTextAlign = TextAnchor.MiddleLeft;
            b.style.flexShrink = 0f;
            b.style.marginLeft = b.style.marginRight = 0f;
            // Only the border colours fade, because hover below changes the border and not the
            // background.
            UiKit.Fade(b, "border-top-color", "border-bottom-color", "border-left-color", "border-right-color");
            b.RegisterCallback<PointerEnterEvent>(_ => UiKit.Borders(b, 1f, UiKit.Gold));
            b.RegisterCallback<PointerLeaveEvent>(_ => UiKit.Borders(b, 1f, UiKit.Border));
            return b;
        }

        // ---- text -----------------------------------------------------------------------
        // A section heading with a gold rule.
        internal static VisualElement Heading(string text) {
            var box = new VisualElement();
            box.style.flexShrink = 0f;
            box.style.marginTop = 16f;
            box.style.marginBottom = 6f;
            // The heading is shown in upper case with invariant culture rules, so the result does
            // not depend on the player's locale.
            var t = UiKit.Label(text.ToUpperInvariant(), UiKit.SectionSize, UiKit.Gold, true);
            t.style.letterSpacing = 1.5f;
            box.Add(t);
            var rule = new VisualElement();
            rule.style.height = 1f;
            rule.style.backgroundColor = UiKit.Border;
            rule.style.marginTop = 4f;
            box.Add(rule);
            return box;
        }

        // A line of secondary text that wraps across the width it is given.
        internal static Label Note(string text) {
            var l = UiKit.Label(text, UiKit.SmallSize, UiKit.TextDim);
            // WhiteSpace.Normal lets long notes break onto new lines instead of running past the
            // panel edge.
            l.style.whiteSpace = WhiteSpace.Normal;
            l.style.flexShrink = 0f;
            l.style.marginTop = l.style.marginBottom = 2f;
            return l;
        }

        // ---- built widgets ----------------------------------------------------------------
        // A labelled widget across the width of a panel body, for the controls.
        internal static VisualElement Row(string label, VisualElement control) {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.flexShrink = 0f;
            row.style.marginTop = row.style.marginBottom = 4f;
            var l = UiKit.Label(label, UiKit.FontSize);
            // The fixed label width of 170 lines up the controls of stacked rows in one column.
            l.style.width = 170f;
            l.style.flexShrink = 0f;
            row.Add(l);
            // The control takes the rest of the row's width. This overwrites any flexGrow the
            // caller set earlier, which is why ColorPicker sets it again after calling Row.
            control.style.flexGrow = 1f;
            control.style.flexShrink = 1f;
            row.Add(control);
            return row;
        }

        // Several controls across one line, wrapping if they do not all fit the width.
        internal static VisualElement Line(params VisualElement[] items) {
            var line = new VisualElement();
            line.style.flexDirection = FlexDirection.Row;
            // Items that do not fit the width wrap onto a new line instead of being squeezed.
            line.style.flexWrap = Wrap.Wrap;
            line.style.alignItems = Align.Center;
            line.style.flexShrink = 0f;
            foreach (var i in items) line.Add(i);
            return line;
        }

        // ---- TextField --------------------------------------------------------------------
        // A text field in the house colours; changed fires on every keystroke.
        internal static TextField TextField(string value, int maxLength, Action<string> changed) {
            // A null value shows as an empty field. maxLength limits how many characters can be
            // typed.
            var f = new TextField { value = value ?? "", maxLength = maxLength };
            f.style.marginLeft = f.style.marginRight = 0f;
            f.style.marginTop = f.style.marginBottom = 0f;
            f.style.flexShrink = 0f;
            StyleInput(f, UiKit.FontSize);
            // The value-changed event fires on each edit, so changed also runs for half-typed
            // text. Callers such as FromField must cope with partial input.
            f.RegisterValueChangedCallback(e => changed?.Invoke(e.newValue));
            return f;
        }

        // Colours a text field box the way the rest of the controls are.
        private static void StyleInput(TextField f, int size) {
            // Finds the inner input box by its USS class and styles that. If it is not found, the
            // whole field is styled instead.
            var input = f.Q(null, UnityEngine.UIElements.TextField.inputUssClassName) ?? (VisualElement)f;
            input.style.backgroundColor = UiKit.Track;
            input.style.color = UiKit.Gold;
            input.style.fontSize = size;
            UiKit.Borders(input, 1f, UiKit.Border);
            UiKit.Radius(input, 4f);
            UiKit.Pad(input, 5f, 8f);
            input.style.unityTextAlign = TextAnchor.MiddleLeft;
            // The gold border marks the focused field; leaving focus puts back the normal border.
            f.RegisterCallback<FocusInEvent>(_ => UiKit.Borders(input, 1f, UiKit.Gold));
            f.RegisterCallback<FocusOutEvent>(_ => UiKit.Borders(input, 1f, UiKit.Border));
        }

        // ---- Toggle (switch) --------------------------------------------------------------
        // A switch that reads alike in every panel: a track lit gold when the thing is on, a
        // knob that runs to the lit end, and the label beside it; a click anywhere in the
        // line turns it.
        // changed fires with the new state on a click - never on load.
        internal static VisualElement Toggle(string text, bool on, Action<bool> changed) {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.flexShrink = 0f;
            UiKit.Pad(row, 5f, 8f);
            UiKit.Radius(row, 4f);
            row.style.marginRight = 6f;
            UiKit.Fade(row, "background-color");

            var sw = new VisualElement();
            // The track and knob ignore the pointer, so a press on them lands on the row and a
            // click anywhere in the line flips the switch.
            sw.pickingMode = PickingMode.Ignore;
            sw.style.width = 44f;
            sw.style.height = 22f;
            sw.style.flexShrink = 0f;
            sw.style.marginRight = 8f;
            UiKit.Radius(sw, 11f);
            UiKit.Borders(sw, 1f, UiKit.Border);
            UiKit.Fade(sw, "background-color");
            var knob = new VisualElement();
            knob.pickingMode = PickingMode.Ignore;
            knob.style.position = Position.Absolute;
            knob.style.top = 2f;
            knob.style.width = 16f;
            knob.style.height = 16f;
            UiKit.Radius(knob, 8f);
            UiKit.Fade(knob, "left", "background-color");
            sw.Add(knob);
            row.Add(sw);
            row.Add(UiKit.Label(text, UiKit.FontSize));

            // The current state lives in this captured local; only the row's pointer callback
            // changes it.
            bool state = on;
            void Paint() {
                sw.style.backgroundColor = state ? UiKit.GoldDim : UiKit.Track;
                // Off puts the knob 2 in from the left. On puts it at 24, so the 16-wide knob ends
                // at 40 inside the 44-wide track.
                knob.style.left = state ? 24f : 2f;
                knob.style.backgroundColor = state ? UiKit.Gold : UiKit.TextDim;
            }
            row.RegisterCallback<PointerEnterEvent>(_ => row.style.backgroundColor = UiKit.PanelLight);
            row.RegisterCallback<PointerLeaveEvent>(_ => row.style.backgroundColor = Color.clear);
            row.RegisterCallback<PointerDownEvent>(e => {
                // Only the primary button (0) flips the switch; right and middle clicks are
                // ignored.
                if (e.button != 0) return;
                state = !state;
                Paint();
                UiLog.Verbose("Ui: switch '" + text + "' " + (state ? "on" : "off"));
                changed?.Invoke(state);
            });
            // Draws the starting state without calling changed, which is why loading a value never
            // reports a change.
            Paint();
            return row;
        }

        // ---- Slider -----------------------------------------------------------------------
        // A bar from min to max with a gold fill and handle, dragged with the mouse along its
        // whole length; an exact figure goes in the box and is taken on Enter or when the box
        // loses focus. changed fires after each dragged move and each typed figure.
        // Returns the row holding the track and its figure box.
        internal static VisualElement Slider(float min, float max, float value, string format, Action<float> changed) {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.flexShrink = 0f;
            row.style.minHeight = 34f;

            var hit = new VisualElement();
            hit.style.flexGrow = 1f;
            hit.style.height = 24f;
            hit.style.justifyContent = Justify.Center;
            hit.style.marginRight = 10f;
            var rail = new VisualElement();
            rail.pickingMode = PickingMode.Ignore;
            rail.style.height = 6f;
            UiKit.Radius(rail, 3f);
            rail.style.backgroundColor = UiKit.Track;
            UiKit.Borders(rail, 1f, UiKit.Border);
            hit.Add(rail);
            var fill = new VisualElement();
            fill.pickingMode = PickingMode.Ignore;
            fill.style.position = Position.Absolute;
            fill.style.left = 0f;
            fill.style.top = 0f;
            fill.style.bottom = 0f;
            fill.style.backgroundColor = UiKit.GoldDim;
            UiKit.Radius(fill, 3f);
            rail.Add(fill);
            var handle = new VisualElement();
            handle.pickingMode = PickingMode.Ignore;
            handle.style.position = Position.Absolute;
            handle.style.top = 4f;
            handle.style.width = 16f;
            handle.style.height = 16f;
            // The negative margin of half the handle's width centres the 16-wide handle on its
            // left percentage, so at 0% and 100% the handle sits across the rail ends.
            handle.style.marginLeft = -8f;
            UiKit.Radius(handle, 8f);
            handle.style.backgroundColor = UiKit.Gold;
            UiKit.Borders(handle, 1f, UiKit.OnDark);
            hit.Add(handle);
            row.Add(hit);

            // maxLength 8 limits how many characters the figure box takes.
            var input = new TextField { maxLength = 8 };
            input.style.width = 80f;
            input.style.flexShrink = 0f;
            input.style.marginLeft = input.style.marginRight = 0f;
            input.style.marginTop = input.style.marginBottom = 0f;
            // The box uses a fixed font size of 19, not UiKit.FontSize, and gets the same focus
            // border as other text fields.
            StyleInput(input, 19);
            row.Add(input);

            // The start value is clamped, so a value outside the range shows at the nearer end.
            // For example, 300 with max 255 shows as 255.
            float v = Mathf.Clamp(value, min, max);
            // True while the figure box has focus, so Refresh does not overwrite what the user is
            // typing.
            bool editing = false;
            void Refresh() {
                // Turns the value into a fraction of the range. With min 0, max 255 and v 51 this
                // gives 0.2, so the fill and handle sit at 20%. When max is not above min the
                // fraction is 0, which avoids dividing by a zero range.
                float t = max > min ? Mathf.InverseLerp(min, max, v) : 0f;
                fill.style.width = Length.Percent(t * 100f);
                handle.style.left = Length.Percent(t * 100f);
                // SetValueWithoutNotify rewrites the box without raising its change event.
                if (!editing) input.SetValueWithoutNotify(v.ToString(format));
            }
            void Apply(float nv, string how) {
                // Every new value is clamped to the range before it is drawn and handed to
                // changed.
                v = Mathf.Clamp(nv, min, max);
                Refresh();
                changed?.Invoke(v);
            }
            void DragTo(float x) {
                float w = hit.resolvedStyle.width;
                // The width check skips drags before layout has resolved a real width. Otherwise
                // the x position over the width picks a point in the range: with width 200 and x
                // 50 the fraction is 0.25, so a 0 to 255 slider gets 63.75.
                if (w > 1f) Apply(Mathf.Lerp(min, max, Mathf.Clamp01(x / w)), "drag");
            }
            void Commit() {
                // A comma becomes a dot, so "1,5" parses as 1.5 under the invariant culture
                // whatever the player's locale.
                string s = (input.value ?? "").Trim().Replace(',', '.');
                if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var nv)) {
                    Apply(nv, "typed");
                    UiLog.Verbose("Ui: slider typed " + v.ToString(format));
                } else {
                    UiLog.Verbose("Ui: slider input '" + input.value + "' is not a number, kept " + v.ToString(format));
                    // A figure that does not parse is dropped, and Refresh writes the kept value
                    // back into the box.
                    Refresh();
                }
            }
            // Capturing the pointer keeps move events coming while the mouse is dragged outside
            // the bar. Stopping propagation keeps the press from reaching parent elements.
            hit.RegisterCallback<PointerDownEvent>(e => { hit.CapturePointer(e.pointerId); DragTo(e.localPosition.x); e.StopPropagation(); });
            // Moves only count while this bar holds the pointer, so hovering without a press does
            // nothing.
            hit.RegisterCallback<PointerMoveEvent>(e => { if (hit.HasPointerCapture(e.pointerId)) DragTo(e.localPosition.x); });
            hit.RegisterCallback<PointerUpEvent>(e => {
                // A release with no capture held, such as one that started elsewhere, is ignored.
                // Otherwise the drag ends and the final value is logged once.
                if (!hit.HasPointerCapture(e.pointerId)) return;
                hit.ReleasePointer(e.pointerId);
                UiLog.Verbose("Ui: slider set to " + v.ToString(format));
            });
            // Focus sets the editing flag so Refresh leaves the typed text alone; losing focus
            // clears it and commits the figure.
            input.RegisterCallback<FocusInEvent>(_ => editing = true);
            input.RegisterCallback<FocusOutEvent>(_ => { editing = false; Commit(); });
            input.RegisterCallback<KeyDownEvent>(e => {
                // Only Return and keypad Enter commit. The key event is stopped so it goes no
                // further, and the box is then blurred.
                if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
                e.StopPropagation();
                editing = false;
                Commit();
                input.Blur();
            });
            // Draws the starting value without calling changed.
            Refresh();
            return row;
        }

        // ---- Dropdown ---------------------------------------------------------------------
        // A drop-down made of the controls above: the field shows current and, clicked,
        // opens the list under it. label shows an option (the key stays what chosen hands
        // back); a click away closes it, and every step is written to the log.
        internal static Button Dropdown(IList<string> options, string current, Func<string, string> label, Action<string> chosen) {
            // b is declared before Field is called so that the local function Open can capture it.
            // Open only runs on a click, after b has been assigned.
            Button b = null;
            string cur = current;
            // The face shows the label of current plus an arrow, not the key itself.
            b = Field(label(current) + "  ▾", Open);
            return b;
            // Builds a full-size shade over UiKit.Root with the list inside it, placed against the
            // button's world bounds. Removing the shade closes everything at once.
            void Open() {
                var host = UiKit.Root;
                // With no root element to attach to, the click does nothing.
                if (host == null) return;
                var shade = new VisualElement { name = "dtp-dropdown" };
                shade.style.position = Position.Absolute;
                shade.style.left = shade.style.top = shade.style.right = shade.style.bottom = 0f;
                shade.style.backgroundColor = new Color(0f, 0f, 0f, 0.35f);
                var list = new VisualElement();
                Rect r = b.worldBound;
                // Five options give 5 × 40 + 12 = 212; twenty give 812, which is capped at 400.
                float height = Mathf.Min(ListMax, options.Count * ItemHeight + 12f);
                // The list opens below the button unless that would pass the root's bottom, in
                // which case it opens above. For example, with yMax 600, height 212 and a root 700
                // tall, 812 is over 700, so with yMin 570 the list starts at 358, and never above
                // 0.
                float ly = r.yMax + height > host.layout.height ? Mathf.Max(0f, r.yMin - height) : r.yMax + 2f;
                list.style.position = Position.Absolute;
                list.style.left = r.xMin;
                list.style.top = ly;
                // The list is at least 260 wide, so narrow buttons still get a readable list.
                list.style.width = Mathf.Max(r.width, 260f);
                list.style.height = height;
                // The panel colour is reused with alpha forced to 1, so the list is opaque over
                // the dimmed shade.
                list.style.backgroundColor = new Color(UiKit.Panel.r, UiKit.Panel.g, UiKit.Panel.b, 1f);
                UiKit.Borders(list, 1f, UiKit.Gold);
                UiKit.Radius(list, 6f);
                UiKit.Pad(list, 4f, 4f);
                var scroll = new UiScroll("drop-down");
                list.Add(scroll.Root);
                foreach (string opt in options) {
                    // The option that matches cur is drawn in gold. cur changes on each choice, so
                    // reopening marks the last choice.
                    var item = UiKit.Label(label(opt), UiKit.FontSize, opt == cur ? UiKit.Gold : UiKit.Text);
                    item.pickingMode = PickingMode.Position;
                    item.style.height = 36f;
                    item.style.unityTextAlign = TextAnchor.MiddleLeft;
                    item.style.flexShrink = 0f;
                    UiKit.Pad(item, 0f, 10f);
                    UiKit.Radius(item, 4f);
                    UiKit.Fade(item, "background-color");
                    item.RegisterCallback<PointerEnterEvent>(_ => item.style.backgroundColor = UiKit.PanelHover);
                    item.RegisterCallback<PointerLeaveEvent>(_ => item.style.backgroundColor = Color.clear);
                    item.RegisterCallback<PointerDownEvent>(e => {
                        // A left press picks the option: it updates cur and the button face,
                        // closes the list, and only then calls chosen.
                        if (e.button != 0) return;
                        cur = opt;
                        b.text = label(opt) + "  ▾";
                        shade.RemoveFromHierarchy();
                        UiLog.Verbose("Ui: drop-down chose '" + opt + "'");
                        chosen?.Invoke(opt);
                    });
                    scroll.Content.Add(item);
                }
                shade.RegisterCallback<PointerDownEvent>(e => {
                    // Presses on the list or its items also bubble up to the shade. Only a press
                    // on the shade itself, outside the list, closes without a choice.
                    if (e.target == shade) {
                        shade.RemoveFromHierarchy();
                        UiLog.Verbose("Ui: drop-down closed without a choice");
                    }
                });
                shade.Add(list);
                host.Add(shade);
                // The current option's index, or -1 if it is not among the options.
                int at = options.IndexOf(cur);
                // Scrolls so the current option sits about four rows down. With index 7 the offset
                // is (7 − 3) × 40 = 160; indexes 0 to 3 are already visible and the list does not
                // scroll.
                if (at > 3) scroll.ScrollTo((at - 3) * ItemHeight);
                UiLog.Verbose("Ui: drop-down opened with " + options.Count + " option(s), current '" + cur + "'");
            }
        }

        // ---- Colour picker ----------------------------------------------------------------
        // Swatches, three sliders and a hex field: a slider sets one channel, the field takes
        // a typed hex, and a swatch sets all of them. set puts a colour in from outside
        // without firing changed.
        internal static VisualElement ColorPicker(string hex, Action<string> changed, out Action<string> set) {
            var root = new VisualElement();
            root.style.flexShrink = 0f;
            // A null or unreadable hex starts the picker at white.
            var col = ColorUtility.TryParseHtmlString(hex ?? "#FFFFFF", out var parsed) ? parsed : Color.white;
            // The preview along the top.
            var preview = new VisualElement();
            preview.style.height = 26f;
            UiKit.Radius(preview, 4f);
            UiKit.Borders(preview, 1f, UiKit.Border);
            root.Add(preview);
            // A row of colour swatches from the palette.
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexWrap = Wrap.Wrap;
            row.style.flexShrink = 0f;
            row.style.marginTop = 8f;
            row.style.marginBottom = 4f;
            root.Add(row);
            // The three sliders, drawn again whenever the colour changes.
            var sliders = new VisualElement();
            sliders.style.flexShrink = 0f;
            root.Add(sliders);
            TextField field = null;
            // Repaints the preview and reports the colour as "#RRGGBB". The text field is
            // rewritten unless the change came from it, so typing is not overwritten.
            void Apply(bool fromField) {
                string now = "#" + ColorUtility.ToHtmlStringRGB(col);
                preview.style.backgroundColor = col;
                // SetValueWithoutNotify keeps the rewrite from calling FromField again.
                if (!fromField && field != null) field.SetValueWithoutNotify(now);
                changed?.Invoke(now);
            }
            void Sliders() {
                // Slider has no way to set its value from outside, so the three sliders are
                // rebuilt from col whenever the colour changes other than by a slider. A slider
                // drag changes only its own channel and does not rebuild.
                sliders.Clear();
                sliders.Add(Row("Red", Slider(0f, 255f, col.r * 255f, "0", v => { col.r = v / 255f; Apply(false); })));
                sliders.Add(Row("Green", Slider(0f, 255f, col.g * 255f, "0", v => { col.g = v / 255f; Apply(false); })));
                sliders.Add(Row("Blue", Slider(0f, 255f, col.b * 255f, "0", v => { col.b = v / 255f; Apply(false); })));
            }
            void FromField(string v) {
                // Takes only six hex digits, with or without a leading '#', such as "1A2B3C" or
                // "#1A2B3C". Shorter or partial text is ignored while the user is still typing.
                if (v.TrimStart('#').Length != 6 || !ColorUtility.TryParseHtmlString(v.StartsWith("#") ? v : "#" + v, out var h)) return;
                // A hex that names the colour already set leaves the sliders as they are.
                if (ColorUtility.ToHtmlStringRGB(h) == ColorUtility.ToHtmlStringRGB(col)) {
                    UiLog.Verbose("Ui: colour hex " + v + " = current colour, sliders kept");
                    return;
                }
                // A typed colour rebuilds the sliders and reports the change, but leaves the text
                // as typed.
                col = h; Sliders(); Apply(true);
                UiLog.Verbose("Ui: colour typed " + v + ", sliders set");
            }
            foreach (string p in Palette) {
                // The parse result is not checked; the fixed palette entries are all six-digit hex
                // values.
                ColorUtility.TryParseHtmlString(p, out var pc);
                var s = new VisualElement();
                s.style.width = 28f;
                s.style.height = 28f;
                s.style.marginRight = 6f;
                s.style.marginTop = 4f;
                s.style.backgroundColor = pc;
                UiKit.Radius(s, 4f);
                UiKit.Borders(s, 1f, UiKit.Border);
                s.RegisterCallback<PointerEnterEvent>(_ => UiKit.Borders(s, 2f, UiKit.Gold));
                s.RegisterCallback<PointerLeaveEvent>(_ => UiKit.Borders(s, 1f, UiKit.Border));
                // A swatch replaces all three channels, so the sliders are rebuilt before the new
                // colour is reported.
                s.RegisterCallback<PointerDownEvent>(_ => { col = pc; Sliders(); Apply(false); });
                row.Add(s);
            }
            // maxLength 7 fits a '#' and six hex digits.
            field = TextField("#" + ColorUtility.ToHtmlStringRGB(col), 7, FromField);
            field.style.width = 130f;
            field.style.flexGrow = 0f;
            var hexRow = Row("Hex", field);
            // Row sets the control's flexGrow to 1, so it is set back to 0 here to keep the field
            // at its fixed 130 width.
            field.style.flexGrow = 0f;
            root.Add(hexRow);
            Sliders();
            preview.style.backgroundColor = col;
            // Puts in a colour from outside: it rebuilds the sliders, shows the text as given and
            // repaints the preview without calling changed. A hex that does not parse changes
            // nothing.
            set = h => { if (ColorUtility.TryParseHtmlString(h, out var given)) { col = given; Sliders(); field.SetValueWithoutNotify(h); preview.style.backgroundColor = col; } };
            return root;
        }
    }
}
