/*
 * Static WPF helpers that read a typed Tag from an event's sender, build menu items and open
 * context menus, search ancestors and descendants, and show windows and common dialogs with
 * completion callbacks. The parameterless and name-based tree searches route through the predicate
 * forms, and uiExtensions forwards to ui so the same calls read as methods on the sender or
 * element.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CALTADEX.f;

/// <summary>
/// The f.ui helpers of the WPF programs (withTag, menus, tree walks, dialogs).
/// </summary>
public static partial class ui
{
    /// <summary>
    /// Only FrameworkElement and FrameworkContentElement carry a Tag, so any other sender gives f
    /// null, and a tag of another type throws InvalidCastException at the cast.
    /// </summary>
    public static void withTag<T>(object sender, Action<T?> f) where T : class
    {
        T? tag = null;
        switch (sender)
        {
            case FrameworkElement fe: tag = (T?)fe.Tag; break;
            case FrameworkContentElement fce: tag = (T?)fce.Tag; break;
        }

        f(tag);
    }

    public static U withTag<T, U>(object sender, Func<T?, U> f) where T : class
    {
        T? tag = null;
        switch (sender)
        {
            case FrameworkElement fe: tag = (T?)fe.Tag; break;
            case FrameworkContentElement fce: tag = (T?)fce.Tag; break;
        }

        return f(tag);
    }

    /// <summary>
    /// Unlike withTag, an unsupported sender throws NotSupportedException, and unboxing a null or
    /// differently typed tag throws too, since T has no null to fall back on.
    /// </summary>
    public static void withTagValue<T>(object sender, Action<T> f) where T : struct
    {
        switch (sender)
        {
            case FrameworkElement fe: f((T)fe.Tag); break;
            case FrameworkContentElement fce: f((T)fce.Tag); break;
            default: throw new NotSupportedException("Cannot deduce tag from sender");
        }
    }

    public static U withTagValue<T, U>(object sender, Func<T, U> f) where T : struct
    {
        switch (sender)
        {
            case FrameworkElement fe: return f((T)fe.Tag);
            case FrameworkContentElement fce: return f((T)fce.Tag);
            default: throw new NotSupportedException("Cannot deduce tag from sender");
        }
    }

    public static MenuItem menuItem(object header, Action? click)
    {
        var m = new MenuItem { Header = header };
        if (click is not null) m.Click += (_, _) => click();
        return m;
    }

    /// <summary>
    /// A header item whose submenu holds items.
    /// </summary>
    public static MenuItem menuItem(object header, MenuItem[] items) => new() { Header = header, ItemsSource = items };

    /// <summary>
    /// The sender's tag as a T; null when the sender is neither kind of element or has no tag.
    /// </summary>
    public static T? tag<T>(object sender) where T : class => withTag<T, T?>(sender, t => t);

    /// <summary>
    /// IsOpen is set in the initializer, so the menu opens as soon as it is built; null entries are
    /// dropped, which lets callers list optional items as null.
    /// </summary>
    public static ContextMenu showMenu(IEnumerable<Control> items) => new()
    {
        IsOpen = true,
        ItemsSource = items.Where((x) => x is not null),
    };

    public static T? findParent<T>(DependencyObject src) where T : DependencyObject
        => findParent<T>(src, (_) => true);

    public static T? findChild<T>(DependencyObject parent) where T : DependencyObject
        => findChild<T>(parent, (_) => true);

    public static T? findChild<T>(DependencyObject parent, String name) where T : DependencyObject
        => findChild<T>(parent, (obj) => obj is FrameworkElement fe && fe.Name == name);

    /// <summary>
    /// The nearest visual (or else logical) ancestor of src, src excluded, that is a T and meets pred.
    /// </summary>
    public static T? findParent<T>(DependencyObject src, Func<T, bool> pred) where T : DependencyObject
    {
        // The walk starts at src's parent, so src is never returned, and it ends where parentOf
        // gives null.
        for (var p = parentOf(src); p is not null; p = parentOf(p))
            if (p is T t && pred(t)) return t;
        return null;
    }

    /// <summary>
    /// The first descendant of parent, depth first in the visual tree, that is a T and meets pred.
    /// </summary>
    public static T? findChild<T>(DependencyObject parent, Func<T, bool> pred) where T : DependencyObject
    {
        // Only the visual tree is searched here, unlike findParent, which also falls back to
        // logical parents.
        for (int i = 0, n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i < n; i++)
        {
            var c = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (c is T t && pred(t)) return t;
            // Each child is tested, then its whole subtree, before its later siblings, so a deep
            // match on an early branch beats a shallow match on a later one.
            if (findChild(c, pred) is T found) return found;
        }
        return null;
    }

    /// <summary>
    /// VisualTreeHelper.GetParent is called only for Visual or Visual3D, the kinds it accepts; when
    /// that gives null, as for content elements or a visual root, the logical parent is used
    /// instead.
    /// </summary>
    static DependencyObject? parentOf(DependencyObject d)
        => (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(d) : null) ?? LogicalTreeHelper.GetParent(d);

    /// <summary>
    /// ShowDialog blocks until the window closes, and completion then gets the window and its
    /// DialogResult, which is null if none was set.
    /// </summary>
    public static bool? showWindow<T>(T w, Action<T, bool?> completion) where T : Window
    {
        var ok = w.ShowDialog();
        completion(w, ok);
        return ok;
    }

    public static R showWindow<T, R>(T w, Func<T, bool?, R> completion) where T : Window
    {
        var ok = w.ShowDialog();
        return completion(w, ok);
    }

    public static Window showWindow<T>(T w) where T : Window
    {
        w.ShowDialog();
        return w;
    }

    /// <summary>
    /// Show returns at once, so the caller continues while the window stays open.
    /// </summary>
    public static Window showModelessWindow<T>(T w) where T : Window
    {
        w.Show();
        return w;
    }

    /// <summary>
    /// cancel runs on a false or null result; when no cancel is given, nothing runs in that case.
    /// </summary>
    public static void showDialog<T>(T dlg, Action<T> completion, Action<T>? cancel = null) where T : Microsoft.Win32.CommonDialog
    {
        if (dlg.ShowDialog() == true)
            completion(dlg);
        else
        {
            if (cancel is not null) cancel(dlg);
        }
    }
}

/// <summary>
/// Extension forms of the f.ui helpers (sender.withTag, element.findParent).
/// </summary>
public static class uiExtensions
{
    public static void withTag<T>(this object sender, Action<T?> f) where T : class => ui.withTag(sender, f);

    public static T? findParent<T>(this DependencyObject src) where T : DependencyObject => ui.findParent<T>(src);
}
