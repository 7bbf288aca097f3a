// Stands in for the game's GUI drawing: each open screen of MyScreenManager is shown on the window with
// WinForms controls in the screen's normalized layout, kept in step with the screen's controls each update;
// a person's clicks reach the controls' events. Only the top screen takes input.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Sandbox;
using Sandbox.Graphics.GUI;
using VRageMath;

namespace SpaceEngineers.Program
{
    sealed class GuiView
    {
        /// <summary>Font height in pixels at text scale 1, as a fraction of the GUI area's height.</summary>
        const float FontHeight = 0.025f;

        /// <summary>The slider's steps from its minimum to its maximum.</summary>
        internal const int SliderSteps = 1000;

        readonly Form m_form;
        readonly ToolTip m_toolTip = new ToolTip { ShowAlways = true };
        readonly Panel m_fade;
        readonly Dictionary<MyGuiScreenBase, ScreenView> m_views = new Dictionary<MyGuiScreenBase, ScreenView>();
        volatile bool m_stackChanged = true;
        MyGuiScreenBase m_top;

        public GuiView(Form form)
        {
            m_form = form;
            // The background fade: behind a fading screen everything is darkened.
            Color back = form.BackColor;
            float keep = 1f - 0.7f * MySandboxGame.Config.UIBkOpacity;
            // The fade is an opaque panel in the window's back colour scaled by keep (with
            // UIBkOpacity at 1, keep is 0.3, so each channel falls to 30%). Screens and controls
            // below the top screen are hidden behind it rather than seen darkened through it as in
            // the game.
            m_fade = new Panel
            {
                Visible = false,
                BackColor = Color.FromArgb((int)(back.R * keep), (int)(back.G * keep), (int)(back.B * keep)),
            };
            form.Controls.Add(m_fade);
            // The screen stack may change on any thread; the window's next update lays the screens out again.
            MyScreenManager.ScreenAdded += _ => m_stackChanged = true;
            MyScreenManager.ScreenRemoved += _ => m_stackChanged = true;
            form.Resize += (sender, e) => m_stackChanged = true;
        }

        /// <summary>The GUI area in window pixels: 4:3 at the window's height, centred.</summary>
        internal RectangleF Area
        {
            get
            {
                Size client = m_form.ClientSize;
                float width = Math.Min(client.Width, client.Height * 4f / 3f);
                return new RectangleF((client.Width - width) / 2f, 0f, width, client.Height);
            }
        }

        internal ToolTip ToolTip => m_toolTip;

        internal Form Form => m_form;

        internal Font Font(float textScale) => new Font(FontFamily.GenericSansSerif, Math.Max(6f, textScale * FontHeight * Area.Height), GraphicsUnit.Pixel);

        /// <summary>Lays the screens out if the stack or a screen's controls changed, then brings every control in step. True if laid out.</summary>
        public bool Update()
        {
            MyGuiScreenBase[] screens = MyScreenManager.Screens;
            bool layout = m_stackChanged || m_views.Values.Any(v => v.Dirty);
            if (layout)
            {
                m_stackChanged = false;
                foreach (MyGuiScreenBase gone in m_views.Keys.Where(s => !screens.Contains(s)).ToList())
                {
                    m_views[gone].Dispose();
                    m_views.Remove(gone);
                }
                m_top = screens.LastOrDefault();
                m_fade.Visible = false;
                foreach (MyGuiScreenBase screen in screens)
                {
                    if (!m_views.TryGetValue(screen, out ScreenView view))
                        m_views.Add(screen, view = new ScreenView(this, screen));
                    if (view.Dirty)
                        view.Build();
                    if (screen == m_top && screen.EnabledBackgroundFade && screen.Size.HasValue)
                    {
                        m_fade.Bounds = new Rectangle(Point.Empty, m_form.ClientSize);
                        m_fade.Visible = true;
                        m_fade.BringToFront();
                    }
                    view.BringToFront();
                }
            }
            foreach (MyGuiScreenBase screen in screens)
            {
                if (m_views.TryGetValue(screen, out ScreenView view))
                    view.Sync(screen == m_top);
            }
            return layout;
        }

        internal static Color ToColor(Vector4 color) => Color.FromArgb(Byte(color.X), Byte(color.Y), Byte(color.Z));

        static int Byte(float value) => (int)Math.Round(MathHelper.Clamp(value, 0f, 1f) * 255f);
    }

    /// <summary>One screen on the window: a framed panel for a screen with a size, else its controls straight on the window.</summary>
    sealed class ScreenView : IDisposable
    {
        readonly GuiView m_gui;
        readonly MyGuiScreenBase m_screen;
        readonly Panel m_panel;
        readonly List<KeyValuePair<MyGuiControlBase, Control>> m_controls = new List<KeyValuePair<MyGuiControlBase, Control>>();
        readonly List<MyGuiControlSeparatorList> m_separators = new List<MyGuiControlSeparatorList>();
        volatile bool m_dirty = true;
        bool m_syncing;

        public ScreenView(GuiView gui, MyGuiScreenBase screen)
        {
            m_gui = gui;
            m_screen = screen;
            screen.Controls.Changed += () => m_dirty = true;
            if (screen.Size.HasValue)
            {
                Color back = GuiView.ToColor(screen.BackgroundColor ?? MyGuiConstants.SCREEN_BACKGROUND_COLOR);
                if (screen is MyGuiScreenMessageBox box && box.Style == MyMessageBoxStyleEnum.Error)
                    back = Color.FromArgb(72, 28, 28);
                m_panel = new Panel { BackColor = back, BorderStyle = BorderStyle.FixedSingle };
                m_panel.Paint += PaintSeparators;
                gui.Form.Controls.Add(m_panel);
            }
            else
                gui.Form.Paint += PaintSeparators;
        }

        public bool Dirty => m_dirty;

        Control Host => (Control)m_panel ?? m_gui.Form;

        /// <summary>The screen's size in pixels, or the whole GUI area for a screen without a size.</summary>
        SizeF PixelSize
        {
            get
            {
                RectangleF area = m_gui.Area;
                Vector2 size = m_screen.Size ?? Vector2.One;
                return new SizeF(size.X * area.Width, size.Y * area.Height);
            }
        }

        /// <summary>The screen's centre in the host's pixels.</summary>
        PointF Centre
        {
            get
            {
                if (m_panel != null)
                    return new PointF(m_panel.ClientSize.Width / 2f, m_panel.ClientSize.Height / 2f);
                RectangleF area = m_gui.Area;
                return new PointF(area.X + m_screen.Position.X * area.Width, area.Y + m_screen.Position.Y * area.Height);
            }
        }

        PointF ToPixel(Vector2 position)
        {
            RectangleF area = m_gui.Area;
            PointF centre = Centre;
            return new PointF(centre.X + position.X * area.Width, centre.Y + position.Y * area.Height);
        }

        /// <summary>Makes the WinForms controls anew from the screen's controls.</summary>
        public void Build()
        {
            m_dirty = false;
            DisposeControls();
            if (m_panel != null)
            {
                RectangleF area = m_gui.Area;
                SizeF size = PixelSize;
                m_panel.Bounds = Rectangle.Round(new RectangleF(area.X + m_screen.Position.X * area.Width - size.Width / 2f,
                    area.Y + m_screen.Position.Y * area.Height - size.Height / 2f, size.Width, size.Height));
            }
            m_separators.Clear();
            foreach (MyGuiControlBase control in m_screen.Controls.ToList())
            {
                if (control is MyGuiControlSeparatorList separators)
                {
                    m_separators.Add(separators);
                    continue;
                }
                Control view = Create(control);
                if (view == null)
                    continue;
                if (!string.IsNullOrEmpty(control.ToolTip))
                    m_gui.ToolTip.SetToolTip(view, Wrap(control.ToolTip));
                Host.Controls.Add(view);
                m_controls.Add(new KeyValuePair<MyGuiControlBase, Control>(control, view));
                if (control is MyGuiControlLabel label)
                    SetLabelText(label, view);
                else
                    Place(control, view);
            }
            Host.Invalidate();
        }

        Control Create(MyGuiControlBase control)
        {
            RectangleF area = m_gui.Area;
            Size size = Size.Round(new SizeF(control.Size.X * area.Width, control.Size.Y * area.Height));
            switch (control)
            {
                case MyGuiControlLabel label:
                    return new Label
                    {
                        AutoSize = false,
                        Font = m_gui.Font(label.TextScale),
                        ForeColor = label.Font == "Blue" ? Color.FromArgb(150, 195, 225) : Color.White,
                        BackColor = Host.BackColor,
                    };
                case MyGuiControlButton button:
                    Button buttonView = new Button
                    {
                        Size = size,
                        Font = m_gui.Font(button.TextScale),
                        FlatStyle = FlatStyle.Flat,
                        BackColor = Color.FromArgb(45, 70, 90),
                        ForeColor = Color.White,
                    };
                    buttonView.Click += (sender, e) => button.PressButton();
                    return buttonView;
                case MyGuiControlCheckbox checkbox:
                    CheckBox checkboxView = new CheckBox { Size = size, BackColor = Host.BackColor, CheckAlign = ContentAlignment.MiddleCenter };
                    checkboxView.CheckedChanged += (sender, e) =>
                    {
                        if (!m_syncing)
                            checkbox.IsChecked = checkboxView.Checked;
                    };
                    return checkboxView;
                case MyGuiControlCombobox combobox:
                    ComboBox comboboxView = new ComboBox
                    {
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        Width = size.Width,
                        Font = m_gui.Font(combobox.TextScale),
                        MaxDropDownItems = Math.Max(1, combobox.OpenAreaItemsCount),
                    };
                    comboboxView.SelectedIndexChanged += (sender, e) =>
                    {
                        if (!m_syncing)
                            combobox.SelectItemByIndex(comboboxView.SelectedIndex, true);
                    };
                    return comboboxView;
                case MyGuiControlSlider slider:
                    TrackBar sliderView = new TrackBar
                    {
                        AutoSize = false,
                        Size = size,
                        Minimum = 0,
                        Maximum = GuiView.SliderSteps,
                        TickStyle = TickStyle.None,
                        BackColor = Host.BackColor,
                    };
                    sliderView.ValueChanged += (sender, e) =>
                    {
                        if (!m_syncing)
                            slider.Value = slider.MinValue + sliderView.Value * (slider.MaxValue - slider.MinValue) / GuiView.SliderSteps;
                    };
                    return sliderView;
                default:
                    return null;
            }
        }

        /// <summary>Shows the label's text at the size it takes; text wider than the screen (or the label's MaxWidth) wraps.</summary>
        void SetLabelText(MyGuiControlLabel label, Control view)
        {
            view.Text = label.Text;
            int width = (int)Math.Min(PixelSize.Width - 16f, label.MaxWidth * m_gui.Area.Width);
            view.Size = TextRenderer.MeasureText(label.Text.Length == 0 ? " " : label.Text, view.Font,
                new Size(width, 0), TextFormatFlags.WordBreak) + new Size(4, 2);
            Place(label, view);
        }

        /// <summary>A tooltip as the game shows it: in lines of about 70 characters.</summary>
        static string Wrap(string text)
        {
            System.Text.StringBuilder wrapped = new System.Text.StringBuilder();
            int line = 0;
            foreach (string word in text.Split(' '))
            {
                if (line > 0 && line + word.Length > 70)
                {
                    wrapped.Append(Environment.NewLine);
                    line = 0;
                }
                else if (line > 0)
                {
                    wrapped.Append(' ');
                    line++;
                }
                wrapped.Append(word);
                line += word.Length;
            }
            return wrapped.ToString();
        }

        /// <summary>Puts the control's OriginAlign point at its position.</summary>
        void Place(MyGuiControlBase control, Control view)
        {
            PointF point = ToPixel(control.Position);
            string align = control.OriginAlign.ToString();
            float x = align.StartsWith("HORISONTAL_LEFT") ? point.X : align.StartsWith("HORISONTAL_RIGHT") ? point.X - view.Width : point.X - view.Width / 2f;
            float y = align.EndsWith("VERTICAL_TOP") ? point.Y : align.EndsWith("VERTICAL_BOTTOM") ? point.Y - view.Height : point.Y - view.Height / 2f;
            view.Location = Point.Round(new PointF(x, y));
        }

        /// <summary>Brings the WinForms controls in step with the screen's controls; only the top screen takes input.</summary>
        public void Sync(bool top)
        {
            m_syncing = true;
            try
            {
                foreach (KeyValuePair<MyGuiControlBase, Control> pair in m_controls)
                {
                    MyGuiControlBase control = pair.Key;
                    Control view = pair.Value;
                    if (view.Visible != control.Visible)
                        view.Visible = control.Visible;
                    bool enabled = control.Enabled && top;
                    if (view.Enabled != enabled)
                        view.Enabled = enabled;
                    switch (control)
                    {
                        case MyGuiControlLabel label when view.Text != label.Text:
                            SetLabelText(label, view);
                            break;
                        case MyGuiControlButton button when view.Text != button.Text:
                            view.Text = button.Text;
                            break;
                        case MyGuiControlCheckbox checkbox when ((CheckBox)view).Checked != checkbox.IsChecked:
                            ((CheckBox)view).Checked = checkbox.IsChecked;
                            break;
                        case MyGuiControlCombobox combobox:
                            ComboBox comboboxView = (ComboBox)view;
                            if (comboboxView.Items.Count != combobox.GetItemsCount())
                            {
                                comboboxView.Items.Clear();
                                comboboxView.Items.AddRange(combobox.Items.Select(i => (object)i.Value).ToArray());
                                Place(control, view);
                            }
                            if (comboboxView.SelectedIndex != combobox.GetSelectedIndex())
                                comboboxView.SelectedIndex = combobox.GetSelectedIndex();
                            break;
                        case MyGuiControlSlider slider:
                            TrackBar sliderView = (TrackBar)view;
                            float range = slider.MaxValue - slider.MinValue;
                            int steps = range > 0f ? (int)Math.Round((slider.Value - slider.MinValue) / range * GuiView.SliderSteps) : 0;
                            if (sliderView.Value != steps)
                                sliderView.Value = steps;
                            break;
                    }
                }
            }
            finally
            {
                m_syncing = false;
            }
        }

        public void BringToFront()
        {
            if (m_panel != null)
                m_panel.BringToFront();
            else
            {
                foreach (KeyValuePair<MyGuiControlBase, Control> pair in m_controls)
                    pair.Value.BringToFront();
            }
        }

        void PaintSeparators(object sender, PaintEventArgs e)
        {
            RectangleF area = m_gui.Area;
            foreach (MyGuiControlSeparatorList list in m_separators)
            {
                foreach (MyGuiControlSeparatorList.Separator separator in list.Separators)
                {
                    PointF start = ToPixel(list.Position + separator.Start);
                    PointF end = new PointF(start.X + separator.Size.X * area.Width, start.Y + separator.Size.Y * area.Height);
                    // A horizontal line has its width in Size.Y, a vertical one in Size.X; the line runs along the longer.
                    if (separator.Size.X >= separator.Size.Y)
                        end.Y = start.Y;
                    else
                        end.X = start.X;
                    using (Pen pen = new Pen(GuiView.ToColor(separator.Color), 1f))
                        e.Graphics.DrawLine(pen, start, end);
                }
            }
        }

        void DisposeControls()
        {
            foreach (KeyValuePair<MyGuiControlBase, Control> pair in m_controls)
            {
                m_gui.ToolTip.SetToolTip(pair.Value, null);
                pair.Value.Dispose();
            }
            m_controls.Clear();
        }

        public void Dispose()
        {
            DisposeControls();
            if (m_panel != null)
                m_panel.Dispose();
            else
            {
                m_gui.Form.Paint -= PaintSeparators;
                m_gui.Form.Invalidate();
            }
        }
    }
}
