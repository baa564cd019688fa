/*
 * Draws a three-band history chart from a Monitor snapshot: a connection-state strip, a Wi-Fi
 * signal line and two latency lines, with a time axis and a hover tooltip. OnRender sorts the
 * samples into one Col bucket per horizontal pixel. It then fills short empty runs by copying the
 * bucket before them and hands the buckets to GridLines and Line for each band. The mouse handlers
 * only store hoverX and request a redraw, so the cursor and tooltip are drawn in OnRender too.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace MelvoRia
{
    // Graficul de istoric: o coloana per pixel; fiecare coloana pastreaza cea mai rea stare
    // din probele care cad in ea.
    public class Chart : FrameworkElement
    {
        static readonly Brush Bg = Freeze(new SolidColorBrush(Color.FromRgb(0x11, 0x18, 0x27)));
        static readonly Brush Empty = Freeze(new SolidColorBrush(Color.FromRgb(0x1e, 0x29, 0x3b)));
        static readonly Brush Muted = Freeze(new SolidColorBrush(Color.FromRgb(0x8a, 0x96, 0xb0)));
        static readonly Pen Grid = FreezePen(new Pen(new SolidColorBrush(Color.FromRgb(0x24, 0x30, 0x4a)), 1));
        static readonly Pen SigPen = FreezePen(new Pen(new SolidColorBrush(Color.FromRgb(0x60, 0xa5, 0xfa)), 1.6));
        static readonly Pen NetPen = FreezePen(new Pen(new SolidColorBrush(Color.FromRgb(0xa7, 0x8b, 0xfa)), 1.6));
        static readonly Pen GwPen = FreezePen(new Pen(new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b)), 1.1));
        static readonly Pen CursorPen = FreezePen(new Pen(new SolidColorBrush(Color.FromArgb(0x90, 0xe6, 0xea, 0xf2)), 1));

        // Verde / galben / portocaliu / roșu pe stare.
        static readonly Brush[] StateBr = new Brush[] {
            Freeze(new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e))),
            Freeze(new SolidColorBrush(Color.FromRgb(0xea, 0xb3, 0x08))),
            Freeze(new SolidColorBrush(Color.FromRgb(0xf9, 0x73, 0x16))),
            Freeze(new SolidColorBrush(Color.FromRgb(0xef, 0x44, 0x44)))
        };
        static readonly Typeface Face = new Typeface("Segoe UI");

        public Monitor Source;
        /// <summary>
        /// Mouse X relative to this element, or -1 when the pointer is outside; the cursor shows
        /// only when it falls inside the plot columns.
        /// </summary>
        double hoverX = -1;

        /// <summary>
        /// Freezing makes the static brushes and pens immutable, so every Chart instance shares
        /// them without WPF change tracking.
        /// </summary>
        static Brush Freeze(Brush b) { b.Freeze(); return b; }
        static Pen FreezePen(Pen p) { p.Freeze(); return p; }

        public Chart()
        {
            // At 260 px the layout still gives the signal band about 66 px and the latency band
            // about 80 px, above their 60 px floors.
            MinHeight = 260;
            MouseMove += (s, e) => { hoverX = e.GetPosition(this).X; InvalidateVisual(); };
            MouseLeave += (s, e) => { hoverX = -1; InvalidateVisual(); };
        }

        FormattedText Text(string s, double size, Brush b)
        {
            return new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, size, b);
        }

        /// <summary>
        /// One bucket per pixel. N counts samples and Bad counts those with a non-zero state. St is
        /// the worst state, Sig the lowest signal, and Net and Gw are running averages from the
        /// sums and counts. A value of -1 means no data, and Fill marks a bucket copied from an
        /// earlier one.
        /// </summary>
        class Col { public int N, Bad; public bool Fill; public int St = -1, Sig = -1, Net = -1, Gw = -1;
                    public long NetSum, GwSum; public int NetN, GwN; }
        /// <summary>
        /// Selects the Col value that Line plots; a negative result means a gap.
        /// </summary>
        delegate int Pick(Col c);

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Painting the whole area transparent makes all of it hit-testable, so MouseMove still
            // fires over empty parts of the chart.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            if (Source == null || w < 50) return;

            Monitor.Snapshot ss = Source.Snap(true);
            var data = ss.Samples;
            double left = 44, top = 18;
            int cols = Math.Max(1, (int)(w - left));
            // The span is at least 60 seconds, so a short run fills only the left part of the plot
            // instead of being stretched across it.
            double span = Math.Max(60, (ss.End - ss.Start).TotalSeconds);
            var agg = new Col[cols];
            var netVals = new List<int>();
            foreach (Sample s in data)
            {
                // Maps the sample's T, on the same seconds scale as span, to a column: with span
                // 600, 600 columns and T 123.7 it lands in column 123. Out-of-range values are
                // clamped to the first or last column.
                int idx = (int)(s.T / span * cols);
                if (idx >= cols) idx = cols - 1;
                if (idx < 0) idx = 0;
                Col c = agg[idx];
                // A new bucket starts at state 0, so the comparison below keeps the highest, that
                // is the worst, state.
                if (c == null) { c = new Col(); c.St = 0; agg[idx] = c; }
                c.N++;
                if (s.State > c.St) c.St = s.State;
                if (s.State != 0) c.Bad++;
                // Signal keeps the column minimum, while the latencies are averaged; negative
                // readings count as missing.
                if (s.Signal >= 0) c.Sig = c.Sig < 0 ? s.Signal : Math.Min(c.Sig, s.Signal);
                if (s.NetMs >= 0) { c.NetSum += s.NetMs; c.NetN++; c.Net = (int)(c.NetSum / c.NetN); netVals.Add(s.NetMs); }
                if (s.GwMs >= 0) { c.GwSum += s.GwMs; c.GwN++; c.Gw = (int)(c.GwSum / c.GwN); }
            }

            // Coloanele fara probe, aflate la cel mult 2.5 intervale de masurare dupa ultima
            // coloana cu probe, preiau valorile ei ("fill"), ca sa nu apara rupturi artificiale.
            double pixelSpan = span / cols;
            // Gives the number of empty columns that may be filled. For example, 3600 s over 720
            // columns is 5 s per column, and a 10 s interval gives ceil(25 / 5) = 5.
            int fillLim = (int)Math.Ceiling(Source.IntervalSec * 2.5 / pixelSpan);
            Col prev = null; int gap = 0;
            for (int k = 0; k < cols; k++)
            {
                // An empty column is filled only within fillLim of the last real bucket and not
                // past the recorded duration, which the 60 s floor can make shorter than span.
                if (agg[k] != null && !agg[k].Fill) { prev = agg[k]; gap = 0; }
                else if (prev != null && ++gap <= fillLim && k * pixelSpan <= (ss.End - ss.Start).TotalSeconds)
                {
                    // N and Bad are copied too, so hovering a filled column repeats the counts of
                    // its source column.
                    agg[k] = new Col { St = prev.St, Sig = prev.Sig, Net = prev.Net, Gw = prev.Gw, N = prev.N, Bad = prev.Bad, Fill = true };
                }
            }

            // Scala latenței se rotunjeste in sus la un multiplu sugestiv, ca labelurile sa nu fie 137, 273.
            netVals.Sort();
            // The 95th percentile keeps a few spikes from flattening the scale: 100 values give
            // index 95. Without latency data the value is 50.
            int max = netVals.Count > 0 ? netVals[Math.Min(netVals.Count - 1, (int)(netVals.Count * 0.95))] : 50;
            int[] nice = { 50, 100, 150, 200, 300, 500, 1000, 2000 };
            int latencyMax = 50;
            // Takes the first step at least 25% above that value: 137 needs 171.25, so the scale
            // becomes 200. If no step is large enough, the loop ends on 2000.
            foreach (int v in nice) { latencyMax = v; if (v >= max * 1.25) break; }

            const double stateH = 22, gapL = 26;
            double y0 = top;
            double y1 = y0 + stateH + gapL;
            // For example, with h = 400 the layout gives y1 = 66, signalH = (400 - 66 - 26 - 22) *
            // 0.45 = 128.7, y3 = 220.7 and latencyH = 157.3.
            double signalH = Math.Max(60, (h - y1 - gapL - 22) * 0.45);
            double y3 = y1 + signalH + gapL;
            // The bottom 22 px stay free for the time axis.
            double latencyH = Math.Max(60, h - y3 - 22);

            dc.DrawText(Text("Stare conexiune", 11, Muted), new Point(left, 0));
            dc.DrawRectangle(Empty, null, new Rect(left, y0, cols, stateH));
            // Green columns are drawn first and non-green ones second, 3 px wide, so a single bad
            // column is not covered by a green neighbour.
            for (int pass = 0; pass < 2; pass++)
                for (int k = 0; k < cols; k++)
                {
                    Col c = agg[k];
                    if (c == null) continue;
                    if (pass == 0 && c.St == 0) dc.DrawRectangle(StateBr[0], null, new Rect(left + k, y0, 1, stateH));
                    if (pass == 1 && c.St > 0) dc.DrawRectangle(StateBr[c.St], null, new Rect(left + k - 1, y0, 3, stateH));
                }

            dc.DrawText(Text("Semnal Wi-Fi (%)", 11, Muted), new Point(left, y1 - 18));
            GridLines(dc, left, cols, y1, signalH, new[] { 0, 50, 100 }, 100, "%");
            Line(dc, agg, left, y1, signalH, 100, SigPen, c => c.Sig);

            dc.DrawText(Text("Latență (ms) — internet / router", 11, Muted), new Point(left, y3 - 18));
            GridLines(dc, left, cols, y3, latencyH, new[] { 0, latencyMax / 2, latencyMax }, latencyMax, "");
            // Router latency is drawn first so the internet line lies on top where they overlap.
            Line(dc, agg, left, y3, latencyH, latencyMax, GwPen, c => c.Gw);
            Line(dc, agg, left, y3, latencyH, latencyMax, NetPen, c => c.Net);

            int[] niceT = { 10, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 10800, 21600, 43200 };
            int tickSec = 43200; // implicit 12h
            int strideForWidth = Math.Max(2, cols / 90);
            foreach (int nt in niceT)
            {
                // Takes the smallest step that gives at most strideForWidth intervals. For
                // example, 720 columns allow 8, so a 3600 s span skips 300 (12 intervals) and
                // takes 600 (6).
                if (span / nt <= strideForWidth) { tickSec = nt; break; }
            }
            DateTime start = ss.Start;
            // Aligns the first tick to a whole multiple of tickSec in local time of day: a start
            // of 10:07:30 with 600 s ticks is 36450 s, which rounds up to 36600, so the first tick
            // is 150 s in and labelled 10:10.
            double firstTick = Math.Ceiling(start.TimeOfDay.TotalSeconds / tickSec) * tickSec - start.TimeOfDay.TotalSeconds;
            for (double t = firstTick; t <= span; t += tickSec)
            {
                double x = left + t / span * cols;
                string lab = start.AddSeconds(t).ToString(tickSec < 60 ? "HH:mm:ss" : "HH:mm");
                var ft = Text(lab, 10.5, Muted);
                dc.DrawRectangle(Muted, null, new Rect(x, h - 20, 1, 4));
                // Each label is centred on its tick but clamped between the gutter and the right
                // edge.
                dc.DrawText(ft, new Point(Math.Min(w - ft.Width, Math.Max(left, x - ft.Width / 2)), h - 15));
            }

            // Without samples, the axes and empty bands still appear with a centred hint, and
            // hover is skipped.
            if (data.Count == 0)
            {
                FormattedText ft = Text("Graficul apare după pornirea testului", 13, Muted);
                dc.DrawText(ft, new Point(left + (cols - ft.Width) / 2, y1 + signalH / 2 - 10));
                return;
            }

            if (hoverX >= left && hoverX < left + cols)
            {
                int k = (int)(hoverX - left);
                dc.DrawLine(CursorPen, new Point(hoverX, y0), new Point(hoverX, y3 + latencyH));
                Col c = agg[k];
                // The time shown is the centre of the hovered column.
                DateTime t = start.AddSeconds((k + 0.5) / cols * span);
                string tip = t.ToString("HH:mm:ss") + "\n";
                if (c == null) tip += "fără măsurători";
                else
                {
                    // Adds a count such as 3 din 12 only when the column has several samples and
                    // at least one is bad.
                    tip += Monitor.StateName(c.St) + (c.N > 1 && c.Bad > 0 ? " (" + c.Bad + " din " + c.N + ")" : "") + "\n";
                    tip += "Semnal: " + (c.Sig < 0 ? "—" : c.Sig + "%") + "\nInternet (medie): " + (c.Net < 0 ? "—" : c.Net + " ms") + "  ·  Router: " + (c.Gw < 0 ? "—" : c.Gw + " ms");
                }
                var ftt = Text(tip, 12, Brushes.White);
                double tw = ftt.Width + 18, th = ftt.Height + 12;
                // The tooltip opens right of the cursor and flips left when it would pass the
                // right edge.
                double tx = hoverX + 12 + tw > w ? hoverX - 12 - tw : hoverX + 12;
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0xf0, 0x0b, 0x11, 0x20)), new Pen(new SolidColorBrush(Color.FromRgb(0x3b, 0x82, 0xf6)), 1), new Rect(tx, y1, tw, th), 8, 8);
                dc.DrawText(ftt, new Point(tx + 9, y1 + 6));
            }
        }

        void GridLines(DrawingContext dc, double left, int cols, double y, double h, int[] ticks, int max, string unit)
        {
            foreach (int v in ticks)
            {
                // Rounding and adding 0.5 puts the 1 px line on a pixel centre so it renders
                // sharp; 0 sits at the band bottom and max at its top.
                double yy = Math.Round(y + h - (double)v / max * h) + 0.5;
                dc.DrawLine(Grid, new Point(left, yy), new Point(left + cols, yy));
                FormattedText ft = Text(v + unit, 10.5, Muted);
                dc.DrawText(ft, new Point(left - 6 - ft.Width, yy - ft.Height / 2));
            }
        }

        void Line(DrawingContext dc, Col[] agg, double left, double y, double h, int max, Pen pen, Pick pick)
        {
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext gc = g.Open())
            {
                bool started = false;
                for (int k = 0; k < agg.Length; k++)
                {
                    int v = agg[k] == null ? -1 : pick(agg[k]);
                    // A missing value ends the current figure, so gaps show as breaks in the line.
                    if (v < 0) { started = false; continue; }
                    // Values above max are clamped to the top of the band.
                    Point p = new Point(left + k + 0.5, y + h - (double)Math.Min(v, max) / max * h);
                    if (started) gc.LineTo(p, true, false);
                    else { gc.BeginFigure(p, false, false); started = true; }
                }
            }
            g.Freeze();
            dc.DrawGeometry(null, pen, g);
        }
    }
}
