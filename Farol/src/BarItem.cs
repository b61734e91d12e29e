using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Farol;

/// <summary>
/// A segment that is also an automation element, so the name it carries in
/// AutomationProperties.Name is exposed to accessibility tools.
/// </summary>
internal class BarItem : Border
{
    /// <summary>
    /// This peer takes its name from AutomationProperties.Name on the element, which puts each
    /// segment in the automation tree with that name.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
}
