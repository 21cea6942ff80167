/*
 * Belongs to the menu window class. It rewrites one loot source's item weights to a single common
 * value, asks for confirmation before resetting a source, and supplies the uGUI and TextMeshPro
 * builders the rest of the menu draws with. Edits go through _profiles, after which the modal
 * layer is cleared and RenderPage redraws from the new settings. The builders record what they
 * create in shared maps (_buttonTintByImage, _buttonToneByImage, _localizedLabels,
 * _textColorRoles, _rowCardButtons), so later passes can retint or re-translate those elements.
 * PruneButtonTintCache drops map entries for destroyed images. Layout helpers place elements from
 * the parent's top-left corner, with y measured downward.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MivaRo.WorldSpawnManager
{
    internal sealed partial class WorldSpawnMenu : MenuWindow
    {
        /// <summary>
        /// Sets the included items of the selected source to one common weight and writes the whole
        /// item list back as a replacement. With includeAllDetected true, every listed item is
        /// included. With it false, only items currently enabled with a weight above zero are
        /// included, and the rest keep the values the menu shows.
        /// </summary>
        private void ApplyEqualizedWeights(bool includeAllDetected)
        {
            // Does nothing without edit rights, a selected pool or a profile store, or while the
            // active profile id is "default".
            if (!CanEditGameSettings || _selectedPool == null || _profiles == null || _profiles.ActiveProfileId == "default")
                return;
            if (!_selectedPool.SupportsProfileWeightEditing)
                return;

            // A missing field or text that does not parse falls back to 50. The result is clamped
            // to 0..10000, so "abc" gives 50, "-5" gives 0 and "25000" gives 10000.
            int equalWeight;
            if (_equalizeWeightInput == null || !int.TryParse(_equalizeWeightInput.text, out equalWeight))
                equalWeight = 50;
            equalWeight = Mathf.Clamp(equalWeight, 0, LootProfileApplier.MaximumWeight);

            Configuration.LootCategory category = ToProfileCategory(_selectedPool.Category.ToString());
            List<Configuration.LootProfileItem> items = new List<Configuration.LootProfileItem>(_selectedPool.Items.Count);
            // Ordinal comparison, so item ids match only when they are exactly the same.
            Dictionary<string, int> vanillaWeights = new Dictionary<string, int>(StringComparer.Ordinal);
            int changed = 0;
            for (int i = 0; i < _selectedPool.Items.Count; i++)
            {
                LootCatalogItem item = _selectedPool.Items[i];
                string itemId = item.ItemId.ToString();
                bool enabled;
                int weight;
                // Reads the values the menu currently displays for this item. When that call
                // reports false, the item falls back to its vanilla values: enabled exactly when
                // the vanilla weight is positive.
                bool configured = TryGetDisplayedItemSettings(category, _selectedPool.SourceId, itemId, item.VanillaWeight, out enabled, out weight);
                if (!configured)
                {
                    enabled = item.VanillaWeight > 0;
                    weight = item.VanillaWeight;
                }

                // Example with includeAllDetected false and an equal weight of 40: an item shown
                // enabled at 30 becomes 40, while an item shown disabled or at weight 0 is copied
                // unchanged.
                bool include = includeAllDetected || (enabled && weight > 0);
                if (include)
                {
                    // An equal weight of 0 disables every included item rather than leaving it
                    // enabled at zero.
                    enabled = equalWeight > 0;
                    weight = equalWeight;
                    changed++;
                }

                // Every item in the pool is written, included or not, because the store call below
                // replaces the source's settings as a whole.
                items.Add(new Configuration.LootProfileItem
                {
                    itemId = itemId,
                    enabled = enabled,
                    weight = weight
                });
                // Indexer assignment means a repeated item id keeps its last vanilla weight
                // instead of throwing.
                vanillaWeights[itemId] = item.VanillaWeight;
            }

            try
            {
                // A failure here is logged and swallowed; the modal still closes and the page
                // still redraws below.
                _profiles.ReplaceSourceSettings(category, _selectedPool.SourceId, items, vanillaWeights);
                if (_logger != null)
                    _logger.LogInfo("Equalized source '" + _selectedPool.SourceId + "': " + changed + " item(s), common weight=" + equalWeight + ", includeAllDetected=" + includeAllDetected + ".");
            }
            catch (Exception ex)
            {
                if (_logger != null)
                    _logger.LogError("Could not equalize source weights: " + ex);
            }

            // The stored reference to the weight input is dropped together with the modal layer's
            // children, and the redraw shows the rows with their new settings.
            _equalizeWeightInput = null;
            ClearChildren(_modalLayer);
            RenderPage();
        }

        /// <summary>
        /// The permission check runs before any dialog is built, so users without edit rights see
        /// nothing.
        /// </summary>
        private void OpenResetConfirmation()
        {
            if (!CanEditGameSettings)
                return;
            BuildResetConfirmation();
        }

        private void BuildResetConfirmation()
        {
            // Clears the delete-confirmation state and any open modal first, so this dialog
            // replaces whatever was shown before.
            ResetDeleteConfirmationState();
            ClearChildren(_modalLayer);
            // A dimmer at 0.38 opacity, given CloseSimpleModal as its close action.
            CreateModalDimmer("DialogDimmer", 0.38f, CloseSimpleModal);
            Image dialog = CreateImage("ResetConfirmationDialog", _modalLayer, _fallbackSprite, ColorDialogFill);
            // Makes the dialog body a raycast target, so clicks on it land on the dialog rather
            // than on the dimmer behind it.
            dialog.raycastTarget = true;
            AddSoftOutline(dialog);
            SetCenter(dialog.rectTransform, Vector2.zero, new Vector2(470f, 230f));
            // These literals go through CreateText, which passes them to
            // WorldSpawnLocalization.Translate before display.
            CreateText(dialog.transform, "DialogTitle", "Восстановить значения PEAK?", new Vector2(25f, 20f), new Vector2(420f, 34f), 18f, ColorText, TextAlignmentOptions.Left, true, true, 14f);
            CreateText(dialog.transform, "DialogMessage", "Вы уверены, что хотите сбросить настройки этого источника до значений по умолчанию?", new Vector2(27f, 66f), new Vector2(410f, 68f), 13f, ColorMuted, TextAlignmentOptions.Left, false, true, 10f);
            // Cancel only clears the modal layer; no setting is touched.
            CreateButton(dialog.transform, "CancelReset", "Отмена", new Vector2(25f, 164f), new Vector2(180f, 38f), delegate { ClearChildren(_modalLayer); }, ButtonTone.Secondary, 12f, true);
            CreateButton(dialog.transform, "ConfirmReset", "Да, сбросить", new Vector2(225f, 164f), new Vector2(220f, 38f), ConfirmResetSource, ButtonTone.Warning, 12f, true);
            AddModalCloseButton(dialog.transform, 470f, CloseSimpleModal);
        }

        /// <summary>
        /// Re-checks edit rights when the reset is confirmed. With no selected pool it still closes
        /// the dialog and redraws.
        /// </summary>
        private void ConfirmResetSource()
        {
            if (!CanEditGameSettings)
                return;
            if (_selectedPool != null)
            {
                _profiles.ResetSource(ToProfileCategory(_selectedPool.Category.ToString()), _selectedPool.SourceId);
            }
            ClearChildren(_modalLayer);
            RenderPage();
        }

        /// <summary>
        /// Prefers the keybind controller, so its open/closed state stays in step with the menu;
        /// without it the window is hidden directly.
        /// </summary>
        private void CloseMenu()
        {
            if (_keybinds != null)
                _keybinds.SetMenuOpen(false);
            else
                SetVisible(false);
        }

        /// <summary>
        /// Builds a single-line TMP input: a root with a sliced background and an outline, plus a
        /// masked TextArea viewport inset 12 by 5 units that holds the text and an italic
        /// placeholder. The changed callback fires on every edit, but not for the initial value.
        /// </summary>
        private TMP_InputField CreateInputField(Transform parent, string name, Vector2 position, Vector2 size, string placeholderText, string initialValue, Action<string> changed)
        {
            RectTransform root = CreateRect(name, parent);
            SetTopLeft(root, position.x, position.y, size.x, size.y);
            Image background = root.gameObject.AddComponent<Image>();
            background.sprite = _fallbackSprite;
            background.type = Image.Type.Sliced;
            background.color = ColorInput;
            TMP_InputField field = root.gameObject.AddComponent<TMP_InputField>();
            field.targetGraphic = background;
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.characterLimit = 40;
            field.caretColor = Color.white;
            field.caretWidth = 2;
            field.caretBlinkRate = 0.85f;
            field.selectionColor = new Color32(246, 190, 62, 175);
            field.customCaretColor = true;
            field.transition = Selectable.Transition.None;
            Outline outline = root.gameObject.AddComponent<Outline>();
            outline.effectColor = ColorOutline;
            // The outline starts with zero offset and is handed to InputFocusOutline, which
            // receives the outline to work with.
            outline.effectDistance = Vector2.zero;
            outline.useGraphicAlpha = true;
            InputFocusOutline focusOutline = root.gameObject.AddComponent<InputFocusOutline>();
            focusOutline.Initialize(outline);

            RectTransform textArea = CreateRect("TextArea", root);
            SetStretch(textArea, 12f, 5f, 12f, 5f);
            // RectMask2D clips text that scrolls past the field's inner edges.
            textArea.gameObject.AddComponent<RectMask2D>();

            TextMeshProUGUI text = CreateText(textArea, "Text", string.Empty, Vector2.zero, Vector2.zero, 13f, ColorText, TextAlignmentOptions.Left, false, false, 10f);
            SetStretch(text.rectTransform, 0f, 0f, 0f, 0f);
            text.enableAutoSizing = false;
            TextMeshProUGUI placeholder = CreateText(textArea, "Placeholder", placeholderText, Vector2.zero, Vector2.zero, 12f, ColorMuted, TextAlignmentOptions.Left, false, false, 10f);
            SetStretch(placeholder.rectTransform, 0f, 0f, 0f, 0f);
            placeholder.fontStyle = FontStyles.Italic;
            field.textViewport = textArea;
            field.textComponent = text;
            field.placeholder = placeholder;
            // A null initial value becomes an empty string. SetTextWithoutNotify keeps the changed
            // callback from firing during setup.
            field.SetTextWithoutNotify(initialValue ?? string.Empty);
            field.onValueChanged.AddListener(delegate(string value)
            {
                if (changed != null)
                    changed(value);
            });
            return field;
        }

        /// <summary>
        /// Builds a vertical-only scrolling list and returns the ScrollRect, with its content rect
        /// passed out. The content is a VerticalLayoutGroup whose ContentSizeFitter grows its
        /// height to the preferred height of its children.
        /// </summary>
        private ScrollRect CreateScrollView(Transform parent, string name, float x, float y, float width, float height, out RectTransform content)
        {
            RectTransform viewport = CreateRect(name, parent);
            SetTopLeft(viewport, x, y, width, height);
            Image viewportImage = viewport.gameObject.AddComponent<Image>();
            // A nearly transparent but raycastable image lets empty parts of the viewport still
            // catch drags and wheel scrolling.
            viewportImage.color = new Color(1f, 1f, 1f, 0.008f);
            viewportImage.raycastTarget = true;
            viewport.gameObject.AddComponent<RectMask2D>();

            content = CreateRect("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // With stretched horizontal anchors, -28 makes the content 28 units narrower than the
            // viewport, leaving room for the scrollbar; for example 400 becomes 372.
            content.sizeDelta = new Vector2(-28f, 0f);
            VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(2, 4, 3, 5);
            layout.spacing = 7f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = true;
            scroll.decelerationRate = 0.12f;
            scroll.scrollSensitivity = 36f;
            // Starts scrolled to the top; 1 is the top of the normalized range.
            scroll.verticalNormalizedPosition = 1f;

            RectTransform scrollbarRect = CreateRect(name + "Scrollbar", viewport);
            // Places the scrollbar 11 units in from the right edge, 8 units wide, inset 5 units
            // top and bottom. A 400 by 300 view gives x 389 and height 290.
            SetTopLeft(scrollbarRect, width - 11f, 5f, 8f, height - 10f);
            Image scrollbarTrack = scrollbarRect.gameObject.AddComponent<Image>();
            scrollbarTrack.sprite = _fallbackSprite;
            scrollbarTrack.type = Image.Type.Sliced;
            scrollbarTrack.color = ColorScrollbarTrack;
            scrollbarTrack.raycastTarget = true;
            RectTransform handleRect = CreateRect("Handle", scrollbarRect);
            SetStretch(handleRect, 0f, 0f, 0f, 0f);
            Image handleImage = handleRect.gameObject.AddComponent<Image>();
            handleImage.sprite = _fallbackSprite;
            handleImage.type = Image.Type.Sliced;
            handleImage.color = ColorScrollbarHandle;
            handleImage.raycastTarget = true;
            Scrollbar scrollbar = scrollbarRect.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;
            // BottomToTop makes a value of 1 mean the top, matching verticalNormalizedPosition 1
            // above.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.numberOfSteps = 0;
            scrollbar.size = 0.25f;
            scrollbar.value = 1f;
            scroll.verticalScrollbar = scrollbar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            scroll.verticalScrollbarSpacing = 2f;
            // The two listeners keep the bar and the list in step. SetValueWithoutNotify below
            // stops the bar's listener from firing again and looping.
            scrollbar.onValueChanged.AddListener(delegate(float value)
            {
                if (scroll != null)
                    scroll.verticalNormalizedPosition = value;
            });
            scroll.onValueChanged.AddListener(delegate(Vector2 value)
            {
                if (scrollbar != null)
                    scrollbar.SetValueWithoutNotify(value.y);
            });
            return scroll;
        }

        /// <summary>
        /// Creates a row card whose height is fixed by its LayoutElement; its width comes from the
        /// parent layout group. A row is clickable only when clicked is given: it then becomes a
        /// raycast target and a Button tinted from the given color, and it is tracked in
        /// _rowCardButtons.
        /// </summary>
        private RectTransform CreateRow(Transform parent, string name, Vector2 size, Color color, Action clicked)
        {
            RectTransform row = CreateRect(name, parent);
            Image image = row.gameObject.AddComponent<Image>();
            image.sprite = _outlineSprite != null ? _outlineSprite : _fallbackSprite;
            image.type = Image.Type.Sliced;
            image.color = clicked != null ? Color.white : color;
            image.raycastTarget = clicked != null;
            LayoutElement layout = row.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = size.y;
            layout.minHeight = size.y;
            layout.flexibleHeight = 0f;
            if (clicked != null)
            {
                Button button = SetupButton(row.gameObject, image, clicked, ButtonTone.Row);
                SetButtonColorTransitions(button, color);
                _rowCardButtons.Add(button);
            }
            return row;
        }

        /// <summary>
        /// Creates a tinted button. The image itself stays white and the tone color comes only
        /// through the Button's ColorBlock. Tint and tone are recorded against the image for later
        /// retinting.
        /// </summary>
        private Button CreateButton(Transform parent, string name, string label, Vector2 position, Vector2 size, Action clicked, ButtonTone tone, float preferredFontSize, bool interactable = true)
        {
            RectTransform rect = CreateRect(name, parent);
            SetTopLeft(rect, position.x, position.y, size.x, size.y);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = _fallbackSprite;
            image.type = Image.Type.Sliced;
            image.material = null;
            image.color = Color.white;
            image.raycastTarget = true;
            Color tint = GetToneColor(tone);
            _buttonTintByImage[image] = tint;
            _buttonToneByImage[image] = tone;
            Button button = SetupButton(rect.gameObject, image, clicked, tone);
            ApplyCustomButtonTone(image, button, tint);
            // Set after SetupButton, because SetupButton always forces interactable to true.
            button.interactable = interactable;
            // Accent, Selected and Warning tones get a dark label, and all others get ColorText.
            // The minimum font size is max(8, preferredFontSize - 3), so 12 gives 9 and 10 gives 8.
            TextMeshProUGUI text = CreateText(rect, "Label", label, new Vector2(5f, 2f), new Vector2(size.x - 10f, size.y - 4f), preferredFontSize, tone == ButtonTone.Accent || tone == ButtonTone.Selected || tone == ButtonTone.Warning ? new Color32(25, 34, 22, 255) : ColorText, TextAlignmentOptions.Center, true, true, Mathf.Max(8f, preferredFontSize - 3f));
            text.raycastTarget = false;  // click lands on the parent Button, not the glyph quad
            text.enableAutoSizing = true;
            return button;
        }

        /// <summary>
        /// Reuses an existing Button and sfx component on the target if present, otherwise adds
        /// them. Keyboard navigation is turned off. The white ColorBlock here is overwritten by
        /// callers through SetButtonColorTransitions.
        /// </summary>
        private Button SetupButton(GameObject target, Graphic graphic, Action clicked, ButtonTone tone)
        {
            Button button = target.GetComponent<Button>();
            if (button == null)
                button = target.AddComponent<Button>();
            button.targetGraphic = graphic;
            button.transition = Selectable.Transition.ColorTint;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.interactable = true;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = Color.white;
            colors.pressedColor = Color.white;
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color32(180, 184, 170, 190);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            // Removing old listeners stops handlers from stacking when the same object is set up
            // again.
            button.onClick.RemoveAllListeners();
            if (clicked != null)
            {
                button.onClick.AddListener(delegate
                {
                    // The click sound plays before the caller's action runs.
                    PlayClickSound();
                    clicked();
                });
            }
            WorldSpawnMenuButtonSfx sfx = target.GetComponent<WorldSpawnMenuButtonSfx>();
            if (sfx == null)
                sfx = target.AddComponent<WorldSpawnMenuButtonSfx>();
            sfx.Initialize(delegate { PlayHoverSound(); });
            return button;
        }

        /// <summary>
        /// Creates a top-left placed TMP label. The raw text is translated, and only non-empty raw
        /// text is recorded with its translation in _localizedLabels. The color's role is recorded
        /// for later theming.
        /// </summary>
        private TextMeshProUGUI CreateText(Transform parent, string name, string value, Vector2 position, Vector2 size, float fontSize, Color color, TextAlignmentOptions alignment, bool bold, bool wrap, float preferredFontSize)
        {
            RectTransform rect = CreateRect(name, parent);
            SetTopLeft(rect, position.x, position.y, size.x, size.y);
            TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            string raw = value ?? string.Empty;
            string translated = WorldSpawnLocalization.Translate(raw);
            text.text = translated;
            if (!string.IsNullOrEmpty(raw))
                _localizedLabels[text] = new LocalizedLabelState(raw, translated);
            text.font = _gameFont != null ? _gameFont : TMP_Settings.defaultFontAsset;
            // Size, minimum and maximum are all scaled by 1.04: a 13 size becomes 13.52, and
            // auto-sizing shrinks the text no further than preferredFontSize times 1.04.
            text.fontSize = fontSize * 1.04f;
            text.fontStyle = FontStyles.Normal;
            text.color = color;
            _textColorRoles[text] = GetTextColorRole(color);
            text.alignment = alignment;
            text.enableAutoSizing = true;
            text.fontSizeMin = preferredFontSize * 1.04f;
            text.fontSizeMax = fontSize * 1.04f;
            text.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            // Text that still does not fit at the minimum size is cut off with an ellipsis.
            text.overflowMode = TextOverflowModes.Ellipsis;
            // Labels never block clicks meant for the element beneath them.
            text.raycastTarget = false;
            text.margin = new Vector4(0f, 0f, 0f, 0f);
            return text;
        }

        private void AddSoftOutline(Image image)
        {
            if (image == null)
                return;
            Outline outline = image.gameObject.AddComponent<Outline>();
            outline.effectColor = ColorOutline;
            outline.effectDistance = new Vector2(2f, -2f);
            outline.useGraphicAlpha = true;
        }

        private Image CreateOutlineImage(string name, Transform parent, Color color)
        {
            Image image = CreateImage(name, parent, _outlineSprite != null ? _outlineSprite : _fallbackSprite, color);
            image.type = Image.Type.Sliced;
            return image;
        }

        /// <summary>
        /// Maps a color to a named role by palette match. The checks run in order and the first
        /// match wins; anything unmatched counts as Primary.
        /// </summary>
        private TextColorRole GetTextColorRole(Color color)
        {
            if (ColorsApproximatelyEqual(color, ColorMuted))
                return TextColorRole.Muted;
            if (ColorsApproximatelyEqual(color, ColorAccent))
                return TextColorRole.Accent;
            if (ColorsApproximatelyEqual(color, ColorDanger))
                return TextColorRole.Danger;
            if (ColorsApproximatelyEqual(color, ColorWarning))
                return TextColorRole.Warning;
            return TextColorRole.Primary;
        }

        /// <summary>
        /// Compares only red, green and blue, ignoring alpha, each within 0.025, which is about 6
        /// steps out of 255.
        /// </summary>
        private static bool ColorsApproximatelyEqual(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.025f
                && Mathf.Abs(a.g - b.g) < 0.025f
                && Mathf.Abs(a.b - b.b) < 0.025f;
        }

        private void PruneButtonTintCache()
        {
            // Copies the keys first, because removing from a dictionary while enumerating it
            // throws.
            List<Image> staleImages = new List<Image>(_buttonTintByImage.Keys);
            for (int i = 0; i < staleImages.Count; i++)
            {
                Image image = staleImages[i];
                // A true null reference is skipped. The next check relies on Unity's overloaded
                // ==, which is also true for destroyed objects, so entries for destroyed images
                // are removed from both maps.
                if ((object)image == null)
                    continue;
                if (image == null)
                {
                    _buttonTintByImage.Remove(image);
                    _buttonToneByImage.Remove(image);
                }
            }
        }

        /// <summary>
        /// Resets the image to the plain white sliced fallback look, so the tint comes only from
        /// the ColorBlock.
        /// </summary>
        private void ApplyCustomButtonTone(Image image, Button button, Color tint)
        {
            if (image == null || button == null)
                return;
            image.sprite = _fallbackSprite;
            image.type = Image.Type.Sliced;
            image.material = null;
            image.color = Color.white;
            image.raycastTarget = true;
            button.targetGraphic = image;
            SetButtonColorTransitions(button, tint);
        }

        private void SetButtonColorTransitions(Button button, Color tint)
        {
            if (button == null)
                return;
            // Highlighted moves the tint 7.5% toward white and pressed moves it 13%; disabled
            // moves it 55% toward a grey-green.
            Color highlighted = Color.Lerp(tint, Color.white, 0.075f);
            Color pressed = Color.Lerp(tint, Color.white, 0.13f);
            ColorBlock colors = button.colors;
            colors.normalColor = tint;
            colors.highlightedColor = highlighted;
            colors.pressedColor = pressed;
            colors.selectedColor = tint;
            colors.disabledColor = Color.Lerp(tint, new Color32(120, 130, 112, 220), 0.55f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
        }

        /// <summary>
        /// A null sprite falls back to _whiteSprite, and the image type is chosen from the sprite.
        /// Raycasts are off by default, and callers turn them on where needed.
        /// </summary>
        private Image CreateImage(string name, Transform parent, Sprite sprite, Color color)
        {
            RectTransform rect = CreateRect(name, parent);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = sprite != null ? sprite : _whiteSprite;
            image.type = GetImageType(image.sprite);
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private static RectTransform CreateRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            // worldPositionStays false keeps local layout values rather than preserving world
            // placement.
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        private static void SetTopLeft(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // The y value is negated so it counts downward from the parent's top edge; y 20 places
            // the element 20 units below the top.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        private static void SetCenter(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        private static void SetStretch(RectTransform rect, float left, float bottom, float right, float top)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Each offset insets that edge. Right and top are negated because offsetMax is
            // measured from the upper-right corner.
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        private static void ClearChildren(Transform parent)
        {
            if (parent == null)
                return;
            // Iterates backward over the children. Destroy is deferred to the end of the frame, so
            // SetActive(false) hides each child at once.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        private void EnsureEventSystem()
        {
            // An EventSystem is created only when none exists. Parenting it to the menu means it
            // is destroyed along with the menu.
            if (EventSystem.current != null)
                return;
            GameObject go = new GameObject("WorldSpawnManagerEventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            go.transform.SetParent(transform, false);
        }
    }
}
