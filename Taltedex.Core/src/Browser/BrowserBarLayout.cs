namespace Taltedex.Core.Browser;

/// <summary>Decides whether the browser window's two bars sit side by side or stack.</summary>
public static class BrowserBarLayout
{
    /// <summary>Gap between the controls and the field.</summary>
    public const double Spacing = 8;
    /// <summary>Horizontal margins deducted from the bar's width.</summary>
    public const double Margins = 32;

    /// <param name="accessibility">When on, the bars always stack.</param>
    /// <param name="icons">The control bar's natural width.</param>
    /// <param name="give">Width the field needs besides the controls.</param>
    /// <param name="width">The bar's allocated width; 0 before any allocation, which does not stack.</param>
    /// <returns>True for stacked (column).</returns>
    public static bool Stacks(bool accessibility, double icons, double give, double width)
    {
        if (accessibility) return true;
        // Before layout has a width, the bars stay side by side.
        if (width <= 0) return false;
        // Icons 120, give 200, width 360 give 328 against 328, so the bars stay side by side; one
        // unit narrower stacks.
        return icons + Spacing + give > width - Margins;
    }
}
