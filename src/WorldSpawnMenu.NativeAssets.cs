/*
 * Borrows the game's visual assets and applies them to the mod's settings menu, and builds
 * fallback sprites for when those assets are missing. CacheGameAssets looks up a font, a reset
 * icon, the boarding-pass images and the click and hover sounds, and stores them in fields.
 * ApplyNativeAssets then copies those cached images, materials and fonts onto the already built
 * menu hierarchy, so it only has an effect after the UI exists and after caching has run. The
 * generated sprites use supersampled signed-distance shapes, and the remaining helpers map button
 * tones to colours, play the cached sounds and turn source ids into localized labels.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using MivaRo.WorldSpawnManager.Configuration;

namespace MivaRo.WorldSpawnManager;

internal sealed partial class WorldSpawnMenu : MenuWindow
{
    /// <summary>
    /// Caches each asset in its own field and can be called repeatedly. The font and reset icon are
    /// looked up only while still null, but the boarding-pass image and sound references are
    /// assigned again on every call that gets past the early return.
    /// </summary>
    private void CacheGameAssets()
    {
        // While no icon has been found, every call repeats the full resource scan in
        // CacheResetWeightSprite.
        if (_resetWeightSprite == null)
            CacheResetWeightSprite();

        if (_gameFont == null)
        {
            // FindObjectsOfTypeAll also returns assets that are loaded but not in any scene, so
            // the game's font can be found before any text using it is active.
            var allFonts = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>();
            for (var i = 0; i < allFonts.Length; i++)
            {
                // Case-insensitive substring match: any font asset whose name contains this text
                // counts, and the first one in array order wins.
                if (allFonts[i] == null || allFonts[i].name.IndexOf(
                        "DarumaDropOne-Regular SDF",
                        StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                _gameFont = allFonts[i];
                break;
            }

            // Fallback: reuse whatever font the game's interaction label currently uses.
            if (_gameFont == null && GUIManager.instance != null &&
                GUIManager.instance.interactNameText != null)
                _gameFont = GUIManager.instance.interactNameText.font;
        }

        // Without the boarding pass there is nothing more to borrow, so the font and icon stay
        // cached but the image and sound fields keep their previous values.
        if (GUIManager.instance == null || GUIManager.instance.boardingPass == null)
            return;

        var boardingPassTransform = GUIManager.instance.boardingPass.transform;
        // Each lookup is a depth-first search that returns the first node whose name matches
        // exactly, ignoring case, so a different node with the same name deeper in the tree would
        // be skipped.
        var panel = FindDescendant(boardingPassTransform, "Panel");
        var blueTop = FindDescendant(boardingPassTransform, "BlueTop");
        var blueBot = FindDescendant(boardingPassTransform, "BlueBot");
        var customButton = FindDescendant(boardingPassTransform, "CustomButton");

        // A missing node leaves the field null, and ApplyNativeAssets then skips that layer.
        _nativePanelImage = panel != null ? panel.GetComponent<Image>() : null;
        _nativeBlueTopImage = blueTop != null ? blueTop.GetComponent<Image>() : null;
        _nativeBlueBotImage = blueBot != null ? blueBot.GetComponent<Image>() : null;

        if (customButton != null)
        {
            // Names are compared whole, so "SFX" does not match "SFX_Hover". The search starts at
            // customButton itself before going into its children.
            var clickSfxTransform = FindDescendant(customButton, "SFX");
            var hoverSfxTransform = FindDescendant(customButton, "SFX_Hover");
            if (clickSfxTransform != null)
                _nativeClickSfx = clickSfxTransform.GetComponent<SFX_PlayOneShot>();
            if (hoverSfxTransform != null)
                _nativeHoverSfx = hoverSfxTransform.GetComponent<SFX_PlayOneShot>();
        }

        // These warnings come from every call that reaches this point while the image is still
        // missing.
        if (_nativePanelImage == null && _logger != null)
            _logger.LogWarning(
                "[Menu UI] BoardingPass/Panel Image was not found. The fallback panel will be used.");
        if (_nativeBlueTopImage == null && _logger != null)
            _logger.LogWarning(
                "[Menu UI] BoardingPass/BlueTop Image was not found.");
        if (_nativeBlueBotImage == null && _logger != null)
            _logger.LogWarning(
                "[Menu UI] BoardingPass/BlueBot Image was not found.");
    }

    /// <summary>
    /// Prefers an existing Sprite named "Reset" and otherwise builds one from a Texture2D of that
    /// name. _ownsResetWeightSprite records which case happened: false for a borrowed sprite, true
    /// for one created here.
    /// </summary>
    private void CacheResetWeightSprite()
    {
        var sprites = Resources.FindObjectsOfTypeAll<Sprite>();
        for (var i = 0; i < sprites.Length; i++)
        {
            if (sprites[i] != null &&
                string.Equals(sprites[i].name, "Reset", StringComparison.OrdinalIgnoreCase))
            {
                _resetWeightSprite = sprites[i];
                _ownsResetWeightSprite = false;
                return;
            }
        }

        // Second pass, reached only when no ready-made sprite matched.
        var textures = Resources.FindObjectsOfTypeAll<Texture2D>();
        for (var i = 0; i < textures.Length; i++)
        {
            var texture = textures[i];
            if (texture == null ||
                !string.Equals(texture.name, "Reset", StringComparison.OrdinalIgnoreCase))
                continue;

            // Covers the whole texture, pivots at its centre and uses 100 pixels per unit, so a
            // 64x64 texture gives a 0.64-unit sprite.
            _resetWeightSprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f);
            _resetWeightSprite.name = "OWSM_Reset_Icon";
            // HideAndDontSave keeps the sprite out of the hierarchy and out of scene unloading, so
            // it stays alive until something destroys it explicitly.
            _resetWeightSprite.hideFlags = HideFlags.HideAndDontSave;
            _ownsResetWeightSprite = true;
            return;
        }

        // The icon stays null in this case, and the next CacheGameAssets call searches again.
        if (_logger != null)
            _logger.LogWarning(
                "PEAK Reset.png sprite/texture was not found in loaded resources. Using the text-arrow fallback.");
    }

    /// <summary>
    /// Re-skins the built menu with the cached game assets. It does nothing until _uiBuilt is set
    /// and _uiRoot exists, and anything CacheGameAssets did not find is simply left as it is.
    /// </summary>
    private void ApplyNativeAssets()
    {
        if (!_uiBuilt || _uiRoot == null)
            return;

        var blueTop = _nativeBlueTopImage;
        var blueBot = _nativeBlueBotImage;
        // The two coloured bars are only added when the panel itself can be re-skinned, because
        // the fallback bar layout is measured relative to the native panel.
        if (_nativePanelImage != null && _panelImage != null)
        {
            // The native sprite brings its own edge, so the menu's own Outline is turned off to
            // avoid drawing a second border.
            var outline = _panel.GetComponent<Outline>();
            if (outline != null)
                outline.enabled = false;

            // Only the panel keeps raycastTarget true, so it still blocks clicks to what lies
            // behind it. The bar layers created below pass false.
            ApplyNativeImageVisual(
                _panelImage,
                _nativePanelImage,
                ColorTicketBase,
                ref _panelMaterialInstance,
                "TicketPanel",
                true,
                true);

            if (blueTop != null)
            {
                // Created once and then reused on later calls. Its material instance is kept in a
                // field through the ref argument.
                if (_ticketBlueTopVisual == null)
                    _ticketBlueTopVisual = CreateTicketLayer("TicketBlueTop");
                ApplyNativeImageVisual(
                    _ticketBlueTopVisual,
                    blueTop,
                    ColorTopBottomBars,
                    ref _blueTopMaterialInstance,
                    "TicketBlueTop",
                    false,
                    true);

                // When the menu has its own header outline, the bar follows that rect with extra
                // bleed. Otherwise it copies the bar's position within the native boarding-pass
                // panel.
                if (_headerOutlineImage != null)
                    CopyRectTransformLayout(
                        _headerOutlineImage.rectTransform,
                        _ticketBlueTopVisual.rectTransform,
                        12f,
                        8f);
                else
                    CopyRectTransformRelativeToRoot(
                        blueTop.rectTransform,
                        _nativePanelImage.rectTransform,
                        _ticketBlueTopVisual.rectTransform);
                // UI graphics draw in sibling order, so putting the bar first places it behind
                // every other child of the panel.
                _ticketBlueTopVisual.transform.SetAsFirstSibling();
            }

            if (blueBot != null)
            {
                if (_ticketBlueBotVisual == null)
                    _ticketBlueBotVisual = CreateTicketLayer("TicketBlueBot");
                ApplyNativeImageVisual(
                    _ticketBlueBotVisual,
                    blueBot,
                    ColorBottomBar,
                    ref _blueBotMaterialInstance,
                    "TicketBlueBot",
                    false,
                    true);

                if (_footerOutlineImage != null)
                    CopyRectTransformLayout(
                        _footerOutlineImage.rectTransform,
                        _ticketBlueBotVisual.rectTransform,
                        12f,
                        8f);
                else
                    CopyRectTransformRelativeToRoot(
                        blueBot.rectTransform,
                        _nativePanelImage.rectTransform,
                        _ticketBlueBotVisual.rectTransform);
                // Index 1 puts the bottom bar right after the top bar, or first when there is no
                // top bar. Both bars then stay behind the menu content.
                _ticketBlueBotVisual.transform.SetSiblingIndex(
                    _ticketBlueTopVisual != null ? 1 : 0);
            }
        }

        if (_gameFont != null)
        {
            // Passing true includes inactive objects, so text on hidden tabs or rows also gets the
            // game font.
            var texts = _uiRoot.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true);
            for (var i = 0; i < texts.Length; i++)
            {
                if (texts[i] != null)
                    texts[i].font = _gameFont;
            }
        }

        var buttons = _uiRoot.GetComponentsInChildren<Button>(true);
        for (var i = 0; i < buttons.Length; i++)
        {
            var button = buttons[i];
            // Row card buttons are skipped and keep their own styling. Other buttons are restyled
            // only if their Image was registered in _buttonTintByImage with a tone.
            if (button == null || _rowCardButtons.Contains(button))
                continue;
            var image = button.GetComponent<Image>();
            if (image != null && _buttonTintByImage.TryGetValue(image, out var tone))
                ApplyCustomButtonTone(image, button, tone);
        }
    }

    /// <summary>
    /// Adds an Image under _panel that cannot receive clicks, so the decorative bars never take
    /// input from the controls above them.
    /// </summary>
    private Image CreateTicketLayer(string name)
    {
        var rect = CreateRect(name, _panel);
        var image = rect.gameObject.AddComponent<Image>();
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Copies the source Image's sprite and fill settings onto destination and tints it. The
    /// material instance is passed by ref so the caller's field keeps it between calls.
    /// </summary>
    private void ApplyNativeImageVisual(
        Image destination,
        Image source,
        Color tint,
        ref Material materialInstance,
        string materialName,
        bool raycastTarget,
        bool tintThroughMaterial)
    {
        if (destination == null || source == null)
            return;

        destination.sprite = source.sprite;
        destination.type = source.type;
        destination.preserveAspect = source.preserveAspect;
        destination.fillCenter = source.fillCenter;
        destination.fillMethod = source.fillMethod;
        destination.fillAmount = source.fillAmount;
        destination.fillClockwise = source.fillClockwise;
        destination.fillOrigin = source.fillOrigin;
        destination.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        destination.useSpriteMesh = source.useSpriteMesh;
        destination.maskable = source.maskable;
        // Raycast behaviour is set by the caller and is never copied from the source.
        destination.raycastTarget = raycastTarget;

        var sourceMaterial = source.material;
        if (sourceMaterial != null)
        {
            // The copy is reused while the source material's shader stays the same. When the
            // shader differs, the old copy is destroyed and taken out of the owned list before a
            // new one is made, so no orphaned copies pile up.
            if (materialInstance == null || materialInstance.shader != sourceMaterial.shader)
            {
                if (materialInstance != null)
                {
                    _ownedMaterialInstances.Remove(materialInstance);
                    Destroy(materialInstance);
                }
                // Copying the material instead of sharing it means later changes to this copy do
                // not touch the game's own boarding pass.
                materialInstance = new Material(sourceMaterial);
                materialInstance.name = "OWSM_" + materialName + "_Material";
                materialInstance.hideFlags = HideFlags.HideAndDontSave;
                // Every copy made here is tracked in _ownedMaterialInstances, which is the list
                // this method removes from before it destroys one.
                _ownedMaterialInstances.Add(materialInstance);
            }

            destination.material = materialInstance;
            destination.color = tint;
        }
        else
        {
            // Without a source material, the destination keeps its current material and only the
            // colour changes.
            destination.color = tint;
        }
    }

    /// <summary>
    /// Mirrors source's anchors, pivot, rotation and scale, and enlarges the rect by the bleed
    /// values. With bleeds of 12 and 8, the position moves by (-12, +8) and the size grows by (24,
    /// 16).
    /// </summary>
    private static void CopyRectTransformLayout(
        RectTransform source,
        RectTransform destination,
        float horizontalBleed,
        float verticalBleed)
    {
        if (source == null || destination == null)
            return;

        destination.anchorMin = source.anchorMin;
        destination.anchorMax = source.anchorMax;
        destination.pivot = source.pivot;
        destination.anchoredPosition =
            source.anchoredPosition + new Vector2(-horizontalBleed, verticalBleed);
        destination.sizeDelta = source.sizeDelta + new Vector2(
            horizontalBleed * 2f,
            verticalBleed * 2f);
        destination.localRotation = source.localRotation;
        destination.localScale = source.localScale;
    }

    /// <summary>
    /// Works out where source sits inside sourceRoot as a fraction of its rect and stretches
    /// destination over that same fraction of its own parent, using zero offsets.
    /// </summary>
    private static void CopyRectTransformRelativeToRoot(
        RectTransform source,
        RectTransform sourceRoot,
        RectTransform destination)
    {
        if (source == null || sourceRoot == null || destination == null)
            return;

        var rootRect = sourceRoot.rect;
        // Avoids dividing by a near-zero root size. In that case the raw anchors, pivot, position
        // and size are copied over unchanged instead.
        if (rootRect.width <= 0.001f || rootRect.height <= 0.001f)
        {
            destination.anchorMin = source.anchorMin;
            destination.anchorMax = source.anchorMax;
            destination.pivot = source.pivot;
            destination.anchoredPosition = source.anchoredPosition;
            destination.sizeDelta = source.sizeDelta;
            return;
        }

        var corners = new Vector3[4];
        // World corners take rotation and scale into account. Mapping them back into the root's
        // local space and keeping the min and max gives the axis-aligned box the source covers.
        source.GetWorldCorners(corners);
        var minX = float.PositiveInfinity;
        var minY = float.PositiveInfinity;
        var maxX = float.NegativeInfinity;
        var maxY = float.NegativeInfinity;
        for (var i = 0; i < corners.Length; i++)
        {
            var local = sourceRoot.InverseTransformPoint(corners[i]);
            minX = Mathf.Min(minX, local.x);
            minY = Mathf.Min(minY, local.y);
            maxX = Mathf.Max(maxX, local.x);
            maxY = Mathf.Max(maxY, local.y);
        }

        // Example: a root with xMin -200 and width 400, and a source spanning x from -100 to 100,
        // gives anchors 0.25 to 0.75. Clamp01 cuts off any part that sticks out past the root.
        var anchorMinX = Mathf.Clamp01((minX - rootRect.xMin) / rootRect.width);
        var anchorMinY = Mathf.Clamp01((minY - rootRect.yMin) / rootRect.height);
        var anchorMaxX = Mathf.Clamp01((maxX - rootRect.xMin) / rootRect.width);
        var anchorMaxY = Mathf.Clamp01((maxY - rootRect.yMin) / rootRect.height);

        destination.anchorMin = new Vector2(anchorMinX, anchorMinY);
        destination.anchorMax = new Vector2(anchorMaxX, anchorMaxY);
        destination.pivot = source.pivot;
        destination.offsetMin = Vector2.zero;
        destination.offsetMax = Vector2.zero;
        destination.localRotation = Quaternion.identity;
        destination.localScale = Vector3.one;
    }

    /// <summary>
    /// Depth-first pre-order search that compares names exactly but ignores case. The root counts
    /// as a candidate itself, and the first match found is returned.
    /// </summary>
    private static Transform FindDescendant(Transform root, string name)
    {
        if (root == null)
            return null;
        if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase))
            return root;

        for (var i = 0; i < root.childCount; i++)
        {
            var found = FindDescendant(root.GetChild(i), name);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Chooses Sliced only when the sprite has a non-zero 9-slice border. The 0.01 threshold treats
    /// tiny float borders as none, while a border of 18 on all sides (sqrMagnitude 1296) gives
    /// Sliced.
    /// </summary>
    private static Image.Type GetImageType(Sprite sprite)
    {
        return sprite != null && sprite.border.sqrMagnitude > 0.01f
            ? Image.Type.Sliced
            : Image.Type.Simple;
    }

    /// <summary>
    /// Builds a 2x2 opaque white sprite to be tinted through Image.color. The texture is handed
    /// back through the out parameter because it is created with HideAndDontSave and has to be
    /// destroyed along with the sprite.
    /// </summary>
    private static Sprite CreateWhiteSprite(out Texture2D texture)
    {
        texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        texture.name = "OWSM_WhiteUI";
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.SetPixels(new[]
        {
            Color.white, Color.white,
            Color.white, Color.white
        });
        // Apply(false, false) uploads the pixels without mipmaps and leaves the texture readable.
        texture.Apply(false, false);
        return Sprite.Create(
            texture,
            new Rect(0f, 0f, 2f, 2f),
            new Vector2(0.5f, 0.5f),
            100f);
    }

    /// <summary>
    /// Draws a 64x64 white ring with rounded corners into the alpha channel. The outer edge has a
    /// corner radius of 16, and the inner edge is 3.2 px further in with radius 12.8.
    /// </summary>
    private static Sprite CreateRoundedOutlineSprite(out Texture2D texture)
    {
        const int size = 64;
        const float radius = 16f;
        const float border = 3.2f;
        texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.name = "OWSM_RoundedOutline";
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;

        var pixels = new Color[size * size];
        var center = size * 0.5f;
        var outerHalf = center;
        var innerHalf = outerHalf - border;
        // The inner radius is 0.8 of the outer one, with a minimum of 1.
        var innerRadius = Mathf.Max(1f, radius * 0.8f);

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var coverage = 0f;
                // A 4x4 grid of sub-samples per pixel, averaged by the division by 16 below,
                // smooths the curved edges.
                for (var sy = 0; sy < 4; sy++)
                {
                    for (var sx = 0; sx < 4; sx++)
                    {
                        var px = x + (sx + 0.5f) / 4f;
                        var py = y + (sy + 0.5f) / 4f;
                        var outerDist = RoundedRectDistance(px, py, center, outerHalf, radius);
                        var innerDist = RoundedRectDistance(px, py, center, innerHalf, innerRadius);
                        // Clamp01(0.5 - distance) is 1 at 0.5 px or more inside an edge and 0 at
                        // 0.5 px or more outside it, with a linear ramp in between. The ring's
                        // alpha is inside-outer times one minus inside-inner.
                        var inOuter = Mathf.Clamp01(0.5f - outerDist);
                        var outsideInner = Mathf.Clamp01(0.5f - innerDist);
                        coverage += inOuter * (1f - outsideInner);
                    }
                }
                coverage /= 16f;
                pixels[y * size + x] = new Color(1f, 1f, 1f, coverage);
            }
        }

        texture.SetPixels(pixels);
        texture.Apply(false, false);
        // The 18 px border on every side is larger than the 16 px corner radius, so in Sliced mode
        // the corners keep their shape and only the straight edges stretch.
        return Sprite.Create(
            texture,
            new Rect(0f, 0f, size, size),
            new Vector2(0.5f, 0.5f),
            100f,
            0,
            SpriteMeshType.FullRect,
            new Vector4(18f, 18f, 18f, 18f));
    }

    /// <summary>
    /// Signed distance from (px, py) to a square with rounded corners centred at (center, center):
    /// negative inside, positive outside. At the centre of a 64 px square with radius 16 it gives
    /// -32, and at (0.125, 0.125) it gives about 6.45, so that sample is fully transparent.
    /// </summary>
    private static float RoundedRectDistance(
        float px,
        float py,
        float center,
        float halfExtent,
        float radius)
    {
        var rectHalf = halfExtent - radius;
        var dx = Mathf.Abs(px - center) - rectHalf;
        var dy = Mathf.Abs(py - center) - rectHalf;
        var ax = Mathf.Max(dx, 0f);
        var ay = Mathf.Max(dy, 0f);
        return Mathf.Sqrt(ax * ax + ay * ay) + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
    }

    /// <summary>
    /// Builds a filled rounded square with radius 15 and an alpha mask antialiased in the same way
    /// as the outline sprite.
    /// </summary>
    private static Sprite CreateRoundedSprite(out Texture2D texture)
    {
        const int size = 64;
        texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.name = "OWSM_RoundedPanel";
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;

        var startColor = new Color(1f, 1f, 1f, 1f);
        var cornerColor = new Color32(236, 242, 230, 255);

        var pixels = new Color[size * size];
        var center = new Vector2(size * 0.5f, size * 0.5f);
        var halfSize = new Vector2(size * 0.5f, size * 0.5f);
        var radius = 15f;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var coverage = 0f;
                for (var sy = 0; sy < 4; sy++)
                {
                    for (var sx = 0; sx < 4; sx++)
                    {
                        // px is taken from y and py from x. Because the rounded square is
                        // symmetric, the alpha coverage comes out the same either way.
                        var px = y + (sy + 0.5f) / 4f;
                        var py = x + (sx + 0.5f) / 4f;
                        var halfExtent = new Vector2(halfSize.x - radius, halfSize.y - radius);
                        var dx = Mathf.Abs(px - center.x) - halfExtent.x;
                        var dy = Mathf.Abs(py - center.y) - halfExtent.y;
                        var ox = Mathf.Max(dx, 0f);
                        var oy = Mathf.Max(dy, 0f);
                        var dist = Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                        coverage += Mathf.Clamp01(0.5f - dist);
                    }
                }
                coverage /= 16f;
                // Writing pixels[x * size + y] makes x the row index, and SetPixels fills from the
                // bottom row upward. The gradient therefore runs vertically, from cornerColor on
                // the bottom row to white on the top row.
                var color = Color.Lerp(cornerColor, startColor, x / (float)(size - 1));
                color.a *= coverage;
                pixels[x * size + y] = color;
            }
        }

        texture.SetPixels(pixels);
        texture.Apply(false, false);
        return Sprite.Create(
            texture,
            new Rect(0f, 0f, size, size),
            new Vector2(0.5f, 0.5f),
            100f,
            0,
            SpriteMeshType.FullRect,
            new Vector4(18f, 18f, 18f, 18f));
    }

    /// <summary>
    /// Tab and any tone not listed get the plain button colour. Row uses the section border colour.
    /// </summary>
    private static Color GetToneColor(ButtonTone tone)
    {
        switch (tone)
        {
            case ButtonTone.Accent: return ColorAccent;
            case ButtonTone.Selected: return ColorTabSelected;
            case ButtonTone.Danger: return ColorDanger;
            case ButtonTone.Warning: return ColorWarning;
            case ButtonTone.Tab: return ColorButton;
            case ButtonTone.Row: return ColorSectionBorders;
            default: return ColorButton;
        }
    }

    /// <summary>
    /// Selected, Danger and Warning become 10% lighter on hover. Every other tone, including Accent
    /// and Row, shares the single ColorButtonHover.
    /// </summary>
    private static Color GetToneHoverColor(ButtonTone tone)
    {
        switch (tone)
        {
            case ButtonTone.Selected: return Color.Lerp(ColorTabSelected, Color.white, 0.10f);
            case ButtonTone.Danger: return Color.Lerp(ColorDanger, Color.white, 0.1f);
            case ButtonTone.Warning: return Color.Lerp(ColorWarning, Color.white, 0.1f);
            default: return ColorButtonHover;
        }
    }

    /// <summary>
    /// Pressed states lighten 18% for the three special tones. Every other tone gets the plain
    /// button colour lightened 13%, whatever its base colour.
    /// </summary>
    private static Color GetTonePressedColor(ButtonTone tone)
    {
        switch (tone)
        {
            case ButtonTone.Selected: return Color.Lerp(ColorTabSelected, Color.white, 0.18f);
            case ButtonTone.Danger: return Color.Lerp(ColorDanger, Color.white, 0.18f);
            case ButtonTone.Warning: return Color.Lerp(ColorWarning, Color.white, 0.18f);
            default: return Color.Lerp(ColorButton, Color.white, 0.13f);
        }
    }

    /// <summary>
    /// Does nothing if no click sound was found. Any exception from playback is logged at debug
    /// level and swallowed, so a failing sound never breaks the button's click handler.
    /// </summary>
    private void PlayClickSound()
    {
        if (_nativeClickSfx != null)
        {
            try { _nativeClickSfx.Play(); }
            catch (Exception ex)
            {
                if (_logger != null)
                    _logger.LogDebug("Click SFX failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Works like PlayClickSound, but for the hover sound taken from the boarding pass's
    /// "SFX_Hover" node.
    /// </summary>
    private void PlayHoverSound()
    {
        if (_nativeHoverSfx != null)
        {
            try { _nativeHoverSfx.Play(); }
            catch (Exception ex)
            {
                if (_logger != null)
                    _logger.LogDebug("Hover SFX failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Only "Luggage", ignoring case, maps to LootCategory.Luggage. Any other string, including
    /// null or an empty string, falls back to NaturalResource.
    /// </summary>
    private static LootCategory ToProfileCategory(string category)
    {
        return string.Equals(category, "Luggage", StringComparison.OrdinalIgnoreCase)
            ? LootCategory.Luggage
            : LootCategory.NaturalResource;
    }


    /// <summary>
    /// Matches source ids exactly and is case-sensitive. An id that is not listed is returned
    /// unchanged, so new sources still show a label.
    /// </summary>
    private static string GetSourceDisplayName(string sourceId)
    {
        switch (sourceId)
        {
            case "LuggageBeach": return "Пляжный багаж";
            case "LuggageJungle": return "Тропический багаж";
            case "LuggageRoots": return "Багаж корней";
            case "LuggageTundra": return "Багаж Альп";
            case "LuggageMesa": return "Багаж Месы";
            case "LuggageCaldera": return "Багаж кальдеры";
            case "LuggageGloom": return "Багаж мглы";
            case "LuggageCitadel": return "Багаж цитадели";
            case "LuggageClimber": return "Багаж путешественника";
            case "LuggageClown": return "Клоунский багаж";
            case "LuggageCursed": return "Древний багаж";
            case "LuggageAncient": return "Устаревший пул LuggageAncient";
            case "BerryBushBeach": return "Пляжные кусты";
            case "CoconutTree": return "Кокосовые пальмы";
            case "BerryBushJungle": return "Тропические кусты";
            case "JungleVine": return "Тропические лианы";
            case "SpikyVine": return "Колючие лианы";
            case "WillowTreeJungle": return "Тропические ивы";
            case "Redwood": return "Красные деревья";
            case "WinterberryTree": return "Деревья с зимними ягодами";
            case "MushroomCluster": return "Кластер грибов";
            case "Cactus": return "Кактусы";
            case "Nest": return "Гнёзда";
            case "Campfire": return "Костры";
            case "NestEgg": return "Яйца в гнёздах";
            case "RespawnCoffin": return "Древняя статуя";
            default: return sourceId;
        }
    }

    /// <summary>
    /// Returns localized help text for each known source id. Unknown ids get a generic prompt to
    /// set up the source's items and weights, not the id itself.
    /// </summary>
    private static string GetSourceDescription(string sourceId)
    {
        switch (sourceId)
        {
            case "LuggageBeach": return "Предметы, которые могут появиться в обычных багажах на Берегу.";
            case "LuggageJungle": return "Предметы, которые могут появиться в обычных багажах в Тропиках.";
            case "LuggageRoots": return "Предметы, которые могут появиться в обычных багажах в Корнях.";
            case "LuggageTundra": return "Предметы, которые могут появиться в обычных багажах в Высокогорье.";
            case "LuggageMesa": return "Предметы, которые могут появиться в обычных багажах на Столовой горе.";
            case "LuggageCaldera": return "Предметы, которые могут появиться в обычных багажах Кальдеры и Печи.";
            case "LuggageGloom": return "Предметы, которые могут появиться в обычных багажах Мглы.";
            case "LuggageCitadel": return "Предметы, которые могут появиться в обычных багажах Цитадели.";
            case "LuggageClimber": return "Предметы, которые могут появиться в багаже путешественника.";
            case "LuggageClown": return "Предметы, которые могут появиться в клоунском багаже.";
            case "LuggageCursed": return "Предметы, которые могут появиться в древнем багаже.";
            case "RespawnCoffin": return "Предметы, которые могут появиться в древней статуе.";
            case "LuggageAncient":
                return "Устаревшая таблица LootData. По имеющимся данным, её веса не управляют обычным спавном багажа.";
            case "BerryBushBeach": return "Предметы, которые можно найти на пляжных кустах Берега.";
            case "CoconutTree": return "Предметы, которые можно найти на кокосовых пальмах Берега.";
            case "BerryBushJungle": return "Предметы, которые можно найти в тропических кустах.";
            case "JungleVine": return "Предметы на лианах Тропиков и Корней. Настройки меняют реальный список SpawnList лиан, сохраняя штатное размещение на лианах.";
            case "SpikyVine": return "Предметы, которые могут появляться на колючих лианах Тропиков.";
            case "WillowTreeJungle": return "Предметы, которые могут появляться на тропических ивах.";
            case "Redwood": return "Предметы, которые могут появляться на красных деревьях в Корнях.";
            case "WinterberryTree": return "Предметы, которые могут появляться на деревьях с зимними ягодами в Высокогорье.";
            case "MushroomCluster": return "Предметы среди грибных скоплений. Настройки меняют реальный SpawnList, сохраняя штатные группы и точки размещения.";
            case "Cactus": return "Предметы, которые могут появляться на кактусах.";
            case "Nest": return "Предметы, которые можно найти в гнёздах.";
            case "Campfire": return "Маршмеллоу и сосиски, которые могут появляться возле костров. Вес меняется в настоящей таблице LootData.Campfire.";
            case "NestEgg": return "Предметы, связанные с появлением яиц в гнёздах, если такой отдельный пул присутствует в загруженных модах или версии игры.";
            default: return "Настройте состав предметов и их вес появления для этого источника.";
        }
    }

}
