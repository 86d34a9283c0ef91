using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ZalnoBex;

namespace ObtaLin
{
    // "More below" affordance: when a scroll list has more content below the viewport,
    // this attaches a short gradient fade with a centered pill that pages the list down. It is an
    // Adorner inside the ScrollViewer's own adorner layer, so it clips to the viewport, and a
    // never-scrolling panel shows nothing.
    internal class MoreBelow : Adorner
    {
        private readonly ScrollViewer sv;
        private readonly Grid host;
        // Weak keys: a closed window's viewers are not kept alive by these sets.
        private static readonly ConditionalWeakTable<ScrollViewer, object> done = new ConditionalWeakTable<ScrollViewer, object>();
        private static readonly ConditionalWeakTable<ScrollViewer, object> waiting = new ConditionalWeakTable<ScrollViewer, object>();
        private static string label;
        private static readonly ConditionalWeakTable<FrameworkElement, object> hooked = new ConditionalWeakTable<FrameworkElement, object>();

        private MoreBelow(ScrollViewer sv, string text) : base(sv)
        {
            this.sv = sv;
            LinearGradientBrush fade = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 13, 13, 13), 0));
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(240, 13, 13, 13), 0.75));
            host = new Grid { Height = 54, VerticalAlignment = VerticalAlignment.Bottom, Background = fade, IsHitTestVisible = true };
            Border pill = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xE1, 0x06, 0x00)), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 4, 14, 5), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 8), Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock { Text = text, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 12, Tag = "notranslate" }
            };
            // page the list: click the pill or wheel over the fade
            pill.MouseLeftButtonUp += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                // One click pages down by 80% of the viewport, at least 120 px, clamped to the
                // end. For example, a 500 px viewport moves 400 px.
                sv.ScrollToVerticalOffset(Math.Min(sv.ScrollableHeight, sv.VerticalOffset + Math.Max(120, sv.ViewportHeight * 0.8)));
                e.Handled = true;
            };
            host.PreviewMouseWheel += delegate(object s, System.Windows.Input.MouseWheelEventArgs e)
            {
                // Wheel input over the fade would otherwise be swallowed by the adorner, so it is
                // forwarded to the list. Delta is positive when scrolling up.
                sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta);
                e.Handled = true;
            };
            host.Children.Add(pill);
            AddVisualChild(host);
            sv.ScrollChanged += delegate { Update(); };
            sv.IsVisibleChanged += delegate { Update(); };
            sv.SizeChanged += delegate { Update(); };
            Update();
        }

        private void Update()
        {
            // Short lists (under 180 px) and near-bottom positions within 4 px show no hint. This
            // avoids flicker from sub-pixel scroll remainders.
            bool show = sv.IsVisible && sv.ActualHeight >= 180 && sv.ScrollableHeight > 4 && sv.VerticalOffset < sv.ScrollableHeight - 4;
            host.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // While hidden, the adorner must not intercept clicks meant for the list.
            IsHitTestVisible = show;
        }

        protected override int VisualChildrenCount { get { return 1; } }
        protected override Visual GetVisualChild(int index) { return host; }

        protected override Size MeasureOverride(Size constraint)
        {
            host.Measure(constraint);
            // The adorner always spans the whole adorned viewer. The host is placed in
            // ArrangeOverride.
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size s = AdornedElement.RenderSize;
            // 14 px is reserved when the vertical scrollbar is shown, so the fade does not cover
            // the scrollbar.
            double bar = sv.ComputedVerticalScrollBarVisibility == Visibility.Visible ? 14 : 0;
            host.Arrange(new Rect(0, Math.Max(0, s.Height - 54), Math.Max(0, s.Width - bar), 54));
            return s;
        }

        // Call on the window (or panel) content: attaches to every ScrollViewer visible now and
        // retries as containers generate.
        public static void AttachAll(DependencyObject root, string text)
        {
            // The label is shared by all adorners. A later call changes only viewers attached
            // after it.
            label = text;
            foreach (ScrollViewer sv in Find(root)) Attach(sv);
            FrameworkElement fe = root as FrameworkElement;
            if (fe != null && !hooked.TryGetValue(fe, out _))
            {
                // rescan after layout passes, coalesced into one queued background scan; each root is hooked once
                hooked.Add(fe, null);
                // The flag collapses many LayoutUpdated events into a single pending background
                // rescan.
                bool queued = false;
                fe.LayoutUpdated += delegate
                {
                    if (queued) return;
                    queued = true;
                    fe.Dispatcher.BeginInvoke((Action)delegate { queued = false; foreach (ScrollViewer v in Find(fe)) Attach(v); }, System.Windows.Threading.DispatcherPriority.Background);
                };
            }
        }

        private static void Attach(ScrollViewer sv)
        {
            // Each viewer is adorned at most once, for its lifetime.
            if (sv == null || label == null || done.TryGetValue(sv, out _)) return;
            if (sv.TemplatedParent is System.Windows.Controls.Primitives.TextBoxBase || sv.TemplatedParent is ComboBox || sv.TemplatedParent is PasswordBox) return;   // text inputs and dropdowns get no hint
            if (!sv.IsVisible)   // hidden panes: wait until shown
            {
                // A viewer already waiting keeps its one handler, so repeated rescans do not
                // stack handlers.
                if (!waiting.TryGetValue(sv, out _))
                {
                    waiting.Add(sv, null);
                    DependencyPropertyChangedEventHandler h = null;
                    h = delegate
                    {
                        if (!sv.IsVisible) return;
                        sv.IsVisibleChanged -= h;
                        waiting.Remove(sv);
                        // Attach is deferred to Loaded priority so the adorner layer exists once
                        // the viewer has become visible.
                        sv.Dispatcher.BeginInvoke((Action)delegate { Attach(sv); }, System.Windows.Threading.DispatcherPriority.Loaded);
                    };
                    sv.IsVisibleChanged += h;
                }
                return;
            }
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(sv);
            // Without an adorner layer the viewer is not marked done, so a later rescan can try
            // again.
            if (layer == null) return;
            done.Add(sv, null);
            layer.Add(new MoreBelow(sv, label));
        }

        private static IEnumerable<ScrollViewer> Find(DependencyObject d)
        {
            int c = VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < c; i++)
            {
                DependencyObject ch = VisualTreeHelper.GetChild(d, i);
                ScrollViewer hit = ch as ScrollViewer;
                // The search keeps going below a hit, so nested ScrollViewers are found as well.
                if (hit != null) yield return hit;
                foreach (ScrollViewer v in Find(ch)) yield return v;
            }
        }
    }
}
