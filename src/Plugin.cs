using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Sandbox;
using Sandbox.Game.Screens;
using Sandbox.Graphics.GUI;
using VRageRender;
using VRageRender.ExternalApp;



namespace SpaceEngineers.RTHWAccel
{
  public static class Plugin
  {
    public const string Name = "SpaceEngineers.RTHWAccel";

    static int s_started;

    internal static Settings Settings { get; private set; }
    internal static string Directory { get; private set; }

    /// <summary>
    /// Returns 0 when started or when already started, 1 when an exception is thrown here, 2 when
    /// the native API cannot be bound, and 3 when detours do not work.
    /// </summary>
    public static int Start(string argument)
    {
      // Only the first call does anything. Later calls return 0 at once, even if the first call
      // failed.
      if(Interlocked.Exchange(ref s_started, 1) != 0)
        return 0;

      var arguments = ParseArguments(argument);
      // The "api" value is read as hex after its first two characters, so "api=0x1A2B" gives
      // 0x1A2B. Without it, IntPtr.Zero is passed. A non-null result from Bind means binding
      // failed.
      if(NativeApi.Bind(arguments.TryGetValue("api", out string apiText) ? new IntPtr(Int64.Parse(apiText.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)) : IntPtr.Zero) != null)
        return 2;

      try
      {
        Directory = arguments.TryGetValue("dir", out string directory) ? directory : "";

        Settings = Settings.Load(arguments.TryGetValue("ini", out string ini) ? ini : "");
        Log.Diagnostics = Settings.Diagnostics || NativeApi.DiagnosticsEnabled;
        Log.Info($"Managed part running on .NET {Environment.Version}; {Settings}");

        // Installing the managed-method detours has to work in this game, or ray tracing and
        // the free camera cannot work at all. Check it once; when this fails the feature is
        // simply left off and the game keeps rendering as usual.
        string detourError = Detour.SelfTest();
        if(detourError != null)
        {
          Log.Error("Hooking does not work in this process (" + detourError + "); the game runs unmodified.");
          return 3;
        }
        Log.Info("Detour self-test passed.");

        // Every hook wants the managed game assemblies, which are not loaded yet when this
        // function is called, so they are installed on a background thread.
        new Thread(StartupThread){IsBackground = true, Name = Name + " startup"}.Start();
        return 0;
      }
      catch(Exception error)
      {
        Log.Error("Managed start failed", error);
        return 1;
      }
    }

    static void StartupThread()
    {
      try
      {
        if(WaitForAssembly("Sandbox.Game", TimeSpan.FromMinutes(5)) == null)
        {
          Log.Error("Sandbox.Game was never loaded; the game runs unmodified.");
          return;
        }

        // The renderer classes live in VRage.Render11.
        var render11 = WaitForAssembly("VRage.Render11", TimeSpan.FromMinutes(5));
        if(render11 == null)
        {
          Log.Error("VRage.Render11 was never loaded; the game runs unmodified.");
          return;
        }

        // Without a running core, nothing else is installed: no options screen, shader patch, free
        // camera or hotkeys.
        if(!RayTracing.Start(Settings, render11))
          return;

        // The options screen is added to the game's own options.
        try
        {
          OptionsMenu.Install(Settings);
        }
        catch(Exception error)
        {
          Log.Error("The \"Path tracing\" options screen could not be added to the game's options", error);
        }

        if(!WaitUntil(() => MySandboxGame.IsGameReady && MySandboxGame.Static != null, TimeSpan.FromMinutes(5)))
          Log.Warning("The game did not report ready within 5 minutes.");
        if(!WaitUntil(() => MyScreenManager.GetScreenWithFocus() is MyGuiScreenMainMenuBase, TimeSpan.FromMinutes(2)))
          Log.Warning("The main menu did not come up; continuing.");
        Thread.Sleep(1000);

        // The shaders are replaced afterwards, so the game always finishes its own startup
        // with the plain shaders.
        if(Settings.PatchShaders)
          DebugAutomation.MeasureReload(() => ShaderPatcher.Apply(render11));

        if(Settings.FreeCamera)
        {
          try
          {
            FreeCamera.Install();
          }
          catch(Exception error)
          {
            Log.Error("The free camera could not be installed", error);
          }
        }

        Hotkeys.Start(Settings);
        DebugAutomation.Run(Settings);
      }
      catch(Exception error)
      {
        Log.Error("Startup failed; features that were not installed stay off", error);
      }
    }

    internal static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
    {
      var limit = DateTime.UtcNow + timeout;
      while(DateTime.UtcNow < limit)
      {
        try
        {
          // A condition that throws counts as not yet true, because the game objects it reads may
          // not exist yet. It is polled every 100 ms until the timeout.
          if(condition())
            return true;
        }
        catch(Exception) { }
        Thread.Sleep(100);
      }
      return false;
    }

    static Assembly WaitForAssembly(string name, TimeSpan timeout)
    {
      var limit = DateTime.UtcNow + timeout;
      while(DateTime.UtcNow < limit)
      {
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
        if(assembly != null)
          return assembly;
        Thread.Sleep(10);
      }
      return null;
    }

    /// <summary>
    /// "dir = C:\x;INI=a.ini" gives dir and ini, looked up in any case. Pairs with no key or no '='
    /// are skipped. A repeated key keeps its last value. A value may itself contain '='. A null
    /// argument gives an empty map.
    /// </summary>
    static Dictionary<string, string> ParseArguments(string argument)
    {
      var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach(string pair in (argument ?? "").Split(';'))
      {
        var index = pair.IndexOf('=');
        if(index > 0)
          result[pair.Substring(0, index).Trim()] = pair.Substring(index + 1).Trim();
      }
      return result;
    }
  }

  static class RayTracing
  {
    static Type s_render;
    static bool s_presenterStarted;

    // The presenter's window has to be made on the game's window thread, so the attach is
    // queued there and reported from there.
    static void AttachPresenter(IntPtr window)
    {
      var form = System.Windows.Forms.Control.FromHandle(window);
      if(form == null)
      {
        // Not a WinForms form: the game's swap chain keeps presenting.
        Log.Warning("Presenter: the game's window is no WinForms form here; the game's swap chain presents.");
        return;
      }
      // The attach is only queued, so StartPresenter does not wait for it. A failure there is only
      // logged.
      form.BeginInvoke((Action)(() =>
        {
          try
          {
            if(!NativeApi.RtPresenterAttach())
              Log.Warning("Presenter: no window over the game's (see above); the game's swap chain presents.");
          }
          catch(Exception error)
          {
            Log.Error("Presenter: making its window failed; the game's swap chain presents", error);
          }
        }));
    }

    // Takes the game's swap chain over for the presenter, in the requested mode.
    static bool StartPresenter(Type render, int mode)
    {
      try
      {
        var swapchain = Compiled.StaticGetter<object>(render, "m_swapchain")() as SharpDX.ComObject;
        if(swapchain == null || swapchain.NativePointer == IntPtr.Zero)
        {
          Log.Warning("Presenter: the game has no swap chain yet; it presents as usual.");
          return false;
        }
        if(!NativeApi.RtSetPresenter(swapchain.NativePointer, mode, out IntPtr window))
        {
          Log.Warning("Presenter: the native core could not take over the presentation (see above).");
          return false;
        }
        // The presenter's own window goes up with the first start; later starts find it there.
        if(!s_presenterStarted)
          AttachPresenter(window);
        s_presenterStarted = true;
        return true;
      }
      catch(Exception error)
      {
        Log.Error("Presenter: the game's swap chain could not be read; it presents as usual", error);
        return false;
      }
    }

    // Switches the frame generation while the game runs. The presenter is (re)started in the
    // mode that fits the new setting when one is on, or when a presenter is already running.
    internal static int SetFrameGeneration(FrameGenerationMode mode, out string note)
    {
      note = "";
      if(s_render == null)
      {
        note = "the ray-tracing core is not running";
        return 2;
      }
      bool enable = mode != FrameGenerationMode.Off;
      // When frame generation is turned off while a presenter runs, the presenter is still
      // restarted, in the mode for "off".
      if(mode != FrameGenerationMode.Off || s_presenterStarted)
        StartPresenter(s_render, Settings.PresenterModeFor(Settings.FrameGenerationName(mode)));
      if(!enable)
        return 0;
      // Returns 2 when the core is not running and 0 when frame generation is off. Otherwise it
      // returns the native status.
      return NativeApi.RtFrameGenStatus(out note);
    }

    public static bool Start(Settings settings, Assembly render11)
    {
      var render = GameReflection.Type(render11, "VRageRender.MyRender11");
      var deviceProperty = GameReflection.Property(render, "DeviceInstance");

      // Nothing is read before the renderer has been created.
      SharpDX.Direct3D11.Device device = null;
      // The lambda stores the device as a side effect, so device is set once the wait succeeds.
      if(!Plugin.WaitUntil(() => (device = deviceProperty.GetValue(null) as SharpDX.Direct3D11.Device) != null, TimeSpan.FromMinutes(5)))
      {
        Log.Error("The game's D3D11 device never appeared; ray tracing stays off.");
        return false;
      }
      var result = NativeApi.RtInitialize(device.NativePointer, settings.GateMode, settings.DebugView, settings.PatternStrength, settings.TracePath, settings.Denoiser, settings.CharacterLights, settings.LampIntensity, settings.EmissiveIntensity, settings.DecalLights, settings.LightTree, settings.DlssMode, settings.Upscaler, settings.FsrSharpness);
      if(result != 0)
      {
        Log.Error($"The ray-tracing core did not start (step {result}, see above); the game renders as usual.");
        return false;
      }
      // Where the plugin's D3D12 commands are recorded relative to the hand-off; sent only
      // when configured.
      if(settings.HandOffOrder.Length != 0)
      {
        // "after" maps to 0 and "alternate" to 2. Any other non-empty value, "before" included,
        // maps to 1.
        int order = settings.HandOffOrder == "after" ? 0 : settings.HandOffOrder == "alternate" ? 2 : 1;
        NativeApi.RtSetOption(RtOption.HandOffOrder, order);
        Log.Info("Gate: D3D12 commands recorded " + (order == 1 ? "before" : order == 0 ? "after" : "by turns before and after") + " the hand-off.");
      }
      // A limit of zero or less, like a negative sync or Reflex value, leaves the core's own
      // setting.
      if(settings.FrameLimit > 0)
        NativeApi.RtSetOption(RtOption.FrameLimit, settings.FrameLimit);
      if(settings.PresentSync >= 0)
        NativeApi.RtSetOption(RtOption.PresentSync, settings.PresentSync);
      if(settings.FrameGenReflex >= 0)
        NativeApi.RtSetOption(RtOption.ReflexMode, settings.FrameGenReflex);
      if(settings.SampleThreads)
        NativeApi.RtSetOption(RtOption.SampleThreads, 1f);
      // s_render is set only after the core has started. Until then SetFrameGeneration reports the
      // core as not running.
      s_render = render;

      // The swap chain is taken over by the presenter when a frame generation is asked for,
      // or when Presenter=d3d12 forces it.
      if(settings.Presenter == "d3d12" || settings.FrameGeneration != "off")
        StartPresenter(render, settings.FrameGeneration == "off" ? 1 : Settings.PresenterModeFor(settings.FrameGeneration));

      try
      {
        GameFrame.Resolve(render11);
        if(GameFrame.Size != GameFrame.ExpectedSize)
          Log.Warning($"The game's frame constants are {GameFrame.Size} bytes, not {GameFrame.ExpectedSize}; traced lighting uses defaults.");
      }
      catch(Exception error)
      {
        Log.Error("The game's frame constants cannot be read; traced lighting uses defaults", error);
      }

      LightingHooks.Install(render11);
      if(settings.SceneMirror)
      {
        try
        {
          SceneMirror.Install(render11, settings.MirrorTransparent);
          WalkWorkers.Start(settings.WalkWorkers);
          SceneMirror.AlternateWalk = settings.WalkAlternate;
          Log.Info($"Scene mirror: the walk reads the game's objects on {WalkWorkers.Count} worker threads "
            + "and the render thread" + (settings.WalkAlternate ? " by turns with the render thread alone" : "") + ".");
        }
        catch(Exception error)
        {
          Log.Error("The scene mirror could not be installed; traced views stay empty", error);
        }
      }
      return true;
    }
  }

  static class RenderThread
  {
    // The render thread exists only after the engine has started it; until then
    // MyRenderProxy.RenderThread is null.
    public static MyRenderThread WaitFor(TimeSpan timeout)
    {
      var limit = DateTime.UtcNow + timeout;
      while(DateTime.UtcNow < limit)
      {
        var thread = MyRenderProxy.RenderThread;
        if(thread != null)
          return thread;
        Thread.Sleep(10);
      }
      return null;
    }

    // Runs an action on the game's render thread, before its next draw, and waits for it.
    public static void Run(Action action)
    {
      var thread = WaitFor(TimeSpan.FromMinutes(5))
        ?? throw new DetourException("the render thread never started");
      Exception failure = null;
      int ran = 0;
      using(var done = new ManualResetEventSlim())
      {
        Action handler = null;
        handler = () =>
        {
          // The guard lets the action run at most once, even if a draw fires while the timeout is
          // handled.
          if(Interlocked.Exchange(ref ran, 1) != 0)
            return;
          thread.BeforeDraw -= handler;
          try
          {
            action();
          }
          catch(Exception error)
          {
            failure = error;
          }
          finally
          {
            done.Set();
          }
        };
        thread.BeforeDraw += handler;
        // Up to 5 minutes for the thread to appear, plus 5 more for a draw.
        if(!done.Wait(TimeSpan.FromMinutes(5)))
        {
          thread.BeforeDraw -= handler;
          // If the handler has already claimed the run, wait for it to finish. Otherwise done
          // would be disposed before the handler sets it.
          if(Interlocked.Exchange(ref ran, 1) == 0)
            throw new DetourException("the render thread did not draw within 5 minutes");
          done.Wait();
        }
      }
      // An exception thrown by the action is rethrown here, on the caller's thread.
      if(failure != null)
        throw failure;
    }
  }
}
