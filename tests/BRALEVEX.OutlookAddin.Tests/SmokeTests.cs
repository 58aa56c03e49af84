using System.Collections.Generic;
using BRALEVEX.OutlookAddin.Ipc;
using Xunit;

namespace BRALEVEX.OutlookAddin.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Rule() { Assert.False(SidebarForegroundRule.IsSidebarInFront(System.IntPtr.Zero, new List<System.IntPtr>())); }
    }
}
