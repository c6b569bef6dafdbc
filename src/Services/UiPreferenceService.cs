using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ErgoWatchPro.Services;

public static class UiPreferenceService
{
    /// <summary>
    /// Sets ToolTipService.IsEnabled on every element under root. Both trees are walked: the logical
    /// tree reaches content that is not templated yet, the visual tree reaches template parts.
    /// </summary>
    public static void ApplyTooltips(DependencyObject root, bool enabled)
    {
        var seen = new HashSet<DependencyObject>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (!seen.Add(node))
                continue;

            ToolTipService.SetIsEnabled(node, enabled);
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
                pending.Push(child);
            if (node is Visual)
            {
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                    pending.Push(VisualTreeHelper.GetChild(node, i));
            }
        }
    }
}
