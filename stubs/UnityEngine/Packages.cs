// Stand-in for the Unity packages the plugin uses: UnityEvent, the Input System's keyboard and
// mouse (set by the host), UI Image, TextMeshPro text and Collections' Allocator. It is not Unity:
// only the members that the plugin, the example and the tests call.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// A list of listeners called in order.
    /// </summary>
    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in _listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// A key or button whose state the host sets; it was pressed this frame when it is down now
    /// and was not in the frame before.
    /// </summary>
    public class ButtonControl
    {
        private bool _pressedLastFrame;

        public bool isPressed { get; set; }
        public bool wasPressedThisFrame => isPressed && !_pressedLastFrame;

        internal void EndFrame() => _pressedLastFrame = isPressed;
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The keyboard's keys.
    /// </summary>
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public ButtonControl aKey { get; } = new ButtonControl();
        public ButtonControl dKey { get; } = new ButtonControl();
        public ButtonControl wKey { get; } = new ButtonControl();
        public ButtonControl sKey { get; } = new ButtonControl();
        public ButtonControl upArrowKey { get; } = new ButtonControl();
        public ButtonControl downArrowKey { get; } = new ButtonControl();
        public ButtonControl leftArrowKey { get; } = new ButtonControl();
        public ButtonControl rightArrowKey { get; } = new ButtonControl();
        public ButtonControl spaceKey { get; } = new ButtonControl();
        public ButtonControl enterKey { get; } = new ButtonControl();
        public ButtonControl escapeKey { get; } = new ButtonControl();

        internal void EndFrame()
        {
            foreach (ButtonControl key in new[] { aKey, dKey, wKey, sKey, upArrowKey, downArrowKey, leftArrowKey, rightArrowKey, spaceKey, enterKey, escapeKey })
            {
                key.EndFrame();
            }
        }
    }

    /// <summary>
    /// The mouse's left button.
    /// </summary>
    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();

        internal void EndFrame() => leftButton.EndFrame();
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// A HUD image that can be hidden.
    /// </summary>
    public class Image : Behaviour
    {
    }
}

namespace TMPro
{
    /// <summary>
    /// A HUD text.
    /// </summary>
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2
    }
}
