/*
 * Registers system-wide hot keys through user32 and raises KeyPressed when any of them is pressed.
 * A hidden NativeWindow, Receiver, owns the handle the keys are registered against. Its WndProc
 * turns WM_HOTKEY messages into its own event, which the hook re-raises with itself as sender.
 * Registrations get ids 1, 2, 3 in order, and Dispose unregisters every id up to the last one
 * before destroying the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Galsanor.WinUtils
{
    /// <summary>
    /// Values combine as bits; Control | Shift is 6 and is passed unchanged as fsModifiers.
    /// </summary>
    [Flags]
    public enum ModifierKeys : uint
    {
        Alt = 1,
        Control = 2,
        Shift = 4,
        Win = 8
    }

    public class KeyPressedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Глобальная «горячая» клавиша Windows (user32 RegisterHotKey); нажатие приходит в окно-приёмник
    /// сообщением WM_HOTKEY.
    /// </summary>
    public sealed class KeyboardHook : IDisposable
    {
        [DllImport("user32.dll")]
        static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        class Receiver : NativeWindow
        {
            const int WM_HOTKEY = 0x0312;
            public event EventHandler<KeyPressedEventArgs> KeyPressed;

            public Receiver()
            {
                // Default CreateParams has no visible style, so this window is never shown; it
                // exists only so Handle is valid from construction.
                CreateHandle(new CreateParams());
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                // The event carries no key or id, so with several hot keys a handler cannot tell
                // which one was pressed.
                if (m.Msg == WM_HOTKEY)
                    KeyPressed?.Invoke(this, new KeyPressedEventArgs());
            }
        }

        readonly Receiver receiver = new Receiver();
        int lastId;

        public event EventHandler<KeyPressedEventArgs> KeyPressed;

        public KeyboardHook()
        {
            receiver.KeyPressed += (s, e) => KeyPressed?.Invoke(this, e);
        }

        public void RegisterHotKey(ModifierKeys modifier, Keys key)
        {
            // The id is incremented before the call, so a failed registration still uses up an id;
            // Dispose walks that id too.
            if (!RegisterHotKey(receiver.Handle, ++lastId, (uint)modifier, (uint)key))
                throw new InvalidOperationException("не удалось зарегистрировать горячую клавишу");
        }

        public void Dispose()
        {
            for (int id = 1; id <= lastId; id++)
                UnregisterHotKey(receiver.Handle, id);
            receiver.DestroyHandle();
        }
    }
}
