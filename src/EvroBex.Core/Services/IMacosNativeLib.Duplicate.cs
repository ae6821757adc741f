/*
 * Declares native macOS calls covering the status icon and its menu items, screen-recording checks
 * and capture, CPU and memory usage, user names, process ticks and the OS version. MenuAction
 * callbacks are marshalled as function pointers, so the managed delegate must stay referenced for
 * as long as native code may invoke it, or the garbage collector can reclaim it.
 */
using System;
using System.Runtime.InteropServices;
using EvroBex.Contracts.Models.ResourcesUsage;

namespace EvroBex.Core.Services
{
    public interface IMacosNativeLib
    {
        public delegate void MenuAction();

        void AddMenuItem(string title, [MarshalAs(UnmanagedType.FunctionPtr)] MenuAction func, bool hidden);
        bool CanRecordScreen();
        int GetScreenCount();
        /// <summary>
        /// Returns a native pointer to the captured data and reports length, width and height
        /// through out parameters alongside it.
        /// </summary>
        nint CaptureScreen(out int length, out int width, out int height);
        void ClearMenuItems();
        CpuUsage GetCpuUsage();
        string GetCurrentProcessUser();
        string GetCurrentUser();
        MemoryUsage GetMemoryUsage();
        Version GetOsVersion();
        long GetProcessTotalTicksById(int processId);
        void RemoveStatusIcon();
        void SetStatusIcon(string title, byte[] img, [MarshalAs(UnmanagedType.FunctionPtr)] MenuAction doubleClickAction);
    }
}
