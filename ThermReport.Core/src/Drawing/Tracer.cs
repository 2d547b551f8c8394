namespace ThermReport.Core.Drawing;

/// <summary>
/// Raster → vectors: the dark strokes of a picture (4-byte BGRA on white, as PdfFile renders it)
/// become straight segments in pixel coordinates. The ink is thinned to one-pixel centre lines,
/// followed from end or junction to the next, straightened, and pieces of one line split at a
/// crossing are joined again.
/// </summary>
public static class Tracer
{
    /// <summary>The defaults suit a page rendered at 1–4 px per point.</summary>
    public sealed record Options
    {
        /// <summary>A pixel is ink when its luminance (0–255) is below this.</summary>
        public int Threshold { get; init; } = 160;
        /// <summary>How far (px) a traced centre line may stray from the segment standing for it.</summary>
        public double Tolerance { get; init; } = 1.5;
        /// <summary>Pieces shorter than this (px) are left out as specks.</summary>
        public double MinLength { get; init; } = 4;
    }

    /// <summary>A segment in pixels, (0,0) being the picture's top-left corner.</summary>
    public readonly record struct Line(double X1, double Y1, double X2, double Y2);

    public static List<Line> Trace(byte[] pixels, int w, int h, Options? o = null)
    {
        o ??= new Options();
        // The mask has a blank one-pixel frame, so a neighbour lookup never leaves the array.
        int W = w + 2;
        var ink = new bool[W * (h + 2)];
        var on = new List<int>();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;                       // B, G, R, A
                if ((pixels[i + 2] * 77 + pixels[i + 1] * 150 + pixels[i] * 29) >> 8 >= o.Threshold) continue;
                ink[(y + 1) * W + x + 1] = true;
                on.Add((y + 1) * W + x + 1);
            }
        var stroke = (bool[])ink.Clone();                     // the ink as drawn, for the free ends
        // The eight neighbours clockwise from north: N, NE, E, SE, S, SW, W, NW.
        int[] nb = { -W, -W + 1, 1, W + 1, W, W - 1, -1, -W - 1 };
        Thin(ink, nb, on);
        // The strokes' usual width: the median, along the centre lines, of the shorter of the ink's
        // runs across and down through them (a median, so a filled area doesn't count for much).
        // A crossing's pieces end up to about two widths apart once their stubs are left out.
        int Run(int p, int step) { int n = 1; for (int q = p + step; stroke[q]; q += step) n++; for (int q = p - step; stroke[q]; q -= step) n++; return n; }
        var runs = on.Select(p => Math.Min(Run(p, 1), Run(p, W))).Order().ToList();
        double width = runs.Count > 0 ? runs[runs.Count / 2] : 1;
        double gap = 2 * width + 2 * o.Tolerance;

        int Deg(int p) { int n = 0; foreach (int d in nb) if (ink[p + d]) n++; return n; }
        Vec At(int p) => new(p % W - 0.5, p / W - 0.5);           // pixel centre, frame taken off

        // Paths run between ends and junctions (any pixel without exactly two neighbours); what's
        // left afterwards are closed loops, such as a rectangle's outline, followed from anywhere.
        var seen = new bool[ink.Length];
        var segs = new List<(Vec A, Vec B)>();
        foreach (int p in on)
            if (Deg(p) != 2)
                foreach (int d in nb)
                    if (ink[p + d] && !seen[p + d] && Deg(p + d) == 2) Follow(p, p + d);
        foreach (int p in on)
            if (!seen[p] && Deg(p) == 2) { seen[p] = true; foreach (int d in nb) if (ink[p + d]) { Follow(p, p + d); break; } }

        void Follow(int from, int p)
        {
            var path = new List<Vec> { At(from), At(p) };
            seen[p] = true;
            for (int prev = from; Deg(p) == 2;)
            {
                int next = -1;
                foreach (int d in nb) if (ink[p + d] && p + d != prev) { next = p + d; break; }
                if (next < 0) break;
                path.Add(At(next));
                prev = p; p = next;
                if (seen[p] || Deg(p) != 2) break;                // a junction, an end, or round the loop
                seen[p] = true;
            }
            if (Deg(p) == 1) Reach(path);
            path.Reverse();
            if (Deg(from) == 1) Reach(path);
            Straighten(path, 0, path.Count - 1, o.Tolerance, segs);
        }

        // Thinning eats into a stroke's free end (by up to about two widths on a slant) and bends
        // the last stroke-width or so of its centre line: that bit goes, and the path runs on in the
        // direction of the stretch before it for as long as the ink does.
        void Reach(List<Vec> path)
        {
            int bent = Math.Min(path.Count - 2, (int)width);
            path.RemoveRange(path.Count - bent, bent);
            Vec e = path[^1], d = e - path[Math.Max(0, path.Count - 1 - (int)(2 * width + 3))];
            if (d.Len < 1) return;
            d *= 1 / d.Len;
            double t = 0;
            for (; t < 3 * width + 2; t += 0.5)
            {
                Vec q = e + d * (t + 0.5);
                if (!stroke[((int)Math.Floor(q.Y) + 1) * W + (int)Math.Floor(q.X) + 1]) break;
            }
            path[^1] = e + d * t;
        }

        // Specks go before joining; afterwards, so do the stubs left inside a junction, which are
        // shorter than the strokes are wide.
        segs.RemoveAll(s => Vec.Dist(s.A, s.B) < o.MinLength);
        var joined = Join(segs, gap, o.Tolerance).Where(s => Vec.Dist(s.A, s.B) >= 1.5 * width).ToList();
        // The junction's own pixels (a corner, a T) are left out, so the lines meeting there stop
        // short of it: an end runs on (or back) to where it meets another line, when that's within gap.
        for (int i = 0; i < joined.Count; i++)
            for (int j = 0; j < joined.Count; j++)
            {
                var ((a, b), (c, e)) = (joined[i], joined[j]);
                double den = Vec.Cross(b - a, e - c);
                if (Math.Abs(den) < 1e-9) continue;               // parallel (or itself)
                Vec x = a + (b - a) * (Vec.Cross(c - a, e - c) / den);
                double u = Vec.Dot(x - c, e - c) / (e - c).Len;      // how far along the other line
                if (u < -gap || u > (e - c).Len + gap) continue;
                if (Vec.Dist(x, a) <= gap) joined[i] = (x, b);
                else if (Vec.Dist(x, b) <= gap) joined[i] = (a, x);
            }
        return joined.Select(s => new Line(s.A.X, s.A.Y, s.B.X, s.B.Y)).ToList();
    }

    /// <summary>Zhang–Suen thinning: boundary pixels are peeled off in two alternating passes (south-east,
    /// then north-west) as long as that keeps the stroke connected and its ends in place; then the
    /// corner pixels of staircases go, so every pixel inside a line has exactly two neighbours.</summary>
    private static void Thin(bool[] ink, int[] nb, List<int> on)
    {
        var del = new List<int>();
        bool N(int p, int k) => ink[p + nb[k]];
        for (bool changed = true; changed;)
        {
            changed = false;
            for (int pass = 0; pass < 2; pass++)
            {
                del.Clear();
                foreach (int p in on)
                {
                    // b counts the neighbours, a the runs of them round the pixel: a = 1 means
                    // removing it leaves them connected; b ≥ 2 keeps an end from shrinking.
                    int b = 0, a = 0;
                    for (int k = 0; k < 8; k++)
                    {
                        if (N(p, k)) b++;
                        else if (N(p, (k + 1) & 7)) a++;
                    }
                    if (b < 2 || b > 6 || a != 1) continue;
                    if (pass == 0 ? N(p, 0) && N(p, 2) && N(p, 4) || N(p, 2) && N(p, 4) && N(p, 6)
                                  : N(p, 0) && N(p, 2) && N(p, 6) || N(p, 0) && N(p, 4) && N(p, 6)) continue;
                    del.Add(p);
                }
                foreach (int p in del) ink[p] = false;
                changed |= del.Count > 0;
                on.RemoveAll(p => !ink[p]);
            }
        }
        // A pixel with two side neighbours at right angles (N and E, say) and nothing opposite
        // them is a staircase corner: the two touch diagonally without it.
        foreach (int p in on)
            for (int k = 0; k < 8; k += 2)
                if (N(p, k) && N(p, (k + 2) & 7) && !N(p, (k + 4) & 7) && !N(p, (k + 5) & 7) && !N(p, (k + 6) & 7))
                { ink[p] = false; break; }
        on.RemoveAll(p => !ink[p]);
    }

    /// <summary>Douglas–Peucker: a path stays one piece while every point lies within tol of its chord,
    /// else it splits at the farthest point. A piece becomes the line fitted through its points (least
    /// squares), from its first point's foot to its last's, so a centre line bending into a junction
    /// tilts it less than the chord would.</summary>
    private static void Straighten(List<Vec> path, int a, int b, double tol, List<(Vec, Vec)> outp)
    {
        Vec d = path[b] - path[a];
        double len = d.Len, far = 0;
        int at = -1;
        for (int i = a + 1; i < b; i++)
        {
            // Distance from the chord; a closed loop's chord is a point, so distance to it.
            double dist = len > 1e-9 ? Math.Abs(Vec.Cross(d, path[i] - path[a])) / len : Vec.Dist(path[i], path[a]);
            if (dist > far) { far = dist; at = i; }
        }
        if (at < 0 || far <= tol)
        {
            if (len == 0) return;
            double mx = 0, my = 0, sxx = 0, syy = 0, sxy = 0;
            for (int i = a; i <= b; i++) { mx += path[i].X; my += path[i].Y; }
            Vec m = new(mx / (b - a + 1), my / (b - a + 1));
            for (int i = a; i <= b; i++)
            {
                Vec q = path[i] - m;
                sxx += q.X * q.X; syy += q.Y * q.Y; sxy += q.X * q.Y;
            }
            double ang = Math.Atan2(2 * sxy, sxx - syy) / 2;      // the points' principal direction
            Vec u = new(Math.Cos(ang), Math.Sin(ang));
            outp.Add((m + u * Vec.Dot(path[a] - m, u), m + u * Vec.Dot(path[b] - m, u)));
            return;
        }
        Straighten(path, a, at, tol, outp);
        Straighten(path, at, b, tol, outp);
    }

    /// <summary>Two segments with ends within gap of each other become one, spanning the two farthest of
    /// their four ends, when the other two ends lie within tol of it. Repeats until nothing joins.</summary>
    private static List<(Vec A, Vec B)> Join(List<(Vec A, Vec B)> segs, double gap, double tol)
    {
        var alive = Enumerable.Repeat(true, segs.Count).ToArray();
        (long, long) Cell(Vec v) => ((long)Math.Floor(v.X / gap), (long)Math.Floor(v.Y / gap));
        for (bool changed = true; changed;)
        {
            changed = false;
            // Ends bucketed by gap-sized cells: an end within gap lies in the same or a neighbouring cell.
            var grid = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < segs.Count; i++)
                if (alive[i])
                    foreach (var e in new[] { segs[i].A, segs[i].B })
                    {
                        if (!grid.TryGetValue(Cell(e), out var l)) grid[Cell(e)] = l = new();
                        l.Add(i);
                    }
            for (int i = 0; i < segs.Count; i++)
                for (int end = 0; end < 2 && alive[i]; end++)
                {
                    Vec e = end == 0 ? segs[i].A : segs[i].B;
                    var (cx, cy) = Cell(e);
                    for (long dx = -1; dx <= 1; dx++)
                        for (long dy = -1; dy <= 1; dy++)
                            if (grid.TryGetValue((cx + dx, cy + dy), out var l))
                                foreach (int j in l)
                                {
                                    if (j == i || !alive[j]) continue;
                                    var (s, t) = (segs[i], segs[j]);
                                    if (Math.Min(Vec.Dist(e, t.A), Vec.Dist(e, t.B)) > gap) continue;
                                    Vec[] p = { s.A, s.B, t.A, t.B };
                                    var best = (s.A, s.B);
                                    for (int m = 0; m < 4; m++)
                                        for (int n = m + 1; n < 4; n++)
                                            if (Vec.Dist(p[m], p[n]) > Vec.Dist(best.Item1, best.Item2)) best = (p[m], p[n]);
                                    Vec d = best.Item2 - best.Item1;
                                    if (p.Any(q => Math.Abs(Vec.Cross(d, q - best.Item1)) / d.Len > tol)) continue;
                                    segs[i] = best;
                                    alive[j] = false;
                                    changed = true;
                                }
                }
        }
        return segs.Where((_, i) => alive[i]).ToList();
    }
}
