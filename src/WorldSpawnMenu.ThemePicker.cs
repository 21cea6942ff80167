/*
 * Builds and drives the menu's theme colour picker and a few gameplay setting rows.
 * EnsureThemePickerAssets creates the wheel, brightness-strip and marker textures once. Pointer
 * events on the wheel and strip update the shared hue, saturation and brightness fields and push
 * the resulting colour into the theme manager, which saves when the pointer is released.
 * HandleThemeChanged then repaints the live menu by matching image names, text roles, scrollbars,
 * inputs and tinted buttons. The setting handlers change config entries, save them, notify network
 * sync that host settings changed and refresh their value labels.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Globalization;
using TMPro; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.Events; using UnityEngine.UI;
namespace MivaRo.WorldSpawnManager
{
    internal sealed partial class WorldSpawnMenu
    {
    /// <summary>
    /// Each asset is built lazily behind a null check on its sprite or texture field, so repeated
    /// calls reuse what already exists.
    /// </summary>
    private void EnsureThemePickerAssets()
    {
        if (_themeWheelSprite == null)
        {
            const int size = 256;
            // With size 256, center is 127.5 and radius is 126.5, so pixel positions map to
            // roughly -1..1 with a one-pixel margin before the transparent corners.
            float center = (size - 1) * 0.5f, radius = center - 1f;
            _themeWheelTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "OWSM_ThemeColorWheel", hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float dx = (x - center) / radius, dy = (y - center) / radius;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                int index = y * size + x;
                if (distance > 1f) { pixels[index] = new Color(1f, 1f, 1f, 0f); continue; }
                // Atan2 returns -π..π, so dividing by 2π gives -0.5..0.5, and negative values are
                // wrapped to get hue 0..1 counterclockwise from +x. UpdateWheelFromPointer and
                // UpdateThemeWheelMarker use the same mapping.
                float hue = Mathf.Atan2(dy, dx) / (Mathf.PI * 2f);
                if (hue < 0f) hue += 1f;
                // Saturation grows with distance from the centre and value is fixed at 1, because
                // brightness is chosen separately on the strip.
                Color color = Color.HSVToRGB(hue, Mathf.Clamp01(distance), 1f);
                // This softens the rim. At distance 1 the alpha is 0.5, and it reaches 1 by
                // distance about 0.992, which is roughly one pixel inward at radius 126.5.
                color.a = Mathf.Clamp01((1f - distance) * 64f + 0.5f);
                pixels[index] = color;
            }
            _themeWheelTexture.SetPixels(pixels); _themeWheelTexture.Apply(false, false);
            _themeWheelSprite = Sprite.Create(_themeWheelTexture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f); _themeWheelSprite.name = "OWSM_ThemeColorWheelSprite";
        }
        if (_themeBrightnessTexture == null)
        {
            // The 2x128 strip is left unfilled here. RebuildThemeBrightnessGradient writes its
            // pixels for the current hue and saturation.
            _themeBrightnessTexture = new Texture2D(2, 128, TextureFormat.RGBA32, false) { name = "OWSM_ThemeBrightness", hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            _themeBrightnessSprite = Sprite.Create(_themeBrightnessTexture, new Rect(0f, 0f, 2f, 128f), new Vector2(0.5f, 0.5f), 100f); _themeBrightnessSprite.name = "OWSM_ThemeBrightnessSprite";
        }
        if (_themeMarkerSprite == null)
        {
            const int size = 64; float center = (size - 1) * 0.5f, radius = center - 1f;
            _themeMarkerTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "OWSM_ThemePickerMarker", hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float dx = (x - center) / radius, dy = (y - center) / radius;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // Pixels outside the unit circle are transparent, the band beyond 0.78 of the
                // radius forms a dark ring, and the inside is white.
                pixels[y * size + x] = distance > 1f ? new Color(1f, 1f, 1f, 0f) : distance > 0.78f ? new Color(0.1f, 0.14f, 0.1f, 0.95f) : Color.white;
            }
            _themeMarkerTexture.SetPixels(pixels); _themeMarkerTexture.Apply(false, false);
            _themeMarkerSprite = Sprite.Create(_themeMarkerTexture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f); _themeMarkerSprite.name = "OWSM_ThemePickerMarkerSprite";
        }
    }
    /// <summary>
    /// PointerDown and Drag both call pointerAction, so a click and a drag update the colour the
    /// same way, and PointerUp calls pointerReleased. An existing EventTrigger is reused and the
    /// entries are appended to its list.
    /// </summary>
    private void AddThemePointerEvents(GameObject target, Action<PointerEventData> pointerAction, Action pointerReleased)
    {
        var trigger = target.GetComponent<EventTrigger>(); if (trigger == null) trigger = target.AddComponent<EventTrigger>(); if (trigger.triggers == null) trigger.triggers = new List<EventTrigger.Entry>();
        // The type test skips event data that is not pointer data.
        var down = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown }; down.callback.AddListener(data => { if (data is PointerEventData e) pointerAction(e); }); trigger.triggers.Add(down);
        var drag = new EventTrigger.Entry { eventID = EventTriggerType.Drag }; drag.callback.AddListener(data => { if (data is PointerEventData e) pointerAction(e); }); trigger.triggers.Add(drag);
        var up = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp }; up.callback.AddListener(data => pointerReleased()); trigger.triggers.Add(up);
    }
    private void UpdateWheelFromPointer(PointerEventData eventData)
    {
        if (_themeWheelImage == null || _themeManager == null) return;
        RectTransform rt = _themeWheelImage.rectTransform;
        // Converts the screen point into the wheel's local space using the press camera, and stops
        // if the point cannot be mapped.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
        // The smaller side sets the radius, so a 200x180 rect gives radius 90. Near-zero radii are
        // skipped to avoid dividing by them.
        Rect rect = rt.rect; Vector2 delta = local - rect.center; float radius = Mathf.Min(rect.width, rect.height) * 0.5f; if (radius <= 0.01f) return;
        // Clamping the distance means a drag outside the wheel still gives full saturation on the
        // rim.
        float distance = Mathf.Min(delta.magnitude, radius);
        _themeSaturation = Mathf.Clamp01(distance / radius);
        // Hue changes only away from the exact centre, where the angle is undefined, so the
        // previous hue survives at zero saturation.
        if (distance > 0.001f) { _themeHue = Mathf.Atan2(delta.y, delta.x) / (Mathf.PI * 2f); if (_themeHue < 0f) _themeHue += 1f; }
        // The strip is rebuilt because its gradient depends on the hue and saturation just
        // changed.
        RebuildThemeBrightnessGradient(); ApplyThemePickerColor();
    }
    private void UpdateBrightnessFromPointer(PointerEventData eventData)
    {
        if (_themeBrightnessImage == null || _themeManager == null) return;
        RectTransform rt = _themeBrightnessImage.rectTransform;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
        Rect rect = rt.rect;
        // InverseLerp clamps to 0..1 from bottom to top, so a point three quarters of the way up
        // gives brightness 0.75.
        _themeBrightness = Mathf.InverseLerp(rect.yMin, rect.yMax, local.y);
        ApplyThemePickerColor();
    }
    private void ApplyThemePickerColor()
    {
        if (_themeManager == null) return;
        Color color = Color.HSVToRGB(_themeHue, _themeSaturation, _themeBrightness);
        // Keeps the element's current alpha, since the picker edits only RGB.
        color.a = _themeManager.GetColor(_selectedThemeElement).a;
        // While this flag is set, HandleThemeChanged skips reading the colour back into HSV.
        // Reading it back would reset hue to 0 on grey colours and make the wheel marker jump
        // during a drag.
        _applyingPickerColor = true;
        try { _themeManager.SetColor(_selectedThemeElement, color, false); }
        finally { _applyingPickerColor = false; }
        // Passing false keeps the HSV fields exactly as the pointer set them.
        UpdateThemePickerVisuals(false);
    }
    private void SaveThemeAfterPointerRelease()
    {
        // Saves once when the pointer is released rather than on every drag event.
        if (_themeManager != null) _themeManager.Save();
    }
    private void SelectThemeElement(UIThemeElement element)
    {
        // Passing true reads the newly selected element's colour into HSV, so the wheel and strip
        // move to match it.
        _selectedThemeElement = element; UpdateThemePickerVisuals(true);
    }
    private void HandleThemeChanged()
    {
        ApplyThemeToLiveUI();
        // The live UI is always repainted. The picker re-reads HSV only when the change did not
        // come from the picker itself.
        if (!_applyingPickerColor) UpdateThemePickerVisuals(true);
    }
    private void ApplyThemeToLiveUI()
    {
        // Does nothing until the UI has been built.
        if (!_uiBuilt || _uiRoot == null) return;
        if (_panelImage != null) _panelImage.color = ColorPanel;
        // includeInactive is true so hidden dialogs and tabs also receive the new colours.
        var images = _uiRoot.GetComponentsInChildren<Image>(true);
        for (int i = 0; i < images.Length; i++)
        {
            // Images are themed by GameObject name using ordinal comparison. An image whose name
            // matches none of these rules keeps its colour.
            Image image = images[i]; if (image == null) continue; string name = image.gameObject.name;
            if (IsThemeDialogBackground(name)) image.color = ColorDialogFill;
            else if (string.Equals(name, "ItemRow", StringComparison.Ordinal)) image.color = ColorSectionBorders;
            else if (string.Equals(name, "IconFrame", StringComparison.Ordinal)) image.color = ColorPanelTop;
            else if (string.Equals(name, "SettingRow", StringComparison.Ordinal) || string.Equals(name, "WeightStepSettingRow", StringComparison.Ordinal)) image.color = ColorSettingsRows;
            else if (string.Equals(name, "ConfigPathBackground", StringComparison.Ordinal)) image.color = ColorSettingsRowsAlt;
        }
        if (_headerOutlineImage != null) _headerOutlineImage.color = ColorOutline;
        if (_footerOutlineImage != null) _footerOutlineImage.color = ColorOutline;
        // The content frame is the Image on the content root's parent.
        if (_contentRoot != null && _contentRoot.parent != null)
        {
            var contentFrame = _contentRoot.parent.GetComponent<Image>();
            if (contentFrame != null) contentFrame.color = ColorOutline;
        }
        if (_ticketBlueTopVisual != null) _ticketBlueTopVisual.color = ColorTopBottomBars;
        if (_ticketBlueBotVisual != null) _ticketBlueBotVisual.color = ColorBottomBar;
        Transform divider = _contentRoot == null ? null : FindDescendant(_contentRoot, "ThemeEditorDivider");
        if (divider != null) { var image = divider.GetComponent<Image>(); if (image != null) image.color = ColorOutline; }
        var outlines = _uiRoot.GetComponentsInChildren<Outline>(true);
        for (int i = 0; i < outlines.Length; i++) if (outlines[i] != null) outlines[i].effectColor = ColorOutline;
        foreach (var button in _rowCardButtons)
        {
            if (button == null) continue; var image = button.GetComponent<Image>(); if (image == null) continue;
            SetButtonColorTransitions(button, ColorSectionBorders); image.color = Color.white;
        }
        var scrollbars = _uiRoot.GetComponentsInChildren<Scrollbar>(true);
        for (int i = 0; i < scrollbars.Length; i++) { var sb = scrollbars[i]; if (sb == null) continue; var track = sb.GetComponent<Image>(); if (track != null) track.color = ColorScrollbarTrack; var handle = sb.handleRect == null ? null : sb.handleRect.GetComponent<Image>(); if (handle != null) handle.color = ColorScrollbarHandle; }
        // Destroyed texts are collected here and removed after the loop, so the role map is not
        // modified while it is being enumerated.
        List<TextMeshProUGUI> deadTexts = null;
        foreach (var kv in _textColorRoles)
        {
            var text = kv.Key;
            // Unity's overloaded null check is also true for destroyed components.
            if (text == null) { if (deadTexts == null) deadTexts = new List<TextMeshProUGUI>(); deadTexts.Add(kv.Key); continue; }
            switch (kv.Value)
            {
                case TextColorRole.Muted: text.color = ColorMuted; break;
                case TextColorRole.Accent: text.color = ColorAccent; break;
                case TextColorRole.Danger: text.color = ColorDanger; break;
                case TextColorRole.Warning: text.color = ColorWarning; break;
                // Any role not listed above gets ColorText.
                default: text.color = ColorText; break;
            }
        }
        if (deadTexts != null) for (int i = 0; i < deadTexts.Count; i++) _textColorRoles.Remove(deadTexts[i]);
        var inputs = _uiRoot.GetComponentsInChildren<TMP_InputField>(true);
        for (int i=0;i<inputs.Length;i++) { var input=inputs[i]; if (input == null) continue; if (input.targetGraphic != null) input.targetGraphic.color = ColorInput; if (input.textComponent != null) input.textComponent.color = ColorText; var placeholder = input.placeholder as TextMeshProUGUI; if (placeholder != null) placeholder.color = ColorMuted; }
        // The keys are copied first so entries can be removed from the tone map inside the loop.
        var animatedImages = new List<Image>(_buttonToneByImage.Keys);
        for (int i=0;i<animatedImages.Count;i++)
        {
            var image = animatedImages[i];
            // Destroyed images are dropped from both the tone map and the tint map.
            if (image == null) { _buttonToneByImage.Remove(image); _buttonTintByImage.Remove(image); continue; }
            var button = image.GetComponent<Button>(); if (button == null) continue;
            ButtonTone tone = _buttonToneByImage[image]; Color target = GetToneColor(tone);
            // A Tab-tone button takes the selected colour only when it is the entry of _tabButtons
            // at index _activeTab.
            if (tone == ButtonTone.Tab) for (int tab=0; tab<_tabButtons.Length; tab++) if (_tabButtons[tab] == button && tab == _activeTab) { target = ColorTabSelected; break; }
            _buttonTintByImage[image] = target; ApplyCustomButtonTone(image,button,target);
        }
    }
    /// <summary>
    /// These dialog images take the dialog fill colour. The name check runs before the other name
    /// rules.
    /// </summary>
    private static bool IsThemeDialogBackground(string imageName) => imageName == "PasteSourceDialog" || imageName == "ProfilesPopup" || imageName == "DeleteProfileDialog" || imageName == "CreateProfileDialog" || imageName == "EqualizeWeightsDialog" || imageName == "ResetConfirmationDialog";
    private void UpdateThemePickerVisuals(bool readColorIntoHsv = true)
    {
        if (_themeManager == null) return;
        Color color = _themeManager.GetColor(_selectedThemeElement);
        if (readColorIntoHsv)
        {
            // For grey colours RGBToHSV gives hue 0, so this path resets the wheel angle.
            Color.RGBToHSV(color, out _themeHue, out _themeSaturation, out _themeBrightness);
            _themeBrightness = Mathf.Clamp01(_themeBrightness);
        }
        if (_themeColorPreview != null) _themeColorPreview.color = color;
        // The hex label shows RGB only and omits alpha.
        if (_themeColorHexText != null) _themeColorHexText.text = "#" + ColorUtility.ToHtmlStringRGB(color);
        UpdateThemeWheelMarker();
        RebuildThemeBrightnessGradient();
        UpdateThemeBrightnessMarker();
        // The selected element's row gets the Tab tone and the others get Secondary. Both maps are
        // updated so later ApplyThemeToLiveUI passes keep the highlight.
        for (int i = 0; i < _themeElementRows.Count; i++)
        {
            ThemeElementRowView row = _themeElementRows[i];
            if (row.Background == null) continue;
            ButtonTone tone = row.Element == _selectedThemeElement ? ButtonTone.Tab : ButtonTone.Secondary;
            _buttonToneByImage[row.Background] = tone;
            Color target = GetToneColor(tone);
            _buttonTintByImage[row.Background] = target;
            ApplyCustomButtonTone(row.Background, row.Button, target);
            if (row.Swatch != null) row.Swatch.color = _themeManager.GetColor(row.Element);
        }
    }
    private void UpdateThemeWheelMarker()
    {
        if (_themeWheelImage == null || _themeWheelMarker == null) return;
        // The marker's travel radius is reduced by half the marker width to keep it inside the
        // wheel. A 200-wide wheel with a 20-wide marker gives a radius of 90.
        Rect rect = _themeWheelImage.rectTransform.rect; float outer = Mathf.Min(rect.width, rect.height) * 0.5f; float markerSize = _themeWheelMarker.rectTransform.rect.width * 0.5f; float radius = Mathf.Max(0f, outer - markerSize);
        float angle = _themeHue * Mathf.PI * 2f; float distance = _themeSaturation * radius;
        // The position is written as an offset from the marker's anchor, at the hue angle and at a
        // distance proportional to saturation.
        Vector2 position = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
        _themeWheelMarker.rectTransform.anchoredPosition = position;
    }
    private void RebuildThemeBrightnessGradient()
    {
        if (_themeBrightnessTexture == null) return;
        // The 256 entries are 2 columns by 128 rows. Each row repeats one colour, with value
        // rising from 0 at the bottom to 1 at the top, so row 64 gives about 0.504.
        Color[] pixels = new Color[256];
        for (int y = 0; y < 128; y++)
        {
            float value = y / 127f; Color color = Color.HSVToRGB(_themeHue, _themeSaturation, value);
            pixels[y * 2] = color; pixels[y * 2 + 1] = color;
        }
        // Apply uploads the pixels so the sprite shows the new gradient.
        _themeBrightnessTexture.SetPixels(pixels); _themeBrightnessTexture.Apply(false, false);
    }
    private void UpdateThemeBrightnessMarker()
    {
        if (_themeBrightnessImage == null || _themeBrightnessMarker == null) return;
        // usable is half the marker's travel height. With a 200-high strip and a 10-high marker it
        // is 95, so brightness 0, 0.5 and 1 map to y = -95, 0 and +95.
        Rect rect = _themeBrightnessImage.rectTransform.rect; float usable = Mathf.Max(0f, (rect.height - _themeBrightnessMarker.rectTransform.rect.height) * 0.5f);
        _themeBrightnessMarker.rectTransform.anchoredPosition = new Vector2(0f, (_themeBrightness * 2f - 1f) * usable);
    }
    private void DrawWeightStepSettingRow(float y)
    {
        // The name WeightStepSettingRow lets ApplyThemeToLiveUI colour this row as a settings row.
        Image row = CreateImage("WeightStepSettingRow", _contentRoot, _fallbackSprite, ColorSettingsRows);
        SetTopLeft(row.rectTransform, 24f, y, 680f, 48f);
        CreateText(row.transform,"WeightStepName","Шаг изменения веса",new Vector2(18f,10f),new Vector2(320f,27f),13f,ColorText,TextAlignmentOptions.Left,false,true,10f);
        // The shown step prefers RuntimeWeightStep, then the config value clamped to 1..100, and
        // falls back to 10 when neither is available.
        int step = Plugin.Instance != null ? (Plugin.Instance.RuntimeWeightStep ?? (Plugin.Instance.WeightStep != null ? Mathf.Clamp(Plugin.Instance.WeightStep.Value,1,100) : 10)) : 10;
        // Whether the buttons are interactable is taken from CanEditGameSettings when the row is
        // drawn.
        CreateButton(row.transform,"WeightStepMinus","−",new Vector2(450f,7f),new Vector2(42f,34f),()=>ChangeWeightStep(-1),ButtonTone.Secondary,17f,CanEditGameSettings);
        _weightStepValueText = CreateText(row.transform,"WeightStepValue",step.ToString(),new Vector2(500f,8f),new Vector2(62f,32f),16f,ColorText,TextAlignmentOptions.Center,false,false,12f);
        CreateButton(row.transform,"WeightStepPlus","+",new Vector2(570f,7f),new Vector2(42f,34f),()=>ChangeWeightStep(1),ButtonTone.Secondary,17f,CanEditGameSettings);
        CreateText(row.transform,"WeightStepRange","1–100",new Vector2(615f,11f),new Vector2(56f,26f),9f,ColorMuted,TextAlignmentOptions.Center,false,false,8f);
    }
    private void ChangeWeightStep(int delta)
    {
        if (!CanEditGameSettings) return; Plugin plugin = Plugin.Instance; if (plugin == null || plugin.WeightStep == null) return;
        // The step is clamped to 1..100, so pressing plus at 100 leaves it at 100. The config is
        // then saved and sync is notified.
        plugin.WeightStep.Value = Mathf.Clamp(plugin.WeightStep.Value + delta,1,100); plugin.Config.Save(); if (plugin.NetworkSync != null) plugin.NetworkSync.NotifyHostGameplaySettingsChanged();
        // The label shows the config value, not RuntimeWeightStep.
        if (_weightStepValueText != null) _weightStepValueText.text = plugin.WeightStep.Value.ToString();
    }
    /// <summary>
    /// Returns the button's label so the caller can change its text later.
    /// </summary>
    private TextMeshProUGUI DrawSettingRow(float x, float y, string title, string value, Action clicked, bool interactable = true)
    {
        // The name SettingRow lets ApplyThemeToLiveUI colour this row as a settings row.
        Image row = CreateImage("SettingRow", _contentRoot, _fallbackSprite, ColorSettingsRows);
        SetTopLeft(row.rectTransform, x, y, 680f, 48f);
        CreateText(row.transform, "SettingName", title, new Vector2(18f, 10f), new Vector2(240f, 27f), 13f, ColorText, TextAlignmentOptions.Left, false, true, 10f);
        Button button = CreateButton(row.transform, "RebindShortcutButton", value, new Vector2(270f, 7f), new Vector2(390f, 34f), clicked, ButtonTone.Secondary, 12f, interactable);
        return button.GetComponentInChildren<TextMeshProUGUI>(true);
    }

    private void ToggleLegacyAncientPoolVisibility()
    {
        if (!CanEditGameSettings) return;
        Plugin plugin = Plugin.Instance;
        if (plugin == null || plugin.ShowLegacyAncientPool == null) return;
        plugin.ShowLegacyAncientPool.Value = !plugin.ShowLegacyAncientPool.Value;
        plugin.Config.Save(); if (plugin.NetworkSync != null) plugin.NetworkSync.NotifyHostGameplaySettingsChanged();
        // The new visibility state is shown as translated text.
        if (_legacyPoolVisibilityValueText != null) _legacyPoolVisibilityValueText.text = WorldSpawnLocalization.Translate(
            plugin.ShowLegacyAncientPool.Value
            ? "Показан"
            : "Скрыт");
        // On the first tab, hiding the pool while LuggageAncient is selected clears the selection
        // and the search query. The page is re-rendered only when no pool is selected.
        if (_activeTab == 0)
        {
            if (!plugin.ShowLegacyAncientPool.Value && _selectedPool != null && _selectedPool.SourceId=="LuggageAncient") { _selectedPool=null; _searchQuery=string.Empty; }
            if (_selectedPool == null) RenderPage();
        }
    }
    private string GetPeakUnlimitedCompatibilityLabel()
    {
        // The value is null when there is no plugin instance or no runtime value yet, and the
        // label then shows the waiting text.
        bool? enabled = Plugin.Instance == null ? null : Plugin.Instance.RuntimePeakUnlimitedCompatibility;
        return enabled.HasValue
            ? WorldSpawnLocalization.Translate(enabled.Value ? "Включено" : "Выключено")
            : WorldSpawnLocalization.Translate("Ожидание хоста...");
    }
    private void TogglePeakUnlimitedCompatibility()
    {
        if (!CanEditGameSettings) return;
        Plugin plugin = Plugin.Instance;
        if (plugin == null || plugin.PeakUnlimitedCompatibility == null || plugin.PeakUnlimitedCompatibilityUserOverride == null) return;
        plugin.PeakUnlimitedCompatibility.Value = !plugin.PeakUnlimitedCompatibility.Value;
        plugin.PeakUnlimitedCompatibilityUserOverride.Value = true;
        // This handler saves through SaveSettings instead of Config.Save.
        plugin.SaveSettings();
        if (plugin.NetworkSync != null) plugin.NetworkSync.NotifyHostGameplaySettingsChanged();
        // The label reads the runtime value, not the config entry flipped above, so it shows
        // whatever the runtime state currently is.
        if (_peakUnlimitedCompatibilityValueText != null) _peakUnlimitedCompatibilityValueText.text = GetPeakUnlimitedCompatibilityLabel();
    }
    }
}
