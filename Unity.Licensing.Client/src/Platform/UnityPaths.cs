/*
 * Where the client keeps its files. Everything lives under the user's home folder (the HOME
 * variable on Linux and macOS, the user profile on Windows), so pointing HOME elsewhere moves all
 * of it: the Unity user directory, the license roots, the services configuration and its cache,
 * and the named mutexes used off Windows.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Unity.Licensing.Platform.FileSystem
{
    public static class UnityPaths
    {
        static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        /// <summary>
        /// The per-user Unity folder: %APPDATA%\Unity on Windows, ~/Library/Application Support/Unity
        /// on macOS and ~/.config/unity3d/Unity elsewhere.
        /// </summary>
        public static string UnityUserDirectory =>
            PlatformHelper.IsWindows ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Unity")
            : PlatformHelper.IsOSX ? Path.Combine(Home, "Library", "Application Support", "Unity")
            : Path.Combine(Home, ".config", "unity3d", "Unity");

        /// <summary>
        /// The common data folder shared by the licensing tools.
        /// </summary>
        static string UnityCommonDirectory =>
            PlatformHelper.IsWindows ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Unity")
            : Path.Combine(Home, ".local", "share", "unity3d", "Unity");

        /// <summary>
        /// The folders searched for license files, the user's own first.
        /// </summary>
        public static IEnumerable<string> LicensePaths => new[] { UnityUserDirectory, UnityCommonDirectory };

        public static string ServicesConfigurationFile => Path.Combine(UnityCommonDirectory, "config", "services-config.json");

        public static string CachedRemoteServicesConfigurationFile => Path.Combine(UnityUserDirectory, "config", "remote-services-config.json");

        /// <summary>
        /// The name of a machine-wide mutex; off Windows it is named after a file path under the user's folder.
        /// </summary>
        public static string GetMutexPath(string name) => PlatformHelper.IsWindows ? name : Path.Combine(UnityUserDirectory, name).Replace(Path.DirectorySeparatorChar, '_');
    }
}
