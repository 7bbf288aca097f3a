// Stands in for the game's render proxy and render thread (VRageRender), the render messages the
// renderer keeps per light and decal, and the render scene's actors and components.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using VRage.Render.Scene;
using VRage.Render.Scene.Components;
using VRage.Utils;
using VRageMath;
using VRageRender.ExternalApp;

namespace VRageRender
{
    /// <summary>The renderer the proxy drives; VRage.Render11's MyRenderer implements it.</summary>
    public interface IMyRender
    {
        void Start(IntPtr windowHandle, int width, int height);
        void Draw();
        void ReloadEffects();
    }

    /// <summary>The renderer's environment data: the sun of the current frame.</summary>
    public struct MyEnvironmentData
    {
        /// <summary>Unit direction towards the sun, in world space.</summary>
        public Vector3 SunDirection;
        public float SunDiffuse;
        public Vector3 SunColor;
    }

    public static class MyRenderProxy
    {
        static IMyRender s_render;

        /// <summary>The render thread; null until Initialize.</summary>
        public static MyRenderThread RenderThread { get; private set; }

        /// <summary>The game window's handle, set by the game program before Initialize.</summary>
        public static IntPtr WindowHandle { get; set; }

        /// <summary>The game window's client size, set by the game program before Initialize.</summary>
        public static int WindowWidth { get; set; } = 1280;
        public static int WindowHeight { get; set; } = 800;

        /// <summary>True while a world is loaded; the renderer shows its scene only then.</summary>
        public static bool SceneVisible { get; set; }

        /// <summary>
        /// Saves the window's picture as PNG: (path, ignoreSprites). The game program sets it; it is
        /// called on the thread that asks for the screenshot and logs the saved file.
        /// </summary>
        public static Action<string, bool> ScreenshotHandler;

        /// <summary>Starts the render thread, which starts the renderer on the window and then draws about 60 times a second.</summary>
        public static void Initialize(IMyRender render)
        {
            if (RenderThread != null)
                throw new InvalidOperationException("The render proxy is already initialized.");
            s_render = render ?? throw new ArgumentNullException(nameof(render));
            MyRenderThread thread = new MyRenderThread(render);
            RenderThread = thread;
            thread.Start(WindowHandle, WindowWidth, WindowHeight);
        }

        /// <summary>Rebuilds the renderer's effects on the render thread, before its next draw.</summary>
        public static void ReloadEffects()
        {
            MyRenderThread thread = RenderThread;
            if (thread == null)
            {
                MyLog.Default.WriteLine("ReloadEffects: no render thread yet, nothing reloaded.");
                return;
            }
            thread.Invoke(() => s_render.ReloadEffects());
        }

        public static void TakeScreenshot(Vector2 sizeMultiplier, string pathToSave, bool debug, bool ignoreSprites, bool showNotification)
        {
            Action<string, bool> handler = ScreenshotHandler;
            if (handler == null)
            {
                MyLog.Default.WriteLine("Screenshot not taken (no window): " + pathToSave);
                return;
            }
            handler(pathToSave, ignoreSprites);
        }

        /// <summary>Stops the render thread (the game program calls it when closing).</summary>
        public static void Shutdown()
        {
            RenderThread?.Exit();
        }
    }
}

namespace VRageRender.ExternalApp
{
    /// <summary>The thread that runs the renderer: Start once, then each frame the queued actions, BeforeDraw and Draw.</summary>
    public class MyRenderThread
    {
        const double FrameMilliseconds = 1000.0 / 60.0;

        readonly IMyRender m_render;
        readonly ConcurrentQueue<Action> m_invokes = new ConcurrentQueue<Action>();
        volatile bool m_exit;

        /// <summary>Raised on the render thread before each draw.</summary>
        public event Action BeforeDraw;

        public Thread SystemThread { get; private set; }

        internal MyRenderThread(IMyRender render)
        {
            m_render = render;
        }

        internal void Start(IntPtr windowHandle, int width, int height)
        {
            SystemThread = new Thread(() => Run(windowHandle, width, height)) { IsBackground = true, Name = "RenderThread" };
            SystemThread.Start();
        }

        /// <summary>Queues an action to run on the render thread before the next draw.</summary>
        public void Invoke(Action action)
        {
            m_invokes.Enqueue(action);
        }

        /// <summary>Ends the loop after the current frame and waits for the thread.</summary>
        public void Exit()
        {
            m_exit = true;
            if (SystemThread != null && SystemThread != Thread.CurrentThread)
                SystemThread.Join(5000);
        }

        void Run(IntPtr windowHandle, int width, int height)
        {
            try
            {
                m_render.Start(windowHandle, width, height);
                Stopwatch clock = Stopwatch.StartNew();
                double next = 0;
                while (!m_exit)
                {
                    while (m_invokes.TryDequeue(out Action action))
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception exception)
                        {
                            MyLog.Default.WriteLine("Render thread action failed: " + exception);
                        }
                    }
                    BeforeDraw?.Invoke();
                    m_render.Draw();
                    next += FrameMilliseconds;
                    double wait = next - clock.Elapsed.TotalMilliseconds;
                    if (wait > 0)
                        Thread.Sleep((int)wait);
                    else if (wait < -FrameMilliseconds * 4)
                        next = clock.Elapsed.TotalMilliseconds;
                }
            }
            catch (ThreadAbortException)
            {
                // The process is ending.
            }
            catch (Exception exception)
            {
                // As in the game, a failure on the render thread ends rendering.
                MyLog.Default.WriteLine("Render thread failed: " + exception);
            }
        }
    }
}

namespace VRageRender.Messages
{
    public struct MyLightLayout
    {
        public float Range;
        public Vector3 Color;
        public float Intensity;
        public float Falloff;
        public float GlossFactor;
        public float DiffuseFactor;
    }

    public struct MySpotLightLayout
    {
        public MyLightLayout Light;
        public float ApertureCos;
    }

    /// <summary>A light component's state as the renderer keeps it.</summary>
    public struct UpdateRenderLightData
    {
        public bool PointLightOn;
        public bool SpotLightOn;
        public float PointOffset;
        public MyLightLayout PointLight;
        public MySpotLightLayout SpotLight;
        public string ReflectorTexture;
    }

    /// <summary>Where a decal sits: position in Translation, rotation in the 3x3 part.</summary>
    public struct MyDecalTopoData
    {
        public MatrixD WorldMatrix;
    }
}

namespace VRage.Render.Scene
{
    /// <summary>An object of the render scene; its components (lights, renderables, voxel cells) point back to it.</summary>
    public class MyActor
    {
        public uint ID;
        public bool IsDestroyed;
        public bool IsVisible = true;
        public MatrixD WorldMatrix = MatrixD.Identity;
        public readonly List<MyActorComponent> Components = new List<MyActorComponent>();

        public void AddComponent(MyActorComponent component)
        {
            component.Owner = this;
            Components.Add(component);
        }
    }
}

namespace VRage.Render.Scene.Components
{
    public class MyActorComponent
    {
        public MyActor Owner;
    }
}
