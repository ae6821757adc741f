/*
 * Abstracts the macOS native helper calls: status-bar icon and menu items, screen count, capture
 * and permission check, CPU and memory readings, OS version, process ticks and user names.
 * MenuAction is the callback type handed to native menu code.
 */
using EvroBex.Contracts.Models.ResourcesUsage;

namespace EvroBex.Core.Services;

public interface IMacosNativeLib
{
    void AddMenuItem(string title, MenuAction func, bool hidden = false);
    bool CanRecordScreen();
    nint CaptureScreen(out int length, out int width, out int height);
    void ClearMenuItems();
    int GetScreenCount();
    CpuUsage GetCpuUsage();
    string GetCurrentUser();
    MemoryUsage GetMemoryUsage();
    Version GetOsVersion();
    long GetProcessTotalTicksById(int processId);
    string GetCurrentProcessUser();
    void RemoveStatusIcon();
    void SetStatusIcon(string title, byte[] image, MenuAction doubleClickAction);
    public delegate void MenuAction();
}
