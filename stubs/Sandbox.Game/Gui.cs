// Stands in for the game's GUI: screens with their controls, the screen manager, message boxes,
// the graphics options screen, the main menu and the game-play screen with its keys. The classes
// keep state only (positions, sizes, values, events); the game program shows them. Screen positions are in
// normalized screen units (0..1, centre 0.5); control positions are relative to the screen's
// centre, in the same units.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text;
using Sandbox;
using Sandbox.Engine.Utils;
using Sandbox.Game.World;
using Sandbox.Graphics.GUI;
using VRage.Game;
using VRage.Game.Utils;
using VRage.Input;
using VRage.Utils;
using VRageMath;

namespace Sandbox.Graphics.GUI
{
    /// <summary>
    /// Holds GUI state for a host program to show. Each screen fills its control list in
    /// RecreateControls, and the message box, graphics options and main menu constructors run it.
    /// The static screen manager keeps the open screens under a lock, logs each add and each actual
    /// removal, and raises events for the host. Buttons run their handlers through PressButton, and
    /// the game-play screen acts on keys when its HandleInput is called.
    /// </summary>
    public enum MyGuiDrawAlignEnum
    {
        HORISONTAL_LEFT_AND_VERTICAL_CENTER,
        HORISONTAL_CENTER_AND_VERTICAL_CENTER,
        HORISONTAL_RIGHT_AND_VERTICAL_TOP,
        HORISONTAL_RIGHT_AND_VERTICAL_CENTER,
    }

    public enum MyGuiControlButtonStyleEnum
    {
        Default,
    }

    public enum MyGuiControlHighlightType
    {
        WHEN_ACTIVE,
    }

    public enum MyGuiControlSliderStyleEnum
    {
        Default,
    }

    public enum MyMessageBoxStyleEnum
    {
        Error,
        Info,
    }

    public enum MyMessageBoxButtonsType
    {
        NONE,
        OK,
    }

    public static class MyGuiConstants
    {
        public static readonly Vector4 SCREEN_BACKGROUND_COLOR = new Vector4(0.12f, 0.16f, 0.2f, 0.95f);
    }

    /// <summary>A screen's controls; Changed is raised after each add, remove or clear.</summary>
    public class MyGuiControls : Collection<MyGuiControlBase>
    {
        public event Action Changed;

        protected override void InsertItem(int index, MyGuiControlBase item)
        {
            base.InsertItem(index, item);
            Changed?.Invoke();
        }

        protected override void SetItem(int index, MyGuiControlBase item)
        {
            base.SetItem(index, item);
            Changed?.Invoke();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            Changed?.Invoke();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            Changed?.Invoke();
        }
    }

    public abstract class MyGuiScreenBase
    {
        bool m_closed;

        /// <summary>
        /// isTopMostScreen, backgroundTexture and the two transition values are accepted but
        /// ignored in this stub, unlike the game's screen, which keeps them for how it draws and
        /// stacks the screen.
        /// </summary>
        protected MyGuiScreenBase(Vector2? position = null, Vector4? backgroundColor = null, Vector2? size = null,
            bool isTopMostScreen = false, string backgroundTexture = null, float backgroundTransition = 0f, float guiTransition = 0f)
        {
            Position = position ?? new Vector2(0.5f, 0.5f);
            BackgroundColor = backgroundColor;
            Size = size;
        }

        public MyGuiControls Controls { get; } = new MyGuiControls();

        /// <summary>The screen's centre in normalized screen units.</summary>
        public Vector2 Position { get; set; }

        /// <summary>The screen's size, or null for a screen without a frame of its own.</summary>
        public Vector2? Size { get; set; }

        public Vector4? BackgroundColor { get; set; }
        public bool EnabledBackgroundFade { get; set; }

        public abstract string GetFriendlyName();

        /// <summary>Builds the screen's controls; the base clears the old ones.</summary>
        public virtual void RecreateControls(bool constructor)
        {
            Controls.Clear();
        }

        /// <summary>Adds the caption label at the top of the screen.</summary>
        public MyGuiControlLabel AddCaption(string text, Vector4? captionTextColor = null, Vector2? captionOffset = null, float captionScale = 0.8f)
        {
            Vector2 size = Size ?? Vector2.One;
            MyGuiControlLabel caption = new MyGuiControlLabel(
                new Vector2(0f, -size.Y / 2f + 0.04f) + (captionOffset ?? Vector2.Zero), null, text, captionTextColor,
                captionScale, "White", MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_CENTER);
            caption.Name = "CaptionLabel";
            Controls.Add(caption);
            return caption;
        }

        /// <summary>Closes the screen: removes it from the screen manager. False if it was already closed.</summary>
        public virtual bool CloseScreen()
        {
            if (m_closed)
                return false;
            m_closed = true;
            MyScreenManager.RemoveScreen(this);
            return true;
        }
    }

    public class MyGuiControlBase
    {
        bool m_enabled = true;

        public MyGuiControlBase(Vector2? position = null, Vector2? size = null, Vector4? colorMask = null,
            string toolTip = null, MyGuiDrawAlignEnum originAlign = MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_CENTER)
        {
            Position = position ?? Vector2.Zero;
            Size = size ?? Vector2.Zero;
            ToolTip = toolTip;
            OriginAlign = originAlign;
        }

        public string Name { get; set; }

        /// <summary>The point of the control given by OriginAlign, relative to the screen's centre.</summary>
        public Vector2 Position { get; set; }

        public Vector2 Size { get; set; }
        public string ToolTip { get; set; }
        public MyGuiDrawAlignEnum OriginAlign { get; set; }
        /// <summary>
        /// Visible is fixed at true in this stub, unlike the game's control, where it can be set to
        /// hide the control.
        /// </summary>
        public bool Visible { get; } = true;

        public bool Enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                    return;
                m_enabled = value;
            }
        }
    }

    public class MyGuiControlButton : MyGuiControlBase
    {
        public MyGuiControlButton(Vector2? position = null,
            MyGuiControlButtonStyleEnum visualStyle = MyGuiControlButtonStyleEnum.Default,
            Vector2? size = null, Vector4? colorMask = null,
            MyGuiDrawAlignEnum originAlign = MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_CENTER,
            string toolTip = null, StringBuilder text = null, float textScale = 0.8f,
            MyGuiControlHighlightType highlightType = MyGuiControlHighlightType.WHEN_ACTIVE,
            Action<MyGuiControlButton> onButtonClick = null)
            : base(position, size ?? new Vector2(0.25f, 0.05f), colorMask, toolTip, originAlign)
        {
            Text = text?.ToString() ?? "";
            TextScale = textScale;
            if (onButtonClick != null)
                ButtonClicked += onButtonClick;
        }

        public string Text { get; set; }
        public float TextScale { get; set; }

        public event Action<MyGuiControlButton> ButtonClicked;

        /// <summary>Clicks the button: raises ButtonClicked if the button is enabled.</summary>
        public void PressButton()
        {
            if (Enabled)
                ButtonClicked?.Invoke(this);
        }
    }

    public class MyGuiControlLabel : MyGuiControlBase
    {
        public MyGuiControlLabel(Vector2? position = null, Vector2? size = null, string text = null, Vector4? colorMask = null,
            float textScale = 0.8f, string font = "Blue",
            MyGuiDrawAlignEnum originAlign = MyGuiDrawAlignEnum.HORISONTAL_LEFT_AND_VERTICAL_CENTER,
            bool isAutoEllipsisEnabled = false, float maxWidth = float.PositiveInfinity, bool isAutoScaleEnabled = false,
            float autoScaleMinimum = 0f)
            : base(position, size, colorMask, null, originAlign)
        {
            Text = text ?? "";
            TextScale = textScale;
            Font = font;
            MaxWidth = maxWidth;
        }

        public string Text { get; set; }
        public float TextScale { get; set; }
        public string Font { get; set; }
        public float MaxWidth { get; set; }
    }

    public class MyGuiControlCheckbox : MyGuiControlBase
    {
        bool m_isChecked;

        public MyGuiControlCheckbox(Vector2? position = null, Vector4? color = null, string toolTip = null, bool isChecked = false,
            MyGuiDrawAlignEnum originAlign = MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_CENTER)
            : base(position, new Vector2(0.03f, 0.04f), color, toolTip, originAlign)
        {
            m_isChecked = isChecked;
        }

        /// <summary>Setting a new value raises IsCheckedChanged.</summary>
        public bool IsChecked
        {
            get => m_isChecked;
            set
            {
                if (m_isChecked == value)
                    return;
                m_isChecked = value;
                IsCheckedChanged?.Invoke(this);
            }
        }

        public event Action<MyGuiControlCheckbox> IsCheckedChanged;
    }

    public class MyGuiControlCombobox : MyGuiControlBase
    {
        public sealed class Item
        {
            public long Key;
            public string Value;
        }

        readonly List<Item> m_items = new List<Item>();
        int m_selected = -1;

        public MyGuiControlCombobox(Vector2? position = null, Vector2? size = null, Vector4? backgroundColor = null,
            Vector2? textOffset = null, int openAreaItemsCount = 10, Vector2? iconSize = null, bool useScrollBarOffset = false,
            string toolTip = null, MyGuiDrawAlignEnum originAlign = MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_CENTER,
            Vector4? textColor = null, bool isAutoscaleEnabled = false, bool isAutoEllipsisEnabled = false, float textScale = 0.8f)
            : base(position, size ?? new Vector2(0.24f, 0.04f), backgroundColor, toolTip, originAlign)
        {
            OpenAreaItemsCount = openAreaItemsCount;
            TextScale = textScale;
        }

        public int OpenAreaItemsCount { get; set; }
        public float TextScale { get; set; }

        /// <summary>Raised when an item is selected (not by SelectItemByKey with sendEvent false).</summary>
        public event Action ItemSelected;

        public IReadOnlyList<Item> Items => m_items;

        public void AddItem(long key, string value, int? sortOrder = null)
        {
            Item item = new Item { Key = key, Value = value };
            if (sortOrder.HasValue && sortOrder.Value >= 0 && sortOrder.Value < m_items.Count)
            {
                m_items.Insert(sortOrder.Value, item);
                if (m_selected >= sortOrder.Value)
                    m_selected++;
            }
            else
                m_items.Add(item);
        }

        public int GetItemsCount() => m_items.Count;

        public Item GetItemByIndex(int index) => index >= 0 && index < m_items.Count ? m_items[index] : null;

        /// <summary>Selects the item with the key; a key not in the list changes nothing.</summary>
        public void SelectItemByKey(long key, bool sendEvent = true)
        {
            int index = m_items.FindIndex(i => i.Key == key);
            if (index >= 0)
                SelectItemByIndex(index, sendEvent);
        }

        public void SelectItemByIndex(int index, bool sendEvent = true)
        {
            if (index < 0 || index >= m_items.Count)
                return;
            m_selected = index;
            if (sendEvent)
                ItemSelected?.Invoke();
        }

        /// <summary>The selected item's key, or -1 with nothing selected.</summary>
        public long GetSelectedKey() => m_selected >= 0 ? m_items[m_selected].Key : -1;

        public int GetSelectedIndex() => m_selected;
    }

    public class MyGuiControlSlider : MyGuiControlBase
    {
        float m_value;

        public MyGuiControlSlider(Vector2? position = null, float minValue = 0f, float maxValue = 1f, float width = 0.29f,
            float? defaultValue = null, Vector4? color = null, string labelText = null, int labelDecimalPlaces = 1,
            float labelScale = 0.8f, float labelSpaceWidth = 0f, string labelFont = "White", string toolTip = null,
            MyGuiControlSliderStyleEnum visualStyle = MyGuiControlSliderStyleEnum.Default,
            MyGuiDrawAlignEnum originAlign = MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_CENTER,
            bool intValue = false, bool showLabel = false)
            : base(position, new Vector2(width, 0.04f), color, toolTip, originAlign)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            IntValue = intValue;
            m_value = Snap(defaultValue ?? minValue);
        }

        public float MinValue { get; }
        public float MaxValue { get; }
        public bool IntValue { get; }

        /// <summary>Clamped to [MinValue, MaxValue] (rounded for an int slider); a change raises ValueChanged.</summary>
        public float Value
        {
            get => m_value;
            set
            {
                float snapped = Snap(value);
                if (snapped == m_value)
                    return;
                m_value = snapped;
                ValueChanged?.Invoke(this);
            }
        }

        public event Action<MyGuiControlSlider> ValueChanged;

        float Snap(float value)
        {
            value = MathHelper.Clamp(value, MinValue, MaxValue);
            return IntValue ? (float)Math.Round(value) : value;
        }
    }

    public class MyGuiControlSeparatorList : MyGuiControlBase
    {
        public struct Separator
        {
            public Vector2 Start;
            public Vector2 Size;
            public Vector4 Color;
        }

        public MyGuiControlSeparatorList() : base()
        {
        }

        public List<Separator> Separators { get; } = new List<Separator>();

        public void AddHorizontal(Vector2 start, float length, float width = 0f, Vector4? color = null)
        {
            Separators.Add(new Separator { Start = start, Size = new Vector2(length, width), Color = color ?? Vector4.One });
        }
    }

    /// <summary>The open screens, bottom first; the last one has the focus.</summary>
    public static class MyScreenManager
    {
        static readonly object s_lock = new object();
        static readonly List<MyGuiScreenBase> s_screens = new List<MyGuiScreenBase>();

        public static event Action<MyGuiScreenBase> ScreenAdded;
        public static event Action<MyGuiScreenBase> ScreenRemoved;

        public static MyGuiScreenBase[] Screens
        {
            get
            {
                lock (s_lock)
                    return s_screens.ToArray();
            }
        }

        public static void AddScreen(MyGuiScreenBase screen)
        {
            lock (s_lock)
                s_screens.Add(screen);
            // A message box is logged with its style and text, as it shows them.
            MyLog.Default.WriteLine("Screen added: " + screen.GetFriendlyName()
                + (screen is MyGuiScreenMessageBox box ? " (" + box.Style + ": " + box.MessageText + ")" : ""));
            ScreenAdded?.Invoke(screen);
        }

        public static void RemoveScreen(MyGuiScreenBase screen)
        {
            bool removed;
            lock (s_lock)
                removed = s_screens.Remove(screen);
            if (!removed)
                return;
            MyLog.Default.WriteLine("Screen removed: " + screen.GetFriendlyName());
            ScreenRemoved?.Invoke(screen);
        }

        public static MyGuiScreenBase GetScreenWithFocus()
        {
            lock (s_lock)
                return s_screens.Count > 0 ? s_screens[s_screens.Count - 1] : null;
        }
    }

    public static class MyGuiSandbox
    {
        public static void AddScreen(MyGuiScreenBase screen)
        {
            MyScreenManager.AddScreen(screen ?? throw new ArgumentNullException(nameof(screen)));
        }

        public static MyGuiScreenMessageBox CreateMessageBox(
            MyMessageBoxStyleEnum styleEnum = MyMessageBoxStyleEnum.Error,
            MyMessageBoxButtonsType buttonType = MyMessageBoxButtonsType.OK,
            StringBuilder messageText = null, StringBuilder messageCaption = null,
            Action<MyGuiScreenMessageBox> callback = null)
        {
            return new MyGuiScreenMessageBox(styleEnum, buttonType, messageText?.ToString() ?? "",
                messageCaption?.ToString() ?? "", callback);
        }
    }

    public class MyGuiScreenMessageBox : MyGuiScreenBase
    {
        readonly Action<MyGuiScreenMessageBox> m_callback;

        public MyGuiScreenMessageBox(MyMessageBoxStyleEnum style, MyMessageBoxButtonsType buttons, string messageText,
            string messageCaption, Action<MyGuiScreenMessageBox> callback)
            : base(new Vector2(0.5f, 0.5f), MyGuiConstants.SCREEN_BACKGROUND_COLOR, new Vector2(0.5f, 0.3f), isTopMostScreen: true)
        {
            Style = style;
            Buttons = buttons;
            MessageText = messageText;
            MessageCaption = messageCaption;
            m_callback = callback;
            RecreateControls(true);
        }

        public MyMessageBoxStyleEnum Style { get; }
        public MyMessageBoxButtonsType Buttons { get; }
        public string MessageText { get; }
        public string MessageCaption { get; }

        public override string GetFriendlyName() => "MyGuiScreenMessageBox";

        public override void RecreateControls(bool constructor)
        {
            base.RecreateControls(constructor);
            AddCaption(MessageCaption);
            Controls.Add(new MyGuiControlLabel(new Vector2(0f, -0.02f), null, MessageText, null, 0.8f, "White",
                MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_CENTER) { Name = "MessageText" });
            if (Buttons != MyMessageBoxButtonsType.NONE)
                Controls.Add(new MyGuiControlButton(new Vector2(0f, 0.1f), text: new StringBuilder("OK"),
                    onButtonClick: _ => { CloseScreen(); m_callback?.Invoke(this); }) { Name = "OkButton" });
        }
    }
}

namespace SpaceEngineers.Game.GUI
{
    /// <summary>The graphics options page; its controls are named so that other code can find them.</summary>
    public class MyGuiScreenOptionsGraphics : MyGuiScreenBase
    {
        public MyGuiScreenOptionsGraphics()
            : base(new Vector2(0.5f, 0.5f), MyGuiConstants.SCREEN_BACKGROUND_COLOR, new Vector2(0.68f, 0.72f),
                backgroundTransition: MySandboxGame.Config.UIBkOpacity, guiTransition: MySandboxGame.Config.UIOpacity)
        {
            EnabledBackgroundFade = true;
            RecreateControls(true);
        }

        public override string GetFriendlyName() => "MyGuiScreenOptionsGraphics";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void RecreateControls(bool constructor)
        {
            base.RecreateControls(constructor);
            Vector2 size = Size ?? Vector2.One;
            AddCaption("Graphics", captionOffset: new Vector2(0f, 0.003f));
            float left = -size.X / 2f + 0.05f;
            float right = size.X / 2f - 0.05f;
            float y = -size.Y / 2f + 0.13f;

            Controls.Add(new MyGuiControlLabel(new Vector2(left, y), text: "Anisotropic filtering"));
            MyGuiControlCombobox anisotropic = new MyGuiControlCombobox(new Vector2(right, y),
                originAlign: MyGuiDrawAlignEnum.HORISONTAL_RIGHT_AND_VERTICAL_CENTER) { Name = "AnisotropicFiltering" };
            anisotropic.AddItem(0, "Off");
            anisotropic.AddItem(1, "1x");
            anisotropic.AddItem(4, "4x");
            anisotropic.AddItem(8, "8x");
            anisotropic.AddItem(16, "16x");
            anisotropic.SelectItemByKey(4, false);
            Controls.Add(anisotropic);
            y += 0.05f;

            // The checkbox sits in the middle column; the right one of this row is free.
            Controls.Add(new MyGuiControlLabel(new Vector2(left, y), text: "Post-processing"));
            Controls.Add(new MyGuiControlCheckbox(new Vector2(left + 0.22f, y), isChecked: true,
                originAlign: MyGuiDrawAlignEnum.HORISONTAL_LEFT_AND_VERTICAL_CENTER) { Name = "PostProcessing" });
            y += 0.1f;

            Controls.Add(new MyGuiControlButton(new Vector2(0f, size.Y / 2f - 0.07f), text: new StringBuilder("Done"),
                onButtonClick: _ => CloseScreen()) { Name = "Done" });
        }
    }

    /// <summary>The main menu: load the world, the graphics options, exit.</summary>
    public class MyGuiScreenMainMenu : Sandbox.Game.Screens.MyGuiScreenMainMenuBase
    {
        public MyGuiScreenMainMenu()
        {
            RecreateControls(true);
        }

        public override void RecreateControls(bool constructor)
        {
            base.RecreateControls(constructor);
            Controls.Add(new MyGuiControlLabel(new Vector2(0f, -0.2f), text: "SPACE ENGINEERS", textScale: 1.6f, font: "White",
                originAlign: MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_CENTER) { Name = "Title" });
            Controls.Add(new MyGuiControlButton(new Vector2(0f, -0.06f), text: new StringBuilder("Load world"),
                onButtonClick: _ => MySessionLoader.LoadSingleplayerSession(MySessionLoader.Worlds[0])) { Name = "LoadWorld" });
            Controls.Add(new MyGuiControlButton(new Vector2(0f, 0f), text: new StringBuilder("Graphics options"),
                onButtonClick: _ => MyGuiSandbox.AddScreen(new MyGuiScreenOptionsGraphics())) { Name = "GraphicsOptions" });
            Controls.Add(new MyGuiControlButton(new Vector2(0f, 0.06f), text: new StringBuilder("Exit"),
                onButtonClick: _ => MySandboxGame.ExitThreadSafe()) { Name = "Exit" });
        }
    }
}

namespace Sandbox.Game.Screens
{
    /// <summary>The main menu; the game program fills in its buttons.</summary>
    public class MyGuiScreenMainMenuBase : MyGuiScreenBase
    {
        public MyGuiScreenMainMenuBase() : base(new Vector2(0.5f, 0.5f), null, null)
        {
        }

        public override string GetFriendlyName() => "MyGuiScreenMainMenu";
    }
}

namespace Sandbox.Game.Gui
{
    /// <summary>The screen shown while a world is played.</summary>
    public class MyGuiScreenGamePlay : MyGuiScreenBase
    {
        public MyGuiScreenGamePlay() : base(new Vector2(0.5f, 0.5f), null, null)
        {
        }

        /// <summary>Whether the spectator camera may be used: in a loaded creative world.</summary>
        public static bool SpectatorEnabled
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                MySession session = MySession.Static;
                return session != null && session.CreativeMode;
            }
        }

        public override string GetFriendlyName() => "MyGuiScreenGamePlay";

        /// <summary>
        /// The game's keys while this screen has the focus: Escape back to the main menu, F8 the spectator
        /// camera (where allowed), F6 back to the character; while spectating, WASD, Space and C move it and
        /// the mouse turns it.
        /// </summary>
        public void HandleInput()
        {
            MySession session = MySession.Static;
            if (session == null)
                return;
            MyInput input = MyInput.Static;
            if (input.IsNewKeyPressed(MyKeys.Escape))
            {
                MySessionLoader.UnloadSession();
                return;
            }
            MySpectatorCameraController spectator = MySpectatorCameraController.Static;
            if (input.IsNewKeyPressed(MyKeys.F8) && session.CameraController != MyCameraControllerEnum.Spectator)
            {
                if (SpectatorEnabled)
                {
                    // The spectator starts where the camera is, looking the same way.
                    MyCamera camera = MySector.MainCamera;
                    MatrixD orientation = camera.WorldMatrix;
                    orientation.Translation = Vector3D.Zero;
                    spectator.Orientation = orientation;
                    session.SetCameraController(MyCameraControllerEnum.Spectator, null, camera.Position);
                }
                else
                    MyLog.Default.WriteLine("The spectator camera is not allowed in this world.");
            }
            if (input.IsNewKeyPressed(MyKeys.F6) && session.CameraController != MyCameraControllerEnum.Entity)
                session.SetCameraController(MyCameraControllerEnum.Entity, session.LocalCharacter, null);
            if (session.CameraController == MyCameraControllerEnum.Spectator)
            {
                Vector3 move = new Vector3(Axis(input, MyKeys.D, MyKeys.A), Axis(input, MyKeys.Space, MyKeys.C), Axis(input, MyKeys.S, MyKeys.W));
                spectator.MoveAndRotate(move, new Vector2(input.GetMouseYDelta(), input.GetMouseXDelta()), 0f);
            }
        }

        static float Axis(MyInput input, MyKeys positive, MyKeys negative) =>
            (input.IsKeyPress(positive) ? 1f : 0f) - (input.IsKeyPress(negative) ? 1f : 0f);
    }
}
