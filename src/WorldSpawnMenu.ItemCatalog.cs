/*
 * Binds the selected loot source's catalog items to list rows and turns row clicks, weight steps,
 * typed weights and resets into profile writes, after which only the touched row is rebound and
 * the count label refreshed. Every edit path passes CanEditItemRow first, then SaveItemSettings
 * with refreshRows false, so the whole filtered list is not rebuilt on each change. Copy snapshots
 * the selected source's displayed enabled state and weight for every catalog item into
 * _sourceSettingsClipboard. Paste opens a confirmation dialog and, on confirm, replaces the target
 * source's settings, clears row binding markers and rebuilds the filtered list and header.
 */
using System;
using System.Collections.Generic;
using MivaRo.WorldSpawnManager.Configuration;
using TMPro;
using UnityEngine;

namespace MivaRo.WorldSpawnManager;

internal sealed partial class WorldSpawnMenu
{
    private void BindItemRow(
        ItemRowView view,
        LootCatalogItem item,
        int itemIndex,
        bool canEdit)
    {
        // Starts from vanilla values, enabled exactly when the vanilla weight is above 0, then
        // replaces them with the profile's displayed settings when a profile manager and a
        // selected source exist and the lookup succeeds.
        view.Item = item; view.BoundItemId = item.ItemId; view.BoundIndex = itemIndex; view.Enabled = item.VanillaWeight > 0; view.Weight = item.VanillaWeight;
        if (_profiles != null && _selectedPool != null && TryGetDisplayedItemSettings(ToProfileCategory(_selectedPool.Category.ToString()), _selectedPool.SourceId, item.ItemId.ToString(), item.VanillaWeight, out bool profileEnabled, out int profileWeight))
        {
            view.Enabled = profileEnabled;
            view.Weight = profileWeight;
        }
        view.Background.color = ColorSectionBorders;
        view.Icon.texture = item.Icon;
        view.Icon.gameObject.SetActive(item.Icon != null);
        view.NoIconText.gameObject.SetActive(item.Icon == null);
        view.NameText.text = item.DisplayName;
        string meta;
        // Fixed spawn sources show the ID with a fixed-point note; other sources show the ID and
        // prefab name plus at most one diagnostic tag.
        if (_selectedPool != null && _selectedPool.IsFixedSpawnSource)
        {
            meta = "ID: " + item.ItemId + "  •  " + WorldSpawnLocalization.Translate("Фиксированная точка появления");
        }
        else
        {
            meta = "ID: " + item.ItemId + "  •  " + item.PrefabName;
            // The blocked tag appears only when the row would spawn (enabled, weight above 0) but
            // the game's spawn check fails; otherwise items with no vanilla weight explain why: no
            // loot data, a spawn location that is blank or "None", or the listed locations.
            if (view.Enabled && view.Weight > 0 && !IsItemCurrentlySpawnable(item.RuntimeItem)) meta += WorldSpawnLocalization.Translate("  •  БЛОКИРУЕТСЯ PEAK");
            else if (item.VanillaWeight <= 0)
            {
                if (!item.HasLootData) meta += WorldSpawnLocalization.Translate("  •  НЕТ LootData");
                else if (string.IsNullOrWhiteSpace(item.LootDataSpawnLocations) || string.Equals(item.LootDataSpawnLocations, "None", StringComparison.OrdinalIgnoreCase))
                    meta += WorldSpawnLocalization.Translate("  •  SpawnPool: None");
                else
                    meta += WorldSpawnLocalization.Format("  •  PEAK: {0}", item.LootDataSpawnLocations);
            }
        }
        view.MetaText.text = meta;
        view.EnabledButtonText.text = WorldSpawnLocalization.Translate(view.Enabled ? "Включён" : "Отключён");
        // Fixed sources show a dash instead of a number because their weight is not editable.
        view.WeightInput.SetTextWithoutNotify(_selectedPool != null && _selectedPool.IsFixedSpawnSource ? "—" : view.Weight.ToString());
        // Picks the lock reason by priority: non-host first, then the source's own read-only
        // reason when weight editing is unsupported, otherwise the vanilla view-only message.
        string readOnlyMessage = !CanEditGameSettings
            ? "Игровыми настройками управляет хост"
            : _selectedPool != null && !_selectedPool.SupportsProfileWeightEditing && !string.IsNullOrWhiteSpace(_selectedPool.ReadOnlyReason)
                ? _selectedPool.ReadOnlyReason
                : "Ванильная сборка доступна только для просмотра";
        SetItemRowInteractable(view, canEdit, readOnlyMessage);
    }

    /// <summary>
    /// A null selected pool counts as editable. Fixed spawn sources hide every edit control and
    /// never show the note. Other sources keep the controls visible, make them interactive only
    /// when canEdit is true, and show the note only while they are locked.
    /// </summary>
    private void SetItemRowInteractable(ItemRowView view, bool canEdit, string readOnlyMessage)
    {
        bool editableSource = _selectedPool == null || !_selectedPool.IsFixedSpawnSource;
        view.EnabledButton.gameObject.SetActive(editableSource);
        view.MinusButton.gameObject.SetActive(editableSource);
        view.PlusButton.gameObject.SetActive(editableSource);
        view.WeightInput.gameObject.SetActive(editableSource);
        view.ResetWeightButton.gameObject.SetActive(editableSource);
        view.EnabledButton.interactable = canEdit && editableSource;
        view.MinusButton.interactable = canEdit && editableSource;
        view.PlusButton.interactable = canEdit && editableSource;
        view.ResetWeightButton.interactable = canEdit && editableSource;
        view.WeightInput.interactable = canEdit && editableSource;
        view.ReadOnlyNote.text = WorldSpawnLocalization.Translate(readOnlyMessage);
        view.ReadOnlyNote.gameObject.SetActive(editableSource && !canEdit);
    }

    /// <summary>
    /// Disabling writes weight 0. Enabling keeps the row's weight, and if that is 0 it uses the
    /// configured step clamped to 1..100, or 10 without a config. Example: a disabled row at 0 with
    /// step 25 becomes enabled at 25.
    /// </summary>
    private void ToggleItemRow(ItemRowView view)
    {
        if (view == null) return;
        LootCatalogItem? item = view.Item;
        if (item == null || _selectedPool == null || !CanEditItemRow(view)) return;
        bool enabled = !view.Enabled;
        int weight = enabled
            ? view.Weight
            : 0;
        if (enabled && weight <= 0)
            weight = Plugin.Instance != null && Plugin.Instance.WeightStep != null
                ? Mathf.Clamp(Plugin.Instance.WeightStep.Value, 1, 100)
                : 10;

        SaveItemSettings(item, enabled, weight, false);
        // canEdit is passed as true because CanEditItemRow already passed. If SaveItemSettings
        // declined the write, the rebind simply shows the unchanged profile values.
        BindItemRow(
            view,
            item,
            view.BoundIndex,
            true);
        RefreshItemCountLabel();
    }

    /// <summary>
    /// direction is multiplied by the step (clamped 1..100, default 10), and the result is clamped
    /// to 0..10000, with 0 meaning disabled. Example: weight 5, step 10, direction -1 gives 0 and
    /// disables the item; 9995 plus 10 stops at 10000.
    /// </summary>
    private void ChangeItemRowWeight(ItemRowView view, int direction)
    {
        if (view == null) return;
        LootCatalogItem? item = view.Item;
        if (item == null || !CanEditItemRow(view)) return;

        int step = Plugin.Instance != null && Plugin.Instance.WeightStep != null
            ? Mathf.Clamp(Plugin.Instance.WeightStep.Value, 1, 100)
            : 10;
        int nextWeight = Mathf.Clamp(view.Weight + (direction * step), 0, LootProfileApplier.MaximumWeight);
        bool enabled = nextWeight > 0;
        // Skips the write when the clamp left both weight and enabled state as they were, for
        // example when pressing minus at 0.
        if (nextWeight == view.Weight && enabled == view.Enabled) return;
        SaveItemSettings(item, enabled, nextWeight, false);
        BindItemRow(
            view,
            item,
            view.BoundIndex,
            true);
        RefreshItemCountLabel();
    }

    /// <summary>
    /// Text that is not an integer restores the row's current weight. Numbers are clamped to
    /// 0..10000 and 0 disables the item, so "20000" is saved and shown as 10000.
    /// </summary>
    private void SubmitItemRowWeight(ItemRowView view, string value)
    {
        if (view == null) return;
        LootCatalogItem? item = view.Item;
        if (item == null || !CanEditItemRow(view)) return;

        if (!int.TryParse(value, out int weight))
        {
            view.WeightInput.SetTextWithoutNotify(view.Weight.ToString());
            return;
        }

        int normalizedWeight = Mathf.Clamp(weight, 0, LootProfileApplier.MaximumWeight);
        bool enabled = normalizedWeight > 0;
        if (view.Weight == normalizedWeight && view.Enabled == enabled)
        {
            // Even without a change the text is rewritten, so "-5" on a row already at 0 shows
            // "0".
            view.WeightInput.SetTextWithoutNotify(normalizedWeight.ToString());
            return;
        }

        SaveItemSettings(item, enabled, normalizedWeight, false);
        BindItemRow(
            view,
            item,
            view.BoundIndex,
            true);
        RefreshItemCountLabel();
        view.WeightInput.SetTextWithoutNotify(normalizedWeight.ToString());
    }

    /// <summary>
    /// Row edits require host control, a profile manager, a displayed profile other than "default",
    /// and a source that supports profile weight editing.
    /// </summary>
    private bool CanEditItemRow(ItemRowView view)
    {
        return view != null
            && CanEditGameSettings
            && view.Item != null
            && _profiles != null
            && DisplayedProfileId != "default"
            && _selectedPool != null
            && _selectedPool.SupportsProfileWeightEditing;
    }

    /// <summary>
    /// Removes the item's profile entry under the key of category, source id and item id text, then
    /// rebinds so the row shows whatever the displayed settings now resolve to.
    /// </summary>
    private void ResetItemRowWeight(ItemRowView view)
    {
        if (view == null) return;
        LootCatalogItem? item = view.Item;
        LootPoolCatalog? pool = _selectedPool;
        LootProfileManager? profiles = _profiles;
        if (item == null || pool == null || profiles == null || !CanEditItemRow(view)) return;

        profiles.ResetItemSettings(
            ToProfileCategory(pool.Category.ToString()),
            pool.SourceId,
            item.ItemId.ToString());

        BindItemRow(view, item, view.BoundIndex, true);
        RefreshItemCountLabel();
    }

    private void RefreshItemCountLabel()
    {
        if (_itemCountText == null || _selectedPool == null) return;
        // Loot-table sources report the live table count; other sources report the native list
        // count.
        string source = _selectedPool.UsesLootDataTable
            ? WorldSpawnLocalization.Format("В таблице: {0}", _selectedPool.LiveSpawnItemCount)
            : WorldSpawnLocalization.Format("В исходном списке: {0}", _selectedPool.NativeSpawnItemCount);
        // Appends matches over total, for example 12/40 when the search keeps 12 of the source's
        // 40 items.
        _itemCountText.text = source + WorldSpawnLocalization.Format("  · найдено: {0}/{1}", _filteredItems.Count, _selectedPool.Items.Count);
    }

    /// <summary>
    /// Copies every catalog item of the source, not only the filtered ones. Items without displayed
    /// settings fall back to vanilla values. Unlike paste, this does not reject the "default"
    /// profile, since copying writes nothing to profiles.
    /// </summary>
    private void CopyCurrentSourceSettings()
    {
        if (!CanEditGameSettings || _selectedPool == null || _profiles == null || !_selectedPool.SupportsProfileWeightEditing) return;
        var items = _selectedPool.Items;
        var profileItems = new List<LootProfileItem>(items.Count);
        var category = ToProfileCategory(_selectedPool.Category.ToString());
        for (int index = 0; index < items.Count; index++)
        {
            LootCatalogItem item = items[index];
            bool enabled, exists = TryGetDisplayedItemSettings(category, _selectedPool.SourceId, item.ItemId.ToString(), item.VanillaWeight, out enabled, out int weight);
            if (!exists) { enabled = item.VanillaWeight > 0; weight = item.VanillaWeight; }
            profileItems.Add(new LootProfileItem { itemId = item.ItemId.ToString(), enabled = enabled, weight = weight });
        }
        _sourceSettingsClipboard = new SourceSettingsClipboard
        {
            Category = category,
            SourceId = _selectedPool.SourceId,
            SourceName = GetSourceDisplayName(_selectedPool.SourceId),
            Items = profileItems
        };
        if (_copyStatusText != null) _copyStatusText.text = WorldSpawnLocalization.Format("Скопировано: {0} ({1})", WorldSpawnLocalization.Translate(_sourceSettingsClipboard.SourceName), profileItems.Count);
    }

    /// <summary>
    /// Uses the same preconditions as saving, plus a filled clipboard. Pasting onto the source it
    /// was copied from, matched by category and source id, is ignored.
    /// </summary>
    private void OpenPasteConfirmation()
    {
        if (!CanEditGameSettings || _selectedPool == null || _profiles == null || _profiles.ActiveProfileId == "default" || !_selectedPool.SupportsProfileWeightEditing || _sourceSettingsClipboard == null) return;
        var category = ToProfileCategory(_selectedPool.Category.ToString());
        if (_sourceSettingsClipboard.SourceId == _selectedPool.SourceId && _sourceSettingsClipboard.Category == category) return;
        // The modal layer is cleared first so only this dialog is shown. The dimmer and close
        // button use CloseSimpleModal, Cancel clears the layer directly, and Confirm calls
        // ConfirmPasteSourceSettings.
        ClearChildren(_modalLayer);
        CreateModalDimmer("PasteDialogDimmer", 0.48f, CloseSimpleModal);
        var dialog = CreateImage("PasteSourceDialog", _modalLayer, _fallbackSprite, ColorDialogFill);
        dialog.raycastTarget = true;
        AddSoftOutline(dialog);
        SetCenter(dialog.rectTransform, Vector2.zero, new Vector2(540f, 280f));
        CreateText(dialog.transform, "PasteDialogTitle", "Заменить настройки источника?", new Vector2(26f, 20f), new Vector2(490f, 34f), 18f, ColorText, TextAlignmentOptions.Left, true, true, 14f);
        CreateText(dialog.transform, "PasteDialogMessage", WorldSpawnLocalization.Format("Заменить состав предметов, включённость и веса источника «{0}» настройками, скопированными из «{1}»? Текущие настройки целевого источника будут перезаписаны.", WorldSpawnLocalization.Translate(GetSourceDisplayName(_selectedPool.SourceId)), WorldSpawnLocalization.Translate(_sourceSettingsClipboard.SourceName)), new Vector2(28f, 68f), new Vector2(484f, 92f), 13f, ColorMuted, TextAlignmentOptions.Left, false, true, 10f);
        CreateText(dialog.transform, "PasteDialogHint", "Можно отменить действие до подтверждения.", new Vector2(28f, 166f), new Vector2(484f, 22f), 10f, ColorAccent, TextAlignmentOptions.Left, false, true, 8f);
        CreateButton(dialog.transform, "CancelPaste", "Отмена", new Vector2(28f, 210f), new Vector2(205f, 38f), () => ClearChildren(_modalLayer), ButtonTone.Secondary, 12f, true);
        CreateButton(dialog.transform, "ConfirmPaste", "Заменить настройки", new Vector2(250f, 210f), new Vector2(260f, 38f), ConfirmPasteSourceSettings, ButtonTone.Accent, 12f, true);
        AddModalCloseButton(dialog.transform, 540f, CloseSimpleModal);
    }

    private void ConfirmPasteSourceSettings()
    {
        // Preconditions are checked again on confirm because host status, profile or source can
        // change while the dialog is open.
        if (!CanEditGameSettings || _selectedPool == null || _profiles == null || _sourceSettingsClipboard == null || _profiles.ActiveProfileId == "default" || !_selectedPool.SupportsProfileWeightEditing) return;
        try
        {
            // Maps each target item's id text to its vanilla weight and passes this map, together
            // with the clipboard items, to the profile replacement.
            var vanillaWeights = new Dictionary<string, int>(StringComparer.Ordinal);
            var items = _selectedPool.Items;
            for (int index = 0; index < items.Count; index++)
            {
                LootCatalogItem item = items[index];
                vanillaWeights[item.ItemId.ToString()] = item.VanillaWeight;
            }
            _profiles.ReplaceSourceSettings(ToProfileCategory(_selectedPool.Category.ToString()), _selectedPool.SourceId, _sourceSettingsClipboard.Items, vanillaWeights);
            ClearChildren(_modalLayer);
            // Clears each visible row's binding markers (id 0, index -1) before the list is
            // rebuilt from the new settings.
            for (int index = 0; index < _visibleItemRows.Count; index++) { _visibleItemRows[index].BoundItemId = 0; _visibleItemRows[index].BoundIndex = -1; }
            RebuildFilteredItemList(false);
            RefreshHeader();
        }
        catch (Exception exception)
        {
            // On failure the error is logged and the dialog stays open.
            if (_logger != null) _logger.LogError("Could not paste source settings: " + exception);
        }
    }

    /// <summary>
    /// A missing item, or a spawn check that throws, counts as not spawnable, which makes
    /// BindItemRow show the blocked tag.
    /// </summary>
    private static bool IsItemCurrentlySpawnable(Item? item)
    {
        if (item == null) return false;
        try { return item.IsValidToSpawn(); }
        catch { return false; }
    }

    /// <summary>
    /// An empty query matches everything. Otherwise the match is a case-insensitive substring of
    /// the display name, prefab name, localization key or numeric ID text, so "12" also matches ID
    /// 112.
    /// </summary>
    private bool MatchesSearch(LootCatalogItem item, string query)
    {
        if (string.IsNullOrEmpty(query)) return true;
        return ContainsIgnoreCase(item.DisplayName, query)
            || ContainsIgnoreCase(item.PrefabName, query)
            || ContainsIgnoreCase(item.LocalizationKey, query)
            || item.ItemId.ToString().IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool ContainsIgnoreCase(string? source, string value)
    {
        return !string.IsNullOrEmpty(source)
            && source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Repeats the edit guards so that direct callers also cannot write to the "default" profile,
    /// as a non-host, or to a non-editable source. The vanilla weight is passed along with the new
    /// values. refreshRows rebuilds the whole filtered list, and failures are logged rather than
    /// rethrown.
    /// </summary>
    private void SaveItemSettings(LootCatalogItem item, bool enabled, int weight, bool refreshRows = true)
    {
        if (!CanEditGameSettings || _selectedPool == null || _profiles == null || _profiles.ActiveProfileId == "default" || !_selectedPool.SupportsProfileWeightEditing) return;

        var category = ToProfileCategory(_selectedPool.Category.ToString());
        try
        {
            _profiles.SetItemSettings(
                category,
                _selectedPool.SourceId,
                item.ItemId.ToString(),
                enabled,
                weight,
                item.VanillaWeight);
            if (refreshRows)
                RebuildFilteredItemList(false);
        }
        catch (Exception exception)
        {
            if (_logger != null) _logger.LogError("Could not change loot item settings: " + exception);
        }
    }
}
