// Stand-in for one UI Automation element of the Claude desktop's page (part of the stand-in for
// UI Automation, see CUIAutomationClass): its cached properties, its children, and the control
// patterns it offers, each acting on the page that built it.
using System;
using System.Collections.Generic;

namespace UIAutomationClient
{
    internal sealed class Element : IUIAutomationElement, IUIAutomationElementArray, IUIAutomationInvokePattern, IUIAutomationValuePattern,
        IUIAutomationRangeValuePattern, IUIAutomationExpandCollapsePattern, IUIAutomationTogglePattern, IUIAutomationSelectionItemPattern,
        IUIAutomationTextPattern, IUIAutomationTextRange
    {
        public const int Button = 50000, CheckBox = 50002, Edit = 50004, Hyperlink = 50005, Menu = 50009, MenuItem = 50011, Spinner = 50016,
            Text = 50020, Group = 50026, Document = 50030, SplitButton = 50031, Window = 50032, Pane = 50033;

        public int Type = Group, Enabled = 1, Focus;
        public string Name = "", AutomationId = "", Role = "", Aria = "", Value;
        public Element Parent;
        public readonly List<Element> Children = new List<Element>();
        public Action OnInvoke, OnToggle, OnSelect;
        public Action<string> OnSetValue;
        public Action<double> OnSetRange;
        public Action<bool> OnExpand;
        public Func<bool> Expanded, Toggled;
        public Func<string> Content;
        public Func<double> Range;

        public Element(int type, string name, string role = "") { Type = type; Name = name; Role = role; }

        public Element Add(params Element[] children)
        {
            foreach (Element child in children) { child.Parent = this; Children.Add(child); }
            return this;
        }

        public string CachedName { get { return Name; } }
        public int CachedControlType { get { return Type; } }
        public int CachedIsEnabled { get { return Enabled; } }
        public int CachedHasKeyboardFocus { get { return Focus; } }
        public string CachedAutomationId { get { return AutomationId; } }

        public object GetCachedPropertyValue(int propertyId)
        {
            switch (propertyId)
            {
                case UIA_PropertyIds.UIA_ValueValuePropertyId: return Value;
                case 30101: return Role;
                case 30102: return Aria;
                case 30047: return Range == null ? (object)null : Range();
                default: return null;
            }
        }

        /// <summary>
        /// Current values come from the same fields as cached ones, with Range read live for both;
        /// real UI Automation keeps cached values from when the cache was built and fetches current
        /// ones afresh.
        /// </summary>
        public object GetCurrentPropertyValue(int propertyId) { return GetCachedPropertyValue(propertyId); }

        public object GetCurrentPattern(int patternId)
        {
            switch (patternId)
            {
                case UIA_PatternIds.UIA_InvokePatternId: return OnInvoke == null ? null : this;
                case UIA_PatternIds.UIA_ValuePatternId: return OnSetValue == null ? null : this;
                case UIA_PatternIds.UIA_RangeValuePatternId: return OnSetRange == null ? null : this;
                case UIA_PatternIds.UIA_ExpandCollapsePatternId: return Expanded == null ? null : this;
                case UIA_PatternIds.UIA_SelectionItemPatternId: return OnSelect == null ? null : this;
                case UIA_PatternIds.UIA_TextPatternId: return Content == null ? null : this;
                case UIA_PatternIds.UIA_TogglePatternId: return Toggled == null ? null : this;
                default: return null;
            }
        }

        public IUIAutomationElementArray GetCachedChildren() { return this; }
        public IUIAutomationElement GetCachedParent() { return Parent; }
        public int Length { get { return Children.Count; } }
        public IUIAutomationElement GetElement(int index) { return Children[index]; }

        public void Invoke() { OnInvoke(); }
        public void SetValue(string val) { OnSetValue(val); }
        public void SetValue(double val) { OnSetRange(val); }
        public ExpandCollapseState CurrentExpandCollapseState
        {
            get { return Expanded() ? ExpandCollapseState.ExpandCollapseState_Expanded : ExpandCollapseState.ExpandCollapseState_Collapsed; }
        }
        public void Expand() { OnExpand(true); }
        public void Collapse() { OnExpand(false); }
        public ToggleState CurrentToggleState { get { return Toggled() ? ToggleState.ToggleState_On : ToggleState.ToggleState_Off; } }
        public void Toggle() { OnToggle(); }
        public void Select() { OnSelect(); }
        public IUIAutomationTextRange DocumentRange { get { return this; } }
        public IUIAutomationTextRange RangeFromChild(IUIAutomationElement child) { return (Element)child; }
        /// <summary>
        /// maxLength is ignored here; UI Automation cuts the text to maxLength characters unless it
        /// is -1.
        /// </summary>
        public string GetText(int maxLength) { return Content != null ? Content() : Name; }
    }
}
