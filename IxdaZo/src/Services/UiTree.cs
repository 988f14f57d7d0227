/*
 * Small walks over the visual tree: stopping every progress ring under an element (a ring left
 * spinning in a page that is leaving keeps the compositor busy), emptying a panel, and taking an
 * element out of whatever parent holds it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Services;

public static class UiTree
{
    public static void DeactivateProgressRings(DependencyObject? root)
    {
        if (root is null) return;
        if (root is ProgressRing ring) ring.IsActive = false;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
            DeactivateProgressRings(VisualTreeHelper.GetChild(root, i));
    }

    public static void ClearPanel(Panel panel)
    {
        DeactivateProgressRings(panel);
        panel.Children.Clear();
    }

    public static void DetachFromParent(UIElement? element)
    {
        if (element is null) return;
        switch (VisualTreeHelper.GetParent(element) ?? (element as FrameworkElement)?.Parent)
        {
            case Panel panel: panel.Children.Remove(element); break;
            case ContentControl control when ReferenceEquals(control.Content, element): control.Content = null; break;
            case ContentPresenter presenter when ReferenceEquals(presenter.Content, element): presenter.Content = null; break;
            case Border border when ReferenceEquals(border.Child, element): border.Child = null; break;
            case Viewbox box when ReferenceEquals(box.Child, element): box.Child = null; break;
        }
    }
}
