/*
 * Builds and runs a full-screen overlay menu on top of the game's MenuWindow base class. Awake
 * creates the shared sprites and builds the canvas once, and Initialize then supplies the profile
 * manager, catalog, keybinds, theme manager and logger. RenderPage is the single redraw path: it
 * empties the content, footer, popup and modal layers, drops references into the old page, and
 * then draws the settings page, a loading message, the source list or the item list, depending on
 * the active tab, the catalog state and the selected pool. Editing is allowed only when
 * CanEditGameSettings holds; otherwise the menu shows the plugin's runtime profile read-only.
 * LateUpdate closes the menu on Escape and rescales the fixed-size panel whenever the canvas size
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using MivaRo.WorldSpawnManager.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MivaRo.WorldSpawnManager
{
    internal sealed partial class WorldSpawnMenu : MenuWindow
    {
        /// <summary>
        /// Unscaled panel size. LateUpdate divides the usable canvas area by these two values to
        /// get the panel scale.
        /// </summary>
        private const float DesignWidth = 1120f;
        private const float DesignHeight = 720f;
        private const float DeleteConfirmationWindowSeconds = 3f;

        private Button _profilesHeaderButton;
        private Button _addProfileHeaderButton;
        private TextMeshProUGUI _itemCountText;
        private RectTransform _itemRowsRoot;
        private ScrollRect _itemScroll;
        private TMP_InputField _searchInput;
        private TextMeshProUGUI _copyStatusText;
        private TextMeshProUGUI _openShortcutValueText;
        private TextMeshProUGUI _closeShortcutValueText;
        private TextMeshProUGUI _keybindStatusText;
        private TextMeshProUGUI _legacyPoolVisibilityValueText;
        private TextMeshProUGUI _weightStepValueText;
        private TextMeshProUGUI _peakUnlimitedCompatibilityValueText;
        private TMP_InputField _equalizeWeightInput;
        private Sprite _resetWeightSprite;
        private bool _ownsResetWeightSprite;
        private Image _nativePanelImage;
        private Image _nativeBlueTopImage;
        private Image _nativeBlueBotImage;
        private Image _themeWheelImage;
        private Image _themeWheelMarker;
        private Image _themeBrightnessImage;
        private Image _themeBrightnessMarker;
        private Image _themeColorPreview;
        private TextMeshProUGUI _themeColorHexText;
        private Texture2D _themeWheelTexture;
        private Sprite _themeWheelSprite;
        private Texture2D _themeBrightnessTexture;
        private Sprite _themeBrightnessSprite;
        private Texture2D _themeMarkerTexture;
        private Sprite _themeMarkerSprite;
        private float _themeHue;
        private float _themeSaturation;
        private bool _applyingPickerColor;

        private bool _uiBuilt;
        private int _activeTab;
        private LootPoolCatalog _selectedPool;
        private bool _showProfiles;
        private SourceSettingsClipboard _sourceSettingsClipboard;
        /// <summary>
        /// Spacing is 8 units larger than the row height, which leaves an 8-unit gap between
        /// consecutive item rows.
        /// </summary>
        private const float ItemRowHeight = 60f;
        private const float ItemRowSpacing = 68f;
        /// <summary>
        /// Pending profile deletion state. ResetDeleteConfirmationState clears it, and LateUpdate
        /// polls the countdown only while the confirmation is armed.
        /// </summary>
        private string _pendingDeleteProfileId;
        private bool _deleteConfirmationArmed;
        private float _deleteConfirmationExpiresAt;
        private TextMeshProUGUI _deleteConfirmationButtonText;
        private TextMeshProUGUI _deleteConfirmationStatusText;

        /// <summary>
        /// The menu never opens by itself at startup, and pause and UI-cancel do not close it;
        /// Escape is handled in LateUpdate instead, so that it can be ignored during key rebinding.
        /// </summary>
        public override bool openOnStart
        {
            get
            {
                return false;
            }
        }

        public override bool selectOnOpen
        {
            get
            {
                return false;
            }
        }

        public override bool closeOnPause
        {
            get
            {
                return false;
            }
        }

        public override bool closeOnUICancel
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// While open, the menu takes player input away from the game and shows the cursor.
        /// </summary>
        public override bool blocksPlayerInput
        {
            get
            {
                return true;
            }
        }

        public override bool showCursorWhileOpen
        {
            get
            {
                return true;
            }
        }

        public override bool autoHideOnClose
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Before BuildCanvas has run, _uiRoot is null and the component's own GameObject is
        /// reported as the panel.
        /// </summary>
        public override GameObject panel
        {
            get
            {
                return _uiRoot != null ? _uiRoot : gameObject;
            }
        }

        /// <summary>
        /// Each colour property calls this on every read, so a theme change shows up at the next
        /// render without any cached values. When there is no plugin instance or no theme, the
        /// built-in fallback colour is used instead.
        /// </summary>
        private static Color32 GetThemeColor(UIThemeElement element, Color32 fallback)
        {
            Plugin plugin = Plugin.Instance;
            return plugin != null && plugin.Theme != null ? (Color32)plugin.Theme.GetColor(element) : fallback;
        }

        private static Color32 ColorPanel { get { return GetThemeColor(UIThemeElement.MenuBackground, new Color32(0x3a, 0x4f, 0x3d, 0xff)); } }
        /// <summary>
        /// Reads the same theme element as ColorPanel and differs only in its fallback, so the two
        /// match whenever a theme is present.
        /// </summary>
        private static Color32 ColorTicketBase { get { return GetThemeColor(UIThemeElement.MenuBackground, new Color32(0x54, 0x70, 0x51, 0xff)); } }

        private static Color32 ColorPanelTop
        {
            get
            {
                // Blends 7.5% of the way from the panel colour toward white.
                return (Color32)Color.Lerp(ColorPanel, Color.white, 0.075f);
            }
        }

        private static Color32 ColorRow { get { return ColorSectionBorders; } }
        private static Color32 ColorSettingsRows { get { return GetThemeColor(UIThemeElement.SettingsRows, new Color32(0xbe, 0xd3, 0xa6, 0xe6)); } }

        private static Color32 ColorSettingsRowsAlt
        {
            get
            {
                // Blends the settings row colour 18% toward the panel colour, which gives
                // alternating rows a slightly darker variant.
                return (Color32)Color.Lerp(ColorSettingsRows, ColorPanel, 0.18f);
            }
        }

        private static Color32 ColorButton { get { return GetThemeColor(UIThemeElement.Buttons, new Color32(0x74, 0x97, 0x69, 0xff)); } }

        private static Color32 ColorButtonHover
        {
            get
            {
                return (Color32)Color.Lerp(ColorButton, Color.white, 0.14f);
            }
        }

        private static Color32 ColorAccent { get { return GetThemeColor(UIThemeElement.ActiveButtons, new Color32(0xc2, 0xc6, 0x8b, 0xff)); } }
        /// <summary>
        /// Reads the same ActiveButtons element as ColorAccent; only the fallback differs.
        /// </summary>
        private static Color32 ColorTabSelected { get { return GetThemeColor(UIThemeElement.ActiveButtons, new Color32(0xeb, 0xbe, 0x42, 0xff)); } }
        private static Color32 ColorDanger { get { return GetThemeColor(UIThemeElement.DeleteButtons, new Color32(0x13, 0x13, 0x13, 0xff)); } }
        private static Color32 ColorWarning { get { return GetThemeColor(UIThemeElement.DefaultButtons, new Color32(0x54, 0xb0, 0x4e, 0xff)); } }
        private static Color32 ColorScrollbarHandle { get { return GetThemeColor(UIThemeElement.Scrollbar, new Color32(0xbe, 0xd3, 0xa6, 0xff)); } }
        /// <summary>
        /// Keeps the handle's hue and saturation and sets brightness to min(v × 0.44, 0.36) with
        /// alpha 0.69. For the fallback handle BED3A6, v ≈ 0.827, and 0.827 × 0.44 ≈ 0.364 is
        /// capped to 0.36.
        /// </summary>
        private static Color32 ColorScrollbarTrack { get { Color cyan=ColorScrollbarHandle; float h,s,v; Color.RGBToHSV(cyan,out h,out s,out v); Color track=Color.HSVToRGB(h,s,Mathf.Min(v*0.44f,0.36f)); track.a=0.69f; return (Color32)track; } }
        private static Color32 ColorSectionBorders { get { return GetThemeColor(UIThemeElement.SectionBorders, new Color32(0xbe, 0xd3, 0xa6, 0xeb)); } }
        private static Color32 ColorText { get { return GetThemeColor(UIThemeElement.Text, new Color32(0xf7, 0xf4, 0xde, 0xff)); } }
        private static Color32 ColorMuted
        {
            get
            {
                // Muted text is the text colour pulled 20% toward the ticket base colour.
                return (Color32)Color.Lerp(ColorText, ColorTicketBase, 0.2f);
            }
        }

        private static Color32 ColorInput
        {
            get
            {
                // Input fields are the panel colour darkened 9% toward black.
                return (Color32)Color.Lerp(ColorPanel, Color.black, 0.09f);
            }
        }

        private static Color32 ColorOutline { get { return GetThemeColor(UIThemeElement.Borders, new Color32(0xbe, 0xd3, 0xa6, 0xeb)); } }
        private static Color32 ColorTopBottomBars { get { return GetThemeColor(UIThemeElement.HeaderFooterBars, new Color32(0x77, 0x99, 0x6c, 0xff)); } }

        private static Color32 ColorBottomBar
        {
            get
            {
                // Scales each channel by its own factor and keeps alpha. For the fallback 77996C,
                // red 119 becomes about 91, green 153 becomes about 126, and blue 108 becomes
                // about 83.
                Color cyan = ColorTopBottomBars;
                return (Color32)new Color(cyan.r * 0.765f, cyan.g * 0.824f, cyan.b * 0.769f, cyan.a);
            }
        }

        private static Color32 ColorDialogFill
        {
            get
            {
                // Darkens the panel 16% toward black and caps alpha at 248/255, so dialogs stay
                // slightly see-through even over an opaque theme.
                Color fill=Color.Lerp(ColorPanel,Color.black,0.16f);
                // Mathf.Min only lowers alpha; a colour that is already more transparent keeps its
                // own alpha.
                fill.a=Mathf.Min(fill.a,248f/255f);
                return (Color32)fill;
            }
        }

        private void Awake()
        {
            // Sprites and game assets must exist before BuildCanvas, which assigns _fallbackSprite
            // to the panel image.
            LocalizedText.OnLangugageChanged += HandleGameLanguageChanged;
            _fallbackSprite = CreateRoundedSprite(out _fallbackTexture);
            _whiteSprite = CreateWhiteSprite(out _whiteTexture);
            _outlineSprite = CreateRoundedOutlineSprite(out _outlineTexture);
            CacheGameAssets();
            BuildCanvas();
        }

        private void HandleGameLanguageChanged()
        {
            // Language changes can arrive before the canvas exists; there is nothing to refresh
            // until then.
            if (!_uiBuilt || _contentRoot == null) return;
            try
            {
                // Item names are refreshed first so that the rebuilt page shows the new names.
                // Persistent labels are refreshed last. Any exception is logged rather than passed
                // back to the event's invoker.
                RefreshLocalizedCatalogItemNames();RenderPage();RefreshPersistentLocalizedLabels();
            }
            catch (Exception exception)
            {
                if (_logger != null) _logger.LogError("Could not refresh menu localization: " + exception);
            }
        }

        /// <summary>
        /// Re-translates labels that were registered with a source text. A label whose current text
        /// differs from what was last rendered has been set by other code, so it is left alone.
        /// Destroyed labels compare equal to null under Unity's equality, are collected during the
        /// loop, and are removed afterwards because the dictionary cannot change while it is being
        /// enumerated.
        /// </summary>
        private void RefreshPersistentLocalizedLabels()
        {
            List<TextMeshProUGUI> stale=null;
            foreach (KeyValuePair<TextMeshProUGUI,LocalizedLabelState> entry in _localizedLabels)
            {
                TextMeshProUGUI label=entry.Key;
                if (label==null)
                {
                    if (stale==null) stale=new List<TextMeshProUGUI>();
                    stale.Add(entry.Key);
                    continue;
                }
                LocalizedLabelState state=entry.Value;
                if (!string.Equals(label.text,state.LastRenderedText,StringComparison.Ordinal)) { continue; }
                string translated=WorldSpawnLocalization.Translate(state.SourceText);
                label.text=translated; state.LastRenderedText=translated;
            }
            if (stale!=null) { for (int i=0;i<stale.Count;i++) _localizedLabels.Remove(stale[i]); }
        }

        /// <summary>
        /// Asks each runtime item for its name in the current language. A blank result keeps the
        /// previous DisplayName. A failure on one item is logged at debug level and does not stop
        /// the remaining items.
        /// </summary>
        private void RefreshLocalizedCatalogItemNames()
        {
            if (_catalog==null || !_catalog.IsReady) return;
            foreach (LootPoolCatalog pool in _catalog.Pools)
            {
                for (int i=0;i<pool.Items.Count;i++)
                {
                    LootCatalogItem item=pool.Items[i];
                    if (item.RuntimeItem==null) continue;
                    try
                    {
                        string localized=item.RuntimeItem.GetName();
                        if (!string.IsNullOrWhiteSpace(localized)) item.DisplayName=localized;
                    }
                    catch (Exception exception)
                    {
                        if (_logger!=null) _logger.LogDebug("Could not refresh localized item name for ID "+item.ItemId+": "+exception.Message);
                    }
                }
            }
        }

        protected override void Start()
        {
            base.Start();
        }

        private void LateUpdate()
        {
            if (!isOpen) return;
            // If the keybind manager already used Escape this frame, or is rebinding a key, that
            // press must not also close the menu.
            if (_keybinds != null && _keybinds.EscapeConsumedThisFrame) return;
            if (_keybinds==null || !_keybinds.IsRebinding)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    CloseMenu();
                    return;
                }
            }

            // Tab index 2 is the settings tab; its shortcut labels are refreshed every frame while
            // it is shown.
            if (_activeTab == 2) { UpdateKeybindSettingsLabels(); }
            if (_deleteConfirmationArmed) UpdateDeleteConfirmationCountdown();
            if (!_uiBuilt || _uiRoot == null || _panel == null) return;
            RectTransform root=_uiRoot.GetComponent<RectTransform>();if (root==null) return;
            Vector2 canvasSize=root.rect.size;
            // Recompute the design-pixel scale ONLY when the canvas geometry actually changes.
            if ((canvasSize-_lastCanvasSize).sqrMagnitude<0.25f) return;
            _lastCanvasSize=canvasSize;
            // Leaves a 44-unit margin (22 on each side). On a 1920×1080 canvas, usable space is
            // 1876×1036, scaleX ≈ 1.675, scaleY ≈ 1.439, and the smaller value 1.439 is used.
            float usableWidth=Mathf.Max(1f,canvasSize.x-44f);
            float usableHeight=Mathf.Max(1f,canvasSize.y-44f);
            float scaleX=usableWidth/DesignWidth;
            float scaleY=usableHeight/DesignHeight;
            // Clamping keeps the panel between 35% and 250% of design size. localScale is written
            // only when the value moves by more than 0.002.
            float scale=Mathf.Clamp(Mathf.Min(scaleX,scaleY),0.35f,2.5f);
            if (Mathf.Abs(_panel.localScale.x-scale)>0.002f) _panel.localScale=new Vector3(scale,scale,1f);
        }

        /// <summary>
        /// Stores the collaborators and renders immediately. Each call adds a further
        /// HandleThemeChanged subscription to the theme manager's Changed event.
        /// </summary>
        public void Initialize(LootProfileManager profiles, LootDataCatalog catalog, MenuKeybindManager keybinds, UIThemeManager themeManager, ManualLogSource logger)
        {
            _profiles = profiles;
            _catalog = catalog;
            _keybinds = keybinds;
            _themeManager = themeManager;
            _logger = logger;
            if (_themeManager != null) _themeManager.Changed += HandleThemeChanged;
            RefreshHeader();
            RenderPage();
        }

        public void RefreshAfterCatalogReady()
        {
            // The catalog can be rebuilt after the menu has already been
            // initialized. Always replace the cached pool reference, not only
            // when there was no selection.
            if (_selectedPool!=null && _catalog!=null)
            {
                LootPoolCatalog refreshedPool=_catalog.GetPoolBySourceId(_selectedPool.SourceId);
                _selectedPool=refreshedPool;
                if (_selectedPool==null) _searchQuery=string.Empty; // Do not carry a search pattern into a different hook
            }

            // A normalized position of 1 is the top of a ScrollRect, so a rebuilt catalog is
            // always shown from its first row.
            if (_itemScroll != null) _itemScroll.verticalNormalizedPosition = 1f;
            if (_uiBuilt) RenderPage();
        }

        /// <summary>
        /// Does nothing when the menu is already in the requested state. The base window's Open or
        /// Close is invoked through the cached MethodInfo, and the EventSystem and native assets
        /// are prepared before any opening.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (visible == isOpen) return;

            if (visible)
            {
                EnsureEventSystem();
                CacheGameAssets();
                ApplyNativeAssets();
            }

            MethodInfo stateMethod = visible ? OpenWindowMethod : CloseWindowMethod;
            if (stateMethod == null)
            {
                // Do not quietly flip the MenuWindow's internal IsOpen flag:
                // this is the same flag used by PEAK's shared menu manager and
                // would make our closed state disagree with native menus/input.
                if (_logger != null)
                {
                    _logger.LogError("Could not find PEAK MenuWindow." + (visible ? "Open" : "Close") + "(). The menu cannot change its state.");
                }
                return;
            }

            try
            {
                // Exceptions thrown inside the invoked method arrive wrapped by reflection and are
                // logged, not rethrown.
                stateMethod.Invoke(this, null);
            }
            catch (Exception exception)
            {
                if (_logger != null)
                {
                    _logger.LogError("Could not " + (visible ? "open" : "close") + " menu: " + exception);
                }
            }
        }

        /// <summary>
        /// Redraws everything on open, so changes made while the menu was closed, such as a new
        /// profile, authority or language, are visible.
        /// </summary>
        protected override void OnOpen()
        {
            EnsureEventSystem();
            CacheGameAssets();
            ApplyNativeAssets();
            RefreshHeader();
            RenderPage();
        }

        /// <summary>
        /// Persists the theme, hides the profile popup, disarms any pending delete and empties the
        /// popup and modal layers. Clearing the EventSystem selection stops a focused input field
        /// from keeping keyboard focus after closing.
        /// </summary>
        protected override void OnClose()
        {
            if (_themeManager != null) _themeManager.Save();
            _showProfiles = false;
            ResetDeleteConfirmationState();
            ClearChildren(_popupLayer);
            ClearChildren(_modalLayer);
            _equalizeWeightInput = null;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        private void BuildCanvas()
        {
            // The canvas is built once per component; later calls return at once.
            if (_uiBuilt) return;

            _uiRoot = new GameObject("WorldSpawnManagerCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            _uiRoot.transform.SetParent(transform, false);

            Canvas canvas = _uiRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay canvas above overlay canvases that use lower
            // orders.
            canvas.sortingOrder = 32000;
            canvas.pixelPerfect = false;

            CanvasScaler scaler = _uiRoot.GetComponent<CanvasScaler>();
            // Scales against a 1920×1080 reference, weighting width and height equally (0.5).
            // LateUpdate's panel scaling is applied on top of this.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            scaler.referencePixelsPerUnit = 100f;

            RectTransform root = _uiRoot.GetComponent<RectTransform>();
            SetStretch(root, 0f, 0f, 0f, 0f);
            // A full-screen dimmer catches pointer input so it does not reach
            // the game behind the menu.
            Image dimmer=CreateImage("ScreenDimmer",root,null,ColorBackdrop);
            SetStretch(dimmer.rectTransform,0f,0f,0f,0f);dimmer.raycastTarget=true;

            _panel = CreateRect("MainMenuPanel", root);
            // The panel is created at the design size and centred; LateUpdate only changes its
            // localScale.
            SetCenter(_panel, Vector2.zero, new Vector2(DesignWidth, DesignHeight));
            _panelImage = _panel.gameObject.AddComponent<Image>();
            _panelImage.sprite = _fallbackSprite;
            // Keep corners rounded at every panel size.
            _panelImage.type = Image.Type.Sliced;
            _panelImage.color = ColorPanel;
            _panelImage.raycastTarget = true;
            Outline frameOutline = _panel.gameObject.AddComponent<Outline>();
            frameOutline.effectColor = ColorOutline;
            frameOutline.effectDistance = new Vector2(1.5f, -1.5f);
            frameOutline.useGraphicAlpha = true;

            BuildHeader();
            BuildTabs();
            BuildContentArea();
            BuildFooter();

            // The popup and modal layers are added after the header, tabs, content and footer. As
            // later siblings they draw above that content, with the modal layer on top.
            _popupLayer = CreateRect("PopupLayer", _panel);
            SetStretch(_popupLayer, 0f, 0f, 0f, 0f);
            _modalLayer = CreateRect("ModalLayer", _panel);
            SetStretch(_modalLayer, 0f, 0f, 0f, 0f);

            _uiBuilt = true;
            ApplyNativeAssets();
        }

        private void BuildHeader()
        {
            _headerOutlineImage = CreateOutlineImage("Header", _panel, ColorOutline);
            Image header = _headerOutlineImage;
            // Header spans y 16–82, the tabs y 92–138, the content y 149–638 and the footer y
            // 651–703, all inside the 720-unit design height.
            SetTopLeft(header.rectTransform, 18f, 16f, 1084f, 66f);
            // Fixed header slots prevent profile changes from shifting controls.
            CreateText(header.transform, "Title", "PEAK WORLD SPAWN MANAGER", new Vector2(25f, 10f), new Vector2(570f, 29f), 21f, ColorText, TextAlignmentOptions.Left, true, false, 16f);
            CreateText(header.transform, "Subtitle", "Редактор добычи и распределения предметов", new Vector2(27f, 39f), new Vector2(570f, 19f), 12f, ColorMuted, TextAlignmentOptions.Left, false, false, 10f);
            CreateText(header.transform, "ProfileCaption", "АКТИВНАЯ СБОРКА", new Vector2(690f, 8f), new Vector2(165f, 16f), 10f, ColorMuted, TextAlignmentOptions.Left, true, false, 8f);
            _activeProfileText = CreateText(header.transform, "ActiveProfileName", "Vanilla", new Vector2(690f, 28f), new Vector2(175f, 27f), 16f, ColorText, TextAlignmentOptions.Left, true, false, 11f);
            // The profile buttons are interactive only with edit permission; RefreshHeader
            // re-applies this when authority changes. The close button is always enabled.
            _profilesHeaderButton = CreateButton(header.transform, "ProfilesButton", "Сборки", new Vector2(875f, 16f), new Vector2(105f, 35f), ToggleProfilesPopup, ButtonTone.Secondary, 12f, CanEditGameSettings);
            _addProfileHeaderButton = CreateButton(header.transform, "AddProfileButton", "+", new Vector2(985f, 16f), new Vector2(38f, 35f), OpenCreateProfileDialog, ButtonTone.Accent, 17f, CanEditGameSettings);
            CreateButton(header.transform, "CloseButton", "×", new Vector2(1028f, 16f), new Vector2(38f, 35f), CloseMenu, ButtonTone.Secondary, 19f, true);
        }

        private void BuildTabs()
        {
            RectTransform tabs = CreateRect("Tabs", _panel);
            SetTopLeft(tabs, 28f, 92f, 1064f, 46f);

            // Tab indices 0, 1 and 2 are the values compared against _activeTab elsewhere, with 2
            // meaning settings.
            _tabButtons[0] = CreateButton(tabs, "LuggageTab", "Лут с багажа", new Vector2(0f, 0f), new Vector2(190f,43f), delegate { SelectTab(0); }, ButtonTone.Tab, 14f, true);
            _tabButtons[1] = CreateButton(tabs, "EnvironmentTab", "Лут окружения", new Vector2(200f, 0f), new Vector2(210f,43f), delegate { SelectTab(1); }, ButtonTone.Tab, 14f, true);
            _tabButtons[2] = CreateButton(tabs, "SettingsTab", "Настройки", new Vector2(420f, 0f), new Vector2(145f,43f), delegate { SelectTab(2); }, ButtonTone.Tab, 14f, true);
            ApplyTabSelection();
        }

        private void BuildContentArea()
        {
            Image background = CreateOutlineImage("ContentBackground", _panel, ColorOutline);
            SetTopLeft(background.rectTransform, 28f, 149f, 1064f, 489f);
            _contentRoot = CreateRect("PageContent", background.transform);
            SetStretch(_contentRoot, 0f, 0f, 0f, 0f);
        }
        private void BuildFooter()
        {
            _footerOutlineImage = CreateOutlineImage("Footer", _panel, ColorOutline);
            Image footer = _footerOutlineImage;
            SetTopLeft(footer.rectTransform, 18f, 651f, 1084f, 52f);
            _footerRoot = CreateRect("FooterContent", footer.transform);
            SetStretch(_footerRoot, 0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// True when no plugin instance exists or the plugin reports loot authority. Only clients
        /// of another host lose editing.
        /// </summary>
        private bool CanEditGameSettings
        {
            get
            {
                Plugin plugin = Plugin.Instance;
                return plugin == null || plugin.IsLootAuthority;
            }
        }

        /// <summary>
        /// When the plugin exists, its runtime profile is used even if it is null. The profile
        /// manager is consulted only when there is no plugin, and any exception it throws becomes
        /// null.
        /// </summary>
        private LootProfileData DisplayedLootProfile
        {
            get
            {
                Plugin plugin = Plugin.Instance;
                if (plugin != null) return plugin.RuntimeLootProfile;
                try { return _profiles != null ? _profiles.ActiveProfile : null; } catch { return null; }
            }
        }

        private string DisplayedProfileId
        {
            get
            {
                LootProfileData profile = DisplayedLootProfile;
                // With no profile, the id "default" is reported.
                return profile != null ? profile.profileId : "default";
            }
        }

        /// <summary>
        /// Defaults are the vanilla values: enabled when vanillaWeight &gt; 0, with the vanilla
        /// weight. Editors delegate to the profile manager, which also fills the out values; with
        /// no manager, it returns false with the defaults.
        /// </summary>
        private bool TryGetDisplayedItemSettings(LootCategory category, string sourceId, string itemId, int vanillaWeight, out bool enabled, out int weight)
        {
            enabled = vanillaWeight > 0;
            weight = vanillaWeight;

            // Editors read from the local profile manager; clients without
            // authority read the profile received from the host.
            if (CanEditGameSettings)
                return _profiles != null && _profiles.TryGetItemSettings(category, sourceId, itemId, vanillaWeight, out enabled, out weight);

            LootProfileData profile = DisplayedLootProfile;
            if (profile == null || profile.sources == null) return false;
            // Clients match the source by the enum's name and the source id, both with ordinal
            // comparison. An unmatched source or item returns false and keeps the vanilla
            // defaults.
            LootSourceProfile source = profile.sources.Find(candidate => candidate != null && string.Equals(candidate.category, category.ToString(), StringComparison.Ordinal) && string.Equals(candidate.sourceId, sourceId, StringComparison.Ordinal));
            if (source == null || source.items == null) return false;
            LootProfileItem item = source.items.Find(candidate => candidate != null && string.Equals(candidate.itemId, itemId, StringComparison.Ordinal));
            if (item == null) return false;
            enabled = item.enabled;
            // Host-supplied weights are clamped to 0–10000, so 15000 shows as 10000 and −5 shows
            // as 0.
            weight = Mathf.Clamp(item.weight, 0, LootProfileApplier.MaximumWeight);
            return true;
        }

        private void RefreshHeader()
        {
            if (_activeProfileText == null) return;
            LootProfileData profile = DisplayedLootProfile;
            if (!CanEditGameSettings && profile == null)
            {
                // The host profile has not arrived yet, so show a waiting state.
                _activeProfileText.text = WorldSpawnLocalization.Translate("Ожидание хоста...");
            }
            else
            {
                // Only the default profile or the not-loaded placeholder is translated; user-named
                // profiles are shown as typed.
                string displayedName=profile != null ? profile.name : "Не загружено";bool localizeDefault=profile==null || profile.profileId=="default";
                // Without edit permission, a bullet and the translated host tag are appended to
                // the profile name.
                _activeProfileText.text = (localizeDefault?WorldSpawnLocalization.Translate(displayedName):displayedName) +
                    (CanEditGameSettings ? string.Empty : " • " + WorldSpawnLocalization.Translate("Хост"));
            }
            if (_profilesHeaderButton != null) _profilesHeaderButton.interactable = CanEditGameSettings;
            if (_addProfileHeaderButton != null) _addProfileHeaderButton.interactable = CanEditGameSettings;
        }

        public void RefreshNetworkAuthorityState()
        {
            RefreshHeader();
            if (!CanEditGameSettings)
            {
                // Without authority, cancel any rebind and close open
                // profile popups and dialogs.
                if (_keybinds != null && _keybinds.IsRebinding) _keybinds.CancelRebind();
                _showProfiles=false;
                if (_popupLayer!=null) ClearChildren(_popupLayer);
                if (_modalLayer!=null) ClearChildren(_modalLayer);
            }
            if (!_uiBuilt) return;
            // The settings page and the source list are cheap to redraw, so they are fully
            // rebuilt; an open item list rebinds only its visible rows.
            if (_activeTab==2 || _selectedPool==null) { RenderPage(); return; }
            for (int i = 0; i < _visibleItemRows.Count; i++)
            {
                // Force the recycled rows to rebind through their normal data
                // path so permission-only labels update without rebuilding the
                // whole pool list.
                _visibleItemRows[i].BoundItemId = 0;
                _visibleItemRows[i].BoundIndex = -1;
            }
            RefreshVisibleItemRows();
            RefreshItemCountLabel();
            RenderFooter();
        }

        /// <summary>
        /// Choosing any tab, including the current one, clears the pool selection, so the tab opens
        /// at its source list.
        /// </summary>
        private void SelectTab(int tab)
        {
            _activeTab = tab;
            ApplyTabSelection();
            _selectedPool=null;
            _searchQuery=string.Empty; // A new category must not inherit another category's filter.
            RenderPage();
        }

        private void ApplyTabSelection()
        {
            if (_tabButtons == null) return;
            for (int i = 0; i < _tabButtons.Length; i++)
            {
                Button button=_tabButtons[i];if (button==null) continue;
                Image img=button.GetComponent<Image>();bool selected=i==_activeTab;
                if (img!=null)
                {
                    Color fill=(Color)(selected?ColorTabSelected:ColorButton);
                    // The fill and tone are recorded per image before ApplyCustomButtonTone, so
                    // later tint handling uses the selected or unselected colour.
                    _buttonTintByImage[img]=fill;_buttonToneByImage[img]=selected?ButtonTone.Selected:ButtonTone.Tab;ApplyCustomButtonTone(img,button,fill);
                }
                // Tab text always uses the normal text colour, whether or not the tab is selected.
                TextMeshProUGUI text=button.GetComponentInChildren<TextMeshProUGUI>(true);if (text!=null)text.color=ColorText;
            }
        }

        /// <summary>
        /// Everything built by the previous page is destroyed first. The cached references below
        /// are reset so that no code keeps using objects from the old page.
        /// </summary>
        private void RenderPage()
        {
            if (!_uiBuilt || _contentRoot == null) return;

            ClearChildren(_contentRoot);
            ClearChildren(_footerRoot);
            ClearChildren(_popupLayer);
            ResetDeleteConfirmationState();
            ClearChildren(_modalLayer);
            _rowCardButtons.Clear();
            PruneButtonTintCache();
            _showProfiles = false;
            _itemRowsRoot = null;
            _itemCountText = null;
            _itemScroll = null;
            _searchInput = null;
            _copyStatusText = null;
            _visibleItemRows.Clear();
            _filteredItems.Clear();
            _themeElementRows.Clear();
            _themeWheelImage = null;
            _themeWheelMarker = null;
            _themeBrightnessImage = null;
            _themeBrightnessMarker = null;
            _themeColorPreview = null;
            _themeColorHexText = null;

            // Order of choice: the settings tab always wins, then a missing or unready catalog
            // shows loading, then no selected pool shows the source list, and otherwise the item
            // list is shown.
            if (_activeTab == 2) RenderSettings();
            else if (_catalog == null || !_catalog.IsReady) RenderLoading();
            else if (_selectedPool == null) RenderSourceList();
            else RenderItemList();

            RenderFooter();
            RefreshHeader();
            ApplyNativeAssets();
            ApplyTabSelection();
            // Forces layout to be calculated in this frame, so sizes are correct before the next
            // input or scroll event.
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Shown until the catalog is ready; RefreshAfterCatalogReady then calls RenderPage, which
        /// replaces this message.
        /// </summary>
        private void RenderLoading()
        {
            CreateText(_contentRoot, "LoadingTitle", "Загружаем каталог предметов PEAK...", new Vector2(30f, 35f), new Vector2(900f, 45f), 19f, ColorText, TextAlignmentOptions.Left, true, true, 14f);
        }
    }
}
