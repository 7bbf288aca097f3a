/*
 * Reroutes three of the game's render methods through detours that feed the native tracing core,
 * and then installs the core's gate. Install looks up the game's types, methods and fields by
 * reflection on the calling thread. It then installs the three hooks and the gate on the render
 * thread, keeping function pointers to the original methods. Each frame, DoWorkDetour sends the
 * camera, matrices and sun to the core before the G-buffer resolve, and the resolve's command list
 * after it. The two lighting-pass detours bind the core's lighting on the pass context before
 * calling the original. Every detour calls the original even when its own work throws, and only
 * the first error is logged.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using SharpDX;
using SharpDX.Direct3D11;
using VRage.Generics;
using VRage.Render;
using VRage.Render.Scene.Components;
using VRageMath;
using VRageRender;

namespace SpaceEngineers.RTHWAccel
{
    // Detours on the game's lighting stage, installed on the render thread; the original methods are
    // called back through function pointers.
    static unsafe class LightingHooks
    {
        /// <summary>
        /// Pointers to the original methods, returned by the hook transaction; the detours call
        /// through them, so each signature must match the hooked method with its instance as the
        /// first argument.
        /// </summary>
        static delegate* managed<object, int> s_doWork;
        static delegate* managed<object, object, object, void> s_renderDirectional;
        static delegate* managed<object, object, object, object, void> s_renderLights;

        /// <summary>
        /// Fields read in the detours: the resolver's finished context, that context's command
        /// list, and the render context's device context.
        /// </summary>
        static FieldInfo s_finishedContextField;
        static FieldInfo s_commandListField;
        static FieldInfo s_deviceContextField;

        // The environment's camera position and matrices, read by reflection.
        static FieldInfo s_environmentField;
        static FieldInfo s_matricesField;
        static FieldInfo s_environmentDataField;
        static FieldInfo s_cameraPositionField;
        static FieldInfo[] s_matrixFields;

        /// <summary>
        /// The game's render resolution, read as a static property.
        /// </summary>
        static PropertyInfo s_resolutionProperty;
        /// <summary>
        /// Zero until the first hook error is logged, then one.
        /// </summary>
        static int s_errorLogged;

        public static void Install(Assembly render11)
        {
            Type gbufferResolver = GameReflection.Type(render11, "VRage.Render11.GBufferResolve.MyGBufferResolver");
            Type lightsRendering = GameReflection.Type(render11, "VRage.Render11.LightingStage.MyLightsRendering");
            Type renderContext = GameReflection.Type(render11, "VRage.Render11.RenderContext.MyRenderContext");
            Type finishedContext = GameReflection.Type(render11, "VRage.Render11.RenderContext.MyFinishedContext");
            Type cullQuery = GameReflection.Type(render11, "VRage.Render11.Culling.MyCullQuery");
            Type srvTexture = GameReflection.Type(render11, "VRage.Render11.Resources.ISrvTexture");
            Type rtvTexture = GameReflection.Type(render11, "VRage.Render11.Resources.IRtvTexture");
            Type cullResults = GameReflection.Type(render11, "VRage.Render11.Culling.MyCullResults");

            // Methods are matched by their parameter types as well as their names.
            MethodInfo doWork = GameReflection.Method(gbufferResolver, "DoWork", cullQuery);
            MethodInfo directional = GameReflection.Method(lightsRendering, "RenderDirectionalEnvironmentLight",
                renderContext, srvTexture, rtvTexture);
            MethodInfo render = GameReflection.Method(lightsRendering, "Render",
                renderContext, cullResults, srvTexture, rtvTexture);

            s_finishedContextField = GameReflection.Field(gbufferResolver, "m_fc");
            s_commandListField = GameReflection.Field(finishedContext, "CommandList");
            s_deviceContextField = GameReflection.Field(renderContext, "m_deviceContext");

            Type render11Type = GameReflection.Type(render11, "VRageRender.MyRender11");
            Type environmentType = GameReflection.Type(render11, "VRageRender.MyEnvironment");
            Type matricesType = GameReflection.Type(render11, "VRageRender.MyEnvironmentMatrices");
            s_environmentField = GameReflection.Field(render11Type, "Environment");
            s_matricesField = GameReflection.Field(environmentType, "Matrices");
            s_environmentDataField = GameReflection.Field(environmentType, "Data");
            s_cameraPositionField = GameReflection.Field(matricesType, "CameraPosition");
            // The order of these names fixes where each matrix lands in RtFrame.
            s_matrixFields = new[] { "ViewAt0", "InvViewAt0", "Projection", "InvProjection",
                "ViewProjectionAt0", "InvViewProjectionAt0" }.Select(name => GameReflection.Field(matricesType, name)).ToArray();

            s_resolutionProperty = GameReflection.Property(render11Type, "ResolutionI");

            // The hooks and the gate are installed on the render thread, which is where the hooked
            // methods run.
            RenderThread.Run(delegate
            {
                using (var transaction = new HookTransaction())
                {
                    // Own supplies the detour by name, so renaming a detour method breaks this
                    // lookup.
                    s_doWork = (delegate*<object, int>)transaction.Install(doWork,
                        Own("DoWorkDetour"));
                    s_renderDirectional = (delegate*<object, object, object, void>)transaction.Install(directional,
                        Own("RenderDirectionalDetour"));
                    s_renderLights = (delegate*<object, object, object, object, void>)transaction.Install(render,
                        Own("RenderLightsDetour"));
                    // Commit is reached only after all three Installs have returned.
                    transaction.Commit();
                }
                // The gate goes in after the hooks are committed; a nonzero status throws out of
                // the render-thread delegate.
                int gateStatus = NativeApi.RtInstallGate();
                if (gateStatus != 0) throw new DetourException("the gate on ExecuteCommandList could not be installed " +
                    "(" + gateStatus + ")");
            });
            Log.Info("Lighting hooks installed (MyGBufferResolver.DoWork, MyLightsRendering.Render, " +
                "RenderDirectionalEnvironmentLight, gate).");
        }

        // Around the G-buffer resolve: the frame's camera, matrices, sun and constants go to the core first;
        // after the game's work its command list is handed on.
        static int DoWorkDetour(object cullQuery)
        {
            try
            {
                // Size is set first so the core can check the struct it receives.
                var frame = new RtFrame { Size = (uint)sizeof(RtFrame) };
                // The static property and fields are read with a null target.
                var resolution = (Vector2I)s_resolutionProperty.GetValue(null);
                frame.Width = (uint)resolution.X;
                frame.Height = (uint)resolution.Y;
                var environment = s_environmentField.GetValue(null);
                var matrices = s_matricesField.GetValue(environment);
                var camera = (Vector3D)s_cameraPositionField.GetValue(matrices);
                frame.CameraPosition[0] = camera.X;
                frame.CameraPosition[1] = camera.Y;
                frame.CameraPosition[2] = camera.Z;
                // The six matrices lie one after the other in RtFrame, in the order of s_matrixFields.
                for (int i = 0; i < s_matrixFields.Length; i++)
                    Copy((Matrix)s_matrixFields[i].GetValue(matrices), frame.ViewAt0 + 16 * i);
                var sun = (MyEnvironmentData)s_environmentDataField.GetValue(environment);
                frame.SunDirection[0] = sun.SunDirection.X;
                frame.SunDirection[1] = sun.SunDirection.Y;
                frame.SunDirection[2] = sun.SunDirection.Z;
                frame.SunDiffuse = sun.SunDiffuse;
                frame.SunColor[0] = sun.SunColor.X;
                frame.SunColor[1] = sun.SunColor.Y;
                frame.SunColor[2] = sun.SunColor.Z;
                frame.GameFrame = GameFrame.Capture();
                // A size of zero tells the core that no game frame was captured.
                frame.GameFrameSize = frame.GameFrame == IntPtr.Zero ? 0u : (uint)GameFrame.Size;
                NativeApi.RtSetFrame(ref frame);
            }
            catch (Exception exception) { LogOnce("frame", exception); }
            // The game's own work runs between the two steps, and its result is passed back
            // unchanged.
            int result = s_doWork(cullQuery);
            try
            {
                // The finished context is read only after the original has run, so it holds this
                // call's command list.
                var finished = s_finishedContextField.GetValue(null);
                var commandList = finished == null ? null : s_commandListField.GetValue(finished) as CppObject;
                // A zero pointer is passed when there is no finished context or command list.
                NativeApi.RtSetLightingList(commandList == null ? IntPtr.Zero : commandList.NativePointer);
            }
            catch (Exception exception) { LogOnce("lighting list", exception); }
            return result;
        }

        // The sun pass: the core binds its lighting on the pass's context, and learns when the pass is recorded.
        static void RenderDirectionalDetour(object renderContext, object srv, object rtv)
        {
            // Starts at zero, so if the lookup fails RtSunPassRecorded still runs, with a zero
            // context.
            nint context = IntPtr.Zero;
            try
            {
                context = NativeContext(renderContext);
                NativeApi.RtBindLighting(context);
            }
            catch (Exception exception) { LogOnce("directional pass", exception); }
            s_renderDirectional(renderContext, srv, rtv);
            // Called after the original pass, so the core learns the sun pass was recorded only
            // once the game has issued it.
            try { NativeApi.RtSunPassRecorded(context); }
            catch (Exception exception) { LogOnce("directional pass", exception); }
        }

        // The lamp pass: its shaders read the traced overlay and the lamp scale, which the core binds first.
        static void RenderLightsDetour(object renderContext, object cullResults, object srv, object rtv)
        {
            try { NativeApi.RtBindLighting(NativeContext(renderContext)); }
            catch (Exception exception) { LogOnce("lamp pass", exception); }
            // The original lamp pass always runs, even if the binding threw.
            s_renderLights(renderContext, cullResults, srv, rtv);
        }

        static MethodInfo Own(string name)
        {
            // Null when no static non-public method has that name.
            return typeof(LightingHooks).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
        }

        // Only the first hook error is logged.
        static void LogOnce(string what, Exception exception)
        {
            // Exchange makes the first-error check atomic, so concurrent detours log at most one
            // error between them.
            if (Interlocked.Exchange(ref s_errorLogged, 1) == 0) Log.Error("Lighting hook: " + what, exception);
        }

        static nint NativeContext(object renderContext)
        {
            // A null or non-DeviceContext field gives a zero pointer rather than an exception.
            var context = s_deviceContextField.GetValue(renderContext) as DeviceContext;
            return context == null ? IntPtr.Zero : context.NativePointer;
        }

        // A matrix row by row into sixteen floats.
        static void Copy(VRageMath.Matrix m, float* d)
        {
            // Row-major order: M11 to M14 fill the first four floats, and M41 to M44 the last
            // four.
            d[0] = m.M11; d[1] = m.M12; d[2] = m.M13; d[3] = m.M14;
            d[4] = m.M21; d[5] = m.M22; d[6] = m.M23; d[7] = m.M24;
            d[8] = m.M31; d[9] = m.M32; d[10] = m.M33; d[11] = m.M34;
            d[12] = m.M41; d[13] = m.M42; d[14] = m.M43; d[15] = m.M44;
        }
    }
}
