/*
 * Turns the text of a batch job file into a list of PdfJob objects, one for each element of the
 * root jobs array, numbered from 1. LoadJobs parses the JSON and chooses a per-op parser from the
 * op key. That parser resolves paths against baseDir and fills the op's options on the job.
 * LoadJobs then checks the output location against the job file folder, and finally rejects two
 * jobs that write the same output. Each check throws a BatchJobError naming the job and the key,
 * so no partial list is ever returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using TelraNia;
using Licensing;
using PdfTools;

namespace Rendering
{
    /// <summary>
    /// バッチ用 JSON ジョブファイル（.annojobs）の読込・検証。
    /// ルートに jobs 配列（1 件以上）。各ジョブは共通キー op（erase / compare / split / watermark /
    /// stamp、大文字小文字区別なし）と op 別の項目を持つ（未知 op は拒否、出力先は
    /// <c>allowOutsideOut</c> を明示しない限りジョブファイルのあるフォルダ内）。
    ///   - erase: in / out / fill=white / none / #RRGGBB、
    ///     regions（shape / page＝1 始まり・all / 数値 x・y・w・h ／ polygon は points）。
    ///   - compare: a / b / report（差分報告の書出し先）と任意の
    ///     pages / pageMap=same|offset|auto / pageOffset / posTol。
    ///   - split: in / out と任意の pages / axis=leftRight|topBottom / ratio=0.02..0.98。
    ///   - watermark: in / out、text または image（パス）、任意 fontPt / imageW / opacity / angle /
    ///     spacing / offX / offY / color / scope（all / odd / range）/ range（scope が range のとき）。
    ///   - stamp: in / out、text または image（パス）、
    ///     任意 pages / width / fontSize / font / bold / color / angle / margin / anchor。
    /// </summary>
    internal static class JobFile
    {
        public const string Extension = ".annojobs";

        // ------------------------------------------------------------------
        // 読込・検証
        // ------------------------------------------------------------------

        /// <summary>
        /// ジョブファイル全文を解析して batch 用のジョブ一覧へ変換する。
        /// 不正なら理由付きの <see cref="TelraNia.BatchJobError"/> を投げる。
        /// baseDir はジョブファイルのあるフォルダ（相対パスの基準）。
        /// </summary>
        public static List<PdfJob> LoadJobs(string jsonText, string baseDir)
        {
            // Declared outside the try so that the parsed value is still in scope after the catch.
            object rootObj;
            // A null text is passed on as an empty string, so the parser produces the error for
            // empty input.
            try { rootObj = JsonCodec.Parse(jsonText ?? ""); }
            catch (JsonCodec.FormatErr e)
            {
                // Only the parser's own format error is turned into a BatchJobError here; any
                // other exception passes through unchanged.
                throw new TelraNia.BatchJobError("The job file is not valid JSON: " + e.Message);
            }

            // The root must be an object and its jobs value an array; the label strings appear in
            // the error messages.
            Dictionary<string, object> root = JsonCodec.AsObject(rootObj, "the root of the job file");
            List<object> jobsArr = JsonCodec.AsArray(JsonCodec.GetValue(root, "jobs"), "jobs");
            // An empty jobs array is rejected outright rather than yielding an empty list.
            if (jobsArr.Count == 0)
                throw new TelraNia.BatchJobError("The job file has no jobs (jobs is an empty array).");

            var ops = new List<PdfJob>();
            for (int i = 0; i < jobsArr.Count; i++)
            {
                // Index is 1-based so that it matches the "job #n" wording used in every later
                // message, including the duplicate-output check.
                var job = new PdfJob { Index = i + 1 };
                Dictionary<string, object> jo = JsonCodec.AsObject(jobsArr[i], "job #" + (i + 1));
                // A missing op reads as the empty default, and trimming means " Erase " is
                // accepted.
                string opText = JsonCodec.AsText(JsonCodec.GetValue(jo, "op"), "job #" + (i + 1) + " op", "").Trim();
                // Lowercasing with the invariant culture makes op case-insensitive, so "Compare"
                // and "COMPARE" both map to Compare.
                switch (opText.ToLowerInvariant())
                {
                    case "erase": job.Op = BatchOperation.Erase; break;
                    case "compare": job.Op = BatchOperation.Compare; break;
                    case "split": job.Op = BatchOperation.Split; break;
                    case "watermark": job.Op = BatchOperation.Watermark; break;
                    case "stamp": job.Op = BatchOperation.Stamp; break;
                    // An empty op gets its own message listing the valid values, separate from the
                    // message for an unknown op.
                    case "":
                        throw new TelraNia.BatchJobError(
                            "job #" + (i + 1) + " is missing op (expected erase, compare, split, watermark or stamp).");
                    default:
                        throw new TelraNia.BatchJobError(
                            "job #" + (i + 1) + " op: \"" + opText + "\" is not recognized "
                            + "(this version supports erase / compare / split / watermark / stamp).");
                }

                // The switch above leaves only five possible values, so the final else always
                // handles Split.
                if (job.Op == BatchOperation.Erase)
                    ParseErase(job, jo, baseDir);
                else if (job.Op == BatchOperation.Compare)
                    ParseCompare(job, jo, baseDir);
                else if (job.Op == BatchOperation.Watermark)
                    ParseWatermark(job, jo, baseDir);
                else if (job.Op == BatchOperation.Stamp)
                    ParseStamp(job, jo, baseDir);
                else
                    ParseSplit(job, jo, baseDir);
                // Runs after the op parser because it needs the resolved OutPath; allowOutsideOut
                // is false when the key is absent.
                CheckOutsideOut(job, baseDir,
                    JsonCodec.AsBool(JsonCodec.GetValue(jo, "allowOutsideOut"),
                        "job #" + (i + 1) + " allowOutsideOut", false));
                ops.Add(job);
            }

            // 同一出力ファイルへの二重書込みは拒否（後勝ちで黙って上書きしない）。
            // 比較は大文字小文字を区別しない。
            var outSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The first job to claim a path keeps it, and any later job with the same path is
            // reported by its own index.
            foreach (PdfJob job in ops)
            {
                // HashSet.Add returns false for a repeat; the comparison is on resolved full-path
                // strings, so "out\A.pdf" and "OUT\a.pdf" under the same base collide.
                if (!outSeen.Add(job.OutPath))
                    throw new TelraNia.BatchJobError(
                        "job #" + job.Index + " writes to the same output as an earlier job "
                        + "(the later one would overwrite the earlier one): " + job.OutPath);
            }
            // Jobs come back in file order with their Index values intact.
            return ops;
        }

        /// <summary>
        /// Reads in and out, checks that they are distinct and that out ends in .pdf, then reads
        /// the optional fill and the required non-empty regions list.
        /// </summary>
        private static void ParseErase(PdfJob job, Dictionary<string, object> jo,
            string baseDir)
        {
            string label = "job #" + job.Index + " (erase)";
            // A missing key reads as "", and Resolve keeps "" as "", so the length checks below
            // catch absent paths.
            job.InPath = Resolve(JsonCodec.AsText(JsonCodec.GetValue(jo, "in"), label + ": in", ""), baseDir);
            job.OutPath = Resolve(JsonCodec.AsText(JsonCodec.GetValue(jo, "out"), label + ": out", ""), baseDir);
            if (job.InPath.Length == 0)
                throw new TelraNia.BatchJobError(label + ": missing in (the PDF to erase).");
            if (job.OutPath.Length == 0)
                throw new TelraNia.BatchJobError(label + ": missing out (where to write the erased PDF).");
            // Compared after resolution, so a relative in and an absolute out that name the same
            // file are still caught.
            if (SamePath(job.InPath, job.OutPath))
                throw new TelraNia.BatchJobError(label + ": out is the same file as in; batch never overwrites the input, pick another output name.");
            RequireExt(job.OutPath, "out", ".pdf", "PDF bytes", label);

            // Fill is checked only when the key is present; otherwise job.Fill keeps whatever
            // value the PdfJob already had.
            object fillObj = JsonCodec.GetValue(jo, "fill");
            if (fillObj != null)
            {
                job.Fill = JsonCodec.AsText(fillObj, label + ": fill", "").Trim();
                // Accepts empty, "none" or "white" in any case, or anything TryParseColor accepts;
                // the trimmed text is stored as written, not normalized.
                if (job.Fill.Length > 0
                    && !string.Equals(job.Fill, "none", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(job.Fill, "white", StringComparison.OrdinalIgnoreCase)
                    && !PdfJob.TryParseColor(job.Fill, out _))
                    throw new TelraNia.BatchJobError(label + ": fill \"" + job.Fill + "\" is not recognized "
                        + "(white / none / #RRGGBB).");
            }

            // Regions must be an array with at least one element, and each element becomes one
            // EraseRegionSpec in order.
            List<object> regions = JsonCodec.AsArray(JsonCodec.GetValue(jo, "regions"), label + ": regions");
            if (regions.Count == 0)
                throw new TelraNia.BatchJobError(label + ": regions is empty; an erase job needs at least one region.");
            // Region labels are 1-based, so the first array element is reported as "region #1".
            for (int r = 0; r < regions.Count; r++)
                job.Regions.Add(ParseRegion(regions[r], label + ": region #" + (r + 1)));
        }

        /// <summary>
        /// Same in/out checks as erase, then content (text and/or image) and the numeric, color and
        /// page-scope options.
        /// </summary>
        private static void ParseWatermark(PdfJob job, Dictionary<string, object> jo,
            string baseDir)
        {
            string label = "job #" + job.Index + " (watermark)";
            job.InPath = Resolve(JsonCodec.AsText(JsonCodec.GetValue(jo, "in"), label + ": in", ""), baseDir);
            job.OutPath = Resolve(JsonCodec.AsText(JsonCodec.GetValue(jo, "out"), label + ": out", ""), baseDir);
            if (job.InPath.Length == 0)
                throw new TelraNia.BatchJobError(label + ": missing in (the PDF to watermark).");
            if (job.OutPath.Length == 0)
                throw new TelraNia.BatchJobError(label + ": missing out (where to write the watermarked PDF).");
            if (SamePath(job.InPath, job.OutPath))
                throw new TelraNia.BatchJobError(label + ": out is the same file as in; batch never overwrites the input, pick another output name.");
            RequireExt(job.OutPath, "out", ".pdf", "PDF bytes", label);

            // Text and image may both be given; the check below only requires that at least one is
            // non-empty.
            job.WmText = JsonCodec.AsText(JsonCodec.GetValue(jo, "text"), label + ": text", "").Trim();
            string imgText = JsonCodec.AsText(JsonCodec.GetValue(jo, "image"), label + ": image", "").Trim();
            // The image path is resolved against baseDir just like in/out, but it is not
            // restricted to the job folder.
            if (imgText.Length > 0) job.WmImagePath = Resolve(imgText, baseDir);
            if (job.WmText.Length == 0 && job.WmImagePath.Length == 0)
                throw new TelraNia.BatchJobError(label + ": missing watermark content; give text (text watermark) or image (image watermark).");

            // Bounded options go through the ranged Num, which also checks the existing default;
            // for example, opacity 150 fails with "must be within 0 and 100".
            job.WmFontPt = Num(JsonCodec.GetValue(jo, "fontPt"), label + ": fontPt", job.WmFontPt, 6, 400);
            job.WmImageWidthPt = Num(JsonCodec.GetValue(jo, "imageW"), label + ": imageW", job.WmImageWidthPt, 20, 2000);
            job.WmOpacity = Num(JsonCodec.GetValue(jo, "opacity"), label + ": opacity", job.WmOpacity, 0, 100);
            // Angle and the offsets only have to be finite numbers; they have no range.
            job.WmAngle = Num(JsonCodec.GetValue(jo, "angle"), label + ": angle", job.WmAngle);
            job.WmSpacing = Num(JsonCodec.GetValue(jo, "spacing"), label + ": spacing", job.WmSpacing, 20, 2000);
            job.WmOffX = Num(JsonCodec.GetValue(jo, "offX"), label + ": offX", job.WmOffX);
            job.WmOffY = Num(JsonCodec.GetValue(jo, "offY"), label + ": offY", job.WmOffY);
            // When color is absent, the current WmColor is passed as the default, so the check
            // below validates that default too.
            job.WmColor = JsonCodec.AsText(JsonCodec.GetValue(jo, "color"), label + ": color", job.WmColor).Trim();
            if (job.WmColor.Length > 0 && !PdfJob.TryParseColor(job.WmColor, out _))
                throw new TelraNia.BatchJobError(
                    label + ": color \"" + job.WmColor + "\" is not recognized (#RRGGBB).");

            // 適用ページ（既定 all）。
            job.WmScope = JsonCodec.AsText(JsonCodec.GetValue(jo, "scope"), label + ": scope", job.WmScope)
                .Trim().ToLowerInvariant();
            // Scope is trimmed and lowercased first, so "Range" works; an empty scope is accepted
            // as well.
            switch (job.WmScope)
            {
                case "": case "all": case "odd": case "range":
                    // range is read for every accepted scope but is required only when scope is
                    // range; for example, scope "range" with range "1-3,5" passes.
                    job.WmRange = JsonCodec.AsText(JsonCodec.GetValue(jo, "range"), label + ": range", "").Trim();
                    if (job.WmScope == "range" && job.WmRange.Length == 0)
                        throw new TelraNia.BatchJobError(label + ": scope is range but range is missing "
                            + "(a page spec, e.g. \"1-3,5\").");
                    break;
                default:
                    throw new TelraNia.BatchJobError(label + ": scope \"" + job.WmScope
                        + "\" is not recognized (all / odd / range -- same set as the watermark dialog).");
            }
            // range は PageRanges.GetPages で形だけ確認（上限は十分大きく）。
            if (job.WmScope == "range" && PageRanges.GetPages(job.WmRange, 100000) == null)
                throw new TelraNia.BatchJobError(label + ": range \"" + job.WmRange + "\" is not a readable page spec "
                    + "(1-based, comma/space separated, ranges like 1-3).");
        }

        /// <summary>
        /// Same in/out checks as erase, then content, then size, font, color, angle, margin, anchor
        /// and the optional pages spec.
        /// </summary>
        private static void ParseStamp(PdfJob job, Dictionary<string, object> jo,
            string baseDir)
        {
            string label = "job #" + job.Index + " (stamp)";
            job.InPath = Resolve(JsonCodec.AsText(JsonCodec.GetValue(jo, "in"), label + ": in", ""), baseDir);
            job.OutPath = Resolve(JsonCodec.AsText(JsonCodec.GetValue(jo, "out"), label + ": out", ""), baseDir);
            if (job.InPath.Length == 0)
                throw new TelraNia.BatchJobError(label + ": missing in (the PDF to stamp).");
            if (job.OutPath.Length == 0)
                throw new TelraNia.BatchJobError(label + ": missing out (where to write the stamped PDF).");
            if (SamePath(job.InPath, job.OutPath))
                throw new TelraNia.BatchJobError(label + ": out is the same file as in; batch never overwrites the input, pick another output name.");
            RequireExt(job.OutPath, "out", ".pdf", "PDF bytes", label);

            job.StText = JsonCodec.AsText(JsonCodec.GetValue(jo, "text"), label + ": text", "").Trim();
            string imgText = JsonCodec.AsText(JsonCodec.GetValue(jo, "image"), label + ": image", "").Trim();
            if (imgText.Length > 0) job.StImagePath = Resolve(imgText, baseDir);
            if (job.StText.Length == 0 && job.StImagePath.Length == 0)
                throw new TelraNia.BatchJobError(label + ": missing stamp content; give text (text stamp) or image (image stamp).");

            // Width is bounded inclusively, so 26.4 passes and 26.3 fails; fontSize below only has
            // to be finite.
            job.StWidth = Num(JsonCodec.GetValue(jo, "width"), label + ": width", job.StWidth, 26.4, 1760);
            job.StFontSize = Num(JsonCodec.GetValue(jo, "fontSize"), label + ": fontSize", job.StFontSize);
            job.StFont = JsonCodec.AsText(JsonCodec.GetValue(jo, "font"), label + ": font", job.StFont).Trim();
            // An empty or blank font falls back to a fixed font name.
            if (job.StFont.Length == 0) job.StFont = "SimHei";
            // bold defaults to false rather than to the job's existing value.
            job.StBold = JsonCodec.AsBool(JsonCodec.GetValue(jo, "bold"), label + ": bold", false);
            job.StColor = JsonCodec.AsText(JsonCodec.GetValue(jo, "color"), label + ": color", job.StColor).Trim();
            if (job.StColor.Length > 0 && !PdfJob.TryParseColor(job.StColor, out _))
                throw new TelraNia.BatchJobError(
                    label + ": color \"" + job.StColor + "\" is not recognized (#RRGGBB).");
            job.StAngle = Num(JsonCodec.GetValue(jo, "angle"), label + ": angle", job.StAngle);
            job.StMargin = Num(JsonCodec.GetValue(jo, "margin"), label + ": margin", job.StMargin);
            // Margin may be 0 but not below; angle has no range.
            if (job.StMargin < 0)
                throw new TelraNia.BatchJobError(label + ": margin must not be negative.");
            job.StAnchor = JsonCodec.AsText(JsonCodec.GetValue(jo, "anchor"), label + ": anchor", job.StAnchor).Trim().ToLowerInvariant();
            // An empty anchor becomes "bottom-right"; otherwise the lowercased trimmed text is
            // kept.
            if (job.StAnchor.Length == 0) job.StAnchor = "bottom-right";
            Point ap;
            // The anchor name is validated by calling ComputeAnchorPoint with zero sizes; a
            // non-null return means the name was refused, and the computed point is discarded.
            if (PdfOverlay.ComputeAnchorPoint(job.StAnchor, 0, 0, 0, out ap) != null)
                throw new TelraNia.BatchJobError(label + ": anchor \"" + job.StAnchor + "\" is not recognized (nine spots: topleft / topcenter / topright / middleleft / center / middleright / bottomleft / bottomcenter / bottomright).");

            // An empty pages value is stored as "" and not checked; anything else must parse as a
            // page spec.
            job.Pages = JsonCodec.AsText(JsonCodec.GetValue(jo, "pages"), label + ": pages", "").Trim();
            if (job.Pages.Length > 0 && PageRanges.GetPages(job.Pages, 100000) == null)
                throw new TelraNia.BatchJobError(
                    label + ": pages \"" + job.Pages + "\" is not a readable page spec "
                    + "(1-based, comma/space separated, ranges like 1-3).");
        }

        /// <summary>
        /// (任意) 値が無ければ既定値を返し、あれば有限な数値として返す。
        /// </summary>
        private static double Num(object obj, string label, double defaultValue)
        {
            // An absent value (or JSON null) returns the default without a finiteness check; a
            // present value must be a finite number.
            if (obj == null) return defaultValue;
            return FiniteNumber(obj, label);
        }

        /// <summary>
        /// (任意) 値を有限な数値にして、値が無ければ既定値を返す（範囲チェック付き）。
        /// </summary>
        private static double Num(object obj, string label, double defaultValue,
            double min, double max)
        {
            // Both bounds are inclusive, and the check runs on the default as well as on a given
            // value.
            double v = Num(obj, label, defaultValue);
            if (v < min || v > max)
                throw new TelraNia.BatchJobError(
                    label + " must be within " + min + " and " + max
                    + " -- (actual: " + v + "); fix the value and rerun.");
            return v;
        }

        /// <summary>
        /// Reads a, b and report instead of in/out; the report path goes into OutPath so that the
        /// duplicate and outside-folder checks cover it.
        /// </summary>
        private static void ParseCompare(PdfJob job, Dictionary<string, object> jo,
            string baseDir)
        {
            string label = "job #" + job.Index + " (compare)";
            job.APath = Resolve(JsonCodec.AsText(JsonCodec.GetValue(jo, "a"), label + ": a", ""), baseDir);
            job.BPath = Resolve(JsonCodec.AsText(JsonCodec.GetValue(jo, "b"), label + ": b", ""), baseDir);
            job.OutPath = Resolve(JsonCodec.AsText(JsonCodec.GetValue(jo, "report"), label + ": report", ""), baseDir);
            if (job.APath.Length == 0)
                throw new TelraNia.BatchJobError(label + ": missing a (the old file).");
            if (job.BPath.Length == 0)
                throw new TelraNia.BatchJobError(label + ": missing b (the new file).");
            if (job.OutPath.Length == 0)
                throw new TelraNia.BatchJobError(label + ": missing report (where to write the difference report).");
            // The report may not resolve to either compared file.
            if (SamePath(job.OutPath, job.APath) || SamePath(job.OutPath, job.BPath))
                throw new TelraNia.BatchJobError(
                    label + ": report collides with a / b; the report must not overwrite the compared files.");
            // The report must end in .json.
            RequireExt(job.OutPath, "report", ".json", "JSON bytes", label);
            // pages is kept as trimmed text when present.
            object pagesObj = JsonCodec.GetValue(jo, "pages");
            if (pagesObj != null)
                job.Pages = JsonCodec.AsText(pagesObj, label + ": pages", "").Trim();

            object mapObj = JsonCodec.GetValue(jo, "pageMap");
            if (mapObj != null)
            {
                string mapText = JsonCodec.AsText(mapObj, label + ": pageMap", "").Trim();
                if (mapText.Length > 0)
                {
                    // The three names are matched case-insensitively; an absent or empty pageMap
                    // leaves job.PageMap unchanged.
                    if (string.Equals(mapText, "same", StringComparison.OrdinalIgnoreCase)) job.PageMap = PageMapMode.SameIndex;
                    else if (string.Equals(mapText, "offset", StringComparison.OrdinalIgnoreCase)) job.PageMap = PageMapMode.Offset;
                    else if (string.Equals(mapText, "auto", StringComparison.OrdinalIgnoreCase)) job.PageMap = PageMapMode.AutoContent;
                    else throw new TelraNia.BatchJobError(label + ": pageMap \"" + mapText + "\" is not recognized (same / offset / auto).");
                }
            }
            object offObj = JsonCodec.GetValue(jo, "pageOffset");
            if (offObj != null)
            {
                // The floor test rejects fractions: 1.5 fails, while 2 and -2 pass.
                double o = JsonCodec.AsNumber(offObj, label + ": pageOffset", 0);
                if (o != Math.Floor(o))
                    throw new TelraNia.BatchJobError(
                        label + ": pageOffset must be an integer (" + o + " is not).");
                job.PageOffset = (int)o;
                // pageMap is parsed before pageOffset, so this check sees the parsed mode; for
                // example, pageMap "same" with pageOffset 2 fails, while pageOffset 0 passes with
                // any mode.
                if (job.PageOffset != 0 && job.PageMap != PageMapMode.Offset)
                    throw new TelraNia.BatchJobError(label + ": pageOffset is set but pageMap is not offset; write \"pageMap\": \"offset\", or remove pageOffset.");
            }
            object tolObj = JsonCodec.GetValue(jo, "posTol");
            if (tolObj != null)
            {
                // posTol must be finite and may be 0; it is left unchanged when absent.
                job.PosTolPt = FiniteNumber(tolObj, label + ": posTol");
                if (job.PosTolPt < 0)
                    throw new TelraNia.BatchJobError(label + ": posTol must not be negative.");
            }
        }

        /// <summary>
        /// Same in/out checks as erase, then the optional pages, axis and ratio.
        /// </summary>
        private static void ParseSplit(PdfJob job, Dictionary<string, object> jo,
            string baseDir)
        {
            string label = "job #" + job.Index + " (split)";
            job.InPath = Resolve(JsonCodec.AsText(JsonCodec.GetValue(jo, "in"), label + ": in", ""), baseDir);
            job.OutPath = Resolve(JsonCodec.AsText(JsonCodec.GetValue(jo, "out"), label + ": out", ""), baseDir);
            if (job.InPath.Length == 0)
                throw new TelraNia.BatchJobError(label + ": missing in (the PDF to trim).");
            if (job.OutPath.Length == 0)
                throw new TelraNia.BatchJobError(label + ": missing out (where to write the trimmed PDF).");
            if (SamePath(job.InPath, job.OutPath))
                throw new TelraNia.BatchJobError(label + ": out is the same file as in; print trim never overwrites the input, pick another output name.");
            RequireExt(job.OutPath, "out", ".pdf", "PDF bytes", label);

            object pagesObj = JsonCodec.GetValue(jo, "pages");
            if (pagesObj != null)
            {
                job.Pages = JsonCodec.AsText(pagesObj, label + ": pages", "").Trim();
                // Non-empty pages are checked with GetPages, and a null result means the spec
                // cannot be read.
                if (job.Pages.Length > 0 && PageRanges.GetPages(job.Pages, 100000) == null)
                    throw new TelraNia.BatchJobError(label + ": pages \"" + job.Pages + "\" is malformed (e.g. 1-3,5).");
            }
            object axisObj = JsonCodec.GetValue(jo, "axis");
            if (axisObj != null)
            {
                string axisText = JsonCodec.AsText(axisObj, label + ": axis", "").Trim();
                if (axisText.Length > 0)
                {
                    string ax = axisText.ToLowerInvariant();
                    // Several spellings map to SplitMode 0 (left/right) or 1 (top/bottom); an
                    // absent or empty axis leaves SplitMode unchanged.
                    if (ax == "leftright" || ax == "left-right" || ax == "lr") job.SplitMode = 0;
                    else if (ax == "topbottom" || ax == "top-bottom" || ax == "tb") job.SplitMode = 1;
                    else throw new TelraNia.BatchJobError(
                        label + ": axis \"" + axisText + "\" is not recognized (leftRight / topBottom).");
                }
            }
            object ratioObj = JsonCodec.GetValue(jo, "ratio");
            if (ratioObj != null)
            {
                // NaN and infinities are rejected explicitly, and the bounds are inclusive, so
                // 0.02 and 0.98 pass while 0.01 fails.
                double r = JsonCodec.AsNumber(ratioObj, label + ": ratio", 0);
                if (double.IsNaN(r) || double.IsInfinity(r) || r < 0.02 || r > 0.98)
                    throw new TelraNia.BatchJobError(
                        label + ": ratio must be within 0.02..0.98 (0.5 = center).");
                job.CutRatio = r;
            }
        }

        /// <summary>
        /// Builds one erase region: shape (default rect), page, and then either a polygon's points
        /// or a box from x, y, w and h.
        /// </summary>
        private static EraseRegionSpec ParseRegion(object obj, string label)
        {
            Dictionary<string, object> r = JsonCodec.AsObject(obj, label);
            var spec = new EraseRegionSpec();

            // A missing shape defaults to "rect"; "rectangle" is an alias for it.
            string shapeText = JsonCodec.AsText(JsonCodec.GetValue(r, "shape"), label + ": shape", "rect").Trim();
            switch (shapeText.ToLowerInvariant())
            {
                case "rect": case "rectangle": spec.Shape = EraseShapeKind.Rect; break;
                case "circle": spec.Shape = EraseShapeKind.Circle; break;
                case "ellipse": spec.Shape = EraseShapeKind.Ellipse; break;
                case "polygon": spec.Shape = EraseShapeKind.Polygon; break;
                default:
                    throw new TelraNia.BatchJobError(
                        label + ": shape \"" + shapeText + "\" is not recognized (rect / circle / ellipse / polygon).");
            }

            // Read for every shape, so an invalid page fails before points or box are read.
            spec.Page = PageIndex(JsonCodec.GetValue(r, "page"), label);

            // polygon は x/y/w/h の代わりに points を受け取る（[x,y] の 2 要素配列）。
            if (spec.Shape == EraseShapeKind.Polygon)
            {
                List<object> pts = JsonCodec.AsArray(JsonCodec.GetValue(r, "points"), label + ": points");
                // At least three points are required; there is no upper limit.
                if (pts.Count < 3)
                    throw new TelraNia.BatchJobError(
                        label + " is a polygon; points needs at least 3 points.");
                spec.Points = new List<Point>();
                for (int p = 0; p < pts.Count; p++)
                {
                    List<object> pt = JsonCodec.AsArray(pts[p], label + ": point #" + (p + 1));
                    // Each point must be a two-element array, and both coordinates must be finite.
                    if (pt.Count != 2)
                        throw new TelraNia.BatchJobError(
                            label + ": point #" + (p + 1) + " must be written as [x, y].");
                    double px = FiniteNumber(pt[0], label + ": point #" + (p + 1) + " x");
                    double py = FiniteNumber(pt[1], label + ": point #" + (p + 1) + " y");
                    spec.Points.Add(new Point(px, py));
                }
                // Polygons return here, so x, y, w and h are neither required nor read for them.
                return spec;
            }

            // Rect, circle and ellipse all need the four keys; FiniteNumber throws if any one is
            // missing.
            double x = FiniteNumber(JsonCodec.GetValue(r, "x"), label + ": x");
            double y = FiniteNumber(JsonCodec.GetValue(r, "y"), label + ": y");
            double w = FiniteNumber(JsonCodec.GetValue(r, "w"), label + ": w");
            double h = FiniteNumber(JsonCodec.GetValue(r, "h"), label + ": h");
            // x and y may be negative or zero, but w and h must be positive.
            if (w <= 0 || h <= 0)
                throw new TelraNia.BatchJobError(label + ": w / h must be greater than 0.");
            spec.Box = new Rect(x, y, w, h);
            return spec;
        }

        /// <summary>
        /// ページ指定: 1 始まり整数（JSON 数値または文字列）、
        /// または "all"（0 始まりに変換して返す。all は -1）。
        /// </summary>
        private static int PageIndex(object obj, string label)
        {
            // The return value is 0-based: "3" and 3 both give 2, "all" gives -1, and a missing
            // page gives 0.
            if (obj == null) return 0; // 省略 = 1 ページ目
            if (obj is string s)
            {
                string t = s.Trim();
                if (string.Equals(t, "all", StringComparison.OrdinalIgnoreCase))
                    return -1;
                // A string has to parse as an invariant integer, so "2.0" fails as a string even
                // though the number 2.0 passes below.
                if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < 1)
                    throw new TelraNia.BatchJobError(label + ": page \"" + t + "\" must be a 1-based integer or \"all\".");
                return n - 1;
            }
            double d = JsonCodec.AsNumber(obj, label + ": page", 0);
            // A JSON number must be whole, and values below 1 are rejected.
            if (d != Math.Floor(d))
                throw new TelraNia.BatchJobError(label + ": page must be an integer (" + d + " is not).");
            int page = (int)d;
            if (page < 1)
                throw new TelraNia.BatchJobError(label + ": page must be written as a 1-based integer or \"all\".");
            return page - 1;
        }

        private static double FiniteNumber(object obj, string label)
        {
            // A null value means the key was absent; the label is used as the prefix of the
            // message.
            if (obj == null)
                throw new TelraNia.BatchJobError(label + " this key is missing.");
            double v = JsonCodec.AsNumber(obj, label, 0);
            if (double.IsNaN(v) || double.IsInfinity(v))
                throw new TelraNia.BatchJobError(label + " is not a usable number.");
            return v;
        }

        // ------------------------------------------------------------------
        // 出力パスの検証
        // ------------------------------------------------------------------

        /// <summary>
        /// 出力パスの拡張子が期待値（PDF は .pdf、compare report は .json）と違ったら拒否する
        /// （大文字小文字は区別しない）。拡張子の無いパスもここで拒否する。
        /// </summary>
        private static void RequireExt(string path, string text, string expectedExt,
            string desc, string label)
        {
            // GetExtension returns "" for a path with no extension, which is reported as "(no
            // extension)"; ".PDF" matches ".pdf".
            string ext = Path.GetExtension(path);
            if (string.Equals(ext, expectedExt, StringComparison.OrdinalIgnoreCase)) return;
            throw new TelraNia.BatchJobError(
                label + ": " + text + " has extension " + (ext.Length == 0 ? "(no extension)" : ext)
                + " but must be " + expectedExt + " (batch never renames "
                + "for you; any other extension would overwrite a same-named file with "
                + desc + ").");
        }

        /// <summary>2 つのパスが同じファイルを指すかを判定する。</summary>
        private static bool SamePath(string a, string b)
            => PdfExporter.IsSameFile(a, b);

        /// <summary>
        /// 出力パスがジョブファイルのあるフォルダ（<paramref name="baseDir"/>）の外を指して
        /// いたら、明示の許可（<paramref name="allowOutside"/>）が無い限り拒否する。
        /// 入力（in / a / b）は制限しない。
        /// </summary>
        private static void CheckOutsideOut(PdfJob job, string baseDir, bool allowOutside)
        {
            // OutOutsideBase is recorded even when allowOutside is true, so the job carries this
            // flag onward.
            job.OutOutsideBase = !IsUnder(job.OutPath, baseDir);
            if (!job.OutOutsideBase || allowOutside) return;
            throw new TelraNia.BatchJobError(
                "job #" + job.Index + " writes its output outside the job file folder: " + job.OutPath
                + ". If writing there is intended, add \"allowOutsideOut\": true to this job; "
                + "otherwise change the output to a path inside the job file folder.");
        }

        /// <summary>
        /// パスがフォルダ baseFolder の内側（フォルダ自身も含む）を指しているかを判定する。
        /// baseFolder が空ならカレントを基準にする。解決できなければ外とみなす。
        /// </summary>
        private static bool IsUnder(string path, string baseFolder)
        {
            // An empty path counts as inside; the op parsers have already rejected empty outputs.
            if (string.IsNullOrEmpty(path)) return true;
            try
            {
                // An empty base folder is resolved from ".", meaning the current directory.
                string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                string pathFull = Path.GetFullPath(path);
                // A trailing separator is added so that "C:\jobs2\x.pdf" does not count as being
                // under "C:\jobs".
                string prefix = baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                    ? baseFull : baseFull + Path.DirectorySeparatorChar;
                // 大文字小文字は区別しない。
                return pathFull.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || SamePath(pathFull, baseFull);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// ジョブファイル内の入出力パスの解決。<b>相対パスはジョブファイルのあるフォルダ
        /// （<paramref name="baseDir"/>）基準</b>にする。
        /// </summary>
        private static string Resolve(string p, string baseDir)
        {
            // A null or blank path becomes "", which the callers treat as a missing value.
            string t = (p ?? "").Trim();
            if (t.Length == 0) return "";
            try
            {
                // Rooted paths are only normalized. Relative paths are combined with baseDir, so
                // with baseDir C:\work the path "out\a.pdf" becomes C:\work\out\a.pdf, while
                // "..\x.pdf" becomes C:\x.pdf, which IsUnder reports as outside.
                if (Path.IsPathRooted(t)) return Path.GetFullPath(t);
                return Path.GetFullPath(Path.Combine(string.IsNullOrEmpty(baseDir) ? "." : baseDir, t));
            }
            catch (Exception e) { throw new TelraNia.BatchJobError("The path \"" + t + "\" is unusable: " + e.Message); }
        }
    }
}
