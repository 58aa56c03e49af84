/*
 * Decides whether a window should be drawn dark, first from the current user's Office UI Theme
 * registry value and, only when that value is missing or not one of the handled modes, from the
 * window's DWM dark-mode attribute. Returns false when nothing indicates dark.
 */
using System;
using BRALEVEX.OutlookAddin.Infrastructure;
using Microsoft.Win32;

namespace BRALEVEX.OutlookAddin.Sidebar
{
    /// <summary>
    /// Erkennt den expliziten Outlook-/Office-Modus und nutzt den
    /// DWM-Fallback nur, wenn kein bekannter Modus eingestellt ist.
    /// </summary>
    internal static class ThemeDetector
    {
        private const int DwmUseImmersiveDarkMode = 20;
        private const int DwmUseImmersiveDarkModeBefore20H1 = 19;
        private const int OfficeDarkGray = 3;
        private const int OfficeBlack = 4;
        private const int OfficeWhite = 5;
        private const int OfficeUseSystemSetting = 6;
        private const int OfficeColorful = 7;

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(
            IntPtr hwnd,
            int attribute,
            out int value,
            int valueSize);

        internal static bool IsDarkForWindow(IntPtr hwnd)
        {
            int officeTheme;
            if (TryReadDword(
                "Software\\Microsoft\\Office\\16.0\\Common",
                "UI Theme",
                out officeTheme))
            {
                // Dark gray and black mean dark; white, colorful and 0 mean light.
                if (officeTheme == OfficeDarkGray || officeTheme == OfficeBlack)
                    return true;
                if (officeTheme == OfficeWhite || officeTheme == OfficeColorful ||
                    officeTheme == 0)
                    return false;
                // Follows the Windows apps setting, where AppsUseLightTheme 0 means dark; if that
                // value cannot be read the result is light, without trying DWM.
                if (officeTheme == OfficeUseSystemSetting)
                {
                    int appsUseLightTheme;
                    return TryReadDword(
                        "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
                        "AppsUseLightTheme",
                        out appsUseLightTheme) && appsUseLightTheme == 0;
                }
            }

            // Tries the current attribute first and the older one only if the first call fails; a
            // returned value of 1 means dark, 0 light. A zero handle skips both and yields light.
            if (hwnd != IntPtr.Zero)
            {
                int dark;
                if (DwmGetWindowAttribute(
                    hwnd, DwmUseImmersiveDarkMode, out dark, 4) == 0)
                    return dark != 0;
                if (DwmGetWindowAttribute(
                    hwnd, DwmUseImmersiveDarkModeBefore20H1, out dark, 4) == 0)
                    return dark != 0;
            }
            return false;
        }

        private static bool TryReadDword(string path, string name, out int value)
        {
            value = 0;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path, false))
                {
                    object raw = key == null ? null : key.GetValue(name);
                    // Only DWORD values, which arrive as a boxed int, count; a missing key,
                    // missing value or other type returns false with value 0.
                    if (raw is int) { value = (int)raw; return true; }
                }
            }
            catch (Exception exception)
            {
                AsyncLog.Warn("Design-Einstellung konnte nicht bestimmt werden: " + exception.Message);
            }
            return false;
        }
    }
}
