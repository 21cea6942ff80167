/*
 * Builds and refreshes the parts of the loot menu around the item list: the footer for the
 * selected loot section, the saved-profile popup, and modal dialogs for creating a profile,
 * deleting one and equalizing item weights. Everything is rebuilt from scratch by clearing a layer
 * (_footerRoot, _popupLayer or _modalLayer) and creating fresh UI objects into it. State shared
 * across these calls (_showProfiles, _selectedPool, _searchQuery and the pending-delete fields)
 * decides what the next RenderPage or BuildProfilesPopup draws. Deletion is a two-step action: the
 * first click on the delete button arms a three-second window, and only a second click inside that
 * window deletes. The keybind and option labels are refreshed by writing text only when it has
 * changed.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MivaRo.WorldSpawnManager.Configuration;

namespace MivaRo.WorldSpawnManager
{
    internal sealed partial class WorldSpawnMenu : MenuWindow
    {
        /// <summary>
        /// Refreshes the option and shortcut value labels; it only assigns text that differs from
        /// what is already shown, so calling it repeatedly costs little when nothing has changed.
        /// </summary>
        private void UpdateKeybindSettingsLabels()
        {
            // A runtime override takes precedence over the config entry; the entry is read only
            // when the override is null, and the result is false when Plugin.Instance is null or
            // the entry is missing.
            bool legacyAncientPools = Plugin.Instance != null && (Plugin.Instance.RuntimeShowLegacyAncientPool ?? (Plugin.Instance.ShowLegacyAncientPool != null && Plugin.Instance.ShowLegacyAncientPool.Value));
            string legacyPoolVisibility = WorldSpawnLocalization.Translate(legacyAncientPools ? "Показан" : "Скрыт");
            if (_legacyPoolVisibilityValueText != null && _legacyPoolVisibilityValueText.text != legacyPoolVisibility)
            {
                _legacyPoolVisibilityValueText.text = legacyPoolVisibility;
            }
            string peakUnlimitedCompatibility = GetPeakUnlimitedCompatibilityLabel();
            if (_peakUnlimitedCompatibilityValueText != null && _peakUnlimitedCompatibilityValueText.text != peakUnlimitedCompatibility)
            {
                _peakUnlimitedCompatibilityValueText.text = peakUnlimitedCompatibility;
            }
            // The two option labels above are still updated when _keybinds is null; only the
            // shortcut labels depend on it.
            if (_keybinds == null) return;
            // While a shortcut is being rebound, its label shows the translated waiting text
            // instead of the current binding.
            string openLabel = _keybinds.IsRebindingOpenShortcut ? WorldSpawnLocalization.Translate("ОЖИДАНИЕ КЛАВИШИ...") : _keybinds.OpenShortcutText;
            string closeLabel = _keybinds.IsRebindingCloseShortcut ? WorldSpawnLocalization.Translate("ОЖИДАНИЕ КЛАВИШИ...") : _keybinds.CloseShortcutText;
            string statusLabel = _keybinds.RebindingStatusText;

            // Changes are detected against the cached _last* strings rather than the text object,
            // and the cache is only updated when the text object exists.
            if (_openShortcutValueText != null && openLabel != _lastOpenShortcutLabel)
            {
                _lastOpenShortcutLabel = openLabel;
                _openShortcutValueText.text = openLabel;
            }
            if (_closeShortcutValueText != null && closeLabel != _lastCloseShortcutLabel)
            {
                _lastCloseShortcutLabel = closeLabel;
                _closeShortcutValueText.text = closeLabel;
            }
            if (_keybindStatusText != null && statusLabel != _lastKeybindStatusLabel)
            {
                _lastKeybindStatusLabel = statusLabel;
                _keybindStatusText.text = statusLabel;
            }
        }

        /// <summary>
        /// Rebuilds the footer from empty: when a loot pool is selected it shows the section,
        /// editing controls and a back button; with no pool it shows only the mod name line.
        /// </summary>
        private void RenderFooter()
        {
            ClearChildren(_footerRoot);
            if (_selectedPool != null)
            {
                // Only the category string "Luggage" maps to the luggage label; every other
                // category is shown as environment loot.
                string sectionName = _selectedPool.Category.ToString() == "Luggage" ? "Лут с багажа" : "Лут окружения";
                CreateText(_footerRoot, "FooterSection", WorldSpawnLocalization.Format("Раздел: {0}  /  {1}", WorldSpawnLocalization.Translate(sectionName), WorldSpawnLocalization.Translate(GetSourceDisplayName(_selectedPool.SourceId))), new Vector2(16, 11), new Vector2(700, 28), 12, ColorText, TextAlignmentOptions.Left, false, true, 9f);
                // The footer is view-only when the host cannot edit settings or the displayed
                // profile is "default"; otherwise the reset button appears only for pools whose
                // weights a profile can edit.
                if (!CanEditGameSettings || DisplayedProfileId == "default")
                {
                    CreateText(_footerRoot, "FooterReadOnly", "Только просмотр", new Vector2(960, 12), new Vector2(116, 26), 9, ColorMuted, TextAlignmentOptions.Center, false, true, 7f);
                }
                else if (_selectedPool.SupportsProfileWeightEditing)
                {
                    CreateButton(_footerRoot, "ResetSourceButton", "По умолчанию", new Vector2(960, 8), new Vector2(116, 35), OpenResetConfirmation, ButtonTone.Warning, 9f, CanEditGameSettings);
                }
                else
                {
                    CreateText(_footerRoot, "FooterSourceReadOnly", "Весами управляет игра", new Vector2(930, 12), new Vector2(150, 26), 9, ColorMuted, TextAlignmentOptions.Center, false, true, 7f);
                }
                // Equalizing is enabled only when editing is allowed, profiles exist, the active
                // profile is not "default" and the pool supports profile weights; the button is
                // still created, just not interactable, otherwise.
                CreateButton(_footerRoot, "EqualizeWeightsButton", "Сравнять вес", new Vector2(825, 8), new Vector2(130, 35), OpenEqualizeWeightsDialog, ButtonTone.Accent, 10f, CanEditGameSettings && _profiles != null && _profiles.ActiveProfileId != "default" && _selectedPool.SupportsProfileWeightEditing);
                // Going back clears both the selected pool and the search text before rerendering,
                // so the next page starts unfiltered.
                CreateButton(_footerRoot, "BackButton", "← Назад", new Vector2(720, 8), new Vector2(95, 35), delegate { _selectedPool = null; _searchQuery = string.Empty; RenderPage(); }, ButtonTone.Secondary, 11f, true);
            }
            else
            {
                CreateText(_footerRoot, "FooterVersion", "PEAK World Spawn Manager  •  v1.0.0", new Vector2(16, 11), new Vector2(700, 28), 11, ColorMuted, TextAlignmentOptions.Left, false, true, 9f);
            }
        }

        /// <summary>
        /// Does nothing for players who cannot edit settings. The popup layer is always cleared and
        /// is rebuilt only when the toggle turns the popup on.
        /// </summary>
        private void ToggleProfilesPopup()
        {
            if (!CanEditGameSettings) return;
            _showProfiles = !_showProfiles;
            ClearChildren(_popupLayer);
            if (_showProfiles) BuildProfilesPopup();
        }

        /// <summary>
        /// Creates a full-screen tinted image on the modal layer that takes raycasts, so clicks
        /// cannot reach the UI underneath. Its Button has no transition or navigation, so it only
        /// reports clicks; a null onBackdropClick just swallows them.
        /// </summary>
        private Image CreateModalDimmer(string name, float alpha, Action onBackdropClick)
        {
            Image dimmer = CreateImage(name, _modalLayer, null, new Color(0.015f, 0.035f, 0.020f, alpha));
            SetStretch(dimmer.rectTransform, 0f, 0f, 0f, 0f);
            dimmer.raycastTarget = true;
            Button button = dimmer.gameObject.AddComponent<Button>();
            button.targetGraphic = dimmer;
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(delegate()
            {
                if (onBackdropClick != null) onBackdropClick();
            });
            return dimmer;
        }

        /// <summary>
        /// Places a 28-pixel square close button 39 pixels in from the dialog's right edge, e.g. at
        /// x = 451 for the 490-wide delete dialog.
        /// </summary>
        private void AddModalCloseButton(Transform dialog, float dialogWidth, Action closeAction)
        {
            CreateButton(dialog, "ModalCloseButton", "×", new Vector2(dialogWidth - 39, 8), new Vector2(28, 28), closeAction, ButtonTone.Secondary, 15f, true);
        }

        /// <summary>
        /// Closes create or equalize dialogs and drops the stored equalize weight field reference
        /// together with the modal contents.
        /// </summary>
        private void CloseSimpleModal()
        {
            _equalizeWeightInput = null;
            ClearChildren(_modalLayer);
        }

        /// <summary>
        /// Cancelling a delete clears the pending profile and arm state, then reopens the profile
        /// popup with a freshly built list.
        /// </summary>
        private void CloseDeleteProfileModal()
        {
            ResetDeleteConfirmationState();
            ClearChildren(_modalLayer);
            _showProfiles = true;
            ClearChildren(_popupLayer);
            BuildProfilesPopup();
        }


        /// <summary>
        /// Builds the saved-profile popup: a transparent click catcher behind it, a scrolling list
        /// of profile rows with delete buttons for non-default profiles, and a create button at the
        /// bottom.
        /// </summary>
        private void BuildProfilesPopup()
        {
            const float popupWidth = 340f;
            const float popupX = 755f;
            const float popupY = 78f;
            const float viewportX = 15f;
            const float viewportY = 48f;
            const float viewportWidth = 305f;
            const float viewportHeight = 208f;
            const float rowHeight = 35f;

            // Created before the popup so it sits behind it; it covers the whole layer, so a click
            // anywhere outside the popup closes it.
            Image outsideClick = CreateImage("ProfilesPopupOutsideClick", _popupLayer, null, Color.clear);
            SetStretch(outsideClick.rectTransform, 0f, 0f, 0f, 0f);
            outsideClick.raycastTarget = true;
            Button outsideButton = outsideClick.gameObject.AddComponent<Button>();
            outsideButton.targetGraphic = outsideClick;
            outsideButton.transition = Selectable.Transition.None;
            outsideButton.navigation = new Navigation { mode = Navigation.Mode.None };
            outsideButton.onClick.AddListener(delegate
            {
                _showProfiles = false;
                ClearChildren(_popupLayer);
            });

            Image popup = CreateImage("ProfilesPopup", _popupLayer, _fallbackSprite, ColorDialogFill);
            popup.type = Image.Type.Sliced;
            // The popup itself takes raycasts, so clicks inside it do not fall through to the
            // outside catcher.
            popup.raycastTarget = true;
            AddSoftOutline(popup);
            SetTopLeft(popup.rectTransform, popupX, popupY, popupWidth, 300f);
            CreateText(popup.transform, "PopupTitle", "Сохранённые сборки", new Vector2(18, 12), new Vector2(300, 28), 15f, ColorText, TextAlignmentOptions.Left, true, false, 12f);

            List<LootProfileInfo> profiles = _profiles.GetProfiles();
            // Rows are 35 apart with 31-pixel buttons, so the last row needs no trailing 4-pixel
            // gap. Example: 8 profiles give 8*35-4 = 276; 3 profiles give 101, which is raised to
            // the 208 viewport height.
            float contentHeight = Mathf.Max(viewportHeight, profiles.Count * rowHeight - 4f);

            RectTransform viewport = CreateRect("ProfileListViewport", popup.transform);
            SetTopLeft(viewport, viewportX, viewportY, viewportWidth, viewportHeight);
            // An almost invisible image that takes raycasts lets the viewport receive scroll and
            // drag events in the gaps between rows.
            Image viewportImage = viewport.gameObject.AddComponent<Image>();
            viewportImage.color = new Color(1f, 1f, 1f, 0f);
            viewportImage.raycastTarget = true;
            viewport.gameObject.AddComponent<RectMask2D>();

            ScrollRect scrollRect = viewport.gameObject.AddComponent<ScrollRect>();
            scrollRect.viewport = viewport;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.inertia = true;
            scrollRect.decelerationRate = 0.12f;
            scrollRect.scrollSensitivity = 28f;

            RectTransform content = CreateRect("ProfileListContent", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Anchors stretch across the top, so a -10 width makes the content 10 pixels narrower
            // than the viewport, and the top pivot makes it grow downwards.
            content.sizeDelta = new Vector2(-10f, contentHeight);
            scrollRect.content = content;

            RectTransform scrollbarRect = CreateRect("ProfileScrollbar", popup.transform);
            SetTopLeft(scrollbarRect, viewportX + viewportWidth + 6f, viewportY, 6f, viewportHeight);
            Image scrollbarTrack = scrollbarRect.gameObject.AddComponent<Image>();
            scrollbarTrack.sprite = _fallbackSprite;
            scrollbarTrack.type = Image.Type.Sliced;
            scrollbarTrack.color = ColorScrollbarTrack;
            scrollbarTrack.raycastTarget = true;

            Scrollbar scrollbar = scrollbarRect.gameObject.AddComponent<Scrollbar>();
            RectTransform slidingArea = CreateRect("SlidingArea", scrollbarRect);
            SetStretch(slidingArea, 0f, 2f, 0f, 2f);
            RectTransform handle = CreateRect("Handle", slidingArea);
            SetStretch(handle, 0f, 0f, 0f, 0f);
            Image handleImage = handle.gameObject.AddComponent<Image>();
            handleImage.sprite = _fallbackSprite;
            handleImage.type = Image.Type.Sliced;
            handleImage.color = ColorScrollbarHandle;
            handleImage.raycastTarget = true;

            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            // The handle size is the visible fraction of the list: 208/276 ≈ 0.75 for 8 profiles,
            // and 1 when every row fits.
            scrollbar.size = Mathf.Clamp01(viewportHeight / Mathf.Max(viewportHeight, contentHeight));
            // With BottomToTop direction, value 1 places the handle at the top, matching
            // verticalNormalizedPosition = 1 set below.
            scrollbar.value = 1f;
            ColorBlock scrollbarColors = scrollbar.colors;
            scrollbarColors.normalColor = Color.white;
            scrollbarColors.highlightedColor = new Color32(220, 232, 204, 255);
            scrollbarColors.pressedColor = new Color32(235, 242, 222, 255);
            scrollbarColors.selectedColor = Color.white;
            scrollbarColors.fadeDuration = 0.08f;
            scrollbar.colors = scrollbarColors;

            scrollRect.verticalScrollbar = scrollbar;
            // AutoHide hides the scrollbar when the content fits inside the viewport.
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            scrollRect.verticalScrollbarSpacing = 2f;
            scrollRect.verticalNormalizedPosition = 1f;

            for (int i = 0; i < profiles.Count; i++)
            {
                LootProfileInfo profile = profiles[i];
                // Only the active profile gets a check mark and the accent tone.
                bool active = profile.Id == _profiles.ActiveProfileId;
                string label = profile.Name + (active ? "  ✓" : string.Empty);
                // Each row's lambdas capture this iteration's id and name, not the loop index.
                string capturedId = profile.Id;
                string capturedName = profile.Name;
                float rowY = i * rowHeight;

                CreateButton(content, "Profile_" + i, label, new Vector2(0, rowY), new Vector2(248, 31), delegate
                {
                    if (!CanEditGameSettings) return;
                    // The page is reset and the popup closed only when ActivateProfile reports
                    // success; on failure the popup stays as it is.
                    if (_profiles.ActivateProfile(capturedId))
                    {
                        _selectedPool = null;
                        _searchQuery = string.Empty;
                        _showProfiles = false;
                        RenderPage();
                    }
                }, active ? ButtonTone.Accent : ButtonTone.Secondary, 11f, CanEditGameSettings);

                // Default profiles get no delete button; OpenDeleteProfileDialog also rejects the
                // id "default".
                if (!profile.IsDefault)
                {
                    CreateButton(content, "DeleteProfile_" + i, "×", new Vector2(255, rowY), new Vector2(40, 31), delegate
                    {
                        OpenDeleteProfileDialog(capturedId, capturedName);
                    }, ButtonTone.Danger, 16f, CanEditGameSettings);
                }
            }
            CreateButton(popup.transform, "CreateProfilePopupButton", "+ Создать сборку", new Vector2(15, 266), new Vector2(310, 29), OpenCreateProfileDialog, ButtonTone.Accent, 11f, CanEditGameSettings);
        }

        /// <summary>
        /// Opens the delete confirmation dialog for one profile, records it as pending and starts
        /// disarmed, so the first press on the confirm button arms the three-second window.
        /// </summary>
        private void OpenDeleteProfileDialog(string profileId, string profileName)
        {
            if (!CanEditGameSettings) return;
            if (string.IsNullOrWhiteSpace(profileId) || profileId == "default") return;
            _pendingDeleteProfileId = profileId;
            _pendingDeleteProfileName = profileName ?? string.Empty;
            _deleteConfirmationArmed = false;
            _deleteConfirmationExpiresAt = 0f;
            _showProfiles = false;

            ClearChildren(_modalLayer);
            // Clicking the dimmed backdrop cancels the same way as the Cancel and close buttons.
            CreateModalDimmer("DialogDimmer", 0.45f, CloseDeleteProfileModal);
            Image dialog = CreateImage("DeleteProfileDialog", _modalLayer, _fallbackSprite, ColorDialogFill);
            dialog.raycastTarget = true;
            AddSoftOutline(dialog);
            SetCenter(dialog.rectTransform, Vector2.zero, new Vector2(490, 260));
            CreateText(dialog.transform, "DialogTitle", "Удалить сборку?", new Vector2(25, 20), new Vector2(440, 34), 19f, ColorText, TextAlignmentOptions.Left, true, false, 15f);
            CreateText(dialog.transform, "DialogMessage", WorldSpawnLocalization.Format("Вы действительно хотите удалить сборку «{0}»?\nЭто действие нельзя отменить.", _pendingDeleteProfileName), new Vector2(27, 66), new Vector2(436, 62), 13f, ColorMuted, TextAlignmentOptions.Left, false, true, 10f);
            _deleteConfirmationStatusText = CreateText(dialog.transform, "DeleteConfirmationStatus", "Для удаления потребуется два нажатия в течение 3 секунд.", new Vector2(27, 133), new Vector2(436, 27), 11f, ColorAccent, TextAlignmentOptions.Left, false, true, 9f);
            CreateButton(dialog.transform, "CancelDeleteProfile", "Отмена", new Vector2(25, 195), new Vector2(180, 38), CloseDeleteProfileModal, ButtonTone.Secondary, 12f, true);
            Button confirmButton = CreateButton(dialog.transform, "ConfirmDeleteProfile", "Удалить", new Vector2(225, 195), new Vector2(240, 38), ConfirmDeleteProfile, ButtonTone.Danger, 12f, true);
            // The confirm button's label is kept so ConfirmDeleteProfile and the countdown can
            // rewrite it.
            _deleteConfirmationButtonText = confirmButton.GetComponentInChildren<TextMeshProUGUI>(true);
            AddModalCloseButton(dialog.transform, 490, CloseDeleteProfileModal);
        }

        /// <summary>
        /// Handles both presses of the confirm button. Example: a press at t = 10.0 arms it until
        /// 13.0; a second press at 12.5 deletes, while one at 13.4 falls into the first branch and
        /// re-arms until 16.4.
        /// </summary>
        private void ConfirmDeleteProfile()
        {
            if (!CanEditGameSettings || string.IsNullOrWhiteSpace(_pendingDeleteProfileId) || _profiles == null) return;

            float now = Time.unscaledTime;
            // Uses unscaled time so the window runs even if the game's time scale is changed. The
            // comparison is strict, so a press exactly at the expiry time still deletes if the
            // countdown has not disarmed it first.
            if (!_deleteConfirmationArmed || now > _deleteConfirmationExpiresAt)
            {
                _deleteConfirmationArmed = true;
                _deleteConfirmationExpiresAt = now + DeleteConfirmationWindowSeconds;
                if (_deleteConfirmationButtonText != null) _deleteConfirmationButtonText.text = WorldSpawnLocalization.Format("Подтвердить ({0})", 3);
                if (_deleteConfirmationStatusText != null) _deleteConfirmationStatusText.text = WorldSpawnLocalization.Translate("Нажмите кнопку ещё раз в течение 3 секунд.");
                return;
            }

            string profileId = _pendingDeleteProfileId;
            string profileName = _pendingDeleteProfileName;
            try
            {
                // On a rejected delete the arm state is cleared but the pending profile and text
                // references stay, so the user can retry from the same dialog.
                if (!_profiles.DeleteProfile(profileId))
                {
                    if (_logger != null) _logger.LogWarning("Profile deletion was rejected: " + profileId);
                    if (_deleteConfirmationStatusText != null) _deleteConfirmationStatusText.text = WorldSpawnLocalization.Translate("Не удалось удалить эту сборку.");
                    ResetDeleteConfirmationArmOnly();
                    return;
                }
                if (_logger != null) _logger.LogInfo("Deleted loot profile: " + profileName + " (" + profileId + ")");
                // Deleting can remove the profile the selected pool belongs to, so the selection
                // and search are cleared before the page is rerendered and the popup reopened.
                _selectedPool = null;
                _searchQuery = string.Empty;
                ResetDeleteConfirmationState();
                ClearChildren(_modalLayer);
                RenderPage();
                _showProfiles = true;
                BuildProfilesPopup();
            }
            catch (Exception ex)
            {
                if (_logger != null) _logger.LogError("Could not delete loot profile: " + ex);
                if (_deleteConfirmationStatusText != null) _deleteConfirmationStatusText.text = WorldSpawnLocalization.Translate("Ошибка удаления. Подробности — в BepInEx логе.");
                ResetDeleteConfirmationArmOnly();
            }
        }

        /// <summary>
        /// Meant to be called repeatedly while the dialog is open. It disarms once the window has
        /// passed and otherwise shows the whole seconds left, rounded up.
        /// </summary>
        private void UpdateDeleteConfirmationCountdown()
        {
            if (!_deleteConfirmationArmed || _deleteConfirmationButtonText == null) return;
            float remaining = _deleteConfirmationExpiresAt - Time.unscaledTime;
            // On expiry the button returns to its plain label and the status line tells the user
            // to press twice again; the pending profile is kept.
            if (remaining <= 0f)
            {
                _deleteConfirmationArmed = false;
                _deleteConfirmationExpiresAt = 0f;
                if (_deleteConfirmationButtonText != null) _deleteConfirmationButtonText.text = WorldSpawnLocalization.Translate("Удалить");
                if (_deleteConfirmationStatusText != null) _deleteConfirmationStatusText.text = WorldSpawnLocalization.Translate("Время вышло. Нажмите «Удалить» дважды, чтобы подтвердить.");
                return;
            }
            // Rounding up shows 3 for 2.01–3.0 seconds left and 1 for the last fraction. Example:
            // 1.8 seconds left gives "(2)".
            int seconds = Mathf.CeilToInt(remaining);
            string label = WorldSpawnLocalization.Format("Подтвердить ({0})", seconds);
            // The label is compared with its cache so text is only rewritten when the displayed
            // second changes.
            if (label != _lastDeleteCountdownLabel)
            {
                _lastDeleteCountdownLabel = label;
                _deleteConfirmationButtonText.text = label;
            }
        }

        /// <summary>
        /// Disarms without forgetting which profile is pending; clearing the cached label makes the
        /// next countdown always write its text.
        /// </summary>
        private void ResetDeleteConfirmationArmOnly()
        {
            _deleteConfirmationArmed = false;
            _deleteConfirmationExpiresAt = 0f;
            _lastDeleteCountdownLabel = string.Empty;
            if (_deleteConfirmationButtonText != null) _deleteConfirmationButtonText.text = WorldSpawnLocalization.Translate("Удалить");
        }

        /// <summary>
        /// Full reset used when the delete dialog goes away: it also drops the pending profile and
        /// the references to dialog text objects.
        /// </summary>
        private void ResetDeleteConfirmationState()
        {
            ResetDeleteConfirmationArmOnly();
            _pendingDeleteProfileId = null;
            _pendingDeleteProfileName = string.Empty;
            _deleteConfirmationButtonText = null;
            _deleteConfirmationStatusText = null;
        }

        /// <summary>
        /// Each opening starts from the preset name "My Loot" and clears any pending delete before
        /// the dialog is built.
        /// </summary>
        private void OpenCreateProfileDialog()
        {
            if (!CanEditGameSettings) return;
            _showProfiles = false;
            ResetDeleteConfirmationState();
            _newProfileName = "My Loot";
            ClearChildren(_popupLayer);
            BuildCreateProfileDialog();
        }

        private void BuildCreateProfileDialog()
        {
            ResetDeleteConfirmationState();
            ClearChildren(_modalLayer);
            CreateModalDimmer("DialogDimmer", 0.38f, CloseSimpleModal);
            Image dialog = CreateImage("CreateProfileDialog", _modalLayer, _fallbackSprite, ColorDialogFill);
            dialog.raycastTarget = true;
            AddSoftOutline(dialog);
            SetCenter(dialog.rectTransform, Vector2.zero, new Vector2(440, 255));
            CreateText(dialog.transform, "DialogTitle", "Создать сборку", new Vector2(25, 22), new Vector2(390, 32), 19f, ColorText, TextAlignmentOptions.Left, true, false, 15f);
            CreateText(dialog.transform, "DialogLabel", "Название новой сборки", new Vector2(27, 66), new Vector2(380, 22), 12f, ColorMuted, TextAlignmentOptions.Left, false, false, 10f);
            // The callback stores every edit in _newProfileName, which ConfirmCreateProfile reads
            // when the create button is pressed.
            CreateInputField(dialog.transform, "ProfileNameInput", new Vector2(25, 97), new Vector2(390, 43), "Введите название...", _newProfileName, delegate(string value) { _newProfileName = value; });
            CreateText(dialog.transform, "DialogHint", "Будет скопирована текущая сборка.", new Vector2(27, 151), new Vector2(380, 25), 11f, ColorMuted, TextAlignmentOptions.Left, true, true, 9f);
            // Cancel clears only the modal layer, while the close button and backdrop go through
            // CloseSimpleModal.
            CreateButton(dialog.transform, "CancelCreateProfile", "Отмена", new Vector2(25, 198), new Vector2(175, 36), delegate { ClearChildren(_modalLayer); }, ButtonTone.Secondary, 12f, true);
            CreateButton(dialog.transform, "ConfirmCreateProfile", "Создать", new Vector2(215, 198), new Vector2(200, 36), ConfirmCreateProfile, ButtonTone.Accent, 12f, true);
            AddModalCloseButton(dialog.transform, 440, CloseSimpleModal);
        }

        /// <summary>
        /// Creates the profile and resets the page; if CreateProfile throws, only the message is
        /// logged and the dialog stays open with the typed name.
        /// </summary>
        private void ConfirmCreateProfile()
        {
            if (!CanEditGameSettings) return;
            try
            {
                _profiles.CreateProfile(_newProfileName, true);
                _selectedPool = null;
                _searchQuery = string.Empty;
                ClearChildren(_modalLayer);
                RenderPage();
            }
            catch (Exception ex)
            {
                if (_logger != null) _logger.LogWarning("Could not create loot profile: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies the same conditions as the footer's equalize button before building the dialog.
        /// </summary>
        private void OpenEqualizeWeightsDialog()
        {
            if (!CanEditGameSettings) return;
            if (!CanEditGameSettings || _selectedPool == null || _profiles == null || _profiles.ActiveProfileId == "default" || !_selectedPool.SupportsProfileWeightEditing) return;
            BuildEqualizeWeightsDialog();
        }

        /// <summary>
        /// Builds the equalize dialog: a weight field that starts at 50, counts of enabled and
        /// detected items, and two buttons that choose which items receive the weight.
        /// </summary>
        private void BuildEqualizeWeightsDialog()
        {
            if (_selectedPool == null) return;
            ClearChildren(_modalLayer);
            CreateModalDimmer("EqualizeDialogDimmer", 0.42f, CloseSimpleModal);
            Image dialog = CreateImage("EqualizeWeightsDialog", _modalLayer, _fallbackSprite, ColorDialogFill);
            dialog.raycastTarget = true;
            AddSoftOutline(dialog);
            SetCenter(dialog.rectTransform, Vector2.zero, new Vector2(520, 292));

            CreateText(dialog.transform, "EqualizeTitle", "Сравнять веса предметов?", new Vector2(25, 18), new Vector2(470, 34), 18f, ColorText, TextAlignmentOptions.Left, false, true, 14f);
            CreateText(dialog.transform, "EqualizeDescription", "Укажите общий вес, затем выберите, к каким предметам его применить.",
                new Vector2(27, 57), new Vector2(465, 42), 12f, ColorMuted, TextAlignmentOptions.Left, false, true, 9f);

            CreateText(dialog.transform, "EqualizeWeightLabel", "Общий вес:", new Vector2(28, 111), new Vector2(105, 30), 12f, ColorText, TextAlignmentOptions.Left, false, true, 9f);
            // The change callback does nothing, so the entered weight exists only in the field,
            // which is kept in _equalizeWeightInput.
            _equalizeWeightInput = CreateInputField(dialog.transform, "EqualizeWeightInput", new Vector2(137, 106), new Vector2(92, 36), "Вес", "50", delegate(string ignored) { });
            // At most five characters and integer-only input.
            _equalizeWeightInput.characterLimit = 5;
            _equalizeWeightInput.contentType = TMP_InputField.ContentType.IntegerNumber;
            _equalizeWeightInput.characterValidation = TMP_InputField.CharacterValidation.Integer;
            ConfigureWeightInput(_equalizeWeightInput);
            // Counted once when the dialog is built, so the hint does not change while the dialog
            // is open.
            int enabledCount = CountEnabledItemsInSelectedPool();
            CreateText(dialog.transform, "EqualizeScopeHint",
                WorldSpawnLocalization.Format("Активных: {0} · Обнаружено: {1}", enabledCount, _selectedPool.Items.Count),
                new Vector2(246, 111), new Vector2(245, 30), 10f, ColorMuted, TextAlignmentOptions.Left, false, true, 8f);

            // ApplyEqualizedWeights receives false for enabled items only and true for every
            // detected item in the pool.
            CreateButton(dialog.transform, "EqualizeActiveOnly", "Только активные", new Vector2(25, 164), new Vector2(220, 42), delegate { ApplyEqualizedWeights(false); }, ButtonTone.Secondary, 11f, true);
            CreateButton(dialog.transform, "EqualizeAllDetected", "Все обнаруженные", new Vector2(265, 164), new Vector2(230, 42), delegate { ApplyEqualizedWeights(true); }, ButtonTone.Accent, 11f, true);
            CreateButton(dialog.transform, "CancelEqualize", "Отмена", new Vector2(170, 230), new Vector2(180, 38), delegate { _equalizeWeightInput = null; ClearChildren(_modalLayer); }, ButtonTone.Secondary, 12f, true);
            AddModalCloseButton(dialog.transform, 520, CloseSimpleModal);
        }

        /// <summary>
        /// Counts items in the selected pool that are enabled with a positive weight under the
        /// settings currently shown, and returns 0 when no pool is selected or profiles are
        /// missing.
        /// </summary>
        private int CountEnabledItemsInSelectedPool()
        {
            if (_selectedPool == null || _profiles == null) return 0;
            int count = 0;
            LootCategory category = ToProfileCategory(_selectedPool.Category.ToString());
            for (int i = 0; i < _selectedPool.Items.Count; i++)
            {
                LootCatalogItem item = _selectedPool.Items[i];
                bool enabled;
                int weight;
                // Items without stored settings fall back to vanilla, where a vanilla weight above
                // 0 means enabled. Example: vanilla weights 10, 0 and 5 with no stored settings
                // give a count of 2; a stored setting that disables the first item gives 1.
                if (!TryGetDisplayedItemSettings(category, _selectedPool.SourceId, item.ItemId.ToString(), item.VanillaWeight, out enabled, out weight))
                {
                    enabled = item.VanillaWeight > 0;
                    weight = item.VanillaWeight;
                }
                // Both conditions are needed: an enabled item with a stored weight of 0 is not
                // counted.
                if (enabled && weight > 0) count++;
            }
            return count;
        }
    }
}
