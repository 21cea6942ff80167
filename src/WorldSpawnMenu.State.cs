/*
 * Holds the state of a loot-profile menu window built on `MenuWindow`: the services it depends on,
 * the UI objects it builds, runtime-made textures, sprites and materials, and lookup tables from
 * UI components to theme roles and localized text. `OnDestroy` is the teardown path. It
 * unsubscribes the language and theme handlers, saves the theme, drops the window from
 * `AllActiveWindows`, destroys the graphics objects this class owns and empties the lookup tables.
 * Nested types carry per-row view data, input focus styling, a clipboard for one source's item
 * settings, and the button and text roles that theming keys on.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using MivaRo.WorldSpawnManager.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace MivaRo.WorldSpawnManager
{
    internal sealed partial class WorldSpawnMenu : MenuWindow
    {
        /// <summary>
        /// These services are declared non-null but start as `null!`, so they must be assigned
        /// before use; `OnDestroy` still null-checks `_themeManager` so teardown works even if
        /// setup never ran.
        /// </summary>
        private LootProfileManager _profiles = null!;
        private LootDataCatalog _catalog = null!;
        private MenuKeybindManager _keybinds = null!;
        private UIThemeManager _themeManager = null!;
        private ManualLogSource _logger = null!;

        private GameObject? _uiRoot;
        private RectTransform? _panel;
        private Image? _panelImage;
        private RectTransform? _contentRoot;
        private RectTransform? _footerRoot;
        private RectTransform? _popupLayer;
        private RectTransform? _modalLayer;
        private TextMeshProUGUI? _activeProfileText;
        private readonly List<ItemRowView> _visibleItemRows = [];
        private readonly List<LootCatalogItem> _filteredItems = [];

        private string _lastOpenShortcutLabel = string.Empty;
        private string _lastCloseShortcutLabel = string.Empty;
        private string _lastKeybindStatusLabel = string.Empty;
        private string _lastDeleteCountdownLabel = string.Empty;
        private Vector2 _lastCanvasSize = Vector2.zero;
        private Sprite? _fallbackSprite;
        private Texture2D? _fallbackTexture;
        private Sprite? _whiteSprite;
        private Texture2D? _whiteTexture;
        private Sprite? _outlineSprite;
        private Texture2D? _outlineTexture;
        private Image? _ticketBlueTopVisual;
        private Image? _ticketBlueBotVisual;
        private Image? _headerOutlineImage;
        private Image? _footerOutlineImage;
        private Material? _panelMaterialInstance;
        private Material? _blueTopMaterialInstance;
        private Material? _blueBotMaterialInstance;
        /// <summary>
        /// Every material in this list is destroyed in `OnDestroy`; a material held only in a
        /// single field such as `_panelMaterialInstance` is destroyed there only if it was also
        /// added here.
        /// </summary>
        private readonly List<Material> _ownedMaterialInstances = [];
        /// <summary>
        /// These tables are keyed by UI components and hold each component's theme data, and
        /// `OnDestroy` clears them so they drop their references.
        /// </summary>
        private readonly HashSet<Button> _rowCardButtons = new();
        private readonly Dictionary<Image, Color> _buttonTintByImage = new();
        private readonly Dictionary<Image, ButtonTone> _buttonToneByImage = new();
        private readonly Dictionary<TextMeshProUGUI, TextColorRole> _textColorRoles = new();
        private readonly List<ThemeElementRowView> _themeElementRows = [];
        private UIThemeElement _selectedThemeElement = UIThemeElement.MenuBackground;
        private float _themeBrightness = 1f;
        private readonly Dictionary<TextMeshProUGUI, LocalizedLabelState> _localizedLabels = new();
        private TMP_FontAsset? _gameFont;
        private SFX_PlayOneShot? _nativeClickSfx;
        private SFX_PlayOneShot? _nativeHoverSfx;
        /// <summary>
        /// The array has exactly three slots, one per tab button.
        /// </summary>
        private Button[] _tabButtons = new Button[3];
        private string _searchQuery = string.Empty;
        private string _newProfileName = "My Loot";
        private string _pendingDeleteProfileName = string.Empty;

        /// <summary>
        /// Resolved once through reflection as non-public instance methods of `MenuWindow`; the `!`
        /// hides a null result, so a missing method would only fail when invoked.
        /// </summary>
        private static readonly MethodInfo OpenWindowMethod = typeof(MenuWindow).GetMethod("Open", BindingFlags.Instance | BindingFlags.NonPublic)!;
        private static readonly MethodInfo CloseWindowMethod = typeof(MenuWindow).GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic)!;

        /// <summary>
        /// Alpha 154 of 255 is about 60% opacity.
        /// </summary>
        private static readonly Color32 ColorBackdrop = new(5, 9, 7, 154);
        /// <summary>
        /// Alpha 210 of 255 is about 82% opacity.
        /// </summary>
        private static readonly Color32 ColorRowAlt = new(158, 187, 142, 210);

        private void OnDestroy()
        {
            // The language event is static, so without unsubscribing it would keep calling into
            // this destroyed menu.
            LocalizedText.OnLangugageChanged -= HandleGameLanguageChanged;
            if (_themeManager != null)
            {
                _themeManager.Changed -= HandleThemeChanged;
                // Persists the current theme as the menu is torn down.
                _themeManager.Save();
            }

            if (AllActiveWindows.Contains(this))
                AllActiveWindows.Remove(this);

            DestroyIfPresent(_fallbackSprite);
            DestroyIfPresent(_fallbackTexture);
            DestroyIfPresent(_whiteSprite);
            DestroyIfPresent(_whiteTexture);
            DestroyIfPresent(_outlineSprite);
            DestroyIfPresent(_outlineTexture);
            DestroyIfPresent(_themeWheelSprite);
            DestroyIfPresent(_themeWheelTexture);
            DestroyIfPresent(_themeBrightnessSprite);
            DestroyIfPresent(_themeBrightnessTexture);
            DestroyIfPresent(_themeMarkerSprite);
            DestroyIfPresent(_themeMarkerTexture);
            // A reset sprite not flagged as owned is left for whoever created it.
            if (_ownsResetWeightSprite)
                DestroyIfPresent(_resetWeightSprite);

            foreach (var material in _ownedMaterialInstances)
                DestroyIfPresent(material);

            // Cleared after destruction so the list holds no destroyed references.
            _ownedMaterialInstances.Clear();
            _localizedLabels.Clear();
            _textColorRoles.Clear();
            _buttonToneByImage.Clear();
            _buttonTintByImage.Clear();

            // Unity's overloaded null check also treats already-destroyed objects as null, so a
            // second destroy is skipped.
            static void DestroyIfPresent(UnityEngine.Object? target)
            {
                if (target != null)
                    Destroy(target);
            }
        }

        /// <summary>
        /// Until `Initialize` supplies an outline, select and deselect events do nothing. Selecting
        /// shows the outline offset by (2, -2), and deselecting sets the distance to zero, which
        /// collapses it.
        /// </summary>
        private sealed class InputFocusOutline : MonoBehaviour, ISelectHandler, IDeselectHandler
        {
            private Outline? _outline;

            public void Initialize(Outline outline)
            {
                _outline = outline;
            }

            public void OnSelect(BaseEventData eventData)
            {
                if (_outline != null)
                {
                    _outline.effectColor = ColorTabSelected;
                    _outline.effectDistance = new Vector2(2f, -2f);
                }
            }

            public void OnDeselect(BaseEventData eventData)
            {
                if (_outline != null)
                {
                    _outline.effectColor = ColorOutline;
                    _outline.effectDistance = Vector2.zero;
                }
            }
        }
        private sealed class ThemeElementRowView
        {
            public UIThemeElement Element;
            public Image? Background = null;
            public Image? Swatch = null;
            public Button? Button = null;
        }

        /// <summary>
        /// Keeps the text a label was created with next to the text last written to it, so a
        /// localized re-render can start from the source string.
        /// </summary>
        private sealed class LocalizedLabelState
        {
            public readonly string SourceText;
            public string LastRenderedText;

            public LocalizedLabelState(string sourceText, string lastRenderedText)
            {
                SourceText = sourceText;
                LastRenderedText = lastRenderedText;
            }
        }

        /// <summary>
        /// `BoundIndex` and `LastRowWidth` start at -1, which marks a row that is not yet bound to
        /// an item or measured.
        /// </summary>
        private sealed class ItemRowView
        {
            public LootCatalogItem Item = null!;
            public ushort BoundItemId;
            public bool Enabled;
            public int Weight;
            public RectTransform? Root = null;
            public Image? Background = null;
            public Image? IconFrame = null;
            public RawImage? Icon = null;
            public TextMeshProUGUI? NoIconText = null;
            public TextMeshProUGUI? NameText = null;
            public TextMeshProUGUI? MetaText = null;
            public Button? EnabledButton = null;
            public TextMeshProUGUI? EnabledButtonText = null;
            public Button? MinusButton = null;
            public Button? PlusButton = null;
            public Button? ResetWeightButton = null;
            public TMP_InputField? WeightInput = null;
            public TextMeshProUGUI? ReadOnlyNote = null;
            public int BoundIndex = -1;
            public float LastRowWidth = -1f;
        }

        /// <summary>
        /// Holds one source's category, identity and item list, so they can be copied from one
        /// source to another.
        /// </summary>
        private sealed class SourceSettingsClipboard
        {
            public LootCategory Category;
            public string SourceId = string.Empty;
            public string SourceName = string.Empty;
            public List<LootProfileItem> Items = [];
        }

        private enum ButtonTone
        {
            Secondary,
            Accent,
            Selected,
            Danger,
            Warning,
            Tab,
            Row
        }

        private enum TextColorRole
        {
            Primary,
            Muted,
            Accent,
            Danger,
            Warning
        }

    }

}
