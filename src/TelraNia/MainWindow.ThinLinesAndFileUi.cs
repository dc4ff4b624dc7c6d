/*
 * Runs the thin-line display mode for PDF and DXF documents. It copies the mode and width into
 * static fields on BaseVisual and PdfNativeApi, then re-renders the document visuals, either all
 * at once or in batches on the dispatcher after a debounce. An epoch counter lets a running batch
 * pump be cancelled whenever settings change or the mode is reset. The same partial class also
 * adopts PDF security options, picks a screen colour under the cursor for a ColorAlphaRow, enables
 * or shows toolbar controls when a file opens or closes, and reads per-tool defaults from _defs
 * with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using TelraNia.Ui;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Debounces re-rendering: each call restarts a 150 ms timer, so a burst of calls produces
        /// one pump. It does nothing while thin lines are off or the canvas or its scale is not yet
        /// available.
        /// </summary>
        private void ScheduleThinVectorRerender()
        {
            if (!_thinLines || MainCanvas == null || CanvasScale == null)
            {
                return;
            }
            if (_thinVectorTimer == null)
            {
                // The timer is created once and reused. Its tick stops it so that it fires once
                // per restart, and it runs at Background priority on this window's dispatcher.
                _thinVectorTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(150.0), DispatcherPriority.Background, delegate
                {
                    _thinVectorTimer.Stop();
                    // The epoch is read when the tick fires, not when the timer was scheduled, so
                    // the pump starts under whatever epoch is current at that moment.
                    PumpThinVector(_thinVectorEpoch);
                }, base.Dispatcher);
            }
            // Stopping before starting resets the interval, which pushes the tick back by a full
            // 150 ms on every call.
            _thinVectorTimer.Stop();
            _thinVectorTimer.Start();
        }

        /// <summary>
        /// Builds the render queue from document-content visuals on the canvas and in every page
        /// list, leaving out PdfElementVisual. It then renders the first batch right away.
        /// </summary>
        private void PumpThinVector(int epoch)
        {
            if (!_thinLines || MainCanvas == null)
            {
                return;
            }
            // The render scale is refreshed before any visual in the queue is rendered.
            UpdateVectorRenderScale();
            List<BaseVisual> list = MainCanvas.AllVisuals.OfType<BaseVisual>().Where((BaseVisual v) => v.IsDocumentContent && !(v is PdfElementVisual)).ToList();
            foreach (List<BaseVisual> value in _pages.Values)
            {
                foreach (BaseVisual item in value)
                {
                    if (item.IsDocumentContent && !(item is PdfElementVisual))
                    {
                        list.Add(item);
                    }
                }
            }
            // A new queue and a cursor of zero start the batching from the beginning.
            _thinVectorQueue = list;
            _thinVectorCursor = 0;
            PumpThinVectorStep(epoch);
        }

        /// <summary>
        /// Renders up to 2000 queued visuals starting at the cursor, then posts itself again at
        /// Background priority until the queue is done. For example, 4500 visuals take three calls
        /// covering 0–1999, 2000–3999 and 4000–4499. A posted call whose epoch no longer matches
        /// _thinVectorEpoch returns without rendering, which is how StopThinVectorPump cancels a
        /// pump.
        /// </summary>
        private void PumpThinVectorStep(int epoch)
        {
            if (epoch == _thinVectorEpoch)
            {
                // A local copy keeps this batch working on one list even if the field is cleared
                // or replaced meanwhile.
                List<BaseVisual> thinVectorQueue = _thinVectorQueue;
                if (thinVectorQueue != null)
                {
                    // Math.Min keeps the last batch from running past Count.
                    int num = Math.Min(_thinVectorCursor + 2000, thinVectorQueue.Count);
                    for (int i = _thinVectorCursor; i < num; i++)
                    {
                        thinVectorQueue[i].Render();
                    }
                    _thinVectorCursor = num;
                    if (_thinVectorCursor < thinVectorQueue.Count)
                    {
                        // The original epoch is captured, so a later epoch bump turns this pending
                        // step into a no-op.
                        base.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
                        {
                            PumpThinVectorStep(epoch);
                        });
                    }
                    else
                    {
                        // The queue is cleared only after the last batch, which releases the list.
                        _thinVectorQueue = null;
                    }
                }
            }
        }

        /// <summary>
        /// Cancels both pending work paths: the epoch bump invalidates any posted step, and
        /// stopping the timer drops any debounced pump that has not started yet.
        /// </summary>
        private void StopThinVectorPump()
        {
            _thinVectorEpoch++;
            _thinVectorQueue = null;
            if (_thinVectorTimer != null)
            {
                _thinVectorTimer.Stop();
            }
        }

        /// <summary>
        /// When the current document has no thin-line content, only the button is refreshed and the
        /// mode stays unchanged. Otherwise the mode flips, the settings are applied with a PDF
        /// re-render, the popup closes and keyboard focus goes back to the window.
        /// </summary>
        private void ToggleThinLinesByShortcut()
        {
            if (!ThinLineContentAvailable())
            {
                UpdateThinLinesButton();
                return;
            }
            _thinLines = !_thinLines;
            ApplyThinLineSettings(rerenderPdf: true);
            if (ThinLinePopup != null)
            {
                ThinLinePopup.IsOpen = false;
            }
            ReclaimKeyboardFocus();
        }

        /// <summary>
        /// Pushes _thinLines and _thinLineWidth into the shared static fields. Worked values: mode
        /// off gives native width 0, alpha 1 and diagonal opacity 1. Mode on with width 0.5 gives
        /// native width 1, alpha 0.5 and opacity 1. Mode on with width 2 gives native width 2,
        /// alpha 1 and opacity 0.85.
        /// </summary>
        private void ApplyThinLineSettings(bool rerenderPdf)
        {
            UpdateVectorRenderScale();
            BaseVisual.ThinLineWidth = _thinLineWidth;
            BaseVisual.ThinLineMode = _thinLines;
            // The native width never goes below 1 while the mode is on. A width under 1 is carried
            // by ThinLineUniversalAlpha instead.
            PdfNativeApi.ThinLineWidth = ((!_thinLines) ? 0f : ((float)Math.Max(1.0, _thinLineWidth)));
            PdfNativeApi.ThinLineUniversalAlpha = ((_thinLines && _thinLineWidth < 1.0) ? ((float)_thinLineWidth) : 1f);
            PdfNativeApi.ThinLineDiagonalOpacity = ((_thinLines && _thinLineWidth >= 1.0) ? 0.85f : 1f);
            // Every non-PDF visual is re-rendered here at once, so any pending batched pump would
            // only repeat that work and is cancelled next.
            ApplyThinLineDisplay();
            StopThinVectorPump();
            if (rerenderPdf)
            {
                // Any running thin-line PDF re-render is stopped before the background renderer is
                // asked to draw again. That request is made only when a PDF is open and _bgRender
                // exists.
                StopThinLinePdfRerender();
                if (HasPdfDocument && _bgRender != null)
                {
                    _bgRender.RenderBackground(true);
                }
            }
            UpdateThinLinesButton();
        }

        /// <summary>
        /// Renders every BaseVisual from the canvas and the page lists once, synchronously. Unlike
        /// the pump's list, this one skips no visual that is not document content.
        /// </summary>
        private void ApplyThinLineDisplay()
        {
            if (MainCanvas != null)
            {
                // The HashSet collapses a visual that is both on the canvas and in a page list, so
                // it is rendered a single time.
                HashSet<BaseVisual> hashSet = new HashSet<BaseVisual>();
                foreach (BaseVisual item in MainCanvas.AllVisuals.OfType<BaseVisual>())
                {
                    hashSet.Add(item);
                }
                foreach (List<BaseVisual> value in _pages.Values)
                {
                    foreach (BaseVisual item2 in value)
                    {
                        hashSet.Add(item2);
                    }
                }
                // PdfElementVisual items are removed after collection, so they are never rendered
                // here.
                hashSet.RemoveWhere((BaseVisual dc) => dc is PdfElementVisual);
                {
                    foreach (BaseVisual item3 in hashSet)
                    {
                        item3.Render();
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// DXF is checked before PDF, and any other document type reports no content.
        /// </summary>
        private bool ThinLineContentAvailable()
        {
            if (IsDxfDocument)
            {
                return HasDxfThinLineContent();
            }
            if (HasPdfDocument)
            {
                return PdfPageHasThinLineContent();
            }
            return false;
        }

        /// <summary>
        /// A DXF has thin-line content when any canvas visual is document content other than a
        /// PdfElementVisual.
        /// </summary>
        private bool HasDxfThinLineContent()
        {
            if (MainCanvas == null)
            {
                return false;
            }
            return MainCanvas.AllVisuals.OfType<BaseVisual>().Any((BaseVisual v) => v.IsDocumentContent && !(v is PdfElementVisual));
        }

        /// <summary>
        /// Probes the current PDF page for vector or text content and caches the answer keyed by
        /// document epoch and page number. A new document epoch or a page change misses the cache
        /// and probes again.
        /// </summary>
        private bool PdfPageHasThinLineContent()
        {
            if (!HasPdfDocument || _pdfManager == null || !_pdfManager.IsLoaded)
            {
                return false;
            }
            int documentEpoch = _pdfManager.DocumentEpoch;
            // A repeated call for the same epoch and page returns the cached result without
            // calling the manager.
            if (documentEpoch == _thinLineProbeEpoch && _currentPage == _thinLineProbePage)
            {
                return _thinLineProbeResult;
            }
            _thinLineProbeEpoch = documentEpoch;
            _thinLineProbePage = _currentPage;
            return _thinLineProbeResult = _pdfManager.PageHasVectorOrText(_currentPage);
        }

        /// <summary>
        /// Sets sentinel values, so the next probe misses the cache unless a document epoch of
        /// int.MinValue meets page -1.
        /// </summary>
        private void InvalidatePdfThinLineProbe()
        {
            _thinLineProbeEpoch = int.MinValue;
            _thinLineProbePage = -1;
            _thinLineProbeResult = false;
        }

        /// <summary>
        /// The button is visible only for an open PDF or DXF, and enabled only when the page has
        /// content. It looks Primary only while the mode is on and the button is usable.
        /// </summary>
        private void UpdateThinLinesButton()
        {
            if (BtnThinLines == null)
            {
                return;
            }
            bool flag = HasOpenDocument && (IsDxfDocument || HasPdfDocument);
            bool flag2 = flag && ThinLineContentAvailable();
            BtnThinLines.Visibility = (flag ? Visibility.Visible : Visibility.Collapsed);
            BtnThinLines.IsEnabled = flag2;
            BtnThinLines.Appearance = ((!_thinLines || !flag2) ? UiButtonAppearance.Subtle : UiButtonAppearance.Primary);
            // The tooltip is chosen in this order: unsupported document type, no vector or text on
            // the current page, mode on, mode off.
            BtnThinLines.ToolTip = ((!flag) ? Localizer.T("仅 PDF / DXF 文档可用") : ((!flag2) ? Localizer.T("当前页没有矢量元素或文本") : (_thinLines ? Localizer.T("显示线宽") : Localizer.T("线条显示"))));
            if (!flag2 && ThinLinePopup != null)
            {
                ThinLinePopup.IsOpen = false;
            }
            // Flow reading is checked last, so it overrides the enabled state and tooltip while
            // leaving visibility and appearance as set above.
            if (MdFlowActive)
            {
                BtnThinLines.IsEnabled = false;
                BtnThinLines.ToolTip = Localizer.T("流式阅读下不可用");
            }
        }

        /// <summary>
        /// Opens the security dialog with the current options. A null result is ignored, and the
        /// document is marked dirty only when the adopted options differ from the old ones.
        /// </summary>
        private void BtnPdfSecurity_Click(object s, RoutedEventArgs e)
        {
            if (HasOpenDocument)
            {
                PdfSecurityOptions dx = global::PdfTools.PdfSecurityDialog.Show(this, _pdfSecurity);
                if (dx != null && AdoptPdfSecurityOptions(dx))
                {
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Replaces _pdfSecurity and reports whether the content changed. The replaced object is
        /// released only when it is a different instance from next.
        /// </summary>
        private bool AdoptPdfSecurityOptions(PdfSecurityOptions next)
        {
            if (next == null)
            {
                return false;
            }
            // The comparison runs before the swap, because afterwards both references would point
            // at next.
            bool result = !SamePdfSecurityOptions(_pdfSecurity, next);
            PdfSecurityOptions pdfSecurity = _pdfSecurity;
            _pdfSecurity = next;
            if (pdfSecurity != null && !object.ReferenceEquals(pdfSecurity, next))
            {
                // When the certificate instance differs, the whole old object is disposed. When
                // both share it, only the old secrets are zeroed, so the certificate the new
                // options still hold stays usable.
                if (!object.ReferenceEquals(pdfSecurity.Certificate, next.Certificate))
                {
                    pdfSecurity.Dispose();
                }
                else
                {
                    pdfSecurity.ZeroSecrets();
                }
            }
            UpdatePdfSecurityButton();
            return result;
        }

        /// <summary>
        /// Reference-equal objects, including two nulls, count as the same. A single null counts as
        /// different.
        /// </summary>
        private static bool SamePdfSecurityOptions(PdfSecurityOptions a, PdfSecurityOptions b)
        {
            if (object.ReferenceEquals(a, b))
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }
            // Passwords and text fields are compared by string value. The certificate is compared
            // by reference only.
            return a.EncryptEnabled == b.EncryptEnabled && a.UserPassword == b.UserPassword && a.OwnerPassword == b.OwnerPassword && a.PermitPrint == b.PermitPrint && a.PermitModifyDocument == b.PermitModifyDocument && a.PermitExtractContent == b.PermitExtractContent && a.PermitAnnotations == b.PermitAnnotations && a.PermitFormsFill == b.PermitFormsFill && a.PermitAssembleDocument == b.PermitAssembleDocument && a.PermitFullQualityPrint == b.PermitFullQualityPrint && a.SignEnabled == b.SignEnabled && object.ReferenceEquals(a.Certificate, b.Certificate) && a.CertificatePath == b.CertificatePath && a.CertificateSubject == b.CertificateSubject && a.SignReason == b.SignReason && a.SignLocation == b.SignLocation && a.SignContact == b.SignContact && a.VisibleSignature == b.VisibleSignature;
        }

        /// <summary>
        /// The button is enabled only while opened PDF bytes are held. It shows Primary when any
        /// security option is enabled.
        /// </summary>
        private void UpdatePdfSecurityButton()
        {
            if (BtnPdfSecurity != null)
            {
                bool flag = _openedPdfBytes != null;
                BtnPdfSecurity.IsEnabled = flag;
                string text = global::TelraNia.PdfSecurity.ButtonTip(_pdfSecurity);
                // The tooltip is reassigned only when its text changes.
                if (!object.Equals(BtnPdfSecurity.ToolTip, text))
                {
                    BtnPdfSecurity.ToolTip = text;
                }
                BtnPdfSecurity.Appearance = ((_pdfSecurity != null && _pdfSecurity.HasAnyEnabled) ? UiButtonAppearance.Primary : UiButtonAppearance.Subtle);
            }
        }

        /// <summary>
        /// Turns thin lines off temporarily for rendering and returns a ThinLineScope holding the
        /// previous base mode and native width. It returns null when neither is active, so callers
        /// must handle null; a using statement does.
        /// </summary>
        private IDisposable SuspendThinLineForRendering()
        {
            if (!BaseVisual.ThinLineMode && PdfNativeApi.ThinLineWidth <= 0f)
            {
                return null;
            }
            bool wasBaseThin = BaseVisual.ThinLineMode;
            float wasNativeThin = PdfNativeApi.ThinLineWidth;
            BaseVisual.ThinLineMode = false;
            PdfNativeApi.ThinLineWidth = 0f;
            ApplyThinLineDisplay();
            // _thinLines itself is not changed here. Only the static rendering flags are cleared,
            // and the visuals are re-rendered without thin lines.
            return new ThinLineScope(this, wasBaseThin, wasNativeThin);
        }

        /// <summary>
        /// Clears the mode flag, the static flags, the PDF probe cache and both kinds of pending
        /// re-render. It does not re-render visuals or refresh the button.
        /// </summary>
        private void ResetThinLineMode()
        {
            _thinLines = false;
            BaseVisual.ThinLineMode = false;
            PdfNativeApi.ThinLineWidth = 0f;
            InvalidatePdfThinLineProbe();
            StopThinLinePdfRerender();
            StopThinVectorPump();
            if (ThinLinePopup != null)
            {
                ThinLinePopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Enters screen colour-pick mode for a row. It is ignored for a null row or a window that
        /// is not loaded yet. The pick itself happens in Viewport_PreviewPickDown.
        /// </summary>
        public void BeginScreenColorPick(ColorAlphaRow row)
        {
            if (row == null || !base.IsLoaded)
            {
                return;
            }
            // Ending an active pick first removes the highlight from the previous row, so only one
            // row is highlighted at a time.
            if (_pickRow != null)
            {
                EndScreenColorPick();
            }
            _pickRow = row;
            row.SetDropHighlight(true);
            _pdfInteract.ClearHover();
            if (ViewportBorder != null)
            {
                ViewportBorder.Cursor = System.Windows.Input.Cursors.Cross;
            }
            if (PickHintBar != null)
            {
                PickHintBar.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Can be called when no pick is active. The field is cleared before the UI is restored,
        /// and the local copy is used to remove the highlight.
        /// </summary>
        private void EndScreenColorPick()
        {
            ColorAlphaRow pickRow = _pickRow;
            _pickRow = null;
            if (pickRow != null)
            {
                pickRow.SetDropHighlight(false);
            }
            if (ViewportBorder != null)
            {
                ViewportBorder.Cursor = null;
            }
            if (PickHintBar != null)
            {
                PickHintBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs only during a pick. A left click samples the pixel, ends the pick and then applies
        /// the colour, if one was read. Any other button cancels the pick.
        /// </summary>
        private void Viewport_PreviewPickDown(object s, MouseButtonEventArgs e)
        {
            if (_pickRow != null)
            {
                ColorAlphaRow pickRow = _pickRow;
                if (e.ChangedButton == MouseButton.Left)
                {
                    // The pixel is read before the pick UI is restored. A failed read still ends
                    // the pick, leaving the row's colour unchanged.
                    Color? color = ReadScreenPixelUnderCursor();
                    EndScreenColorPick();
                    if (color.HasValue)
                    {
                        pickRow.ApplyPickedColor(color.Value);
                    }
                }
                else
                {
                    EndScreenColorPick();
                }
                // Handled in both cases, so the click that ends the pick does not also reach the
                // viewport's own handlers.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up from d and returns true on reaching ViewportBorder. A null start, or reaching
        /// the root without meeting it, returns false.
        /// </summary>
        private bool IsInsideViewport(DependencyObject d)
        {
            while (d != null)
            {
                if (d == ViewportBorder)
                {
                    return true;
                }
                // The visual tree is used for Visual and Visual3D. The logical tree is used for
                // other elements, which have no visual parent.
                d = ((d is Visual || d is Visual3D) ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d));
            }
            return false;
        }

        /// <summary>
        /// Copies the single screen pixel at the cursor into a 1×1 bitmap and returns its RGB,
        /// dropping alpha. A failed cursor query or any exception returns null.
        /// </summary>
        private Color? ReadScreenPixelUnderCursor()
        {
            try
            {
                if (!GetCursorPos(out CursorPosition pos))
                {
                    return null;
                }
                using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(image))
                    {
                        g.CopyFromScreen(pos.X, pos.Y, 0, 0, new System.Drawing.Size(1, 1), System.Drawing.CopyPixelOperation.SourceCopy);
                        System.Drawing.Color pixel = image.GetPixel(0, 0);
                        return Color.FromRgb(pixel.R, pixel.G, pixel.B);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only ever shows the empty-state panel, and only when no document is open and no startup
        /// file is pending. Hiding it is left to UpdateFileUI.
        /// </summary>
        private void RestoreWelcomePanelIfEmpty()
        {
            if (!HasOpenDocument && !_startupFilePending && EmptyStatePanel != null)
            {
                EmptyStatePanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Syncs tracking state and toolbar controls with whether a file is open. The manager and
        /// document-epoch pairs decide when a newly opened document forces the Read group and when
        /// a memory phase is marked.
        /// </summary>
        private void UpdateFileUI(bool hasFile)
        {
            // True when no document was tracked before this call. Switching directly from one
            // document to another therefore does not force the Read group.
            bool flag = _readAutoEpoch == -1;
            if (!hasFile || !HasOpenDocument)
            {
                _readAutoEpoch = -1;
                _readAutoMgr = null;
                _objsHidden = false;
                ResetThinLineMode();
            }
            else
            {
                PdfElementManager pdfMgr = _pdfManager;
                // A missing or unloaded PDF manager maps to epoch 0, so non-PDF documents share
                // one tracking key.
                int num = ((pdfMgr != null && pdfMgr.IsLoaded) ? pdfMgr.DocumentEpoch : 0);
                if (pdfMgr != _readAutoMgr || num != _readAutoEpoch)
                {
                    _readAutoMgr = pdfMgr;
                    _readAutoEpoch = num;
                    if (flag)
                    {
                        SetEditGroup("Read", force: true);
                    }
                }
            }
            // Memory-phase tracking depends only on hasFile, unlike the read tracking above, which
            // also checks HasOpenDocument.
            if (!hasFile)
            {
                _memPhaseEpoch = -1;
                _memPhaseMgr = null;
            }
            else
            {
                PdfElementManager pdfMgr2 = _pdfManager;
                int num2 = ((pdfMgr2 != null && pdfMgr2.IsLoaded) ? pdfMgr2.DocumentEpoch : 0);
                if (pdfMgr2 != _memPhaseMgr || num2 != _memPhaseEpoch)
                {
                    _memPhaseMgr = pdfMgr2;
                    _memPhaseEpoch = num2;
                    MarkMemoryPhase("打开");
                    FileUiRefresh firstFrame = new FileUiRefresh();
                    firstFrame.Owner = this;
                    firstFrame.epFirst = num2;
                    firstFrame.mgrFirst = pdfMgr2;
                    // ContextIdle runs the first-frame mark after the dispatcher's higher-priority
                    // layout and render work. The captured epoch and manager let it refer to this
                    // exact document.
                    base.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(firstFrame.MarkFirstFrame));
                }
            }
            bool flag2 = hasFile && _openedPdfBytes != null;
            bool flag3 = IsMarkdownDocumentOpen();
            if (EmptyStatePanel != null)
            {
                bool flag4 = !HasOpenDocument && !_startupFilePending;
                EmptyStatePanel.Visibility = ((!flag4) ? Visibility.Collapsed : Visibility.Visible);
                if (flag4)
                {
                    RefreshRecentFilesUI();
                }
            }
            // _supProp is forced true for the whole block. The earlier value is restored in
            // finally, even if an update throws.
            bool supProp = _supProp;
            _supProp = true;
            try
            {
                // These controls simply follow hasFile. Missing named elements are skipped.
                FrameworkElement[] array = new FrameworkElement[8] { BtnClose, BtnUndo, BtnRedo, BtnResetView, RbSmart, RbShape, BtnZoomIn, BtnZoomOut };
                foreach (FrameworkElement frameworkElement in array)
                {
                    if (frameworkElement != null)
                    {
                        frameworkElement.IsEnabled = hasFile;
                    }
                }
                if (BtnViewRotateCW != null)
                {
                    BtnViewRotateCW.IsEnabled = hasFile && !MdFlowActive;
                }
                if (BtnViewRotateCCW != null)
                {
                    BtnViewRotateCCW.IsEnabled = hasFile && !MdFlowActive;
                }
                UpdateHideObjsButton();
                if (BtnPrint != null)
                {
                    BtnPrint.IsEnabled = hasFile;
                }
                if (BtnClose != null)
                {
                    // Close stays enabled while PDF bytes are held, even if hasFile is false. This
                    // overrides the loop's value above.
                    BtnClose.IsEnabled = hasFile || _openedPdfBytes != null;
                }
                // Optional elements are looked up by name, and each one is skipped when it is not
                // present.
                UIElement uIElement = FindName("BtnImportPdf") as UIElement;
                if (uIElement != null)
                {
                    uIElement.Visibility = ((flag2 && !flag3) ? Visibility.Visible : Visibility.Collapsed);
                }
                UIElement uIElement2 = FindName("BtnInsertBlankPage") as UIElement;
                if (uIElement2 != null)
                {
                    uIElement2.Visibility = ((flag2 && !flag3) ? Visibility.Visible : Visibility.Collapsed);
                }
                UIElement uIElement3 = FindName("BtnInsertImg") as UIElement;
                if (uIElement3 != null)
                {
                    uIElement3.Visibility = ((hasFile && !flag3) ? Visibility.Visible : Visibility.Collapsed);
                }
                UpdateCompareButton();
                UIElement uIElement4 = FindName("BtnRotateCW") as UIElement;
                if (uIElement4 != null)
                {
                    uIElement4.IsEnabled = hasFile && !flag3;
                }
                UIElement uIElement5 = FindName("BtnRotateCCW") as UIElement;
                if (uIElement5 != null)
                {
                    uIElement5.IsEnabled = hasFile && !flag3;
                }
                UIElement uIElement6 = FindName("PanelPdfEditToggle") as UIElement;
                if (uIElement6 != null)
                {
                    uIElement6.Visibility = ((!flag2) ? Visibility.Collapsed : Visibility.Visible);
                }
                bool flag5 = hasFile && IsDxfDocument;
                UIElement uIElement7 = FindName("PanelDxfEditToggle") as UIElement;
                if (uIElement7 != null)
                {
                    uIElement7.Visibility = ((!flag5) ? Visibility.Collapsed : Visibility.Visible);
                }
                bool flag6 = hasFile && HasImageDocument;
                UIElement uIElement8 = FindName("PanelImageEditToggle") as UIElement;
                if (uIElement8 != null)
                {
                    uIElement8.Visibility = (flag6 ? Visibility.Visible : Visibility.Collapsed);
                }
                // An edit group whose document type is gone falls back to Read. The DXF and PDF
                // cases below follow the same rule.
                if (!flag6 && _editGroup == "ImageEdit")
                {
                    SetEditGroup("Read", force: true);
                }
                UIElement uIElement9 = FindName("BtnDxfLayers") as UIElement;
                if (uIElement9 != null)
                {
                    uIElement9.Visibility = ((!flag5) ? Visibility.Collapsed : Visibility.Visible);
                    uIElement9.IsEnabled = flag5;
                }
                // The layers panel is marked closed when no DXF is open, and the outline is
                // likewise marked closed without a PDF.
                if (!flag5)
                {
                    _dxfLayersOpen = false;
                }
                UIElement uIElement10 = FindName("BtnOutline") as UIElement;
                if (uIElement10 != null)
                {
                    uIElement10.Visibility = ((!flag2) ? Visibility.Collapsed : Visibility.Visible);
                    uIElement10.IsEnabled = flag2;
                }
                if (!flag2)
                {
                    _outlineOpen = false;
                    SetOutlineBtnActive(on: false);
                }
                UpdateReaderAppearanceButton();
                UpdateMdFontSizeButtons();
                UpdateMdView();
                if (!flag5 && _editGroup == "DxfEdit")
                {
                    SetEditGroup("Read", force: true);
                }
                if (!flag2 && _pdfEditModeActive)
                {
                    SetEditGroup("Read", force: true);
                }
                // Availability is recomputed after any fallback to Read, so it reflects the final
                // edit group.
                ApplyPdfEditGroupAvailability();
                ApplyDxfEditGroupAvailability();
                ApplyImageEditGroupAvailability();
            }
            finally
            {
                _supProp = supProp;
            }
            // Runs after _supProp has been restored.
            UpdateButtonStates();
        }

        /// <summary>
        /// PDF takes precedence over DXF, and DXF over image. Any other document type gives null.
        /// </summary>
        private string ContentEditGroup
        {
            get
            {
                if (HasPdfDocument)
                {
                    return "PdfEdit";
                }
                if (IsDxfDocument)
                {
                    return "DxfEdit";
                }
                if (HasImageDocument)
                {
                    return "ImageEdit";
                }
                return null;
            }
        }

        /// <summary>
        /// Enables structural-edit buttons by document type and current edit group. Page insert and
        /// PDF import also require a PDF.
        /// </summary>
        private void UpdateStructuralEditButtons()
        {
            bool flag = ContentEditGroup == "ImageEdit";
            // Example: with a PDF open and _editGroup "Read", this is false, while "PdfEdit" makes
            // it true. Image documents and documents with no content group are always active when
            // open and not Markdown.
            bool active = HasOpenDocument && !IsMarkdownDocumentOpen() && (ContentEditGroup == null || flag || _editGroup == ContentEditGroup);
            bool flag2 = HasPdfDocument;
            UIElement uIElement = FindName("BtnInsertBlankPage") as UIElement;
            if (uIElement != null)
            {
                uIElement.IsEnabled = active && flag2;
            }
            UIElement uIElement2 = FindName("BtnImportPdf") as UIElement;
            if (uIElement2 != null)
            {
                uIElement2.IsEnabled = active && flag2;
            }
            if (FindName("BtnInsertImg") is UIElement uIElement3)
            {
                uIElement3.IsEnabled = active;
            }
            if (BtnPageManage != null)
            {
                BtnPageManage.IsEnabled = active;
            }
        }

        /// <summary>
        /// Registers an empty defaults dictionary for each of the 20 tool types. The indexer
        /// replaces an existing entry, so calling this again discards stored defaults.
        /// </summary>
        private void InitDefs()
        {
            string[] array = new string[20]
            {
                "线型组", "横线文本", "水滴组", "线性标注", "角度标注", "面积标注", "折线测量", "图章", "符号", "点数标记",
                "高亮文本", "拭除", "文本", "线段", CalloutBoxRect, CalloutBoxCircle, "椭圆", "线条", "多边形", "折线"
            };
            foreach (string key in array)
            {
                _defs[key] = new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// The type name is mapped through DefKey before lookup. The fallback is returned when the
        /// type or key is missing, or when the stored value is not exactly T.
        /// </summary>
        private T GetDef<T>(string type, string key, T fallback)
        {
            string key2 = DefKey(type);
            if (_defs.TryGetValue(key2, out Dictionary<string, object> value) && value.TryGetValue(key, out object value2))
            {
                // The check uses the boxed type, so a stored int requested as double does not
                // match and yields the fallback.
                if (value2 is T)
                {
                    return (T)value2;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Uses the licensed signer name when present, otherwise the trimmed user name. A blank
        /// name or any exception while reading it gives an empty string.
        /// </summary>
        private static string DefaultStampSign()
        {
            string text = global::Licensing.FeatureGate.SignerName;
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }
            try
            {
                string userName = Environment.UserName;
                if (string.IsNullOrWhiteSpace(userName))
                {
                    return "";
                }
                return userName.Trim();
            }
            catch
            {
                return "";
            }
        }

        private string StampSignDefault()
        {
            // A stored string wins even when it is empty. DefaultStampSign is used only when no
            // string is stored.
            if (_defs.TryGetValue(DefKey("图章"), out Dictionary<string, object> value) && value.TryGetValue("Sign", out object value2) && value2 is string result)
            {
                return result;
            }
            return DefaultStampSign();
        }

        private bool StampShowDateDefault()
        {
            if (_defs.TryGetValue(DefKey("图章"), out Dictionary<string, object> value) && value.TryGetValue("ShowDate", out object value2) && value2 is bool result)
            {
                return result;
            }
            return true;
        }

        private string StampFormDefault()
        {
            // Accepts only a single character from '1' to '5'. For example, "6" or "12" falls back
            // to "1".
            if (_defs.TryGetValue(DefKey("图章"), out Dictionary<string, object> value) && value.TryGetValue("StampForm", out object value2) && value2 is string text && text.Length == 1 && text[0] >= '1' && text[0] <= '5')
            {
                return text;
            }
            return "1";
        }

        private string StampDatePlacementDefault()
        {
            if (_defs.TryGetValue(DefKey("图章"), out Dictionary<string, object> value))
            {
                object value2;
                // Only "after" and "below" are accepted. A missing or other value gives "after".
                string text = (value.TryGetValue("DatePlacement", out value2) ? (value2 as string) : null);
                if (text == "after" || text == "below")
                {
                    return text;
                }
            }
            return "after";
        }

        private bool StampShowSignDefault()
        {
            if (_defs.TryGetValue(DefKey("图章"), out Dictionary<string, object> value) && value.TryGetValue("ShowSign", out object value2) && value2 is bool result)
            {
                return result;
            }
            return true;
        }

        /// <summary>
        /// Stores the font only when it differs from the default for this key. profileDefault, when
        /// given, replaces DefFontName as the base for that default.
        /// </summary>
        private void StoreDefFont(Dictionary<string, object> d, string font, string key, string profileDefault = null)
        {
            string blankFont = ((profileDefault == null) ? DefFontName : profileDefault);
            // The comparison ignores case. A font equal to the default removes the entry instead
            // of storing it, so GetDef falls back later.
            if (string.Equals(font, DefFontOf(key, blankFont), StringComparison.OrdinalIgnoreCase))
            {
                d.Remove("Font");
            }
            else
            {
                d["Font"] = font;
            }
        }
    }
}
