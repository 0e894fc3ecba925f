/*
 * Keeps the annotations drawn on the current capture, in draw order, together with an undo and a
 * redo stack of Add, Remove and Transform records. Add, Delete, CommitTransform and EndErase each
 * push one record and clear the redo stack. Undo and Redo pop a record from one stack, apply or
 * reverse it, and push it onto the other. An erase gesture is batched: BeginErase opens a list,
 * EraseAt fills it, and EndErase turns it into one Remove record. Edits that change the list or
 * the undo history raise Changed so a view can repaint.
 */
using System.Windows;
using System.Windows.Media;

namespace SydaFen.Views.Snip;

/// <summary>工具模式在选区界面内画的独立标注（矩形/图形/文字/画笔马赛克）。
/// 标注属于当前截图草稿，不跨截图持久化。</summary>
public sealed class AnnotationDocument
{
    /// <summary>一次变更记录：Add / Remove / Transform。</summary>
    private sealed record UndoAction(ActionKind Kind, List<SnipAnnotation>? Items, List<TransformRecord>? Transforms);

    /// <summary>Undo/Redo 变更类型。</summary>
    private enum ActionKind { Add, Remove, Transform }

    /// <summary>
    /// List order is paint order, because the canvas draws Items front to back in sequence.
    /// </summary>
    private readonly List<SnipAnnotation> _items = new();
    private readonly Stack<UndoAction> _undo = new();
    private readonly Stack<UndoAction> _redo = new();

    public IReadOnlyList<SnipAnnotation> Items => _items;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public event Action? Changed;

    public void Add(SnipAnnotation a)
    {
        _items.Add(a);
        _undo.Push(new UndoAction(ActionKind.Add, new List<SnipAnnotation> { a }, null));
        _redo.Clear();
        Changed?.Invoke();
    }

    /// <summary>开启一段连续擦除的记录，最终合并成一条撤销记录（支持扫过多个图形）。</summary>
    public void BeginErase() => _eraseBatch = new List<SnipAnnotation>();

    /// <summary>将 phys 点命中的图形移除；返回移除数。</summary>
    public int EraseAt(Point phys, double tol)
    {
        // With no batch open, the call wraps itself in Begin and End so a lone erase still yields
        // exactly one undo record; the recursion stops because BeginErase makes the batch
        // non-null.
        if (_eraseBatch == null) { BeginErase(); var n = EraseAt(phys, tol); EndErase(); return n; }
        // ToList takes the hits before removal starts, since removing from _items while the Where
        // query is still enumerating it would throw.
        var hit = _items.Where(a => a.HitTest(phys, tol)).ToList();
        if (hit.Count == 0) return 0;
        foreach (var h in hit) _items.Remove(h);
        // The removed instances are kept so undo can put back the same objects.
        _eraseBatch.AddRange(hit);
        Changed?.Invoke();
        return hit.Count;
    }

    /// <summary>结束擦除，若发生过移除则压一条撤销记录。</summary>
    public void EndErase()
    {
        // The pattern rejects both a null and an empty batch, so a sweep that hit nothing pushes
        // no record and keeps the redo stack.
        if (_eraseBatch is { Count: > 0 })
        {
            _undo.Push(new UndoAction(ActionKind.Remove, _eraseBatch, null));
            _redo.Clear();
        }
        _eraseBatch = null;
    }

    private List<SnipAnnotation>? _eraseBatch;

    /// <summary>移除 targets 中仍在文档内的标注；只入 undo 栈一条记录。</summary>
    public int Delete(IEnumerable<SnipAnnotation> targets)
    {
        // Targets no longer in the list are skipped, and Distinct keeps duplicates out of the
        // record; for example, [a, a] removes a once and undo restores it once.
        var removed = targets.Where(a => _items.Contains(a)).Distinct().ToList();
        if (removed.Count == 0) return 0;
        foreach (var a in removed) _items.Remove(a);
        _undo.Push(new UndoAction(ActionKind.Remove, removed, null));
        _redo.Clear();
        Changed?.Invoke();
        return removed.Count;
    }

    /// <summary>批量变换提交（单条 undo 还原整组变换）；没有任何变化（Before == After）时静默返回。</summary>
    public void CommitTransform(IReadOnlyList<TransformRecord> changes)
    {
        // Entries whose Before equals After are dropped; if none remain, no record is pushed and
        // Changed is not raised.
        var actual = changes.Where(c => !Equals(c.Before, c.After)).ToList();
        if (actual.Count == 0) return;
        _undo.Push(new UndoAction(ActionKind.Transform, null, actual));
        _redo.Clear();
        Changed?.Invoke();
    }

    /// <summary>不产生记录，仅触发 <see cref="Changed"/> 以刷新画布。</summary>
    public void NotifyModified() => Changed?.Invoke();

    public bool Undo()
    {
        if (_undo.Count == 0) return false;
        var a = _undo.Pop();
        switch (a.Kind)
        {
            case ActionKind.Add:
                foreach (var x in a.Items!) _items.Remove(x);
                break;
            case ActionKind.Remove:
                // Restored items are appended, so they end up at the end of the list and paint
                // above items that were below them before.
                _items.AddRange(a.Items!);
                break;
            case ActionKind.Transform:
                // Transform undo writes each item's Before snapshot back into the same instance,
                // so no items are added or removed.
                foreach (var t in a.Transforms!) t.Item.RestoreState(t.Before);
                break;
        }
        _redo.Push(a);
        Changed?.Invoke();
        return true;
    }

    public bool Redo()
    {
        if (_redo.Count == 0) return false;
        var a = _redo.Pop();
        switch (a.Kind)
        {
            case ActionKind.Add:
                _items.AddRange(a.Items!);
                break;
            case ActionKind.Remove:
                foreach (var x in a.Items!) _items.Remove(x);
                break;
            case ActionKind.Transform:
                foreach (var t in a.Transforms!) t.Item.RestoreState(t.After);
                break;
        }
        _undo.Push(a);
        Changed?.Invoke();
        return true;
    }

    public void Clear()
    {
        _items.Clear();
        _undo.Clear();
        _redo.Clear();
        // Dropping an open erase batch means the next EraseAt starts its own single-record batch.
        _eraseBatch = null;
        Changed?.Invoke();
    }
}
