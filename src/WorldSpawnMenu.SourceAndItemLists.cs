/*
 * Builds the host's loot-source menu pages: a source picker for the active tab, and an item page
 * for the chosen source. Picking a source sets the shared _selectedPool, clears the search and
 * re-renders. The item page sorts that source's items and filters them by the search text into
 * _filteredItems. It then shows them through a seven-row pool that is placed again on each scroll
 * change. RenderItemList must create the scroll view, its content root and the row pool before
 * RebuildFilteredItemList and RefreshVisibleItemRows can show anything.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using MivaRo.WorldSpawnManager.Configuration;

namespace MivaRo.WorldSpawnManager;

internal sealed partial class WorldSpawnMenu : MenuWindow
{
    /// <summary>
    /// Lists the sources of the current tab's category in menu order as clickable rows, or shows a
    /// notice when none match.
    /// </summary>
    private void RenderSourceList()
    {
        // Tab 0 maps to the Luggage category and any other tab to Environment; sources are matched
        // on their category's ToString text.
        var displayedCategory = _activeTab == 0 ? "Luggage" : "Environment";
        var sources = new List<LootPoolCatalog>();
        // A non-null runtime override decides on its own; otherwise the config entry must be true.
        // For example, a runtime value of false hides the legacy pool even when the config says
        // true.
        var showAncient = Plugin.Instance != null &&
                          (Plugin.Instance.RuntimeShowLegacyAncientPool ?? (Plugin.Instance.ShowLegacyAncientPool?.Value == true));
        foreach (var source in _catalog!.Pools)
        {
            if (source.Category.ToString() != displayedCategory)
                continue;
            if (source.SourceId == "LuggageAncient" && !showAncient)
                continue;
            sources.Add(source);
        }

        sources.Sort(CompareSourcesForMenu);
        CreateText(_contentRoot!, "SectionTitle",
            _activeTab == 0 ? "Выберите тип багажа" : "Выберите источник окружения",
            new Vector2(24f, 13f), new Vector2(760f, 30f), 18f, ColorText, TextAlignmentOptions.Left, true, false,
            preferredFontSize: 14f);
        CreateText(_contentRoot!, "SectionDescription",
            "Выберите источник, чтобы настроить список предметов и их относительные веса.",
            new Vector2(25f, 43f), new Vector2(970f, 22f), 12f, ColorMuted, TextAlignmentOptions.Left, false, true, preferredFontSize: 10f);
        // Every source row is parented to this scroll's content. The fixed texts above stay
        // outside it.
        CreateScrollView(_contentRoot!, "SourceScroll", 15f, 75f, 1034f, 395f, out var content);
        for (var index = 0; index < sources.Count; index++)
        {
            var pool = sources[index];
            var isLuggageAncient = pool.SourceId == "LuggageAncient";
            // The closure captures the per-iteration pool variable, so each row selects its own
            // source.
            var row = CreateRow(content, $"Source_{pool.SourceId}", new Vector2(0f, 76f), ColorSectionBorders, () =>
            {
                _selectedPool = pool;
                // Only sources that are editable and do not use the loot data table rebuild their
                // special spawn list on selection, before the item page renders.
                if (_catalog is not null && !pool.UsesLootDataTable && pool.SupportsProfileWeightEditing)
                {
                    _catalog.RefreshSpecialSpawnListSource(pool.SourceId);
                }
                // Clearing the search means a newly opened source always starts with its full item
                // list.
                _searchQuery = string.Empty;
                RenderPage();
            });
            CreateText(row, "SourceName", WorldSpawnLocalization.Translate(GetSourceDisplayName(pool.SourceId)) +
                                       (isLuggageAncient ? WorldSpawnLocalization.Translate("  ·  УСТАРЕВШИЙ ПУЛ") : string.Empty), new Vector2(20f, 10f), new Vector2(455f, 28f), 17f, ColorText,
                TextAlignmentOptions.Left, true, true, preferredFontSize: 13f);
            CreateText(row, "SourceId", pool.SourceId, new Vector2(21f, 39f), new Vector2(440f, 20f), 11f, ColorMuted,
                TextAlignmentOptions.Left, false, false, preferredFontSize: 9f);
            CreateText(row, "SourceDescription", WorldSpawnLocalization.Translate(GetSourceDescription(pool.SourceId)), new Vector2(490f, 14f),
                new Vector2(390f, 48f), 12f, isLuggageAncient ? ColorAccent : ColorText, TextAlignmentOptions.Left, false, true,
                preferredFontSize: 9f);
            // Fixed-spawn sources count their known objects, while the others show the live
            // spawn-table count.
            var count = pool.IsFixedSpawnSource
                ? WorldSpawnLocalization.Format("Объектов: {0}  ›", pool.Items.Count)
                : WorldSpawnLocalization.Format("{0} в таблице  ›", pool.LiveSpawnItemCount);
            CreateText(row, "ItemCount", count,
                new Vector2(844f, 18f), new Vector2(180f, 35f), 10f,
                ColorAccent, TextAlignmentOptions.Center, true, true, preferredFontSize: 9f);
        }

        if (sources.Count == 0)
        {
            CreateText(_contentRoot!, "NoSources", "Для этой категории источники не найдены.",
                new Vector2(30f, 110f), new Vector2(850f, 35f), 15f, ColorMuted, TextAlignmentOptions.Left, false, true,
                preferredFontSize: 12f);
        }
    }

    /// <summary>
    /// Sorts by category first and then by the fixed per-category tables. Ties, and ids missing
    /// from the tables, fall back to a case-insensitive id comparison. For example, LuggageBeach
    /// (0) sorts before LuggageAncient (12). Two unlisted ids both get 1000, so they go after every
    /// listed id and are ordered alphabetically.
    /// </summary>
    private static int CompareSourcesForMenu(LootPoolCatalog a, LootPoolCatalog b)
    {
        if (a.Category != b.Category)
            return a.Category.CompareTo(b.Category);

        if (a.Category == LootCategory.Luggage)
        {
            var aOrder = GetLuggageSourceOrder(a.SourceId);
            var bOrder = GetLuggageSourceOrder(b.SourceId);
            if (aOrder != bOrder)
                return aOrder.CompareTo(bOrder);
        }
        else if (a.Category == LootCategory.Environment)
        {
            var aOrder = GetEnvironmentSourceOrder(a.SourceId);
            var bOrder = GetEnvironmentSourceOrder(b.SourceId);
            if (aOrder != bOrder)
                return aOrder.CompareTo(bOrder);
        }

        return string.Compare(a.SourceId, b.SourceId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gives the luggage display order. Unknown ids get 1000 so they sort after every known source.
    /// </summary>
    private static int GetLuggageSourceOrder(string sourceId) => sourceId switch
    {
        "LuggageBeach" => 0,
        "LuggageJungle" => 1,
        "LuggageRoots" => 2,
        "LuggageTundra" => 3,
        "LuggageMesa" => 4,
        "LuggageCaldera" => 5,
        "LuggageGloom" => 6,
        "LuggageCitadel" => 7,
        "LuggageClimber" => 8,
        "LuggageClown" => 9,
        "LuggageCursed" => 10,
        "RespawnCoffin" => 11,
        "LuggageAncient" => 12,
        _ => 1000
    };

    /// <summary>
    /// Gives the environment display order, with the same 1000 fallback for ids not listed here.
    /// </summary>
    private static int GetEnvironmentSourceOrder(string sourceId) => sourceId switch
    {
        "BerryBushBeach" => 0,
        "CoconutTree" => 1,
        "BerryBushJungle" => 2,
        "JungleVine" => 3,
        "SpikyVine" => 4,
        "WillowTreeJungle" => 5,
        "Redwood" => 6,
        "WinterberryTree" => 7,
        "MushroomCluster" => 8,
        "Cactus" => 9,
        "Nest" => 10,
        "Campfire" => 11,
        "NestEgg" => 12,
        _ => 1000
    };

    /// <summary>
    /// Builds the item page for _selectedPool: header, copy/paste controls, count label, search
    /// box, read-only notice, column headers and the virtual scroll list. It does nothing when no
    /// source is selected.
    /// </summary>
    private void RenderItemList()
    {
        if (_selectedPool is null)
            return;

        // The items are sorted once here, so the list opens in effective-weight order before any
        // filtering.
        SortSelectedPoolItemsByEffectiveWeight();

        CreateText(_contentRoot!, "ItemListTitle", GetSourceDisplayName(_selectedPool.SourceId), new Vector2(22f, 12f),
            new Vector2(225f, 29f), 18f, ColorText, TextAlignmentOptions.Left, true, true, preferredFontSize: 13f);
        CreateText(_contentRoot!, "ItemListSource", _selectedPool.SourceId, new Vector2(24f, 42f),
            new Vector2(220f, 19f), 11f, ColorMuted, TextAlignmentOptions.Left, false, false, preferredFontSize: 9f);
        var supportsProfileWeightEditing = _selectedPool.SupportsProfileWeightEditing;
        // Editing needs game-settings rights, a source that allows weight editing, loaded profiles
        // and a displayed profile other than "default".
        var canEditCurrentProfile = CanEditGameSettings && supportsProfileWeightEditing && _profiles is not null &&
                                    DisplayedProfileId != "default";

        // Copying does not need an editable profile, so settings can be copied while the default
        // profile is on screen.
        CreateButton(_contentRoot!, "CopySourceSettingsButton", "Копировать", new Vector2(260f, 12f), new Vector2(128f, 31f), CopyCurrentSourceSettings,
            ButtonTone.Secondary, preferredFontSize: 10f, interactable: CanEditGameSettings && supportsProfileWeightEditing);
        // Pasting requires an editable profile and a clipboard taken from another source. A
        // matching id in a different category still counts as another source.
        var canPasteSettings = canEditCurrentProfile && _sourceSettingsClipboard is not null &&
                               (_sourceSettingsClipboard.SourceId != _selectedPool.SourceId ||
                                _sourceSettingsClipboard.Category != _selectedPool.Category);
        CreateButton(_contentRoot!, "PasteSourceSettingsButton", "Вставить", new Vector2(396f, 12f), new Vector2(132f, 31f),
            OpenPasteConfirmation, ButtonTone.Accent, preferredFontSize: 10f, interactable: canPasteSettings);
        // The read-only reason takes priority, then a hint when nothing has been copied, then a
        // summary of what the clipboard holds.
        var copyStatusText = !supportsProfileWeightEditing
            ? WorldSpawnLocalization.Translate(_selectedPool.ReadOnlyReason)
            : _sourceSettingsClipboard is null
                ? WorldSpawnLocalization.Translate("Копирует состав и веса в другой источник.")
                : WorldSpawnLocalization.Format("Скопировано: {0} · {1} предметов", WorldSpawnLocalization.Translate(_sourceSettingsClipboard.SourceName),
                    _sourceSettingsClipboard.Items.Count);
        _copyStatusText = CreateText(_contentRoot!, "CopyStatus", copyStatusText,
            new Vector2(260f, 47f), new Vector2(278f, 17f), 8f, ColorMuted, TextAlignmentOptions.Left, false, true,
            preferredFontSize: 7f);

        // Fixed sources show only their object count. Table-backed sources compare the live table
        // count with the items found, and the others compare the native list count with the items
        // found.
        var itemCountText = _selectedPool.IsFixedSpawnSource
            ? WorldSpawnLocalization.Format("Фиксированных объектов: {0}", _selectedPool.Items.Count)
            : _selectedPool.UsesLootDataTable
                ? WorldSpawnLocalization.Format("В таблице: {0} · найдено: {1}", _selectedPool.LiveSpawnItemCount, _selectedPool.Items.Count)
                : WorldSpawnLocalization.Format("В исходном списке: {0} · найдено: {1}", _selectedPool.NativeSpawnItemCount, _selectedPool.Items.Count);
        _itemCountText = CreateText(_contentRoot!, "ItemCount",
            itemCountText, new Vector2(548f, 45f), new Vector2(190f, 19f), 9f,
            ColorAccent, TextAlignmentOptions.Left, true, false, preferredFontSize: 8f);

        _searchInput = CreateInputField(_contentRoot!, "ItemSearch", new Vector2(748f, 12f), new Vector2(285f, 39f),
            WorldSpawnLocalization.Translate("Поиск предметов..."), _searchQuery, OnSearchChanged);

        // The notice bar appears only when the current profile cannot be edited.
        if (!canEditCurrentProfile)
        {
            var notice = CreateImage("VanillaNotice", _contentRoot!, _fallbackSprite, ColorRowAlt);
            SetTopLeft(notice.rectTransform, 20f, 68f, 700f, 20f);
            var noticeText = !supportsProfileWeightEditing
                ? _selectedPool.ReadOnlyReason
                : "Создайте сборку для редактирования";
            CreateText(notice.transform, "VanillaNoticeText", noticeText,
                new Vector2(12f, 1f), new Vector2(500f, 18f), 9f, ColorMuted, TextAlignmentOptions.Left, false, true,
                preferredFontSize: 7f);
            // The create-profile button appears only when the source itself is editable, because
            // then the block comes from the profile rather than the source.
            if (supportsProfileWeightEditing)
            {
                CreateButton(notice.transform, "CreateProfileFromNotice", "Создать", new Vector2(565f, 1f),
                    new Vector2(125f, 18f), OpenCreateProfileDialog, ButtonTone.Accent, preferredFontSize: 9f,
                    interactable: CanEditGameSettings);
            }

        }

        CreateText(_contentRoot!, "ItemColumnName", "ПРЕДМЕТ", new Vector2(86f, 90f), new Vector2(420f, 17f), 10f,
            ColorMuted, TextAlignmentOptions.Left, true, false, preferredFontSize: 8f);
        CreateText(_contentRoot!, "ItemColumnEnabled", "АКТИВЕН", new Vector2(625f, 90f), new Vector2(115f, 17f), 10f,
            ColorMuted, TextAlignmentOptions.Center, true, false, preferredFontSize: 8f);
        CreateText(_contentRoot!, "ItemColumnWeight", "ВЕС · ENTER", new Vector2(785f, 90f), new Vector2(125f, 17f), 9f,
            ColorMuted, TextAlignmentOptions.Center, false, false, preferredFontSize: 8f);
        // The scroll view, content root and row pool are all recreated on each render. The rebuild
        // then resets the scroll to the top.
        _itemScroll = CreateVirtualItemScrollView(_contentRoot!, "ItemScroll", 15f, 112f, 1034f, 364f, out var itemContent);
        _itemRowsRoot = itemContent;
        CreateVirtualItemRowPool();
        RebuildFilteredItemList(resetScroll: true);
    }

    /// <summary>
    /// Stores the new query and rebuilds the filtered list. Items are sorted again only when a
    /// non-blank query becomes blank, so typing in the search box never reorders the items.
    /// </summary>
    private void OnSearchChanged(string value)
    {
        var previouslySearching = !string.IsNullOrWhiteSpace(_searchQuery);
        _searchQuery = value ?? string.Empty;
        if (previouslySearching && string.IsNullOrWhiteSpace(_searchQuery))
            SortSelectedPoolItemsByEffectiveWeight();
        RebuildFilteredItemList(resetScroll: true);
    }

    /// <summary>
    /// Sorts the selected source's items in place. Enabled items come first, then items with a
    /// higher effective weight, then items by display name, ignoring case.
    /// </summary>
    private void SortSelectedPoolItemsByEffectiveWeight()
    {
        if (_selectedPool is null)
            return;

        var pool = _selectedPool;
        var category = ToProfileCategory(pool.Category.ToString());
        _selectedPool.Items.Sort((a, b) =>
        {
            var aSettingsFound = false;
            var aWeight = 0;
            var bSettingsFound = false;
            var bWeight = 0;
            // Profile settings are used when profiles are loaded and a lookup succeeds. Otherwise
            // the item falls back to its vanilla weight, and it counts as found only when that
            // weight is positive.
            var aSettings = _profiles is not null &&
                            TryGetDisplayedItemSettings(category, pool.SourceId, a.ItemId.ToString(), a.VanillaWeight, out aSettingsFound, out aWeight);
            if (!aSettings)
            {
                aSettingsFound = a.VanillaWeight > 0;
                aWeight = a.VanillaWeight;
            }

            var bSettings = _profiles is not null &&
                            TryGetDisplayedItemSettings(category, pool.SourceId, b.ItemId.ToString(), b.VanillaWeight, out bSettingsFound, out bWeight);
            if (!bSettings)
            {
                bSettingsFound = b.VanillaWeight > 0;
                bWeight = b.VanillaWeight;
            }

            // An item is enabled only when settings were found and its weight is above zero.
            // Comparing b against a puts enabled items first.
            var aEnabled = aSettingsFound && aWeight > 0;
            var bEnabled = bSettingsFound && bWeight > 0;
            var enabledCompare = bEnabled.CompareTo(aEnabled);
            if (enabledCompare != 0)
                return enabledCompare;

            // Negative weights are treated as zero. Comparing b against a gives descending weight,
            // so 12 comes before 5.
            var weightCompare = Mathf.Max(0, bWeight).CompareTo(Mathf.Max(0, aWeight));
            if (weightCompare != 0)
                return weightCompare;

            return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Refills _filteredItems from the current source order with the items that match the trimmed
    /// query. It then resizes the content, optionally jumps to the top and refreshes the pooled
    /// rows and count label.
    /// </summary>
    private void RebuildFilteredItemList(bool resetScroll)
    {
        _filteredItems.Clear();
        if (_selectedPool is not null)
        {
            var query = _searchQuery.Trim();
            for (var index = 0; index < _selectedPool.Items.Count; index++)
            {
                var item = _selectedPool.Items[index];
                if (!MatchesSearch(item, query))
                    continue;

                _filteredItems.Add(item);
            }
        }

        if (_itemRowsRoot is not null && _itemScroll is not null)
        {
            var viewportHeight = _itemScroll.viewport is not null ? _itemScroll.viewport.rect.height : 364f;
            // The content height is the larger of the viewport height and the stacked rows plus 5.
            // A short list still fills the viewport, and a long one scrolls to its last row.
            _itemRowsRoot.sizeDelta = new Vector2(-32f,
                Mathf.Max(viewportHeight, _filteredItems.Count * ItemRowSpacing + 5f));
            // Resetting stops inertia and puts both the normalized position and the content offset
            // back at the top. The row mapping then starts again at index 0.
            if (resetScroll)
            {
                _itemScroll.StopMovement();
                _itemScroll.verticalNormalizedPosition = 1f;
                _itemRowsRoot.anchoredPosition = Vector2.zero;
            }
        }

        RefreshVisibleItemRows();
        RefreshItemCountLabel();
    }

    /// <summary>
    /// Creates a clamped, vertical-only ScrollRect with an always-visible custom scrollbar. Its
    /// position changes drive the row pool through OnItemScrollChanged.
    /// </summary>
    private ScrollRect CreateVirtualItemScrollView(Transform parent, string name, float x, float y, float width, float height, out RectTransform content)
    {
        var root = CreateRect(name, parent);
        SetTopLeft(root, x, y, width, height);
        var rootImage = root.gameObject.AddComponent<Image>();
        // The almost invisible image makes the whole viewport a raycast target. Wheel and drag
        // input then work over the gaps between rows, and RectMask2D clips rows that scroll past
        // the edges.
        rootImage.color = new Color(1f, 1f, 1f, 0.008f);
        rootImage.raycastTarget = true;
        root.gameObject.AddComponent<RectMask2D>();

        content = CreateRect("Content", root);
        // The content is anchored to the top and stretched across. Its negative width leaves room
        // for the scrollbar at the right edge.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = new Vector2(-32f, height);

        var scroll = root.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = root;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = true;
        scroll.decelerationRate = 0.12f;
        scroll.scrollSensitivity = 36f;
        scroll.onValueChanged.AddListener(OnItemScrollChanged);

        var track = CreateRect(name + "Scrollbar", root);
        SetTopLeft(track, width - 12f, 5f, 8f, height - 10f);
        var trackImage = track.gameObject.AddComponent<Image>();
        trackImage.sprite = _fallbackSprite;
        trackImage.type = Image.Type.Sliced;
        trackImage.color = ColorScrollbarTrack;
        trackImage.raycastTarget = true;

        var handle = CreateRect("Handle", track);
        SetStretch(handle, 0f, 0f, 0f, 0f);
        var handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.sprite = _fallbackSprite;
        handleImage.type = Image.Type.Sliced;
        handleImage.color = ColorScrollbarHandle;
        handleImage.raycastTarget = true;

        var scrollbar = track.gameObject.AddComponent<Scrollbar>();
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = handleImage;
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.numberOfSteps = 0;
        scrollbar.size = 0.25f;
        scrollbar.value = 1f;
        scroll.verticalScrollbar = scrollbar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        scroll.verticalScrollbarSpacing = 2f;
        // The scrollbar and the scroll position are kept in sync in both directions.
        // SetValueWithoutNotify stops the scroll-side update from firing the scrollbar listener
        // again.
        scrollbar.onValueChanged.AddListener(value =>
        {
            if (scroll is not null)
                scroll.verticalNormalizedPosition = value;
        });
        scroll.onValueChanged.AddListener(value =>
        {
            if (scrollbar is not null)
                scrollbar.SetValueWithoutNotify(value.y);
        });

        return scroll;
    }

    /// <summary>
    /// Creates the fixed pool of seven hidden row views under the content root. At most this many
    /// items are shown at once, whatever the list length.
    /// </summary>
    private void CreateVirtualItemRowPool()
    {
        if (_itemRowsRoot is null)
            return;

        _visibleItemRows.Clear();
        const int poolSize = 7;
        for (var index = 0; index < poolSize; index++)
        {
            var row = CreateItemRowView(_itemRowsRoot);
            row.Root.gameObject.SetActive(false);
            _visibleItemRows.Add(row);
        }
    }

    /// <summary>
    /// Builds one reusable row view: icon frame with a fallback "?", name and meta texts, enable
    /// toggle, weight minus/input/plus, reset button and read-only note.
    /// </summary>
    private ItemRowView CreateItemRowView(Transform parent)
    {
        var background = CreateImage("ItemRow", parent, _outlineSprite, ColorRow);
        background.type = Image.Type.Sliced;
        // The row background ignores raycasts, so drags on empty parts of a row reach the scroll
        // view.
        background.raycastTarget = false;

        var frame = CreateImage("IconFrame", background.transform, _fallbackSprite, ColorPanelTop);
        SetTopLeft(frame.rectTransform, 11f, 8f, 44f, 44f);

        var iconObject = new GameObject("ItemIcon", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
        iconObject.transform.SetParent(frame.transform, false);
        var iconRect = iconObject.GetComponent<RectTransform>();
        SetStretch(iconRect, 4f, 4f, 4f, 4f);
        var icon = iconObject.GetComponent<RawImage>();
        icon.color = Color.white;
        icon.raycastTarget = false;

        var noIcon = CreateText(frame.transform, "NoIcon", "?", Vector2.zero, new Vector2(44f, 44f), 17f, ColorMuted,
            TextAlignmentOptions.Center, true, false, preferredFontSize: 14f);
        noIcon.gameObject.SetActive(false);

        var name = CreateText(background.transform, "ItemName", string.Empty, new Vector2(68f, 5f), new Vector2(500f, 32f), 14f, ColorText,
            TextAlignmentOptions.Left, true, true, preferredFontSize: 10f);

        var meta = CreateText(background.transform, "ItemMeta", string.Empty, new Vector2(69f, 36f), new Vector2(500f, 18f), 10f, ColorMuted,
            TextAlignmentOptions.Left, false, false, preferredFontSize: 8f);

        var row = new ItemRowView
        {
            Root = background.rectTransform,
            Background = background,
            IconFrame = frame,
            Icon = icon,
            NoIconText = noIcon,
            NameText = name,
            MetaText = meta
        };
        // Each handler receives the row view, not an item, so it acts on whatever item the row is
        // bound to when clicked. The buttons start non-interactable.
        row.EnabledButton = CreateButton(background.transform, "EnabledToggle", "Включён", new Vector2(604f, 13f), new Vector2(126f, 34f),
            () => ToggleItemRow(row), ButtonTone.Accent, preferredFontSize: 11f, interactable: false);
        row.EnabledButtonText = row.EnabledButton.GetComponentInChildren<TextMeshProUGUI>(true);
        row.MinusButton = CreateButton(background.transform, "WeightMinus", "−", new Vector2(751f, 13f), new Vector2(39f, 34f),
            () => ChangeItemRowWeight(row, -1), ButtonTone.Secondary, preferredFontSize: 17f, interactable: false);
        // The value-changed callback does nothing. A typed weight takes effect only through the
        // submit and end-edit listeners below.
        row.WeightInput = CreateInputField(background.transform, "WeightInput", new Vector2(796f, 13f), new Vector2(75f, 34f), "Вес", "0",
            _ => { });
        ConfigureWeightInput(row.WeightInput);
        row.WeightInput.onSubmit.AddListener(value => SubmitItemRowWeight(row, value));
        row.WeightInput.onEndEdit.AddListener(value => SubmitItemRowWeight(row, value));
        row.PlusButton = CreateButton(background.transform, "WeightPlus", "+", new Vector2(879f, 13f), new Vector2(39f, 34f),
            () => ChangeItemRowWeight(row, 1), ButtonTone.Secondary, preferredFontSize: 17f, interactable: false);
        row.ResetWeightButton = CreateButton(background.transform, "ResetWeightButton", string.Empty, new Vector2(925f, 15f),
            new Vector2(30f, 30f), () => ResetItemRowWeight(row), ButtonTone.Secondary, preferredFontSize: 12f, interactable: false);
        // The reset button's text label is hidden so that only the icon added next is shown.
        var resetText = row.ResetWeightButton.GetComponentInChildren<TextMeshProUGUI>(true);
        if (resetText is not null)
            resetText.gameObject.SetActive(false);
        AddResetWeightIcon(row.ResetWeightButton.transform);
        row.ReadOnlyNote = CreateText(background.transform, "ReadOnlyNote", "Ванильная сборка доступна только для просмотра",
            new Vector2(603f, 47f), new Vector2(400f, 13f), 8f, ColorMuted, TextAlignmentOptions.Left, false, false,
            preferredFontSize: 7f);
        row.ReadOnlyNote.gameObject.SetActive(false);
        return row;
    }

    /// <summary>
    /// Adds the reset icon as an image when a reset sprite is loaded, or else as a text glyph.
    /// Either way it ignores raycasts so clicks reach the button.
    /// </summary>
    private void AddResetWeightIcon(Transform buttonRoot)
    {
        if (buttonRoot is null)
            return;

        if (_resetWeightSprite is not null)
        {
            var iconRect = CreateRect("ResetWeightIcon", buttonRoot);
            SetCenter(iconRect, Vector2.zero, new Vector2(19f, 19f));
            var icon = iconRect.gameObject.AddComponent<Image>();
            icon.sprite = _resetWeightSprite;
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.color = Color.white;
            return;
        }

        var fallback = CreateText(buttonRoot, "ResetWeightFallback", "↻", new Vector2(1f, 0f), new Vector2(28f, 28f), 18f,
            ColorText, TextAlignmentOptions.Center, false, false, preferredFontSize: 14f);
        fallback.raycastTarget = false;
    }

    /// <summary>
    /// Limits the weight field to integer input of at most five characters, for example 99999, or
    /// -9999 with a sign.
    /// </summary>
    private static void ConfigureWeightInput(TMP_InputField input)
    {
        input.contentType = TMP_InputField.ContentType.IntegerNumber;
        input.characterValidation = TMP_InputField.CharacterValidation.Integer;
        input.characterLimit = 5;
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.textComponent.alignment = TextAlignmentOptions.Center;
        input.textComponent.fontSize = 14f;
        input.textComponent.fontSizeMin = 11f;
        input.textComponent.fontSizeMax = 14f;
        input.textComponent.color = ColorText;
        input.interactable = true;
    }

    /// <summary>
    /// Runs on every scroll position change, so the pooled rows follow the content as it moves.
    /// </summary>
    private void OnItemScrollChanged(Vector2 _)
    {
        RefreshVisibleItemRows();
    }

    /// <summary>
    /// Maps the pooled rows onto the filtered items that the scroll offset reaches. Rows are moved
    /// and rebound only when their item, index or width changed. It does nothing until profiles are
    /// loaded, and the rows then stay hidden.
    /// </summary>
    private void RefreshVisibleItemRows()
    {
        if (_itemRowsRoot is null || _itemScroll is null || _selectedPool is null || _profiles is null)
            return;

        var scrollY = Mathf.Max(0f, _itemRowsRoot.anchoredPosition.y);
        // The first index is how many whole row spacings have scrolled past the top. An offset of
        // 2.5 spacings gives index 2.
        var firstVisibleIndex = Mathf.FloorToInt(scrollY / ItemRowSpacing);
        // The clamp keeps the pool from running past the end. With 20 items and 7 rows, the first
        // index is at most 13. With fewer items than rows it stays at 0.
        var maxFirstVisibleIndex = Mathf.Max(0, _filteredItems.Count - _visibleItemRows.Count);
        firstVisibleIndex = Mathf.Clamp(firstVisibleIndex, 0, maxFirstVisibleIndex);
        var rowWidth = Mathf.Max(100f, _itemScroll.viewport.rect.width - 44f);

        var canEditCurrentProfile = CanEditGameSettings && DisplayedProfileId != "default" &&
                                    _selectedPool.SupportsProfileWeightEditing;
        for (var rowIndex = 0; rowIndex < _visibleItemRows.Count; rowIndex++)
        {
            var row = _visibleItemRows[rowIndex];
            var itemIndex = firstVisibleIndex + rowIndex;
            // Rows beyond the last item are hidden. Clearing BoundItemId makes a later reuse bind
            // again.
            if (itemIndex >= _filteredItems.Count)
            {
                row.Root.gameObject.SetActive(false);
                row.BoundItemId = 0;
                continue;
            }

            var item = _filteredItems[itemIndex];
            var needsBind = row.BoundItemId != item.ItemId || row.BoundIndex != itemIndex;
            if (needsBind || Mathf.Abs(row.LastRowWidth - rowWidth) > 0.1f)
            {
                // Each row is placed at its item's own offset within the content, so it scrolls
                // along with the content until it is reassigned.
                SetTopLeft(row.Root, 4f, itemIndex * ItemRowSpacing + 2f, rowWidth, ItemRowHeight);
                row.LastRowWidth = rowWidth;
            }
            if (needsBind)
                BindItemRow(row, item, itemIndex, canEditCurrentProfile);

            if (!row.Root.gameObject.activeSelf)
                row.Root.gameObject.SetActive(true);
        }
    }

}
