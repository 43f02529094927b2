// Stand-in for Unity's Application, Screen, Debug and SystemLanguage.
using System;
using System.Globalization;
using System.IO;
namespace UnityEngine
{
    public enum SystemLanguage { Chinese = 6, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42 }

    public static partial class Application
    {
        static string data;
        static string Repo(string d) { for (; d != null; d = Path.GetDirectoryName(d)) if (File.Exists(Path.Combine(d, "src", "CatDesktop.csproj"))) return d; return null; }
        public static string dataPath => data ??= Path.Combine(Repo(Directory.GetCurrentDirectory()) ?? Repo(AppContext.BaseDirectory) ?? throw new DirectoryNotFoundException("no src/CatDesktop.csproj above the current folder"), "src", "Assets");
        public static string persistentDataPath => Path.Combine(Path.GetTempPath(), "CatDesktop");
        public static bool isEditor => false;
        public static string unityVersion => "6000.0.0f1";
        public static int targetFrameRate { get; set; } = 60;
        /// <summary>
        /// Any zh culture reads as ChineseSimplified and every other language as Unknown here,
        /// unlike Unity, which reports the operating system's language.
        /// </summary>
        public static SystemLanguage systemLanguage => CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "zh" ? SystemLanguage.ChineseSimplified : SystemLanguage.Unknown;
        public static void Quit(int exitCode = 0) { if (EngineLoop.Quitting) return; EngineLoop.Quitting = true; EngineLoop.ExitCode = exitCode; }
    }

    public static class Screen
    {
        public static int width => 1280;
        public static int height => 720;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception exception) => Console.WriteLine(exception);
    }
}
