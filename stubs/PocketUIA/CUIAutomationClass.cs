// Stand-in for UI Automation's CUIAutomation coclass.
using System;

namespace PocketUIA
{
    public class CUIAutomationClass : IUIAutomation
    {
        private sealed class Condition : IUIAutomationCondition { }

        private sealed class CacheRequest : IUIAutomationCacheRequest
        {
            public TreeScope TreeScope { get; set; }
            public IUIAutomationCondition TreeFilter { get; set; }
            public void AddProperty(int propertyId) { }
        }

        public IUIAutomationCondition RawViewCondition { get { return new Condition(); } }
        public IUIAutomationCacheRequest CreateCacheRequest() { return new CacheRequest(); }
        public IUIAutomationElement ElementFromHandleBuildCache(IntPtr hwnd, IUIAutomationCacheRequest cacheRequest) { throw new NotImplementedException(); }
        public int CompareElements(IUIAutomationElement el1, IUIAutomationElement el2) { return el1 == el2 ? 1 : 0; }
    }
}
