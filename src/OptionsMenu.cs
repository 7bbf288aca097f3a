/*
 * Adds a "Path tracing" button to the game's graphics options and builds the plugin's settings
 * screen that the button opens. Install must run first: it stores the shared Settings and hooks
 * the graphics screen's RecreateControls, and the hook runs the game's method before adding the
 * button. Most controls on the plugin's screen follow one path when changed: write the value into
 * that Settings object, push it to the native renderer, then Save it to the INI. Frame generation
 * has its own handler because a switch can fail and be undone. UpdateEnabled keeps the upscaler,
 * sharpening and upscaling mode controls consistent with the chosen denoiser and upscaler.
 */
namespace SpaceEngineers.RTHWAccel;

using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using Sandbox;
using Sandbox.Graphics.GUI;
using SpaceEngineers.Game.GUI;
using VRage.Game;
using VRage.Utils;
using VRageMath;

/// <summary>
/// Adds a "Path tracing" button to the game's graphics options screen that opens the plugin's own
/// settings screen.
/// </summary>
/// <remarks>
/// The game builds that screen's controls in <c>MyGuiScreenOptionsGraphics.RecreateControls(bool)</c>;
/// the hook on it adds the button.
/// </remarks>
internal static class OptionsMenu
{
    /// <summary>
    /// Pointer handed back by the hook transaction for calling the game's own RecreateControls; the
    /// detour calls it so the game's controls exist before the button goes in.
    /// </summary>
    static unsafe delegate*<object, bool, void> s_recreateControls;
    /// <summary>
    /// Handed to every PathTracingScreen the button opens, so a change made on one screen shows on
    /// the next and reaches the saved file.
    /// </summary>
    static Settings s_settings;
    /// <summary>
    /// The detour runs on every rebuild of the options screen, so this flag keeps a missing control
    /// from filling the log.
    /// </summary>
    static bool s_failureLogged;

    public static unsafe void Install(Settings settings)
    {
        s_settings = settings;

        var target = typeof(MyGuiScreenOptionsGraphics);
        var recreateControls = target.GetMethod(
            nameof(MyGuiScreenOptionsGraphics.RecreateControls),
            BindingFlags.Public | BindingFlags.Instance,
            null, new[] { typeof(bool) }, null);
        // GetMethod can also return an inherited public RecreateControls; requiring the graphics
        // screen as the declaring type puts the hook on that screen's own method and not on a base
        // method other screens share.
        if (recreateControls == null || recreateControls.DeclaringType != target)
            throw new DetourException(
                $"the game's graphics options have no {nameof(MyGuiScreenOptionsGraphics.RecreateControls)} of their own (MyGuiScreenOptionsGraphics)");

        using (HookTransaction transaction = new())
        {
            // The original's pointer is stored before Commit, so the detour already has something
            // to call by the time the game can reach it.
            s_recreateControls = (delegate*<object, bool, void>)transaction.Install(
                recreateControls,
                typeof(OptionsMenu).GetMethod("RecreateControlsDetour",
                    BindingFlags.NonPublic | BindingFlags.Static));
            transaction.Commit();
        }

        Log.Info("Options screen: a \"Path tracing\" button in the game's graphics options opens the plugin's settings.");
    }

    /// <summary>
    /// The game builds its controls first; then the button goes in. A failure there is logged once and the game's
    /// screen opens without it.
    /// </summary>
    private static unsafe void RecreateControlsDetour(object screen, bool constructor)
    {
        // AddButton looks the game's controls up by name, so the game's rebuild must have filled
        // the control list first.
        s_recreateControls(screen, constructor);
        try
        {
            AddButton((MyGuiScreenBase)screen);
        }
        catch (Exception exception)
        {
            Failed(exception);
        }
    }

    /// <summary>
    /// Creates a new instance of the game's graphics options screen.
    /// </summary>
    internal static MyGuiScreenBase CreateGraphicsOptionsScreen() =>
        (MyGuiScreenBase)Activator.CreateInstance(typeof(MyGuiScreenOptionsGraphics), nonPublic: true);

    /// <summary>
    /// Places the button relative to the game's own controls, found by name: at the horizontal
    /// position of the anisotropic filtering drop-down and the height of the post-processing
    /// checkbox. If either is missing, the failure is logged once (<see cref="Failed"/>).
    /// </summary>
    private static void AddButton(MyGuiScreenBase screen)
    {
        MyGuiControlBase postProcessing = null;
        MyGuiControlBase anisotropic = null;
        // If two controls share a name, the later one in the list is the one used.
        foreach (MyGuiControlBase control in screen.Controls)
        {
            if (control.Name == "PostProcessing")
                postProcessing = control;
            else if (control.Name == "AnisotropicFiltering")
                anisotropic = control;
        }
        // Returning here leaves the game's screen exactly as the game built it.
        if (postProcessing == null || anisotropic == null)
        {
            Failed(new InvalidOperationException("the game's graphics options have no PostProcessing checkbox or AnisotropicFiltering drop-down"));
            return;
        }

        // Top right corner at the drop-down's X and the checkbox's Y.
        MyGuiControlButton button = new(
            new Vector2(anisotropic.Position.X, postProcessing.Position.Y), MyGuiControlButtonStyleEnum.Default,
            originAlign: MyGuiDrawAlignEnum.HORISONTAL_RIGHT_AND_VERTICAL_TOP,
            toolTip: "The plugin's settings: lighting, denoiser, DLSS mode, DLSS Frame Generation, lamps.",
            text: new StringBuilder("Path tracing"),
            textScale: 0.8f,
            highlightType: MyGuiControlHighlightType.WHEN_ACTIVE,
            onButtonClick: _ => MyGuiSandbox.AddScreen(new PathTracingScreen(s_settings)));
        // The debug test menu finds the button by this name, so renaming it breaks that lookup.
        button.Name = "PathTracing";
        screen.Controls.Add(button);
    }

    static void Failed(Exception exception)
    {
        if (s_failureLogged)
            return;
        s_failureLogged = true;
        Log.Error("The \"Path tracing\" button could not be added to the game's graphics options", exception);
    }
}

/// <summary>
/// The plugin's options screen, opened by the button in the game's graphics options: its own screen,
/// over the options page.
/// </summary>
internal sealed class PathTracingScreen : MyGuiScreenBase
{
    /// <summary>
    /// Width and height given to the base screen; RecreateControls falls back to it when Size is
    /// null.
    /// </summary>
    static readonly Vector2 kSize = new(0.56f, 0.81f);
    /// <summary>
    /// Vertical distance between rows; also the FSR sharpening slider's step, so that slider moves
    /// in steps of 0.05.
    /// </summary>
    const float kRowStep = 0.05f;

    const string FrameGenerationToolTip =
        "A frame made between each two the game draws, for smoother motion at slightly more latency. DLSS Frame Generation needs an NVIDIA GeForce RTX 40 or 50 series GPU and hardware-accelerated GPU scheduling; AMD FSR Frame Generation runs on any GPU the plugin runs on (not tested on AMD GPUs). Auto takes DLSS where it runs, else FSR. RivaTuner's on-screen display slows it down a lot.";
    /// <summary>
    /// Also the title of the message boxes that SwitchFrameGeneration opens.
    /// </summary>
    internal const string Caption = "Path tracing";

    readonly Settings m_settings;
    /// <summary>
    /// Kept as fields because UpdateEnabled and SwitchFrameGeneration change these controls after
    /// the layout code has built them.
    /// </summary>
    MyGuiControlCombobox m_upscaler;
    MyGuiControlCombobox m_dlssMode;
    MyGuiControlSlider m_fsrSharpness;
    MyGuiControlCombobox m_frameGeneration;

    /// <summary>One failed save logs, not every checkbox click until the game closes.</summary>
    bool m_saveFailureLogged;
    /// <summary>The success message also logs once, however many settings move afterwards.</summary>
    static bool s_savedLogged;

    /// <summary>
    /// Centred on the screen, with background and GUI opacity taken from the game's own UI
    /// settings; the controls are built at once with constructor set to true.
    /// </summary>
    public PathTracingScreen(Settings settings) : base(
        new Vector2(0.5f, 0.5f),
        MyGuiConstants.SCREEN_BACKGROUND_COLOR,
        kSize,
        isTopMostScreen: false,
        backgroundTexture: null,
        backgroundTransition: MySandboxGame.Config.UIBkOpacity,
        guiTransition: MySandboxGame.Config.UIOpacity)
    {
        m_settings = settings;
        EnabledBackgroundFade = true;
        RecreateControls(true);
    }

    public override string GetFriendlyName() => "PathTracingSettings";

    /// <summary>
    /// Exposed for the debug test menu, which selects every item of these two dropdowns in turn.
    /// </summary>
    internal MyGuiControlCombobox DlssModeCombobox => m_dlssMode;
    internal MyGuiControlCombobox FrameGenerationCombobox => m_frameGeneration;

    public override void RecreateControls(bool constructor)
    {
        base.RecreateControls(constructor);

        Vector2 size = Size ?? kSize;
        AddCaption(Caption, captionOffset: new Vector2(0f, 0.003f));

        // Two horizontal lines, like the game's graphics options: one below the caption, one above
        // the Done button.
        float inset = size.X * 0.83f;
        MyGuiControlSeparatorList separators = new();
        // With kSize the top line sits at -0.405 + 0.075 = -0.33 and the bottom one at 0.405 -
        // 0.123 = 0.282.
        separators.AddHorizontal(new Vector2(-inset / 2f, -size.Y / 2f + 0.075f), inset);
        separators.AddHorizontal(new Vector2(-inset / 2f, size.Y / 2f - 0.123f), inset);
        Controls.Add(separators);

        // With kSize, inset is 0.56 × 0.83 ≈ 0.465, so labels start at about -0.232 and
        // right-aligned controls end at about 0.232.
        float left = -inset / 2f;
        float right = inset / 2f;
        // The first row sits at -0.405 + 0.115 = -0.29; eleven rows at 0.05 apart end at 0.21,
        // above the bottom line at 0.282.
        float y = -size.Y / 2f + 0.115f;

        Label("Lighting", left, y);
        MyGuiControlCombobox lighting = Combobox(right, y,
            "Replace: the path tracer lights every surface. Overlay: only where its geometry matches the game's. Off: the game's own lighting (F2 switches between off and the traced light).");
        lighting.AddItem((long)GateMode.Replace, "Path traced");
        lighting.AddItem((long)GateMode.Overlay, "Path traced (overlay)");
        lighting.AddItem((long)GateMode.Off, "The game's own");
        // RoundTrip has no item here, so a saved RoundTrip shows as "Path traced"; the setting
        // itself stays RoundTrip until the user picks an item.
        lighting.SelectItemByKey(m_settings.GateMode == GateMode.RoundTrip ? (long)GateMode.Replace : (long)m_settings.GateMode, false);
        // The choice goes to the renderer and to the hotkeys' traced mode together, so F2 switches
        // between Off and the mode chosen here.
        lighting.ItemSelected += () =>
        {
            GateMode mode = (GateMode)lighting.GetSelectedKey();
            m_settings.GateMode = mode;
            NativeApi.RtSetGateMode(mode);
            Hotkeys.SetTracedMode(mode);
            Save();
        };
        y += kRowStep;

        Label("Denoiser", left, y);
        MyGuiControlCombobox denoiser = Combobox(right, y,
            "DLSS Ray Reconstruction on NVIDIA RTX GPUs (sharper, steadier in motion), or the plugin's own filter.");
        denoiser.AddItem((long)Denoiser.Auto, "Auto");
        denoiser.AddItem((long)Denoiser.RayReconstruction, "DLSS Ray Reconstruction");
        denoiser.AddItem((long)Denoiser.Filter, "The plugin's filter");
        denoiser.SelectItemByKey((long)m_settings.Denoiser, false);
        denoiser.ItemSelected += () =>
        {
            m_settings.Denoiser = (Denoiser)denoiser.GetSelectedKey();
            NativeApi.RtSetOption(RtOption.Denoiser, (int)m_settings.Denoiser);
            // The denoiser decides which of the upscaler, sharpening and mode controls can be
            // used, so their state is refreshed before saving.
            UpdateEnabled();
            Save();
        };
        y += kRowStep;

        // The FSR status is read once, when the controls are built, and only shows in the
        // upscaler's tooltip.
        NativeApi.RtFsrStatus(out string fsrStatus);
        Label("Upscaler", left, y);
        m_upscaler = Combobox(right, y,
            "With the plugin's filter: AMD FSR upscales the light traced at the upscaling mode's resolution and smooths its edges (at Native, the light is traced at full resolution). DLSS Ray Reconstruction upscales by itself. Not tested on AMD GPUs. AMD FSR here: " + fsrStatus + ".");
        m_upscaler.AddItem((long)Upscaler.Auto, "Auto");
        m_upscaler.AddItem((long)Upscaler.Fsr, "AMD FSR");
        m_upscaler.AddItem((long)Upscaler.Off, "Off");
        m_upscaler.SelectItemByKey((long)m_settings.Upscaler, false);
        m_upscaler.ItemSelected += () =>
        {
            m_settings.Upscaler = (Upscaler)m_upscaler.GetSelectedKey();
            NativeApi.RtSetOption(RtOption.Upscaler, (int)m_settings.Upscaler);
            Log.Info($"Options screen: upscaler {m_settings.Upscaler}.");
            UpdateEnabled();
            Save();
        };
        y += kRowStep;

        Label("Upscaling mode", left, y);
        m_dlssMode = Combobox(right, y,
            "Native traces the light at full resolution (DLAA with Ray Reconstruction, FSR's native AA); the other modes trace it smaller and let Ray Reconstruction or FSR upscale it (much cheaper, softer). The game's own rendering keeps its resolution.");
        // "Native" is stored as DlssMode.Dlaa, for FSR as well as for DLSS.
        m_dlssMode.AddItem((long)DlssMode.Dlaa, "Native");
        m_dlssMode.AddItem((long)DlssMode.Quality, "Quality");
        m_dlssMode.AddItem((long)DlssMode.Balanced, "Balanced");
        m_dlssMode.AddItem((long)DlssMode.Performance, "Performance");
        m_dlssMode.AddItem((long)DlssMode.UltraPerformance, "Ultra performance");
        m_dlssMode.SelectItemByKey((long)m_settings.DlssMode, false);
        m_dlssMode.ItemSelected += () =>
        {
            m_settings.DlssMode = (DlssMode)m_dlssMode.GetSelectedKey();
            NativeApi.RtSetDlssMode(m_settings.DlssMode);
            Log.Info($"Options screen: upscaling mode {m_settings.DlssMode}.");
            Save();
        };
        y += kRowStep;

        // Its 0.05 step and "0.00" format let values such as 0.35 show in full; the slider saves
        // after applying, so no Save is needed here.
        m_fsrSharpness = Slider("FSR sharpening", left, right, y,
            m_settings.FsrSharpness, "AMD FSR's sharpening pass, 0 (off) to 1.", v =>
            {
                m_settings.FsrSharpness = v;
                NativeApi.RtSetOption(RtOption.FsrSharpness, v);
            }, maximum: 1f, step: kRowStep, format: "0.00");
        y += kRowStep;

        Label("Frame generation", left, y);
        m_frameGeneration = Combobox(right, y, FrameGenerationToolTip);
        m_frameGeneration.AddItem((long)FrameGenerationMode.Off, "Off");
        m_frameGeneration.AddItem((long)FrameGenerationMode.Auto, "Auto");
        m_frameGeneration.AddItem((long)FrameGenerationMode.Dlss, "DLSS Frame Generation");
        m_frameGeneration.AddItem((long)FrameGenerationMode.Fsr, "AMD FSR Frame Generation");
        m_frameGeneration.SelectItemByKey((long)m_settings.FrameGenerationMode, false);
        // A switch that fails has to reset this picker, so it does not use the apply-then-save
        // path of the other controls.
        m_frameGeneration.ItemSelected += SwitchFrameGeneration;
        // Runs once all three controls it touches exist, so the first view already shows them
        // enabled or greyed to match the loaded settings.
        UpdateEnabled();
        y += kRowStep;

        // The checkbox helper saves after each toggle, so the apply actions only set the value and
        // tell the renderer.
        Checkbox("Lamps light at any distance", left, right, y, m_settings.LightTree,
            "Lamps and glowing surfaces light their surroundings with traced light at any distance; off: within 32 m of the camera (beyond it the game's own lamp light).",
            on => { m_settings.LightTree = on; NativeApi.RtSetLightTree(on); });
        y += kRowStep;

        Checkbox("Suit lights light their surroundings", left, right, y, m_settings.CharacterLights,
            "The glowing parts of characters' suits light what is around them, your own suit too.",
            on => { m_settings.CharacterLights = on; NativeApi.RtSetOption(RtOption.CharacterLights, on ? 1f : 0f); });
        y += kRowStep;

        Checkbox("Glowing decals light their surroundings", left, right, y, m_settings.DecalLights,
            "Indicator lights and signs painted on blocks light what is around them.",
            on => { m_settings.DecalLights = on; NativeApi.RtSetDecalLights(on); });
        y += kRowStep;

        // Default step 0.1 and format "0.0"; 1 leaves the game's lamp brightness as it is.
        Slider("Lamp light", left, right, y, m_settings.LampIntensity,
            "Multiplies the light of the game's lamps (1 = as the game sets them).", v =>
            {
                m_settings.LampIntensity = v;
                NativeApi.RtSetOption(RtOption.LampIntensity, v);
            }, maximum: 5f, step: 0.1f);
        y += kRowStep;

        Slider("Emissive light", left, right, y, m_settings.EmissiveIntensity,
            "Multiplies the light that screens, keypads and glowing strips cast on their surroundings (their own glow stays as the game draws it).", v =>
            {
                m_settings.EmissiveIntensity = v;
                NativeApi.RtSetOption(RtOption.EmissiveIntensity, v);
            }, maximum: 5f, step: 0.1f);

        MyGuiControlButton closeButton = new(
            position: new Vector2(0f, size.Y / 2f - 0.07f),
            visualStyle: MyGuiControlButtonStyleEnum.Default,
            text: new StringBuilder("Done"),
            highlightType: MyGuiControlHighlightType.WHEN_ACTIVE,
            onButtonClick: _ => CloseScreen());
        Controls.Add(closeButton);
    }

    /// <summary>
    /// Enables the upscaler picker only without Ray Reconstruction, FSR sharpening only then and
    /// with an upscaler, and the upscaling mode unless the plugin's filter runs without an upscaler.
    /// </summary>
    private void UpdateEnabled()
    {
        // Auto counts as the filter here, since only Ray Reconstruction disables the upscaler.
        // Example: Filter with upscaler Off enables the upscaler picker but greys out sharpening
        // and the upscaling mode; Ray Reconstruction greys out the upscaler and sharpening and
        // leaves the mode enabled.
        bool filter = m_settings.Denoiser != Denoiser.RayReconstruction;
        m_upscaler.Enabled = filter;
        m_fsrSharpness.Enabled = filter && m_settings.Upscaler != Upscaler.Off;
        m_dlssMode.Enabled = m_settings.Denoiser != Denoiser.Filter || m_settings.Upscaler != Upscaler.Off;
    }

    private static string FrameGenerationLabel(FrameGenerationMode mode) => mode switch
    {
        FrameGenerationMode.Fsr => "AMD FSR Frame Generation",
        FrameGenerationMode.Dlss => "DLSS Frame Generation",
        _ => "Frame generation",
    };

    /// <summary>Switches frame generation live; if the chosen kind is unavailable, it switches back
    /// to Off, resets the picker and says why in a message box.</summary>
    private void SwitchFrameGeneration()
    {
        FrameGenerationMode mode = (FrameGenerationMode)m_frameGeneration.GetSelectedKey();
        // Settings are set to Off before the picker is reset below, so if that reset raises
        // ItemSelected again, this check ends it.
        if (mode == m_settings.FrameGenerationMode)
            return;
        // The code treats status 2 as "unavailable" unless the choice was Off; any other status is
        // taken as success, with message as an optional note.
        int status = RayTracing.SetFrameGeneration(mode, out string message);
        if (mode != FrameGenerationMode.Off && status == 2)
        {
            Log.Warning($"Options screen: {FrameGenerationLabel(mode)} is unavailable: {message}.");
            // The renderer is switched off as well, so renderer, settings and picker all end up on
            // Off.
            RayTracing.SetFrameGeneration(FrameGenerationMode.Off, out _);
            m_settings.FrameGenerationMode = FrameGenerationMode.Off;
            m_frameGeneration.SelectItemByKey((long)FrameGenerationMode.Off, false);
            MyGuiSandbox.AddScreen(MyGuiSandbox.CreateMessageBox(
                MyMessageBoxStyleEnum.Error,
                MyMessageBoxButtonsType.OK,
                new StringBuilder($"{FrameGenerationLabel(mode)} is unavailable: {message}."),
                new StringBuilder(Caption)));
            // Saved so that the failed choice comes back as Off on the next start.
            Save();
            return;
        }

        m_settings.FrameGenerationMode = mode;
        // The note is logged for any mode, Off included, but a message box only shows when
        // something was turned on.
        Log.Info($"Options screen: frame generation {Settings.FrameGenerationName(mode)}"
            + (message.Length != 0 ? $" ({message})" : "") + ".");
        if (mode != FrameGenerationMode.Off && message.Length != 0)
            MyGuiSandbox.AddScreen(MyGuiSandbox.CreateMessageBox(
                MyMessageBoxStyleEnum.Info,
                MyMessageBoxButtonsType.OK,
                new StringBuilder($"{FrameGenerationLabel(mode)} is on. Note: {message}."),
                new StringBuilder(Caption)));
        Save();
    }

    private void Label(string text, float x, float y)
    {
        // The game's blue label font, left edge at the given point.
        Controls.Add(new MyGuiControlLabel(
            new Vector2(x, y), null, text, null, 0.8f, "Blue",
            MyGuiDrawAlignEnum.HORISONTAL_LEFT_AND_VERTICAL_CENTER,
            false, float.PositiveInfinity, false, 0.7f));
    }

    /// <summary>A dropdown in the right column at the given height; the caller adds its items.</summary>
    private MyGuiControlCombobox Combobox(float right, float y, string toolTip)
    {
        // Size 0.24 by 0.04, right-aligned, so every dropdown ends at the right column's edge.
        MyGuiControlCombobox combobox = new(
            new Vector2(right, y), new Vector2(0.24f, 0.04f), null, null, 10, null, false, toolTip,
            MyGuiDrawAlignEnum.HORISONTAL_RIGHT_AND_VERTICAL_CENTER, null, false, false, 0.7f);
        Controls.Add(combobox);
        return combobox;
    }

    /// <summary>A checkbox with its label; the toggle applies the value and persists the settings.</summary>
    private void Checkbox(string text, float left, float right, float y, bool value, string toolTip, Action<bool> apply)
    {
        Label(text, left, y);
        MyGuiControlCheckbox checkbox = new(
            position: new Vector2(right, y),
            toolTip: toolTip,
            isChecked: value,
            originAlign: MyGuiDrawAlignEnum.HORISONTAL_RIGHT_AND_VERTICAL_CENTER);
        checkbox.IsCheckedChanged += c =>
        {
            apply(c.IsChecked);
            Save();
        };
        Controls.Add(checkbox);
    }

    private MyGuiControlSlider Slider(
        string text, float left, float right, float y,
        float value, string toolTip, Action<float> apply,
        float maximum = 5f, float step = 0.1f, string format = "0.0")
    {
        Label(text, left, y);
        // The value label sits at the right edge; the slider, 0.18 wide, ends 0.06 to its left.
        MyGuiControlLabel shown = new(
            new Vector2(right, y), null, Format(value, format), null, 0.8f, "Blue",
            MyGuiDrawAlignEnum.HORISONTAL_RIGHT_AND_VERTICAL_CENTER,
            false, float.PositiveInfinity, false, 0.7f);
        // A saved value above the maximum starts the slider at the maximum.
        MyGuiControlSlider slider = new(
            new Vector2(right - 0.06f, y), 0f, maximum, 0.18f, Math.Min(value, maximum),
            null, null, 1, 0.8f, 0f, "White", toolTip,
            MyGuiControlSliderStyleEnum.Default, MyGuiDrawAlignEnum.HORISONTAL_RIGHT_AND_VERTICAL_CENTER,
            false, false);
        slider.ValueChanged += s =>
        {
            // Rounds to the nearest multiple of step; Math.Round rounds midpoints to even, so with
            // step 0.05 a raw 0.125 gives 2.5 → 2 → 0.10, and with step 0.1 a raw 2.347 gives 2.3.
            float snapped = (float)(Math.Round(s.Value / step) * step);
            shown.Text = Format(snapped, format);
            // Settings and renderer get the snapped value, not the slider's raw position.
            apply(snapped);
            Save();
        };
        Controls.Add(slider);
        Controls.Add(shown);
        return slider;
    }

    /// <summary>
    /// The invariant culture keeps a decimal point in the label whatever the user's locale.
    /// </summary>
    private static string Format(float value, string format) => value.ToString(format, CultureInfo.InvariantCulture);

    private void Save()
    {
        // s_savedLogged is static, so the success line appears once per game session; the failure
        // flag belongs to each screen, so a newly opened screen can log a failure again.
        if (m_settings.SaveMenuSettings())
        {
            if (!s_savedLogged)
            {
                s_savedLogged = true;
                Log.Info($"Options screen: settings saved to {m_settings.Path}.");
            }
        }
        else if (!m_saveFailureLogged)
        {
            m_saveFailureLogged = true;
            // An empty or null Path is shown as "none loaded" rather than as a blank name.
            Log.Warning($"Options screen: the settings could not be written to the INI ({(string.IsNullOrEmpty(m_settings.Path) ? "none loaded" : m_settings.Path)}); they last until the game closes.");
        }
    }
}
