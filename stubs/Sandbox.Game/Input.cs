// Stands in for the game's input (VRage.Input): key codes as Windows virtual-key values (None = 0)
// and the input state, which the game program fills from its window.
using System;

namespace VRage.Input
{
    public class MyInput
    {
        readonly bool[] m_keys = new bool[256];
        readonly bool[] m_pressedThisUpdate = new bool[256];
        int m_wheelDelta;
        int m_mouseXDelta;
        int m_mouseYDelta;

        public static MyInput Static { get; } = new MyInput();

        /// <summary>Records a key going down or up (the game program calls it for each key event of its window).</summary>
        public void SetKey(MyKeys key, bool pressed)
        {
            // A key that goes down and up again between two updates still counts as newly pressed.
            if (pressed && !m_keys[(int)key])
                m_pressedThisUpdate[(int)key] = true;
            m_keys[(int)key] = pressed;
        }

        /// <summary>Sets the mouse wheel movement since the previous update, in units of 120 per notch (the game program calls it).</summary>
        public void SetMouseScrollWheelDelta(int delta)
        {
            m_wheelDelta = delta;
        }

        /// <summary>Sets the mouse movement since the previous update, in pixels (the game program calls it).</summary>
        public void SetMouseDelta(int x, int y)
        {
            m_mouseXDelta = x;
            m_mouseYDelta = y;
        }

        /// <summary>Ends an update: keys pressed during it are no longer new (the game program calls it).</summary>
        public void EndUpdate()
        {
            Array.Clear(m_pressedThisUpdate, 0, m_pressedThisUpdate.Length);
        }

        /// <summary>True while the key is held down.</summary>
        public bool IsKeyPress(MyKeys key) => m_keys[(int)key];

        /// <summary>True if the key went down since the previous update.</summary>
        public bool IsNewKeyPressed(MyKeys key) => m_pressedThisUpdate[(int)key];

        public bool IsAnyShiftKeyPressed() => IsKeyPress(MyKeys.Shift) || IsKeyPress(MyKeys.LeftShift) || IsKeyPress(MyKeys.RightShift);
        public bool IsAnyCtrlKeyPressed() => IsKeyPress(MyKeys.Control) || IsKeyPress(MyKeys.LeftControl) || IsKeyPress(MyKeys.RightControl);
        public bool IsAnyAltKeyPressed() => IsKeyPress(MyKeys.Alt) || IsKeyPress(MyKeys.LeftAlt) || IsKeyPress(MyKeys.RightAlt);

        public int DeltaMouseScrollWheelValue() => m_wheelDelta;

        public int GetMouseXDelta() => m_mouseXDelta;
        public int GetMouseYDelta() => m_mouseYDelta;
    }

    public enum MyKeys : byte
    {
        None = 0,
        Shift = 16,
        Control = 17,
        Alt = 18,
        Escape = 27,
        Space = 32,
        A = 65,
        C = 67,
        D = 68,
        E = 69,
        Q = 81,
        S = 83,
        W = 87,
        F6 = 117,
        F8 = 119,
        LeftShift = 160,
        RightShift = 161,
        LeftControl = 162,
        RightControl = 163,
        LeftAlt = 164,
        RightAlt = 165,
    }
}
