using System;

namespace SpaceEngineers.RTHWAccel
{
    // The native layer's log; debug lines are written only while diagnostics are on.
    static class Log
    {
        public static bool Diagnostics { get; set; }

        /// <summary>
        /// The caller builds the message even when diagnostics are off and it is dropped.
        /// </summary>
        public static void Debug(string message) { if (Diagnostics) NativeApi.Log(0, message); }
        /// <summary>
        /// Levels passed to the native log: 0 debug, 1 info, 2 warning, 3 error.
        /// </summary>
        public static void Info(string message) { NativeApi.Log(1, message); }
        public static void Warning(string message) { NativeApi.Log(2, message); }
        public static void Error(string message) { NativeApi.Log(3, message); }
        public static void Error(string message, Exception exception)
        {
            NativeApi.Log(3, message + ": " + exception);
        }
    }
}
