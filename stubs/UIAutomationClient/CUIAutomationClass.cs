// Stand-in for UI Automation's CUIAutomation coclass, over the Claude desktop's page (Page): the
// stand-in window (stubs/claude.c) shows nothing itself; what UI Automation would read from it is
// the page that this process keeps.
using System;

namespace UIAutomationClient
{
    public class CUIAutomationClass : IUIAutomation
    {
        private static readonly Page Page = new Page();

        private sealed class Condition : IUIAutomationCondition { }

        private sealed class CacheRequest : IUIAutomationCacheRequest
        {
            public TreeScope TreeScope { get; set; }
            public IUIAutomationCondition TreeFilter { get; set; }
            public void AddProperty(int propertyId) { }
        }

        public IUIAutomationCondition RawViewCondition { get { return new Condition(); } }
        public IUIAutomationCacheRequest CreateCacheRequest() { return new CacheRequest(); }

        public IUIAutomationElement ElementFromHandleBuildCache(IntPtr hwnd, IUIAutomationCacheRequest cacheRequest)
        {
            if (hwnd == IntPtr.Zero) throw new ArgumentException("No window", "hwnd");
            return Page.Build();
        }

        public int CompareElements(IUIAutomationElement el1, IUIAutomationElement el2) { return el1 == el2 ? 1 : 0; }
    }
}
