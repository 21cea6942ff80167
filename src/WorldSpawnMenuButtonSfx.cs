/*
 * Gives a UI button hover and press feedback by scaling its transform and calling an optional
 * hover callback. Pointer enter scales the object to 1.025 times its base scale, pointer down to
 * 0.985 times, pointer up back to the hover or base size, and pointer exit back to base. The base
 * scale is captured in `Initialize`, or on the first qualifying pointer enter if `Initialize` was
 * never called.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MivaRo.WorldSpawnManager
{
    internal sealed class WorldSpawnMenuButtonSfx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        private Action? _hoverAction;
        private Vector3 _baseScale;
        private bool _initialized;
        private bool _isHovered;

        /// <summary>
        /// The current scale becomes the base, so this should be called while the object is at its
        /// resting size.
        /// </summary>
        public void Initialize(Action? hoverAction)
        {
            _hoverAction = hoverAction;
            _baseScale = transform.localScale;
            _initialized = true;
        }

        public void OnPointerEnter(PointerEventData? eventData)
        {
            var button = GetComponent<Button>();
            // Without an interactable `Button` on the same GameObject, hovering neither scales the
            // object nor plays the hover action.
            if (button == null || !button.interactable)
                return;

            if (!_initialized)
            {
                _baseScale = transform.localScale;
                _initialized = true;
            }

            _isHovered = true;
            transform.localScale = _baseScale * 1.025f;
            _hoverAction?.Invoke();
        }

        public void OnPointerExit(PointerEventData? eventData)
        {
            // Clearing the hover flag unconditionally lets a later pointer up return the object to
            // its base scale.
            _isHovered = false;
            if (_initialized)
                transform.localScale = _baseScale;
        }

        public void OnPointerDown(PointerEventData? eventData)
        {
            var button = GetComponent<Button>();
            // With a base scale of 1, pressing shrinks the object to 0.985.
            if (button != null && button.interactable && _initialized)
                transform.localScale = _baseScale * 0.985f;
        }

        public void OnPointerUp(PointerEventData? eventData)
        {
            if (_initialized)
                transform.localScale = _baseScale * (_isHovered ? 1.025f : 1f);
        }
    }
}
