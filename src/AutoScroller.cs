/*
 * Scrolls a view downward and captures frames, handing each newly revealed frame and its vertical
 * offset to a caller-supplied commit callback so the caller can stitch a tall image. If a position
 * reader is given and returns a value at the start, offsets come from the reported scroll
 * position. Otherwise they come from Matcher.Find, which compares each capture with the last
 * accepted frame, and the amount of scroll input adapts to the measured pixels per input unit.
 * Runs stop after three confirmed probes with no movement, on cancellation, or after 4000
 * attempts, and report through ScrollResult. Scrolling, capture, waiting and cancellation are all
 * injected delegates, which SelfTest uses to simulate documents.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ScrollShot
{
    /// <summary>
    /// Keeps no instance state, so each Run call works only from its arguments and locals.
    /// </summary>
    internal sealed class AutoScroller
    {
        /// <summary>
        /// Share of the viewport height that the next outer step aims to scroll once a
        /// pixels-per-input rate is known.
        /// </summary>
        private const double TargetViewportFraction = 0.7;
        /// <summary>
        /// Share of the viewport height that one scroll chunk aims to reveal, so consecutive
        /// captures still overlap enough to match.
        /// </summary>
        private const double SampleViewportFraction = 0.25;

        /// <summary>
        /// Adapts a synchronous scroll action to the async overload and passes no position reader,
        /// so this overload always takes the image-matching path.
        /// </summary>
        public Task<ScrollResult> Run(Bitmap initial, Rectangle area, Action<int> scroll, Func<Bitmap> capture, Action<Bitmap, int, bool> commit, Func<bool> cancelled, Func<int, Task> wait)
        {
            return Run(initial, area, delta =>
            {
                scroll(delta);
                return Task.FromResult(0);
            }, capture, commit, cancelled, wait, null);
        }

        /// <summary>
        /// Negative deltas scroll down. If readPosition is null, or returns null at the start, the
        /// image-matching path is used. In that case a later unmatched frame throws rather than
        /// splitting, because readPosition is still non-null.
        /// </summary>
        public async Task<ScrollResult> Run(Bitmap initial, Rectangle area, Func<int, Task> scroll, Func<Bitmap> capture, Action<Bitmap, int, bool> commit, Func<bool> cancelled, Func<int, Task> wait, Func<Task<int?>> readPosition = null)
        {
            int? startPosition = readPosition == null ? null : await readPosition();
            if (startPosition != null)
                return await RunPositioned(area, startPosition.Value, scroll, capture, commit, cancelled, wait, readPosition);

            ScrollResult result = new ScrollResult();
            // The initial bitmap is cloned, so the caller keeps ownership of it. Each reference is
            // disposed when it is replaced or in the outer finally.
            Bitmap reference = (Bitmap)initial.Clone();
            // step is scroll input per outer attempt, and moved is input sent since the last
            // accepted shift.
            int step = 15;
            int moved = 0;
            int stableSteps = 0;
            bool stalled = false;
            // Estimated pixels moved per unit of scroll input. Zero means not yet measured, and
            // then the fixed 15-unit chunk and 120-unit limit are used.
            double observedSample = 0;
            try
            {
                // Each attempt spends up to step units of input in chunks, accumulating the pixels
                // advanced so the next step can be sized.
                for (int attempt = 0; attempt < 4000; attempt++)
                {
                    int stepMoved = 0;
                    int stepRemaining = step;
                    int advanced = 0;
                    bool split = false;
                    while (stepRemaining > 0)
                    {
                        if (cancelled()) { result.Cancelled = true; return result; }
                        // Chunk size is the input expected to reveal a quarter of the viewport:
                        // height 300 at 1 px per unit gives floor(75/1) = 75, and at 0.5 px per
                        // unit gives 150.
                        int sample = observedSample > 0 ? Math.Max(1, (int)Math.Floor(area.Height * SampleViewportFraction / observedSample)) : 15;
                        // While confirming the bottom, chunks shrink to two thirds, then one
                        // third, so a small remaining distance is still detected.
                        if (stableSteps > 0 && observedSample > 0)
                            sample = Math.Max(1, stableSteps == 1 ? sample * 2 / 3 : sample / 3);
                        // Input allowed without movement before the inner loop gives up: enough
                        // for 8% of the viewport (height 300 at 1 px per unit gives 24), capped at
                        // 120. Before any measurement, or once stalled, it is 120.
                        int target = stalled || observedSample <= 0 ? 120 : Math.Max(1, Math.Min(120, (int)Math.Ceiling(area.Height * 0.08 / observedSample)));
                        int actual = Math.Min(stepRemaining, sample);
                        await scroll(-actual);
                        moved += actual;
                        stepMoved += actual;
                        stepRemaining -= actual;
                        await wait(75);
                        if (cancelled()) { result.Cancelled = true; return result; }
                        // Cancellation is checked after each wait and before capturing, so a
                        // cancelled run sends no further input or captures.
                        Bitmap current = capture();
                        try
                        {
                            Match match = Matcher.Find(reference, current, area);
                            // A clearly failed match gets one retry after a longer wait, which
                            // covers a transient bad frame. An ambiguous result skips the retry.
                            if (!match.Valid && !match.Ambiguous)
                            {
                                await wait(350);
                                if (cancelled()) { result.Cancelled = true; return result; }
                                current.Dispose();
                                current = capture();
                                match = Matcher.Find(reference, current, area);
                            }
                            // With no usable match, the current frame is committed as a split
                            // (offset 0, flag true) and all rate estimates reset, because the
                            // relation to the previous frame is unknown.
                            if (!match.Valid)
                            {
                                if (readPosition != null)
                                    throw new InvalidOperationException("縦の移動量を確認できなかったため撮影を停止しました。ここまでの画像を保存できます。");
                                commit(current, 0, true);
                                reference.Dispose();
                                reference = (Bitmap)current.Clone();
                                result.Splits++;
                                result.EverMoved = true;
                                step = 15;
                                observedSample = stableSteps = moved = 0;
                                split = true;
                                break;
                            }
                            // No visible movement yet: the loop keeps sending chunks until the
                            // input since the last shift reaches target. Before anything has ever
                            // moved, stalled pins that target at 120.
                            if (match.Shift == 0)
                            {
                                if (!result.EverMoved)
                                    stalled = true;
                                if (moved >= target)
                                    break;
                                continue;
                            }
                            // The frame is disposed by the finally right after commit returns, so
                            // commit must copy anything it keeps.
                            commit(current, match.Shift, false);
                            reference.Dispose();
                            reference = (Bitmap)current.Clone();
                            // Rate from this shift: 75 px after 75 units gives 1.0. Taking the
                            // maximum with 85% of the old estimate lets the rate jump up at once
                            // but decay only gradually.
                            double recent = (double)match.Shift / Math.Max(1, moved);
                            observedSample = Math.Max(recent, observedSample * 0.85);
                            advanced += match.Shift;
                            stableSteps = 0;
                            moved = 0;
                            result.EverMoved = true;
                        }
                        finally { current.Dispose(); }
                    }
                    // After a split the step was already reset, so the size adjustment below is
                    // skipped.
                    if (split) continue;
                    result.LargestAdvance = Math.Max(result.LargestAdvance, advanced);
                    if (advanced == 0)
                    {
                        // Same formula as target above, evaluated with the rate estimate as it
                        // stands after the inner loop.
                        int confirmationTarget = stalled || observedSample <= 0 ? 120 : Math.Max(1, Math.Min(120, (int)Math.Ceiling(area.Height * 0.08 / observedSample)));
                        // Without enough input to judge, the step doubles (at least 15) up to the
                        // missing amount. Once enough input produced nothing, three such attempts
                        // in a row end the run. The first two confirmation probes use 127 and 149
                        // units, both above the 120 cap.
                        if (moved < confirmationTarget)
                            step = Math.Min(confirmationTarget - moved, Math.Max(15, step * 2));
                        else if (++stableSteps >= 3)
                            return result;
                        else
                            step = stableSteps == 1 ? 127 : 149;
                    }
                    else
                    {
                        // Input expected to scroll 70% of the viewport: height 300 at 1 px per
                        // unit gives 210.
                        int target = (int)Math.Round(area.Height * TargetViewportFraction / Math.Max(0.0001, observedSample));
                        // Growth is limited to four times the input just spent and to 1440. From
                        // step 15 at 1 px per unit, the next step is min(60, 210) = 60, then 210.
                        step = Math.Max(1, Math.Min(Math.Min(1440, stepMoved * 4), target));
                    }
                }
                // Reached only when 4000 attempts pass without a bottom confirmation, a
                // cancellation or an exception.
                result.Limit = true;
                return result;
            }
            finally { reference.Dispose(); }
        }

        /// <summary>
        /// Position-based path: each step scrolls half a viewport, so consecutive frames overlap,
        /// and the offset is the reported position change.
        /// </summary>
        private async Task<ScrollResult> RunPositioned(Rectangle area, int position, Func<int, Task> scroll, Func<Bitmap> capture, Action<Bitmap, int, bool> commit, Func<bool> cancelled, Func<int, Task> wait, Func<Task<int?>> readPosition)
        {
            ScrollResult result = new ScrollResult();
            int stable = 0;
            int step = Math.Max(1, area.Height / 2);
            for (int attempt = 0; attempt < 4000; attempt++)
            {
                if (cancelled()) { result.Cancelled = true; return result; }
                await scroll(-step);
                await wait(75);
                if (cancelled()) { result.Cancelled = true; return result; }
                int? after = await readPosition();
                if (after == null) throw new InvalidOperationException("縦スクロール位置を取得できなくなりました。ここまでの画像を保存できます。");
                // A move backwards, or beyond the viewport height, would leave a gap or reversed
                // content, so it aborts.
                int movement = after.Value - position;
                if (movement < 0 || movement > area.Height) throw new InvalidOperationException("縦スクロール位置が撮影範囲を超えて変化しました。ここまでの画像を保存できます。");
                // Three consecutive zero movements are taken as the bottom. Any real movement
                // resets the count.
                if (movement == 0)
                {
                    if (++stable >= 3) return result;
                    await wait(250);
                    continue;
                }
                Bitmap frame = null;
                try
                {
                    bool settled = false;
                    // A frame counts only if the position read after capturing equals the one read
                    // before. Otherwise it is discarded and the newest reading becomes the
                    // expectation, for up to 8 tries.
                    for (int check = 0; check < 8; check++)
                    {
                        if (cancelled()) { result.Cancelled = true; return result; }
                        frame = capture();
                        int? confirmed = await readPosition();
                        if (confirmed != null && confirmed.Value == after.Value) { settled = true; break; }
                        frame.Dispose();
                        frame = null;
                        await wait(75);
                        confirmed = await readPosition();
                        if (confirmed == null) break;
                        after = confirmed;
                    }
                    if (!settled) throw new InvalidOperationException("縦スクロール位置が安定しませんでした。ここまでの画像を保存できます。");
                    if (cancelled()) { result.Cancelled = true; return result; }
                    movement = after.Value - position;
                    // Rechecked because the position may have drifted during settling. A zero
                    // change is invalid here, since a frame was taken.
                    if (movement <= 0 || movement > area.Height) throw new InvalidOperationException("縦スクロール位置が撮影中に変化しました。ここまでの画像を保存できます。");
                    commit(frame, movement, false);
                    position = after.Value;
                    stable = 0;
                    result.EverMoved = true;
                    result.LargestAdvance = Math.Max(result.LargestAdvance, movement);
                }
                finally { if (frame != null) frame.Dispose(); }
            }
            result.Limit = true;
            return result;
        }

        /// <summary>
        /// Runs the simulated scenarios and throws on the first failed expectation. Test 1 draws a
        /// distinct colour on every row, and each capture repaints columns 35 to 179 differently,
        /// so only the left strip stays constant.
        /// </summary>
        public static void SelfTest()
        {
            using (Bitmap doc = new Bitmap(180, 1250, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(doc))
                {
                    g.Clear(Color.White);
                    for (int y = 0; y < 1250; y++)
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(y % 251, y * 7 % 251, y * 13 % 251)))
                            g.FillRectangle(b, 0, y, 180, 1);
                }

                int pos = 0, animation = 0;
                int accepted = 0, commits = 0;
                Func<Bitmap> capture = () =>
                {
                    Bitmap frame = doc.Clone(new Rectangle(0, pos, 180, 300), PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(frame))
                        using (SolidBrush animationBrush = new SolidBrush(Color.FromArgb(animation++ * 79 % 255, 20, 90)))
                            g.FillRectangle(animationBrush, 35, 0, 145, 300);
                    return frame;
                };
                Bitmap stitched = capture();
                try
                {
                    // The position reader returns pos, so the positioned path runs. Scrolls of 150
                    // px reach 950 in six full steps plus a 50 px step, which gives the expected 7
                    // commits and a 300 + 950 = 1250 high result.
                    Task<ScrollResult> positionedTask = new AutoScroller().Run(stitched, new Rectangle(0, 0, 180, 300), delta => { pos = Math.Min(950, pos - delta); return Task.FromResult(0); }, capture, (frame, shift, split) =>
                    {
                        if (split || shift <= 0 || accepted + shift != pos) throw new Exception("animated component produced an unmeasured duplicate frame");
                        Bitmap merged = Matcher.Append(stitched, frame, shift);
                        stitched.Dispose();
                        stitched = merged;
                        accepted += shift;
                        commits++;
                    }, () => false, ms => Task.FromResult(0), () => Task.FromResult<int?>(pos));
                    ScrollResult positioned = positionedTask.GetAwaiter().GetResult();
                    if (positioned.Limit || positioned.Splits != 0 || accepted != 950 || stitched.Height != 1250 || commits != 7)
                        throw new Exception("position-based capture duplicated animated content or missed bottom");
                    // Only column 10 is compared, because the other columns carry the animated
                    // overlay.
                    for (int y = 0; y < 1250; y++)
                        if (stitched.GetPixel(10, y) != doc.GetPixel(10, y))
                            throw new Exception("position-based capture lost or repeated vertical rows");
                }
                finally { stitched.Dispose(); }
            }

            using (Bitmap doc = new Bitmap(180, 300, PixelFormat.Format32bppArgb))
            {
                bool cancelled = false;
                int sends = 0, captures = 0, commits = 0, position = 0;
                // The wait delegate sets the cancel flag, so the position-based run must return
                // after exactly one scroll input and no capture.
                Task<ScrollResult> stoppedTask = new AutoScroller().Run(doc, new Rectangle(Point.Empty, doc.Size), delta => { sends++; position -= delta; return Task.FromResult(0); }, () => { captures++; return (Bitmap)doc.Clone(); }, (frame, shift, split) => { commits++; }, () => cancelled, ms => { cancelled = true; return Task.FromResult(0); }, () => Task.FromResult<int?>(position));
                ScrollResult stopped = stoppedTask.GetAwaiter().GetResult();
                if (!stopped.Cancelled || sends != 1 || captures != 0 || commits != 0)
                    throw new Exception("position-based capture continued after cancellation");
            }

            using (Bitmap doc = new Bitmap(180, 1250, PixelFormat.Format32bppArgb))
            {
                int inputs = 0, captures = 0, commitsAfterStop = 0;
                bool cancelled = false;
                using (Bitmap initial = new Bitmap(180, 300, PixelFormat.Format32bppArgb))
                {
                    // Same cancellation check through the synchronous overload and the
                    // image-matching path. The delta check also rejects any upward input.
                    Task<ScrollResult> cancelledTask = new AutoScroller().Run(initial, new Rectangle(0, 0, 180, 300), delta =>
                    {
                        if (delta >= 0)
                            throw new Exception("reverse input during cancellation");
                        inputs++;
                    }, () =>
                    {
                        captures++;
                        return (Bitmap)initial.Clone();
                    }, (frame, shift, split) => { commitsAfterStop++; }, () => cancelled, ms => { cancelled = true; return Task.FromResult(0); });
                    ScrollResult result = cancelledTask.GetAwaiter().GetResult();
                    if (!result.Cancelled || inputs != 1 || captures != 0 || commitsAfterStop != 0)
                        throw new Exception("capture continued after interruption");
                }

                Random random = new Random(892);
                using (Graphics g = Graphics.FromImage(doc))
                {
                    g.Clear(Color.White);
                    for (int y = 0; y < 1250; y += 19)
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(random.Next(180), random.Next(180), random.Next(180))))
                            g.FillRectangle(b, 10, y, random.Next(40, 165), 7);
                }
                // Modes: 0 is 1 px per unit, 1 is 15 px per unit, 2 is wheel notches of 120 units
                // moving 60 px with the remainder carried, 3 makes the capture after each input a
                // magenta frame, and 4 triples the speed from position 450.
                int[] modes = { 0, 1, 2, 3, 4 };
                foreach (int mode in modes)
                {
                    int pos = 0, wheelRemainder = 0, accepted = 0, rollbacks = 0, glitches = 0, commits = 0, largestShift = 0, scrollInputs = 0;
                    Bitmap stitched = doc.Clone(new Rectangle(0, 0, 180, 300), PixelFormat.Format32bppArgb);
                    // Returns the pending glitch frame first, so in mode 3 the first capture after
                    // each scroll is unusable and the retry capture is the real one.
                    Func<Bitmap> captureAdaptive = delegate
                    {
                        if (glitches > 0)
                        {
                            glitches--;
                            Bitmap blank = new Bitmap(180, 300, PixelFormat.Format32bppArgb);
                            using (Graphics g = Graphics.FromImage(blank)) g.Clear(Color.Magenta);
                            return blank;
                        }
                        return doc.Clone(new Rectangle(0, pos, 180, 300), PixelFormat.Format32bppArgb);
                    };
                    Action<int> scrollAdaptive = delegate(int delta)
                    {
                        if (delta >= 0) throw new Exception("upward or zero wheel input emitted");
                        scrollInputs++;
                        if (mode == 3) glitches = 1;
                        if (mode == 2)
                        {
                            wheelRemainder += -delta;
                            int notches = wheelRemainder / 120;
                            wheelRemainder -= notches * 120;
                            pos = Math.Max(0, Math.Min(950, pos + notches * 60));
                        }
                        else
                        {
                            pos = Math.Max(0, Math.Min(950, pos - delta * (mode == 1 ? 15 : (mode == 4 && pos >= 450 ? 3 : 1))));
                        }
                    };
                    using (Bitmap currentFrame = captureAdaptive())
                    {
                        Task<ScrollResult> adaptiveTask = new AutoScroller().Run(currentFrame, new Rectangle(0, 0, 180, 300), scrollAdaptive, captureAdaptive, (f, shift, split) =>
                        {
                            if (split)
                                throw new Exception("adaptive capture unexpectedly split mode=" + mode + " pos=" + pos + " accepted=" + accepted);
                            // Each committed shift must equal the true scroll distance, so errors
                            // cannot cancel out across frames.
                            if (accepted + shift != pos)
                                throw new Exception("wrong shift mode=" + mode + " accepted=" + accepted + " shift=" + shift + " pos=" + pos);
                            commits++;
                            largestShift = Math.Max(largestShift, shift);
                            Bitmap merged = Matcher.Append(stitched, f, shift);
                            stitched.Dispose();
                            stitched = merged;
                            accepted += shift;
                        }, () => false, ms => Task.FromResult(0));
                        ScrollResult stats = adaptiveTask.GetAwaiter().GetResult();
                        if (stats.Limit || !stats.EverMoved || pos != 950 || accepted != 950 || stitched.Height != 1250 || rollbacks != 0)
                            throw new Exception("adaptive scroll did not reach bottom, mode " + mode + " pos=" + pos + " accepted=" + accepted + " rollback=" + rollbacks + " height=" + stitched.Height + " limit=" + stats.Limit);
                        // Mode 0 must grow its steps: an advance of at least 200 px, a single
                        // shift of at least 70 px, and no more than 19 commits over 950 px.
                        if (mode == 0 && (stats.LargestAdvance < 200 || largestShift < 70 || commits > 19))
                            throw new Exception("automatic capture stayed too slow: commits=" + commits + " largestShift=" + largestShift);
                        if (mode == 1 && scrollInputs > 20)
                            throw new Exception("bottom detection kept issuing tiny inputs");
                        Console.WriteLine("PROFILE mode=" + mode + ": stitchedFrames=" + commits + ", largestSample=" + largestShift + ", largestAdvance=" + stats.LargestAdvance + ", inputs=" + scrollInputs);
                        // Whole-image byte comparison after stitching proves no row was lost or
                        // repeated in any mode.
                        byte[] actual = PixelBytes(stitched), expected = PixelBytes(doc);
                        for (int i = 0; i < expected.Length; i++)
                            if (expected[i] != actual[i]) throw new Exception("adaptive scroll lost pixels");
                    }
                    stitched.Dispose();
                }
            }

            using (Bitmap doc = new Bitmap(180, 1100, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(doc))
                {
                    g.Clear(Color.White);
                    for (int y = 0; y < 1100; y += 20) g.FillRectangle(Brushes.Black, 15, y, 130, 7);
                }
                int pos = 0, splits = 0;
                // Bars repeating every 20 px make offsets indistinguishable. The test requires at
                // least one split and that scrolling still reaches the end at 800.
                Func<Bitmap> captureAmbiguous = () => doc.Clone(new Rectangle(0, pos, 180, 300), PixelFormat.Format32bppArgb);
                Action<int> scrollAmbiguous = d => { if (d >= 0) throw new Exception("upward wheel on ambiguous surface"); pos = Math.Max(0, Math.Min(800, pos - d)); };
                using (Bitmap frame = captureAmbiguous())
                {
                    ScrollResult ambiguous = new AutoScroller().Run(frame, new Rectangle(0, 0, 180, 300), scrollAmbiguous, captureAmbiguous, (f, shift, split) => { if (split) splits++; }, () => false, ms => Task.FromResult(0)).GetAwaiter().GetResult();
                    if (ambiguous.Limit || pos != 800 || splits == 0) throw new Exception("ambiguous surface stopped early");
                }
            }
        }

        /// <summary>
        /// Copies pixels row by row into a tightly packed 32-bit buffer. The per-row copy skips any
        /// stride padding, so images of equal size and content give equal arrays.
        /// </summary>
        private static byte[] PixelBytes(Bitmap b)
        {
            BitmapData d = b.LockBits(new Rectangle(Point.Empty, b.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] bytes = new byte[b.Width * b.Height * 4];
                for (int y = 0; y < b.Height; y++)
                    Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), bytes, y * b.Width * 4, b.Width * 4);
                return bytes;
            }
            finally { b.UnlockBits(d); }
        }
    }
}
