// Stand-in for the engine's Input System keyboard. The host presses keys for one frame and releases them after.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }

        public KeyControl f8Key { get; } = new();
        public KeyControl ctrlKey { get; } = new();
        public KeyControl shiftKey { get; } = new();
        public KeyControl dKey { get; } = new();
        public KeyControl vKey { get; } = new();

        private IEnumerable<(string nome, KeyControl tecla)> Teclas()
            => new[] { ("f8", f8Key), ("ctrl", ctrlKey), ("shift", shiftKey), ("d", dKey), ("v", vKey) };

        /// <summary>Host side: presses the named keys ("f8", "ctrl", "shift", "d", "v") for the coming frame.</summary>
        public void Press(IEnumerable<string> names)
        {
            foreach (var n in names)
            {
                var k = Teclas().FirstOrDefault(t => t.nome == n).tecla ?? throw new ArgumentException("unknown key: " + n);
                k.isPressed = k.wasPressedThisFrame = true;
            }
        }

        /// <summary>Host side: releases every key at the end of the frame.</summary>
        public void EndFrame()
        {
            foreach (var (_, k) in Teclas()) k.isPressed = k.wasPressedThisFrame = false;
        }
    }
}
