/*
 * A generic view over reply elements: list app groups, find exact body texts, find the containing
 * item, and test a plain row.
 */
using System.Collections.Generic;

namespace Taltedex.Core.Shell;

public interface IReplyView<T> where T : class
{
    IReadOnlyList<T> AppGroups();
    IReadOnlyList<T> ExactBodyTexts(T group, string body);
    T ListItemContaining(T text, T group);
    bool IsPlainRow(T row, string title, string body);
}
