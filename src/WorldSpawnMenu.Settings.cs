/*
 * Draws the settings tab. The left column holds rows for the open and close hotkeys, the weight
 * step, visibility of the legacy pool, the compatibility toggle, and the keybind status and
 * config-file path texts. The right column holds a theme editor with a colour wheel, a brightness
 * bar, a colour preview with hex text, a row for each themeable element and reset buttons. Value
 * texts of several rows are kept in fields. Each editing control receives CanEditGameSettings, and
 * the hotkey lambdas check it again when clicked.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MivaRo.WorldSpawnManager;

internal sealed partial class WorldSpawnMenu
{
    private void RenderSettings()
    {
        CreateText(_contentRoot, "SettingsTitle", "Настройки интерфейса", new Vector2(28f, 20f), new Vector2(660f, 34f), 18f, ColorText, TextAlignmentOptions.Left, true, false, 14f);
        CreateText(_contentRoot, "SettingsDescription", WorldSpawnLocalization.Translate("Горячие клавиши, шаг изменения веса и совместимость с другими модами."), new Vector2(30f, 58f), new Vector2(660f, 24f), 12f, ColorMuted, TextAlignmentOptions.Left, false, true, 10f);
        // Rows sit 54 units apart, at y 94, 148, 202, 256 and 310. BeginRebind(true) rebinds the
        // open hotkey and false rebinds the close hotkey.
        _openShortcutValueText = DrawSettingRow(24f, 94f, "Открыть меню", _keybinds != null ? _keybinds.OpenShortcutText : "Не задано", () => { if (CanEditGameSettings && _keybinds != null) _keybinds.BeginRebind(true); }, CanEditGameSettings);
        _closeShortcutValueText = DrawSettingRow(24f, 148f, "Закрыть меню", _keybinds != null ? _keybinds.CloseShortcutText : "Не задано", () => { if (CanEditGameSettings && _keybinds != null) _keybinds.BeginRebind(false); }, CanEditGameSettings);
        DrawWeightStepSettingRow(202f);
        // Uses the runtime override when it is non-null, otherwise the config value, and false
        // when there is no plugin instance or config entry.
        bool showLegacyAncient =
            Plugin.Instance != null
            && (Plugin.Instance.RuntimeShowLegacyAncientPool
                ?? Plugin.Instance.ShowLegacyAncientPool != null && Plugin.Instance.ShowLegacyAncientPool.Value);
        _legacyPoolVisibilityValueText = DrawSettingRow(
            24f,
            256f,
            WorldSpawnLocalization.Translate("Показывать устаревший пул LuggageAncient"),
            WorldSpawnLocalization.Translate(showLegacyAncient ? "Показан" : "Скрыт"),
            ToggleLegacyAncientPoolVisibility,
            CanEditGameSettings);
        _peakUnlimitedCompatibilityValueText = DrawSettingRow(
            24f,
            310f,
            WorldSpawnLocalization.Translate("Совместимость с PEAK Unlimited"),
            GetPeakUnlimitedCompatibilityLabel(),
            TogglePeakUnlimitedCompatibility,
            CanEditGameSettings);
        CreateText(
            _contentRoot,
            "PeakUnlimitedCompatibilityInfo",
            WorldSpawnLocalization.Translate("Суммарный вес Glizzy и Marshmallow задаёт вес их общей группы; соотношение внутри группы остаётся под контролем HotDogChance в PEAK Unlimited."),
            new Vector2(30f, 364f),
            new Vector2(670f, 34f),
            10f,
            ColorMuted,
            TextAlignmentOptions.Left,
            false,
            true,
            8f);
        _keybindStatusText = CreateText(_contentRoot, "KeybindStatus", _keybinds != null ? _keybinds.RebindingStatusText : "Горячие клавиши недоступны.", new Vector2(30f, 400f), new Vector2(670f, 26f), 11f, ColorMuted, TextAlignmentOptions.Left, false, true, 9f);
        CreateText(_contentRoot, "ConfigPathLabel", "Комбинации и настройки интерфейса сохраняются автоматически в:", new Vector2(30f, 429f), new Vector2(675f, 20f), 12f, ColorText, TextAlignmentOptions.Left, false, true, 9f);
        var path = CreateImage("ConfigPathBackground", _contentRoot, _fallbackSprite, ColorSettingsRowsAlt);
        SetTopLeft(path.rectTransform, 30f, 452f, 665f, 36f);
        CreateText(path.transform, "ConfigPathText", "BepInEx/config/peak.worldspawnmanager.cfg", new Vector2(15f, 4f), new Vector2(635f, 28f), 11f, ColorAccent, TextAlignmentOptions.Left, false, false, 9f);
        RenderThemeEditor();
    }

    /// <summary>
    /// Without a theme manager the right column stays empty.
    /// </summary>
    private void RenderThemeEditor()
    {
        if (_themeManager == null)
            return;
        var divider = CreateImage("ThemeEditorDivider", _contentRoot, _whiteSprite, ColorOutline);
        SetTopLeft(divider.rectTransform, 724f, 24f, 2f, 462f);
        CreateText(_contentRoot, "ThemeEditorTitle", "Настройка темы интерфейса", new Vector2(748f, 22f), new Vector2(295f, 28f), 16f, ColorText, TextAlignmentOptions.Left, true, false, 12f);
        CreateText(_contentRoot, "ThemeEditorDescription", "Выберите элемент и настройте его цвет.", new Vector2(750f, 51f), new Vector2(292f, 22f), 10f, ColorMuted, TextAlignmentOptions.Left, false, true, 8f);
        EnsureThemePickerAssets();
        _themeWheelImage = CreateImage("ThemeColorWheel", _contentRoot, _themeWheelSprite, Color.white);
        SetTopLeft(_themeWheelImage.rectTransform, 822f, 84f, 142f, 142f);
        _themeWheelImage.preserveAspect = true;
        _themeWheelImage.raycastTarget = true;
        // The wheel and brightness bar both update the colour while dragging and save only when
        // the pointer is released.
        AddThemePointerEvents(
            _themeWheelImage.gameObject,
            UpdateWheelFromPointer,
            SaveThemeAfterPointerRelease);
        _themeWheelMarker = CreateImage("ThemeColorWheelMarker", _themeWheelImage.transform, _themeMarkerSprite, Color.white);
        // Markers ignore raycasts so clicks on them reach the wheel or bar underneath.
        _themeWheelMarker.raycastTarget = false;
        SetCenter(_themeWheelMarker.rectTransform, Vector2.zero, new Vector2(20f, 20f));
        CreateText(_contentRoot, "ThemeBrightnessLabel", "Яркость", new Vector2(978f, 82f), new Vector2(74f, 18f), 10f, ColorMuted, TextAlignmentOptions.Left, false, false, 8f);
        _themeBrightnessImage = CreateImage("ThemeBrightnessSlider", _contentRoot, _themeBrightnessSprite, Color.white);
        SetTopLeft(_themeBrightnessImage.rectTransform, 980f, 104f, 17f, 126f);
        _themeBrightnessImage.type = Image.Type.Simple;
        _themeBrightnessImage.raycastTarget = true;
        var brightnessOutline = _themeBrightnessImage.gameObject.AddComponent<Outline>();
        brightnessOutline.effectColor = new Color32(33, 48, 34, 220); brightnessOutline.effectDistance = new Vector2(1f, -1f);
        AddThemePointerEvents(_themeBrightnessImage.gameObject,
            UpdateBrightnessFromPointer,
            SaveThemeAfterPointerRelease);
        _themeBrightnessMarker = CreateImage("ThemeBrightnessMarker", _themeBrightnessImage.transform, _fallbackSprite, Color.white);
        _themeBrightnessMarker.raycastTarget = false;
        SetCenter(_themeBrightnessMarker.rectTransform, Vector2.zero, new Vector2(26f, 9f));
        var markerOutline = _themeBrightnessMarker.gameObject.AddComponent<Outline>();
        markerOutline.effectColor = new Color32(33, 48, 34, 235); markerOutline.effectDistance = new Vector2(1f, -1f);
        _themeColorPreview = CreateImage("ThemeColorPreview", _contentRoot, _fallbackSprite, Color.white);
        SetTopLeft(_themeColorPreview.rectTransform, 1008f, 116f, 48f, 34f);
        var previewOutline = _themeColorPreview.gameObject.AddComponent<Outline>();
        previewOutline.effectColor = ColorOutline; previewOutline.effectDistance = new Vector2(1f, -1f);
        _themeColorHexText = CreateText(_contentRoot, "ThemeColorHexValue", "#547051", new Vector2(1002f, 158f), new Vector2(62f, 18f), 9f, ColorText, TextAlignmentOptions.Center, false, false, 8f);

        // Array order sets row order. Rows start at y 238 and step 20 down, so the 11th row ends
        // at 238 + 10 * 20 + 18 = 456, just above the reset buttons at 462.
        UIThemeElement[] elements =
        {
            UIThemeElement.MenuBackground,
            UIThemeElement.Borders,
            UIThemeElement.SectionBorders,
            UIThemeElement.Scrollbar,
            UIThemeElement.SettingsRows,
            UIThemeElement.HeaderFooterBars,
            UIThemeElement.Text,
            UIThemeElement.Buttons,
            UIThemeElement.ActiveButtons,
            UIThemeElement.DeleteButtons,
            UIThemeElement.DefaultButtons
        };
        float y = 238f;
        for (int index = 0; index < elements.Length; index++)
        {
            var element = elements[index];
            // The selected element's row gets the active tone and selected-tab colour. Tone and
            // tint are also stored in the per-image dictionaries.
            bool selected = element == _selectedThemeElement;
            var row = CreateImage(
                "ThemeElement_" + element,
                _contentRoot,
                _fallbackSprite,
                selected ? ColorTabSelected : ColorButton);
            SetTopLeft(row.rectTransform, 746f, y, 298f, 18f);
            row.raycastTarget = true;
            var tone = selected ? ButtonTone.Selected : ButtonTone.Secondary;
            // element is a loop-local variable, so each row's lambda selects its own element.
            var rowButton = SetupButton(row.gameObject, row, () => SelectThemeElement(element), tone);
            _buttonToneByImage[row] = tone;
            _buttonTintByImage[row] = selected ? ColorTabSelected : ColorButton;
            SetButtonColorTransitions(rowButton, _buttonTintByImage[row]);
            // The swatch shows the element's current colour from the theme manager.
            var swatch = CreateImage("ThemeElementSwatch", row.transform, _whiteSprite, _themeManager.GetColor(element));
            SetTopLeft(swatch.rectTransform, 12f, 2f, 14f, 14f);
            swatch.raycastTarget = false;
            CreateText(row.transform, "ThemeElementLabel", GetThemeElementLabel(element), new Vector2(39f, 0f), new Vector2(230f, 18f), 8f, ColorText, TextAlignmentOptions.Left, false, false, 8f);
            CreateText(row.transform, "ThemeElementChevron", "›", new Vector2(269f, 0f), new Vector2(20f, 18f), 13f, ColorText, TextAlignmentOptions.Center, false, false, 12f);
            _themeElementRows.Add(new ThemeElementRowView { Element = element, Background = row, Swatch = swatch, Button = rowButton });
            y += 20f;
        }
        // One reset button resets only the currently selected element and the other resets the
        // whole theme; both are enabled only for the host.
        CreateButton(_contentRoot, "ResetSelectedThemeColor", WorldSpawnLocalization.Translate("Сбросить цвет"), new Vector2(746f, 462f), new Vector2(144f, 22f), () => { if (_themeManager != null) _themeManager.ResetColor(_selectedThemeElement); }, ButtonTone.Warning, 8f, CanEditGameSettings);
        CreateButton(_contentRoot, "ResetAllThemeColors", WorldSpawnLocalization.Translate("Сбросить всю тему"), new Vector2(898f, 462f), new Vector2(146f, 22f), () => { if (_themeManager != null) _themeManager.ResetAllColors(); }, ButtonTone.Warning, 8f, CanEditGameSettings);
        UpdateThemePickerVisuals(true);
    }

    /// <summary>
    /// Maps each element to a label and passes it through Translate. Unlisted values fall back to
    /// the enum name, which is also passed to Translate.
    /// </summary>
    private static string GetThemeElementLabel(UIThemeElement element)
    {
        return WorldSpawnLocalization.Translate(element switch
        {
            UIThemeElement.MenuBackground => "Задний фон меню",
            UIThemeElement.Borders => "Контур и рамки",
            UIThemeElement.SectionBorders => "Обводки разделов",
            UIThemeElement.Scrollbar => "Ползунок прокрутки",
            UIThemeElement.SettingsRows => "Панели настроек",
            UIThemeElement.HeaderFooterBars => "Верхняя и нижняя полоски",
            UIThemeElement.Text => "Текст (шрифт)",
            UIThemeElement.Buttons => "Кнопки (обычные)",
            UIThemeElement.ActiveButtons => "Кнопки (активные)",
            UIThemeElement.DeleteButtons => "Кнопки удаления",
            UIThemeElement.DefaultButtons => "Кнопки сброса",
            _ => element.ToString()
        });
    }
}
