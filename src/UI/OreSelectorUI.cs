/*
 * Builds one screen-space overlay panel and reuses it for three modes: picking which input a
 * Smelter loads, reordering that smelter's ore priority list, and reordering wood priorities for a
 * StationPort. Open or OpenWood stores the target, player and candidate list. Show then loads that
 * player's scale, position, opacity and theme, rebuilds the rows from the candidates and frees the
 * cursor. Tick must run every frame while open; it keeps the panel on screen and closes it when
 * the target, the player or the distance is no longer valid. Row clicks and theme changes rebuild
 * the rows and resize the panel, and Close saves the layout and restores the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Ellavex.ManualStationPull.Core;
using Ellavex.ManualStationPull.Models;

namespace Ellavex.ManualStationPull.UI
{
    /// <summary>
    /// The mode is not stored as one value. A non-null _woodTarget means wood ordering, otherwise
    /// _editOreOrder picks ore ordering over plain selection. Every text, height and row builder
    /// below branches on these two fields in that order.
    /// </summary>
    internal sealed class OreSelectorUI : MonoBehaviour
    {
        /// <summary>
        /// Gives a language-specific fallback font in RefreshLocalizedText and is disposed in
        /// OnDestroy, so it lives exactly as long as this component.
        /// </summary>
        private readonly SelectorFonts _fonts = new SelectorFonts();

        /// <summary>
        /// Accent colour for the gear icon, slider handles, theme indicator bars, rank numbers and
        /// section headings; Muted is used for secondary text.
        /// </summary>
        private static readonly Color Amber = new Color(.98f, .79f, .46f);
        private static readonly Color Muted = new Color(.75f, .73f, .68f);
        private ModConfig _settings;
        private StationInputService _stations;
        private SelectionStore _selections;
        private Canvas _canvas;
        private GameObject _panel;
        private RectTransform _content;
        private ScrollRect _scroll;
        private Text _title;
        private Text _subtitle;
        private Font _font;
        private Font _baseFont;
        private Button _firstSelectable;
        private Text _closeButtonText;
        private Button _oreModeButton;
        /// <summary>
        /// Only meaningful while _woodTarget is null. Open and OpenWood both reset it, so every
        /// opening starts in plain selection or wood mode.
        /// </summary>
        private bool _editOreOrder;
        private Smelter _smelter;
        private Switch _inputSwitch;
        private Player _player;
        private List<InputCandidate> _candidates;
        /// <summary>
        /// Cursor state captured in Show just before the panel forces the cursor visible and
        /// unlocked, and written back by Close.
        /// </summary>
        private bool _previousCursorVisible;
        private CursorLockMode _previousCursorLock;
        private GameObject _displaySettings;
        private Image _settingsButtonFace;
        private Slider _scaleSlider;
        private Slider _opacitySlider;
        private Text _scaleLabel;
        private Text _opacityLabel;
        private Text _themeLabel;
        private Button _classicButton;
        private Button _compactButton;
        private bool _compact;
        private StationPort _woodTarget;
        /// <summary>
        /// Normalized panel position per axis, each clamped to 0..1 by ApplyLayout. 0.5 centres the
        /// panel, 0 puts its left or bottom edge on the canvas edge and 1 the right or top edge.
        /// </summary>
        private Vector2 _position;
        /// <summary>
        /// Panel anchoredPosition minus the pointer position, both in canvas-local units, recorded
        /// when a drag begins so the panel doesn't jump to put its centre under the pointer.
        /// </summary>
        private Vector2 _dragOffset;

        /// <summary>
        /// True only after BuildUI has run and Show has activated the panel; Close deactivates it
        /// again.
        /// </summary>
        internal bool IsOpen
        {
            get
            {
                return _panel != null && _panel.activeSelf;
            }
        }

        /// <summary>
        /// Must run before Open or OpenWood, because Show uses the sliders and panel built here.
        /// The language-change subscription is removed in OnDestroy.
        /// </summary>
        internal void Initialize(ModConfig settings, StationInputService stations, SelectionStore selections)
        {
            _settings = settings;
            _stations = stations;
            _selections = selections;
            BuildUI();
            Localization.OnLanguageChange += RefreshOpenLanguage;
        }

        void OnDestroy()
        {
            Localization.OnLanguageChange -= RefreshOpenLanguage;
            _fonts.Dispose();
        }

        /// <summary>
        /// Called each frame by the owner. Every exit path goes through Close, so the cursor and
        /// the saved layout are handled the same way however the panel closes.
        /// </summary>
        internal void Tick()
        {
            if (!IsOpen) return;
            // Distance is measured to the smelter in ore modes and to the port's station in wood
            // mode. Declaring source as Component makes the null check use Unity's equality, so a
            // destroyed smelter or station also counts as null.
            Component source = _smelter;
            if (_woodTarget != null) source = _woodTarget.Station;
            // Runs before the close checks so a change of screen size is followed every frame
            // while the panel is open.
            ApplyLayout();
            // && binds tighter than ||, so this closes when a close key is configured and pressed,
            // or whenever the JoyMenu button is pressed.
            if (_settings.CloseSelectorKey.Value != KeyCode.None && Input.GetKeyDown(_settings.CloseSelectorKey.Value) ||
                ZInput.GetButtonDown("JoyMenu"))
            { Close(); return; }
            // Closes if the mod is disabled or the player who opened the panel is no longer the
            // local player, for example after a player change.
            if (source == null || !_settings.Enabled.Value || _player == null ||
                Player.m_localPlayer == null || _player != Player.m_localPlayer) { Close(); return; }
            // The 7-unit limit uses world-space positions, so walking away closes the panel: a
            // player 7.5 units from the smelter triggers it on the next Tick.
            if (Vector3.Distance(_player.transform.position, source.transform.position) > 7f)
            { Close(); return; }
        }

        /// <summary>
        /// Clears wood mode first so a panel last used for wood ordering reopens in plain selection
        /// mode. Rebuilds the UI if the panel object has gone.
        /// </summary>
        internal void Open(Smelter smelter, Switch inputSwitch, Player player,
            List<InputCandidate> candidates)
        {
            _woodTarget = null;
            _editOreOrder = false;
            if (_panel == null) BuildUI();
            _smelter = smelter;
            _inputSwitch = inputSwitch;
            _player = player;
            // A null list becomes empty, so RebuildRows shows the no-input message instead of
            // failing when it enumerates _candidates.
            _candidates = candidates ?? new List<InputCandidate>();
            Show();
        }

        internal void OpenWood(StationPort target, Player player)
        {
            _woodTarget = target;
            _editOreOrder = false;
            _player = player;
            // Wood choices come from the plugin's Supplies service and are not passed in by the
            // caller, unlike Open.
            _candidates = ManualStationPullPlugin.Instance.Supplies.Choices(target, player);
            Show();
        }

        /// <summary>
        /// The order matters. The sliders are set without notify so loading values doesn't
        /// immediately save them or fire layout. The theme is applied before rows are built because
        /// row heights depend on _compact. The panel is activated before ApplyLayout because that
        /// reads the panel's rect size.
        /// </summary>
        private void Show()
        {
            int panelScale;
            // Loads this player's stored scale (the slider value, 40..150) and normalized position
            // into _position, which ApplyLayout reads.
            PlayerLayout.Read(_player, _settings, out panelScale, out _position);
            _scaleSlider.SetValueWithoutNotify(panelScale);
            _opacitySlider.SetValueWithoutNotify(PlayerLayout.ReadOpacity(_player));
            _compact = PlayerLayout.IsCompact(_player);
            ApplyTheme();
            SetDisplaySettingsVisible(false);
            ApplyOpacity();
            RefreshLocalizedText();
            RebuildRows();
            _previousCursorVisible = Cursor.visible; _previousCursorLock = Cursor.lockState;
            Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            _panel.SetActive(true);
            ApplyLayout();
            // 1 is the top of a vertical ScrollRect, so every opening starts at the first row.
            _scroll.verticalNormalizedPosition = 1f;
            // Gives gamepad and keyboard navigation a starting point. RebuildRows leaves
            // _firstSelectable null when no row is clickable, and nothing is selected then.
            if (EventSystem.current != null && _firstSelectable != null && _firstSelectable.interactable)
            { EventSystem.current.SetSelectedGameObject(_firstSelectable.gameObject); }
        }

        /// <summary>
        /// No-op when already closed, so the cursor is never restored twice. The layout is saved
        /// before _player is cleared because SavePlayerLayout writes under that player.
        /// </summary>
        internal void Close()
        {
            if (_panel == null || !_panel.activeSelf) return;
            SavePlayerLayout();
            _panel.SetActive(false);
            _woodTarget = null;
            _smelter = null;
            _inputSwitch = null;
            _player = null;
            _candidates = null;
            Cursor.visible = _previousCursorVisible;
            Cursor.lockState = _previousCursorLock;
        }

        /// <summary>
        /// A high sortingOrder keeps this overlay canvas above overlay canvases with lower orders.
        /// The scaler maps a 1440x900 reference onto the screen and blends width and height
        /// matching evenly, so the panel's sizes below are in reference units.
        /// </summary>
        private void BuildUI()
        {
            _font = _baseFont = FindValheimFont();
            GameObject canvasObject = new GameObject("ManualStationPull_Canvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);
            _canvas = canvasObject.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay; _canvas.sortingOrder = 5000;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1440f, 900f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = .5f;
            _panel = CreatePanel(canvasObject.transform);
            _panel.SetActive(false);
        }

        /// <summary>
        /// Builds the fixed hierarchy: header (title and gear), hidden display settings, subtitle,
        /// scroll list and footer. Both fitter axes are Unconstrained, so the sizeDelta written by
        /// SetPanelSize decides the size, not the children.
        /// </summary>
        private GameObject CreatePanel(Transform parent)
        {
            GameObject panel = CreateUIObject("SelectorPanel", parent,
                typeof(SelectorBackground), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            RectTransform rect = panel.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
            rect.sizeDelta = new Vector2(688f, 552f);
            TintBackground(panel, new Color(.055f, .045f, .035f, .96f));
            VerticalLayoutGroup layout = panel.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(24, 24, 20, 20);
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlHeight = true; layout.childControlWidth = true;
            layout.childForceExpandHeight = false; layout.childForceExpandWidth = true;
            ContentSizeFitter fitter = panel.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;

            GameObject header = CreateUIObject("Header", panel.transform);
            AddLayout(header, 42f);
            _title = CreateText("Title", header.transform, 26, FontStyle.Bold, TextAnchor.MiddleCenter);
            // Insetting 46 units on both sides leaves room for the 40-unit gear button on the
            // right while keeping the title centred.
            Stretch(_title.rectTransform, 46f, 46f, 0f, 0f);
            _title.color = new Color(1f, .84f, .55f);
            // The title is the only text created with raycastTarget on, so the SelectorDrag
            // attached to it can receive pointer events and the title works as the drag handle for
            // Drag below.
            _title.raycastTarget = true;
            _title.gameObject.AddComponent<SelectorDrag>().Owner = this;
            CreateSettingsButton(header.transform);
            CreateDisplaySettings(panel.transform);

            _subtitle = CreateText("Subtitle", panel.transform, 15, FontStyle.Normal, TextAnchor.MiddleCenter);
            _subtitle.color = new Color(.84f, .84f, .84f, 1f);
            AddLayout(_subtitle.gameObject, 52f);

            GameObject scrollObject = CreateUIObject("Scroll", panel.transform, typeof(SelectorBackground), typeof(ScrollRect), typeof(LayoutElement));
            TintBackground(scrollObject, new Color(.02f, .02f, .02f, .32f));
            LayoutElement scrollLayout = scrollObject.GetComponent<LayoutElement>();
            // The scroll area takes any spare panel height through flexibleHeight; SetPanelSize's
            // fixed heights assume this.
            scrollLayout.preferredHeight = 300f; scrollLayout.flexibleHeight = 1f;
            // The Mask clips rows to the viewport. Its image is almost fully transparent and
            // showMaskGraphic is off, so it clips without drawing.
            GameObject viewport = CreateUIObject("Viewport", scrollObject.transform, typeof(Image), typeof(Mask));
            Stretch(viewport.GetComponent<RectTransform>(), 8f, 8f, 8f, 8f);
            viewport.GetComponent<Image>().color = new Color(1f, 1f, 1f, .01f);
            viewport.GetComponent<Mask>().showMaskGraphic = false;
            GameObject content = CreateUIObject("Content", viewport.transform, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            _content = content.GetComponent<RectTransform>();
            // Content is anchored to the top with a top pivot, and the PreferredSize fitter below
            // lets it grow downward as rows are added, which the ScrollRect needs to measure
            // scroll range.
            _content.anchorMin = new Vector2(0f, 1f); _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(.5f, 1f); _content.anchoredPosition = Vector2.zero; _content.sizeDelta = Vector2.zero;
            VerticalLayoutGroup contentLayout = content.GetComponent<VerticalLayoutGroup>();
            contentLayout.spacing = 6f;
            contentLayout.childControlHeight = true; contentLayout.childControlWidth = true;
            contentLayout.childForceExpandHeight = false; contentLayout.childForceExpandWidth = true;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _scroll = scrollObject.GetComponent<ScrollRect>();
            _scroll.viewport = viewport.GetComponent<RectTransform>();
            _scroll.content = _content; _scroll.horizontal = false; _scroll.vertical = true;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 28f;

            GameObject footer = CreateUIObject("Footer", panel.transform, typeof(HorizontalLayoutGroup));
            HorizontalLayoutGroup footerLayout = footer.GetComponent<HorizontalLayoutGroup>();
            footerLayout.spacing = 14f;
            footerLayout.childAlignment = TextAnchor.MiddleCenter;
            footerLayout.childForceExpandWidth = false; footerLayout.childForceExpandHeight = false;
            AddLayout(footer, 38f);
            // Created with an empty label; RefreshLocalizedText fills it and the close text, and
            // ApplyTheme finds the footer through this button's parent.
            _oreModeButton = CreateButton(footer.transform, "", false);
            _oreModeButton.name = "OreOrderMode";
            Size(_oreModeButton.gameObject, 132f, 38f);
            _oreModeButton.onClick.AddListener(ToggleOreMode);
            Button close = CreateButton(footer.transform, "", false);
            _closeButtonText = close.GetComponentInChildren<Text>(true);
            close.onClick.AddListener(Close);
            AddLayout(close.gameObject, 38f);
            close.GetComponent<LayoutElement>().preferredWidth = 106f;
            return panel;
        }

        /// <summary>
        /// Writes every mode-dependent text from the two mode fields, then swaps fonts when the
        /// language needs a different fallback. Only existing Text components are changed here.
        /// Texts created later pick up _font in CreateText, so rebuilt rows follow the swap.
        /// </summary>
        private void RefreshLocalizedText()
        {
            // Switching to ore order has no meaning for a wood target, so the button is hidden in
            // wood mode.
            _oreModeButton.gameObject.SetActive(_woodTarget == null);
            _oreModeButton.GetComponentInChildren<Text>(true).text =
                ModText.Get(_editOreOrder ? "$msp_load_ore" : "$msp_ore_order");
            _title.text = ModText.Get(_woodTarget != null ?
                "$msp_wood_order" : _editOreOrder ? "$msp_ore_order" : "$msp_select_ore");
            _subtitle.text = ModText.Get(_woodTarget != null ?
                "$msp_wood_help" : _editOreOrder ? "$msp_ore_help" : "$msp_select_help");
            _closeButtonText.text = ModText.Get("$msp_close");
            RefreshDisplayLabels();
            Font fallback = _fonts.ForLanguage(_baseFont, ModText.Language);
            if (_font == fallback) return;
            _font = fallback;
            // Passing true includes inactive children, so the hidden display-settings labels also
            // get the new font.
            foreach (Text text in _panel.GetComponentsInChildren<Text>(true))
            { text.font = fallback; }
        }

        /// <summary>
        /// Candidates are fetched again before rebuilding, so the rows are built from fresh data
        /// after a language change. Ore modes pass _editOreOrder so the service returns the list
        /// for the current mode.
        /// </summary>
        private void RefreshOpenLanguage()
        {
            if (!IsOpen || !_player) return;
            _candidates = _woodTarget != null
                ? ManualStationPullPlugin.Instance.Supplies.Choices(_woodTarget, _player)
                : _stations.GetCandidates(_smelter, _player, _editOreOrder, true);
            RefreshLocalizedText();
            RebuildRows();
        }

        /// <summary>
        /// Computes the panel height from the mode, since the panel's fitter leaves sizing to code.
        /// The display-settings block, when shown, is added on top in every mode.
        /// </summary>
        private void SetPanelSize()
        {
            float fixedHeight;
            VerticalLayoutGroup panelLayout = _panel.GetComponent<VerticalLayoutGroup>();
            if (_compact)
            {
                // Compact height follows the actual rows. Only active children are counted, which
                // excludes rows RebuildRows has deactivated but not yet destroyed.
                float contentHeight = 0f;
                float rowSpacing = _content.GetComponent<VerticalLayoutGroup>().spacing;
                foreach (RectTransform child in _content)
                {
                    if (child.gameObject.activeSelf)
                        contentHeight += child.GetComponent<LayoutElement>().preferredHeight + rowSpacing;
                }
                // After Stretch the viewport's sizeDelta.y is minus its top-plus-bottom inset, so
                // negating it gives that inset (4+4 = 8 in compact).
                float viewportHeight = -_scroll.viewport.sizeDelta.y;
                // The compact theme hides the subtitle, leaving header 34, footer 30 and two gaps.
                // Example: padding 8+8, spacing 5, three 42-unit rows with spacing 2 give content
                // 3*(42+2)-2 = 130, so 16+34+30+10+8+130 = 228.
                fixedHeight = panelLayout.padding.vertical + 34 + 30 + 2 * panelLayout.spacing + viewportHeight +
                              Mathf.Clamp(contentHeight - rowSpacing, 40f, 470f);
            }
            else
            {
                // Classic heights are fixed per mode. Wood ordering is always 704. Ore order with
                // 3 candidates gives 270+171 = 441. Selection with 3 gives 235+192 = 427, and with
                // 5 it gives 555, which is clamped to 552.
                fixedHeight = _woodTarget != null ? 704f : _editOreOrder ?
                    Mathf.Clamp(270f + 57f * _candidates.Count, 420f, 704f) :
                    Mathf.Clamp(235f + 64f * _candidates.Count, 360f, 552f);
            }
            if (_displaySettings.activeSelf)
                fixedHeight += _displaySettings.GetComponent<LayoutElement>().preferredHeight + panelLayout.spacing;
            ((RectTransform)_panel.transform).sizeDelta = new Vector2(_compact ? 548f : 688f, fixedHeight);
        }

        /// <summary>
        /// Ignored in wood mode or after the smelter or player is gone. Switching mode refetches
        /// candidates for the new mode, hides the display settings and scrolls back to the top.
        /// </summary>
        private void ToggleOreMode()
        {
            if (!_smelter || !_player || _woodTarget != null) return;
            _editOreOrder = !_editOreOrder;
            _candidates = _stations.GetCandidates(_smelter, _player, _editOreOrder, true);
            RefreshLocalizedText();
            SetDisplaySettingsVisible(false);
            RebuildRows();
            ApplyLayout();
            _scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Always rebuilds from scratch: every row is destroyed and created again from _candidates,
        /// and the panel is resized at the end in each mode.
        /// </summary>
        private void RebuildRows()
        {
            if (_content == null) return;
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                GameObject child = _content.GetChild(i).gameObject;
                // Destroy only takes effect at the end of the frame. Deactivating first keeps the
                // old rows out of the layout groups and out of SetPanelSize's active-child count
                // during this frame.
                child.SetActive(false);
                Destroy(child);
            }
            // Both row builders set this to the first enabled button they create, so it must be
            // cleared before they run.
            _firstSelectable = null;
            if (_woodTarget != null || _editOreOrder) { BuildPriorityRows(); SetPanelSize(); return; }
            // The stored choice is matched against PrefabName with an ordinal, case-sensitive
            // comparison, so only an exact name gets the check mark and green tint.
            string selected; _selections.TryGet(_smelter, _player, out selected);
            foreach (InputCandidate candidate in _candidates)
            {
                InputCandidate captured = candidate;
                bool isSelected = string.Equals(selected, candidate.PrefabName, StringComparison.Ordinal);
                Button row = CreateCandidateButton(_content, candidate, isSelected);
                // Unavailable candidates are still listed, with greyed text and icon, but cannot
                // be clicked and are never chosen as the first selectable.
                row.interactable = candidate.Available;
                row.onClick.AddListener(() => Select(captured));
                if (_firstSelectable == null && row.interactable) _firstSelectable = row;
            }
            if (_candidates.Count == 0)
            {
                Text empty = CreateText("Empty", _content, 17, FontStyle.Italic, TextAnchor.MiddleCenter);
                empty.text = ModText.Get("$msp_no_input");
                empty.color = new Color(.75f, .75f, .75f);
                AddLayout(empty.gameObject, 50f);
            }
            SetPanelSize();
        }

        /// <summary>
        /// Builds one selection row: tinted background, icon, name with a check mark when selected,
        /// and a right-aligned block with the total count above the nearby-chest count. Sizes
        /// shrink in compact mode.
        /// </summary>
        private Button CreateCandidateButton(Transform parent, InputCandidate candidate, bool selected)
        {
            GameObject buttonObject = CreateUIObject("Input_" + candidate.PrefabName, parent,
                typeof(SelectorBackground), typeof(Button), typeof(LayoutElement));
            TintBackground(buttonObject, selected ? new Color(.29f, .38f, .23f, .96f) : new Color(.18f, .15f, .11f, .96f));
            // Row heights here (42 or 58) are the preferred heights SetPanelSize sums in compact
            // mode.
            AddLayout(buttonObject, _compact ? 42f : 58f);
            Button button = buttonObject.GetComponent<Button>();
            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(.34f, .29f, .2f, 1f);
            colors.pressedColor = new Color(.24f, .21f, .15f, 1f);
            colors.disabledColor = new Color(.1f, .1f, .1f, .6f);
            button.colors = colors;

            HorizontalLayoutGroup row = buttonObject.AddComponent<HorizontalLayoutGroup>();
            row.padding = _compact ? new RectOffset(6, 8, 2, 2) : new RectOffset(10, 12, 6, 6);
            row.spacing = _compact ? 6 : 10;
            row.childAlignment = TextAnchor.MiddleLeft;
            row.childControlHeight = true; row.childControlWidth = true;
            row.childForceExpandHeight = false; row.childForceExpandWidth = false;

            GameObject iconObject = CreateUIObject("Icon", buttonObject.transform, typeof(Image), typeof(LayoutElement));
            LayoutElement iconLayout = iconObject.GetComponent<LayoutElement>();
            iconLayout.preferredWidth = iconLayout.preferredHeight = _compact ? 30 : 44;
            Image icon = iconObject.GetComponent<Image>();
            icon.sprite = candidate.Icon;
            icon.preserveAspect = true;
            icon.color = candidate.Available ? Color.white : new Color(1f, 1f, 1f, .35f);

            Text name = CreateText("Name", buttonObject.transform, 19, FontStyle.Bold, TextAnchor.MiddleLeft);
            name.text = (selected ? "✓  " : string.Empty) + candidate.DisplayName;
            name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            name.color = candidate.Available ? Color.white : new Color(.55f, .55f, .55f);

            Text counts = CreateText("Counts", buttonObject.transform, 15, FontStyle.Normal, TextAnchor.MiddleRight);
            counts.text = "x" + candidate.Total + "\n" + ModText.Get("$msp_chest_count",
                candidate.Nearby.ToString());
            counts.color = candidate.Available ? new Color(.9f, .82f, .6f) : new Color(.5f, .5f, .5f);
            counts.gameObject.AddComponent<LayoutElement>().preferredWidth = 105f;
            return button;
        }

        /// <summary>
        /// The fields are copied into locals first because Close clears them. The choice is saved
        /// before anything is added. If saving fails, a message is shown and the panel stays open.
        /// Otherwise the panel closes and then the add is attempted, and an add failure is reported
        /// after the panel has already gone.
        /// </summary>
        private void Select(InputCandidate candidate)
        {
            if (candidate == null || !candidate.Available || _smelter == null || _player == null) return;
            Smelter smelter = _smelter;
            Switch inputSwitch = _inputSwitch;
            Player player = _player;
            if (!_selections.Set(smelter, player, candidate.PrefabName))
            { player.Message(MessageHud.MessageType.Center, ModText.Get("$msp_save_ore_failed"), 0, null); return; }
            Close();
            bool success = _stations.TryAddByPrefab(smelter, inputSwitch, player, candidate.PrefabName);
            if (!success) player.Message(MessageHud.MessageType.Center, ModText.Get("$msp_add_failed"), 0, null);
        }

        /// <summary>
        /// All texts use the current _font and start with raycastTarget off, so labels never
        /// swallow clicks meant for the buttons behind them. Text wraps horizontally and is
        /// truncated vertically.
        /// </summary>
        private Text CreateText(string name, Transform parent, int size, FontStyle style, TextAnchor alignment)
        {
            GameObject go = CreateUIObject(name, parent, typeof(Text));
            Text text = go.GetComponent<Text>();
            text.font = _font; text.fontSize = size; text.fontStyle = style;
            text.alignment = alignment; text.color = Color.white;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// The label fills the button less a 4-unit inset and best-fits between 12 and 17. The
        /// selected flag only changes the tint, and every caller in this class passes false.
        /// </summary>
        private Button CreateButton(Transform parent, string label, bool selected)
        {
            GameObject go = CreateUIObject("Button", parent, typeof(SelectorBackground), typeof(Button));
            TintBackground(go, selected ? new Color(.28f, .36f, .22f, 1f) : new Color(.22f, .18f, .13f, 1f));
            Button button = go.GetComponent<Button>();
            Text text = CreateText("Label", go.transform, 17, FontStyle.Bold, TextAnchor.MiddleCenter);
            text.text = label; text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 12; text.resizeTextMaxSize = 17;
            Stretch(text.rectTransform, 4f, 4f, 4f, 4f);
            return button;
        }

        /// <summary>
        /// The RectTransform comes from the GameObject constructor, so a RectTransform in the list
        /// is skipped rather than added a second time.
        /// </summary>
        private static GameObject CreateUIObject(string name, Transform parent, params Type[] components)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            foreach (Type component in components) if (component != typeof(RectTransform)) go.AddComponent(component);
            return go;
        }

        /// <summary>
        /// minHeight equal to preferredHeight stops layout groups from squeezing the element. An
        /// existing LayoutElement is reused, so calling this again, as ApplyTheme does, just
        /// overwrites the heights.
        /// </summary>
        private static void AddLayout(GameObject obj, float preferredHeight)
        {
            LayoutElement layout = obj.GetComponent<LayoutElement>() ?? obj.AddComponent<LayoutElement>();
            layout.minHeight = preferredHeight; layout.preferredHeight = preferredHeight;
        }

        private static void Stretch(RectTransform rect, float left, float right, float top, float bottom)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Picks the first loaded font whose name contains either substring, ignoring case. If none
        /// matches, or the search throws, it falls back to Unity's built-in LegacyRuntime font. The
        /// result is the base font for the fallback lookup in RefreshLocalizedText.
        /// </summary>
        private static Font FindValheimFont()
        {
            try
            {
                Font norse = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f =>
                    f != null && (f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     f.name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0));
                if (norse != null) return norse;
            }
            catch { }
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        private void CreateSettingsButton(Transform header)
        {
            GameObject buttonObject = CreateUIObject("DisplaySettingsButton", header, typeof(Image), typeof(Button));
            _settingsButtonFace = buttonObject.GetComponent<Image>();
            RectTransform rect = _settingsButtonFace.rectTransform;
            // Anchored and pivoted on the header's right-middle, so the square button sits at the
            // right edge; ApplyTheme later resizes it to 34 or 40.
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(1f, .5f);
            rect.anchoredPosition = Vector2.zero; rect.sizeDelta = new Vector2(40f, 40f);
            Button button = buttonObject.GetComponent<Button>();
            button.targetGraphic = _settingsButtonFace;
            button.onClick.AddListener(() => SetDisplaySettingsVisible(!_displaySettings.activeSelf));
            // The gear graphic has raycasts off so clicks pass through to the button face.
            Graphic icon = CreateUIObject("Gear", buttonObject.transform, typeof(SelectorGearIcon)).GetComponent<SelectorGearIcon>();
            icon.color = Amber; icon.raycastTarget = false;
            Stretch(icon.rectTransform, 8f, 8f, 8f, 8f);
        }

        /// <summary>
        /// Three rows follow: theme buttons, scale 40..150 and opacity 0..100. A scale change
        /// re-lays the panel and saves the layout. An opacity change re-alphas the backgrounds and
        /// writes the opacity through its own call. The block starts hidden.
        /// </summary>
        private void CreateDisplaySettings(Transform parent)
        {
            _displaySettings = CreateUIObject("DisplaySettings", parent, typeof(SelectorBackground), typeof(VerticalLayoutGroup));
            // This runs before _opacitySlider exists, so TintBackground uses a multiplier of 1
            // here and ApplyOpacity corrects it later in Show.
            TintBackground(_displaySettings, new Color(.19f, .16f, .12f, .9f));
            VerticalLayoutGroup layout = _displaySettings.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(14, 14, 7, 7); layout.spacing = 4f;
            layout.childForceExpandHeight = false;
            Transform themeRow = CreateSettingsRow("Theme", out _themeLabel);
            _classicButton = CreateThemeButton(themeRow, false);
            _compactButton = CreateThemeButton(themeRow, true);
            _scaleSlider = CreateDisplaySlider("Scale", 40, 150, out _scaleLabel);
            _opacitySlider = CreateDisplaySlider("Opacity", 0, 100, out _opacityLabel);
            _scaleSlider.onValueChanged.AddListener(_ =>
            { ApplyLayout(); RefreshDisplayLabels(); SavePlayerLayout(); });
            _opacitySlider.onValueChanged.AddListener(v =>
            { ApplyOpacity(); RefreshDisplayLabels(); PlayerLayout.WriteOpacity(_player, Mathf.RoundToInt(v)); });
            _displaySettings.SetActive(false);
        }

        /// <summary>
        /// Each row is a horizontal group with a 34-unit label that best-fits between 13 and 16.
        /// ApplyTheme later overrides its 234-unit width.
        /// </summary>
        private Transform CreateSettingsRow(string name, out Text label)
        {
            GameObject row = CreateUIObject(name + "Row", _displaySettings.transform,
                typeof(HorizontalLayoutGroup));
            AddLayout(row, 34f);
            HorizontalLayoutGroup rowLayout = row.GetComponent<HorizontalLayoutGroup>();
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childForceExpandWidth = rowLayout.childForceExpandHeight = false;
            rowLayout.spacing = 12f;
            label = CreateText(name, row.transform, 16, FontStyle.Normal, TextAnchor.MiddleLeft);
            label.resizeTextForBestFit = true; label.resizeTextMinSize = 13; label.resizeTextMaxSize = 16;
            Size(label.gameObject, 234f, 34f);
            return row.transform;
        }

        /// <summary>
        /// The Selected child is a 2-unit bar along the button's bottom, 14 units narrower than the
        /// button. ApplyTheme looks it up by that exact name, so renaming the child breaks theme
        /// switching.
        /// </summary>
        private Button CreateThemeButton(Transform row, bool compact)
        {
            Button button = CreateButton(row, "", false);
            button.name = compact ? "CompactTheme" : "ClassicTheme";
            LayoutElement layout = Size(button.gameObject, 85f, 28f);
            layout.flexibleWidth = 1f;
            button.onClick.AddListener(() => ChooseTheme(compact));
            Graphic indicator = CreateUIObject("Selected", button.transform, typeof(Image)).GetComponent<Image>();
            indicator.color = Amber; indicator.raycastTarget = false;
            indicator.rectTransform.anchorMin = new Vector2(0f, 0f);
            indicator.rectTransform.anchorMax = new Vector2(1f, 0f);
            indicator.rectTransform.pivot = new Vector2(.5f, 0f);
            indicator.rectTransform.sizeDelta = new Vector2(-14f, 2f);
            indicator.rectTransform.anchoredPosition = Vector2.zero;
            return button;
        }

        /// <summary>
        /// Keeps the normalized scroll position across the rebuild. ForceUpdateCanvases recomputes
        /// the new content size before the old position is restored, otherwise the restored value
        /// would apply to the old layout.
        /// </summary>
        private void ChooseTheme(bool compact)
        {
            if (compact == _compact) return;
            float scroll = _scroll.verticalNormalizedPosition;
            _compact = compact; PlayerLayout.WriteTheme(_player, compact);
            ApplyTheme(); RebuildRows(); Canvas.ForceUpdateCanvases();
            _scroll.verticalNormalizedPosition = scroll; ApplyLayout();
        }

        /// <summary>
        /// The slider's own image is transparent, so only the drawn track and handle show. The
        /// handle area is inset 8 units so the 16-unit handle stays over the track at both ends.
        /// The value starts at 100 without notify, and Show overwrites it.
        /// </summary>
        private Slider CreateDisplaySlider(string name, int min, int max, out Text label)
        {
            Transform row = CreateSettingsRow(name, out label);
            GameObject sliderObject = CreateUIObject(name + "Slider", row, typeof(Image), typeof(Slider));
            sliderObject.GetComponent<Image>().color = Color.clear;
            LayoutElement sliderLayout = Size(sliderObject, 120f, 34f);
            sliderLayout.flexibleWidth = 1f;
            Graphic track = CreateUIObject("Track", sliderObject.transform, typeof(Image)).GetComponent<Image>();
            track.color = new Color(.56f, .48f, .34f);
            track.rectTransform.anchorMin = new Vector2(0f, .5f);
            track.rectTransform.anchorMax = new Vector2(1f, .5f);
            track.rectTransform.sizeDelta = new Vector2(-16f, 5f);
            RectTransform handleArea = CreateUIObject("HandleArea", sliderObject.transform).GetComponent<RectTransform>();
            Stretch(handleArea, 8f, 8f, 6f, 6f);
            Image handle = CreateUIObject("Handle", handleArea, typeof(Image)).GetComponent<Image>();
            handle.color = Amber;
            handle.rectTransform.sizeDelta = new Vector2(16f, 0f);
            Slider slider = sliderObject.GetComponent<Slider>();
            slider.targetGraphic = handle; slider.handleRect = handle.rectTransform;
            slider.minValue = min; slider.maxValue = max; slider.wholeNumbers = true;
            slider.SetValueWithoutNotify(100f);
            return slider;
        }

        /// <summary>
        /// Resizes before laying out, because ApplyLayout's fit limit depends on the new panel
        /// height.
        /// </summary>
        private void SetDisplaySettingsVisible(bool visible)
        {
            _displaySettings.SetActive(visible);
            _settingsButtonFace.color = visible ? new Color(.39f, .31f, .19f) : new Color(.22f, .18f, .13f);
            SetPanelSize(); ApplyLayout();
        }

        private void RefreshDisplayLabels()
        {
            _themeLabel.text = ModText.Get("$msp_theme");
            _classicButton.GetComponentInChildren<Text>(true).text = ModText.Get("$msp_classic");
            _compactButton.GetComponentInChildren<Text>(true).text = ModText.Get("$msp_compact");
            // Slider values are whole numbers but stored as float, so they are rounded before
            // being passed as the format argument to the scale and opacity texts.
            _scaleLabel.text = ModText.Get("$msp_scale", Mathf.RoundToInt(_scaleSlider.value).ToString());
            _opacityLabel.text = ModText.Get("$msp_opacity", Mathf.RoundToInt(_opacitySlider.value).ToString());
        }

        /// <summary>
        /// Applies every compact or classic size that isn't recreated with the rows: padding,
        /// spacing, viewport inset, subtitle visibility, header, footer and settings sizes, label
        /// widths and the theme indicator. Callers rebuild rows afterwards for row sizes.
        /// </summary>
        private void ApplyTheme()
        {
            VerticalLayoutGroup panelLayout = _panel.GetComponent<VerticalLayoutGroup>();
            panelLayout.padding = _compact ? new RectOffset(12, 12, 8, 8) : new RectOffset(24, 24, 20, 20);
            panelLayout.spacing = _compact ? 5f : 10f;
            _content.GetComponent<VerticalLayoutGroup>().spacing = _compact ? 2f : 6f;
            int scrollPadding = _compact ? 4 : 8;
            Stretch(_scroll.viewport, scrollPadding, scrollPadding, scrollPadding, scrollPadding);
            _subtitle.gameObject.SetActive(!_compact);
            AddLayout(_title.transform.parent.gameObject, _compact ? 34f : 42f);
            _settingsButtonFace.rectTransform.sizeDelta = Vector2.one * (_compact ? 34f : 40f);
            GameObject footer = _oreModeButton.transform.parent.gameObject;
            float footerHeight = _compact ? 30f : 38f;
            AddLayout(footer, footerHeight);
            AddLayout(_oreModeButton.gameObject, footerHeight);
            AddLayout(_closeButtonText.transform.parent.gameObject, footerHeight);
            VerticalLayoutGroup displayLayout = _displaySettings.GetComponent<VerticalLayoutGroup>();
            displayLayout.padding = _compact ? new RectOffset(8, 8, 3, 3) : new RectOffset(14, 14, 7, 7);
            displayLayout.spacing = _compact ? 1f : 4f;
            // The settings block's height is three 34-unit rows plus padding and two gaps:
            // 102+14+8 = 124 in classic and 102+6+2 = 110 in compact. SetPanelSize adds this value
            // when the block is shown.
            AddLayout(_displaySettings, 34f * 3f + displayLayout.padding.vertical + displayLayout.spacing * 2f);
            float labelWidth = _compact ? 192f : 234f;
            _themeLabel.GetComponent<LayoutElement>().preferredWidth = labelWidth;
            _scaleLabel.GetComponent<LayoutElement>().preferredWidth =
                _opacityLabel.GetComponent<LayoutElement>().preferredWidth = labelWidth;
            _classicButton.transform.Find("Selected").gameObject.SetActive(!_compact);
            _compactButton.transform.Find("Selected").gameObject.SetActive(_compact);
            _classicButton.GetComponentInChildren<Text>(true).color = _compact ? Color.white : Amber;
            _compactButton.GetComponentInChildren<Text>(true).color = _compact ? Amber : Color.white;
        }

        /// <summary>
        /// BaseAlpha keeps the unscaled alpha so ApplyOpacity can recompute from it without
        /// compounding. Example: a tint with alpha .96 at opacity 50 is drawn at .48, and returning
        /// to 100 restores .96.
        /// </summary>
        private void TintBackground(GameObject obj, Color tint)
        {
            SelectorBackground background = obj.GetComponent<SelectorBackground>();
            background.BaseAlpha = tint.a;
            tint.a *= _opacitySlider ? _opacitySlider.value / 100f : 1f;
            background.color = tint;
        }

        private void ApplyOpacity()
        {
            float multiplier = _opacitySlider.value / 100f;
            // Passing true includes inactive backgrounds, so the hidden settings block is correct
            // when it is shown later.
            foreach (SelectorBackground background in _panel.GetComponentsInChildren<SelectorBackground>(true))
            {
                Color color = background.color;
                color.a = background.BaseAlpha * multiplier;
                background.color = color;
            }
        }

        /// <summary>
        /// Shows the saved order, limited to current candidates, followed by candidates missing
        /// from it. Entries in the order that aren't candidates stay in the list and are kept on
        /// save. Candidate prefab names must be unique, since ToDictionary throws on a repeated
        /// key.
        /// </summary>
        private void BuildPriorityRows()
        {
            List<string> order = _editOreOrder ? _selections.GetOrder(_smelter, _player).ToList() :
                ManualStationPullPlugin.Instance.Supplies.Preferences.Read(_player).ToList();
            Dictionary<string, InputCandidate> available = _candidates.ToDictionary(c => c.PrefabName, StringComparer.Ordinal);
            List<string> visible = order.Where(available.ContainsKey).ToList();
            List<InputCandidate> additions = _candidates.Where(c => !order.Contains(c.PrefabName)).ToList();

            Section(ModText.Get("$msp_order"));
            if (visible.Count == 0)
                Section(ModText.Get(_editOreOrder ? "$msp_no_ore" : "$msp_no_wood"), true);
            for (int i = 0; i < visible.Count; i++) PriorityRow(available[visible[i]], i, visible, order);
            if (additions.Count == 0) return;
            Section(ModText.Get(_editOreOrder ? "$msp_other_ores" : "$msp_protected_wood"));
            foreach (InputCandidate addition in additions) PriorityRow(addition, -1, visible, order);
        }

        /// <summary>
        /// Headings are content children with a LayoutElement from AddLayout, so compact sizing
        /// counts them like rows.
        /// </summary>
        private void Section(string label, bool muted = false)
        {
            Text text = CreateText("Section", _content, 15, muted ? FontStyle.Normal : FontStyle.Bold, TextAnchor.MiddleLeft);
            text.color = muted ? Muted : Amber;
            text.text = label;
            AddLayout(text.gameObject, _compact ? 20 : 24);
        }

        /// <summary>
        /// rank is the entry's index in visible, or -1 for unranked candidates, and is shown
        /// 1-based. The button closures capture this build's lists. This stays correct because
        /// every action ends in SaveOrder, which rebuilds all rows.
        /// </summary>
        private void PriorityRow(InputCandidate candidate, int rank, List<string> visible, List<string> order)
        {
            GameObject container = CreateUIObject(candidate.PrefabName, _content, typeof(SelectorBackground), typeof(HorizontalLayoutGroup));
            TintBackground(container, rank >= 0 ? new Color(.2f, .23f, .17f, .96f) : new Color(.15f, .13f, .11f, .9f));
            AddLayout(container, _compact ? 36f : 51f);
            HorizontalLayoutGroup layout = container.GetComponent<HorizontalLayoutGroup>();
            layout.padding = _compact ? new RectOffset(5, 5, 2, 2) : new RectOffset(9, 9, 4, 4);
            layout.spacing = _compact ? 4 : 7; layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;

            Text rankText = CreateText("Rank", container.transform, 18, FontStyle.Bold, TextAnchor.MiddleCenter);
            rankText.text = rank >= 0 ? (rank + 1).ToString() : "";
            rankText.color = Amber; Size(rankText.gameObject, _compact ? 17 : 21, _compact ? 30 : 35);
            GameObject iconObject = CreateUIObject("Icon", container.transform, typeof(Image));
            iconObject.GetComponent<Image>().sprite = candidate.Icon;
            iconObject.GetComponent<Image>().preserveAspect = true;
            float iconSize = _compact ? 28f : 37f;
            Size(iconObject, iconSize, iconSize);
            Text name = CreateText("Name", container.transform, 18, FontStyle.Bold, TextAnchor.MiddleLeft);
            name.text = candidate.DisplayName; name.color = rank >= 0 ? Color.white : Muted;
            if (_compact) { name.resizeTextForBestFit = true; name.resizeTextMinSize = 14; name.resizeTextMaxSize = 18; }
            Size(name.gameObject, 125f, _compact ? 32f : 40f).flexibleWidth = 1f;
            Text stock = CreateText("Stock", container.transform, 13, FontStyle.Normal, TextAnchor.MiddleRight);
            stock.text = ModText.Get("$msp_pack_count", candidate.Carried.ToString()) + "\n" +
                ModText.Get("$msp_chest_count", candidate.Nearby.ToString());
            stock.resizeTextForBestFit = true; stock.resizeTextMinSize = 10; stock.resizeTextMaxSize = 13;
            stock.color = Muted; Size(stock.gameObject, 69f, _compact ? 32f : 40f);

            if (rank >= 0)
            {
                // Up is disabled at rank 0 and Down on the last visible entry, so the neighbour
                // index never leaves visible. The swap happens in the full order: with order
                // [A,X,B] and visible [A,B], moving B up gives [B,X,A].
                RowButton(container.transform, ModText.Get("$msp_up"), _compact ? 57 : 65, rank > 0, () => Move(candidate.PrefabName, visible[rank - 1], order));
                RowButton(container.transform, ModText.Get("$msp_down"), _compact ? 57 : 65, rank + 1 < visible.Count, () => Move(candidate.PrefabName, visible[rank + 1], order));
            }
            // In ore order a ranked row gets Remove and an unranked row Add. Wood mode uses the
            // protect and allow keys in the same positions.
            string manageLabel = ModText.Get(_editOreOrder ? rank >= 0 ? "$msp_remove" : "$msp_add" :
                rank >= 0 ? "$msp_protect" : "$msp_allow");
            RowButton(container.transform, manageLabel, _compact ? 82 : 91, true, () =>
            {
                List<string> updated = new List<string>(order);
                // Removal drops the name from the saved order, which moves the row to the second
                // section. Adding appends it, so it becomes the lowest-ranked visible entry.
                if (rank >= 0) updated.Remove(candidate.PrefabName); else updated.Add(candidate.PrefabName);
                SaveOrder(updated);
            });
        }

        /// <summary>
        /// Fixed width, 28 or 32 high. Disabled buttons get dimmed text. The first enabled button
        /// becomes the navigation start.
        /// </summary>
        private void RowButton(Transform parent, string label, int width, bool enabled, Action action)
        {
            Button button = CreateButton(parent, label, false);
            Size(button.gameObject, width, _compact ? 28 : 32);
            button.interactable = enabled;
            button.GetComponentInChildren<Text>(true).color = enabled ? Color.white : new Color(.54f, .51f, .45f);
            button.onClick.AddListener(() => action());
            if (_firstSelectable == null && enabled) _firstSelectable = button;
        }

        /// <summary>
        /// Swaps the two names in place in a copy of the order. Both must be present, which holds
        /// here because both come from visible, a subset of order.
        /// </summary>
        private void Move(string id, string neighbor, List<string> order)
        {
            List<string> updated = new List<string>(order);
            int index = updated.IndexOf(id), neighborIndex = updated.IndexOf(neighbor);
            updated[index] = neighbor;
            updated[neighborIndex] = id;
            SaveOrder(updated);
        }

        /// <summary>
        /// Ore order goes to the SelectionStore for this smelter and player, wood order to the
        /// player's supply preferences. Rows are rebuilt even after a failed save, so they show
        /// what the store now returns.
        /// </summary>
        private void SaveOrder(List<string> order)
        {
            bool saved = _editOreOrder ? _selections.SetOrder(_smelter, _player, order) :
                ManualStationPullPlugin.Instance.Supplies.Preferences.Write(_player, order);
            if (!saved) _player.Message(MessageHud.MessageType.Center, ModText.Get("$msp_save_order_failed"), 0, null);
            RebuildRows();
        }

        /// <summary>
        /// Like AddLayout, this reuses or adds a LayoutElement, but it sets preferred width and
        /// height only and returns the element so callers can add flexible width.
        /// </summary>
        private static LayoutElement Size(GameObject obj, float width, float height)
        {
            LayoutElement layout = obj.GetComponent<LayoutElement>() ?? obj.AddComponent<LayoutElement>();
            layout.preferredWidth = width; layout.preferredHeight = height;
            return layout;
        }

        /// <summary>
        /// Scales and places the panel on the canvas. It skips while the canvas has no size yet.
        /// </summary>
        private void ApplyLayout()
        {
            RectTransform rect = (RectTransform)_panel.transform;
            Vector2 area = ((RectTransform)_canvas.transform).rect.size;
            if (area.x < 1f || area.y < 1f) return;
            const float minimumScreenMargin = 8f;
            // fitScale is the largest scale that keeps the panel at least 8 units smaller than the
            // canvas on both axes.
            float fitScale = Mathf.Min((area.x - minimumScreenMargin) / rect.rect.width, (area.y - minimumScreenMargin) / rect.rect.height);
            // The slider maps to 0.7 times its percentage, so 100 gives 0.7 and 150 gives 1.05.
            // The result is capped by fitScale and never drops below 0.01.
            float scale = Mathf.Clamp(PlayerLayout.ReferenceScale * _scaleSlider.value / 100f, .01f, Mathf.Max(.01f, fitScale));
            rect.localScale = new Vector3(scale, scale, 1f);
            Vector2 scaled = rect.rect.size * scale;
            // max is the free space left by the scaled panel, and the normalized position maps
            // 0..1 onto -max/2..max/2. Example: canvas width 1440 and panel 688*0.7 = 481.6 leave
            // 958.4, so position 0 gives -479.2 and the left edge lands on the canvas edge.
            Vector2 max = Vector2.Max(Vector2.zero, area - scaled);
            rect.anchoredPosition = Vector2.Scale(new Vector2(Mathf.Clamp01(_position.x) - .5f,
                Mathf.Clamp01(_position.y) - .5f), max);
        }

        /// <summary>
        /// begin records the offset only. Later calls invert ApplyLayout's mapping to turn pointer
        /// plus offset into a normalized position, then save it on every move.
        /// </summary>
        internal void Drag(PointerEventData e, bool begin)
        {
            RectTransform holder = (RectTransform)_canvas.transform, panel = (RectTransform)_panel.transform;
            Vector2 pointer;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(holder, e.position, e.pressEventCamera, out pointer)) return;
            if (begin) { _dragOffset = panel.anchoredPosition - pointer; return; }
            Vector2 max = holder.rect.size - panel.rect.size * panel.localScale.x;
            Vector2 unclamped = pointer + _dragOffset;
            _position = new Vector2(
                max.x > 0f ? Mathf.Clamp01(unclamped.x / max.x + .5f) : .5f,
                max.y > 0f ? Mathf.Clamp01(unclamped.y / max.y + .5f) : .5f);
            ApplyLayout(); SavePlayerLayout();
        }

        private void SavePlayerLayout()
        {
            // Only scale and position are written here; opacity and theme are saved by their own
            // calls when they change.
            PlayerLayout.Write(_player, Mathf.RoundToInt(_scaleSlider.value), _position);
        }
    }
}
