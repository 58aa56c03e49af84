using System.Collections.Generic;

namespace BRALEVEX.OutlookAddin.Ipc
{
    /// <summary>
    /// Pure visibility rule for the sidebar: it counts as in front only when
    /// the foreground root window is one of the windows that currently host
    /// a visible sidebar.
    /// </summary>
    internal static class SidebarForegroundRule
    {
        /// <param name="foregroundRootWindow">
        /// IntPtr of the foreground top-level window (GA_ROOT applied), or
        /// <see cref="System.IntPtr.Zero"/> when none qualifies/can be found.
        /// </param>
        /// <param name="windowsWithVisibleSidebar">
        /// Top-level handles that currently host a visible sidebar,
        /// i.e. the candidates that may legitimately show.
        /// </param>
        internal static bool IsSidebarInFront(
            System.IntPtr foregroundRootWindow,
            ICollection<System.IntPtr> windowsWithVisibleSidebar)
        {
            // A zero handle means no foreground window was found, and a null collection means no
            // host. Both yield false instead of throwing.
            if (foregroundRootWindow == System.IntPtr.Zero || windowsWithVisibleSidebar == null)
            {
                return false;
            }

            // Matching is by exact handle, so callers must pass root handles. A child window of a
            // host never matches.
            return windowsWithVisibleSidebar.Contains(foregroundRootWindow);
        }
    }
}
