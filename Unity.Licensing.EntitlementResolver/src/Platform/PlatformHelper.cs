/*
 * Answers platform questions: which operating system runs, the environment name remote calls use,
 * and where a named pipe of a given name lives.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Unity.Licensing.Platform
{
    public static class PlatformHelper
    {
        public static bool IsWindows => OperatingSystem.IsWindows();
        public static bool IsOSX => OperatingSystem.IsMacOS();
        public static bool IsLinux => OperatingSystem.IsLinux();
        public static bool IsWindows10OrGreater => OperatingSystem.IsWindowsVersionAtLeast(10);

        /// <summary>
        /// The environment name appended to remote service URLs.
        /// </summary>
        public static string CurrentEnvironment { get; set; } = "production";

        public static string OSVersion => RuntimeInformation.OSDescription;

        /// <summary>
        /// The file system path of the pipe: under \\.\pipe\ on Windows, a socket file in the
        /// temporary folder elsewhere, where .NET places pipes that are named without a path.
        /// </summary>
        public static string GetPipeFullPath(string pipeName)
        {
            return IsWindows ? @"\\.\pipe\" + pipeName : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        }

        /// <summary>
        /// The name a pipe server stream is created with.
        /// </summary>
        public static string GetServerPipePath(string pipeName)
        {
            return IsWindows ? pipeName : GetPipeFullPath(pipeName);
        }

        public static bool PipeIsAlreadyOpened(string pipeName)
        {
            return File.Exists(GetPipeFullPath(pipeName));
        }
    }
}
