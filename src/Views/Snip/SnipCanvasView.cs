/*
 * Paints a document's annotations and an optional in-progress draft, scaling from stored physical
 * pixels to DIPs with one transform. SetDocument moves the Changed subscription to the new
 * document. Setting PhysToDip does not repaint; SetDraft or Refresh does.
 */
using System.Windows;
using System.Windows.Media;

namespace SydaFen.Views.Snip;

/// <summary>标注画布渲染宿主：在逻辑坐标（DIP）下绘制已完成标注 + 进行中草稿。
/// 标注以物理像素存储，由 PhysToDip 缩放后绘制。</summary>
public sealed class SnipCanvasView : FrameworkElement
{
    private AnnotationDocument? _doc;
    private SnipAnnotation? _draft;

    /// <summary>每物理像素的 DIP 数。</summary>
    public double PhysToDip { get; set; } = 1.0;

    public void SetDocument(AnnotationDocument? doc)
    {
        // Unsubscribing from the old document stops its edits from repainting this view.
        if (_doc != null) _doc.Changed -= OnDocChanged;
        _doc = doc;
        if (_doc != null) _doc.Changed += OnDocChanged;
        InvalidateVisual();
    }

    public void SetDraft(SnipAnnotation? draft)
    {
        _draft = draft;
        InvalidateVisual();
    }

    public void Refresh() => InvalidateVisual();

    private void OnDocChanged() => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        if (_doc == null && _draft == null) return;
        // Example: with PhysToDip 0.8, a point stored at (100, 50) is painted at (80, 40) DIP.
        dc.PushTransform(new ScaleTransform(PhysToDip, PhysToDip));
        if (_doc != null)
            foreach (var a in _doc.Items)
                a.Draw(dc);
        // The draft is drawn last, so it appears above every committed annotation.
        _draft?.Draw(dc);
        dc.Pop();
    }
}
