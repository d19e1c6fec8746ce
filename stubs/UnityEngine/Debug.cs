// Stands in for the Unity engine: logging to the console, and the device queries the library asks.
using System;

namespace UnityEngine
{
    public interface ILogger
    {
        void Log(string tag, object message);
        void LogWarning(string tag, object message);
        void LogError(string tag, object message);
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new ConsoleLogger();

        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            // The text prefix stands in for Unity's log type, which Unity does not add to the
            // message.
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        class ConsoleLogger : ILogger
        {
            public void Log(string tag, object message)
            {
                Debug.Log(tag + ": " + message);
            }

            public void LogWarning(string tag, object message)
            {
                Debug.LogWarning(tag + ": " + message);
            }

            public void LogError(string tag, object message)
            {
                Debug.LogError(tag + ": " + message);
            }
        }
    }

    public static class Application
    {
        public static string streamingAssetsPath => System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
    }

    public enum TextureFormat
    {
        ASTC_RGB_6x6 = 49
    }

    public static class SystemInfo
    {
        /// <summary>
        /// No GPU here, so no compressed texture format is supported.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format)
        {
            // A fixed answer in this stub; Unity answers from the graphics device in use.
            return false;
        }
    }
}
