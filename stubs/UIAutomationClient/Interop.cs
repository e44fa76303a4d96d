// Stand-in for the Windows UI Automation COM interop (UIAutomationClient imported by tlbimp): the
// shapes that ClaudeDesktopBridge calls, with UI Automation's own id values. There is no COM here.
namespace UIAutomationClient
{
    /// <summary>
    /// UI Automation's TreeScope also has None, Parent and Ancestors, which are absent here.
    /// </summary>
    public enum TreeScope { TreeScope_Element = 1, TreeScope_Children = 2, TreeScope_Descendants = 4, TreeScope_Subtree = 7 }

    public enum ExpandCollapseState { ExpandCollapseState_Collapsed = 0, ExpandCollapseState_Expanded = 1, ExpandCollapseState_PartiallyExpanded = 2, ExpandCollapseState_LeafNode = 3 }

    public enum ToggleState { ToggleState_Off = 0, ToggleState_On = 1, ToggleState_Indeterminate = 2 }

    public static class UIA_PatternIds
    {
        public const int UIA_InvokePatternId = 10000;
        public const int UIA_ValuePatternId = 10002;
        public const int UIA_RangeValuePatternId = 10003;
        public const int UIA_ExpandCollapsePatternId = 10005;
        public const int UIA_SelectionItemPatternId = 10010;
        public const int UIA_TextPatternId = 10014;
        public const int UIA_TogglePatternId = 10015;
    }

    /// <summary>
    /// Only the value property id is declared, whereas UI Automation's class has a constant for
    /// every property.
    /// </summary>
    public static class UIA_PropertyIds
    {
        public const int UIA_ValueValuePropertyId = 30045;
    }

    public interface IUIAutomationCondition { }

    public interface IUIAutomationCacheRequest
    {
        TreeScope TreeScope { get; set; }
        IUIAutomationCondition TreeFilter { get; set; }
        void AddProperty(int propertyId);
    }

    public interface IUIAutomation
    {
        IUIAutomationCondition RawViewCondition { get; }
        IUIAutomationCacheRequest CreateCacheRequest();
        IUIAutomationElement ElementFromHandleBuildCache(System.IntPtr hwnd, IUIAutomationCacheRequest cacheRequest);
        int CompareElements(IUIAutomationElement el1, IUIAutomationElement el2);
    }

    public interface IUIAutomationElement
    {
        string CachedName { get; }
        int CachedControlType { get; }
        int CachedIsEnabled { get; }
        int CachedHasKeyboardFocus { get; }
        string CachedAutomationId { get; }
        object GetCachedPropertyValue(int propertyId);
        object GetCurrentPropertyValue(int propertyId);
        object GetCurrentPattern(int patternId);
        IUIAutomationElementArray GetCachedChildren();
        IUIAutomationElement GetCachedParent();
    }

    public interface IUIAutomationElementArray
    {
        int Length { get; }
        IUIAutomationElement GetElement(int index);
    }

    public interface IUIAutomationTextRange { string GetText(int maxLength); }

    public interface IUIAutomationTextPattern
    {
        IUIAutomationTextRange DocumentRange { get; }
        IUIAutomationTextRange RangeFromChild(IUIAutomationElement child);
    }

    public interface IUIAutomationInvokePattern { void Invoke(); }

    public interface IUIAutomationValuePattern { void SetValue(string val); }

    public interface IUIAutomationRangeValuePattern { void SetValue(double val); }

    public interface IUIAutomationExpandCollapsePattern
    {
        ExpandCollapseState CurrentExpandCollapseState { get; }
        void Expand();
        void Collapse();
    }

    public interface IUIAutomationTogglePattern
    {
        ToggleState CurrentToggleState { get; }
        void Toggle();
    }

    public interface IUIAutomationSelectionItemPattern { void Select(); }
}
