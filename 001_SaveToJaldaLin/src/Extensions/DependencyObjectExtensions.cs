using System.Windows;
using System.Windows.Media;

namespace SaveToJaldaLin.Extensions;

public static class DependencyObjectExtensions
{
    /// <summary>
    /// The nearest ancestor of type T in the visual tree (the logical tree where there is no visual parent).
    /// </summary>
    public static T? FindAncestor<T>(this DependencyObject element) where T : DependencyObject
    {
        var parent = GetParent(element);
        while (parent != null && parent is not T)
            parent = GetParent(parent);

        return parent as T;
    }

    private static DependencyObject? GetParent(DependencyObject element)
    {
        var visualParent = element is Visual ? VisualTreeHelper.GetParent(element) : null;
        return visualParent ?? LogicalTreeHelper.GetParent(element);
    }
}
