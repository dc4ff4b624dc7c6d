/*
 * Handles tally marks, which are numbered marks that belong to a named group. The code finds a
 * group's marks in order, numbers new and pasted marks, and renumbers a group to 1..n with undo.
 * It also plans number shifts when marks are deleted and moves selected marks to another group.
 * Group membership is decided by comparing names after GroupEntry.TrimName, ignoring case, so
 * differently padded or cased names form one group. Renumbering and regrouping are recorded with
 * an AnnotationActionCommand holding undo and redo closures, followed by MarkDirty, and
 * UpdateTallyGroupRowState refreshes the panel afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Redaction;
using Editing;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// A name that is empty after trimming returns an empty list, and null visuals are skipped.
        /// The result is sorted by the integer EnumerateTallies pairs with each mark, not by the
        /// marks' current numbers.
        /// </summary>
        internal List<ValueTuple<int, TallyVisual>> OrderedTallyMarks(string groupName)
        {
            List<ValueTuple<int, TallyVisual>> list = new List<ValueTuple<int, TallyVisual>>();
            string text = GroupEntry.TrimName(groupName);
            if (text.Length == 0)
            {
                return list;
            }
            foreach (ValueTuple<int, TallyVisual> item in EnumerateTallies())
            {
                if (item.Item2 != null && string.Equals(GroupEntry.TrimName(item.Item2.GroupName), text, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(item);
                }
            }
            list.Sort((ValueTuple<int, TallyVisual> x, ValueTuple<int, TallyVisual> y) => x.Item1.CompareTo(y.Item1));
            return list;
        }

        internal bool TallyNumbersNeedReset()
        {
            GroupEntry currentTallyGroup = CurrentTallyGroup;
            if (currentTallyGroup == null)
            {
                return false;
            }
            List<ValueTuple<int, TallyVisual>> list = OrderedTallyMarks(currentTallyGroup.Name);
            if (list.Count <= 1)
            {
                return false;
            }
            // The numbers are sorted and compared with 1..n. For example, {1,2,4} fails at the
            // third place (4≠3), and {1,1,2} fails at the second. A group with zero or one mark
            // never needs a reset, even if its single mark is numbered 5.
            List<int> list2 = (from n in list.Select((ValueTuple<int, TallyVisual> t) => t.Item2.Number)
                               orderby n
                               select n).ToList();
            for (int i = 0; i < list2.Count; i++)
            {
                if (list2[i] != i + 1)
                {
                    return true;
                }
            }
            return false;
        }

        // 返回改了几枚。零改动不进撤销栈、不标脏，避免误点在列表里留一条「重排编号」占位。
        internal int ResetTallyNumbers()
        {
            GroupEntry currentTallyGroup = CurrentTallyGroup;
            if (currentTallyGroup == null)
            {
                return 0;
            }
            List<ValueTuple<int, TallyVisual>> marks = OrderedTallyMarks(currentTallyGroup.Name);
            if (marks.Count <= 1)
            {
                return 0;
            }
            // The old numbers are captured before anything changes, so the undo closure can
            // restore them index by index over the same marks list.
            List<int> before = marks.Select((ValueTuple<int, TallyVisual> t) => t.Item2.Number).ToList();
            int num = 0;
            // Counts the marks whose number differs from their position. For example, numbers
            // 3,5,6 become 1,2,3 and the method returns 3.
            for (int i = 0; i < marks.Count; i++)
            {
                if (marks[i].Item2.Number != i + 1)
                {
                    num++;
                }
            }
            if (num == 0)
            {
                return 0;
            }
            for (int j = 0; j < marks.Count; j++)
            {
                marks[j].Item2.Number = j + 1;
                marks[j].Item2.Render();
            }
            Record(new AnnotationActionCommand(delegate
            {
                for (int k = 0; k < marks.Count; k++)
                {
                    marks[k].Item2.Number = before[k];
                    marks[k].Item2.Render();
                }
            }, delegate
            {
                for (int k = 0; k < marks.Count; k++)
                {
                    marks[k].Item2.Number = k + 1;
                    marks[k].Item2.Render();
                }
            }));
            MarkDirty();
            return num;
        }

        private void BtnTallyResetNumbers_Click(object sender, RoutedEventArgs e)
        {
            // The panel is refreshed afterwards so the reset button's enabled state reflects the
            // new numbering.
            ResetTallyNumbers();
            UpdateTallyGroupRowState();
        }

        private string TallyFont
        {
            get
            {
                // Falls back to the def_font_tally default (with DefFontHeavy) when no font item
                // is selected or Loc.Zh yields null.
                return Loc.Zh((CmbTallyFont?.SelectedItem as ComboBoxItem)?.Content?.ToString()) ?? DefFontOf("def_font_tally", DefFontHeavy);
            }
        }

        private bool TallyBold => BtnTallyBold?.IsChecked ?? false;

        /// <summary>
        /// Returns null when no group is current. The number is fixed at creation from the group's
        /// existing marks, and line width and font size fall back to 2.0 and 20.0 through
        /// ReadNumberOrDefault.
        /// </summary>
        private TallyVisual MakeTallyFromPanel()
        {
            GroupEntry currentTallyGroup = CurrentTallyGroup;
            if (currentTallyGroup == null)
            {
                return null;
            }
            return new TallyVisual
            {
                GroupName = currentTallyGroup.Name,
                GroupCode = currentTallyGroup.Code,
                Number = NextTallyNumber(currentTallyGroup.Name),
                FlipLayout = (ChkTallyFlip?.IsChecked ?? false),
                FontFamily = TallyFont,
                FontBold = TallyBold,
                LineWidth = ReadNumberOrDefault(NumTallyLW, 2.0),
                FontSize = ReadNumberOrDefault(NumTallyFS, 20.0),
                MainColor = CarTallyInk.GetColor(),
                FillColor = CarTallyFill.GetColor()
            };
        }

        private void PlaceTally(Point pt)
        {
            TallyVisual tallyVisual = MakeTallyFromPanel();
            if (tallyVisual == null)
            {
                // With no current group, the group manager is opened. If it returns false, or
                // there is still no group afterwards, nothing is placed.
                if (!ManageTallyGroups())
                {
                    return;
                }
                tallyVisual = MakeTallyFromPanel();
                if (tallyVisual == null)
                {
                    return;
                }
            }
            PlaceMark(tallyVisual, pt);
        }

        /// <summary>
        /// Returns one more than the highest number in the group and does not fill gaps: a group
        /// holding {1,2,5} gives 6. An empty name, or a group with no marks, gives 1.
        /// </summary>
        internal int NextTallyNumber(string groupName)
        {
            string text = GroupEntry.TrimName(groupName);
            if (text.Length == 0)
            {
                return 1;
            }
            int num = 0;
            foreach (ValueTuple<int, TallyVisual> item2 in EnumerateTallies())
            {
                TallyVisual item = item2.Item2;
                if (item != null && string.Equals(GroupEntry.TrimName(item.GroupName), text, StringComparison.OrdinalIgnoreCase) && item.Number > num)
                {
                    num = item.Number;
                }
            }
            return num + 1;
        }

        /// <summary>
        /// The first clone of each group starts after that group's highest existing number, and
        /// later clones of the same group continue from there. With an existing maximum of 4, three
        /// clones become 5, 6 and 7. No undo entry is recorded here.
        /// </summary>
        private void AssignFreshTallyNumbers(List<BaseVisual> clones)
        {
            List<TallyVisual> list = clones?.OfType<TallyVisual>().ToList();
            if (list == null || list.Count == 0)
            {
                return;
            }
            Dictionary<string, int> dictionary = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (TallyVisual item in list)
            {
                string text = GroupEntry.TrimName(item.GroupName);
                int value;
                if (!dictionary.TryGetValue(text, out value))
                {
                    value = NextTallyNumber(text);
                }
                item.Number = value;
                dictionary[text] = value + 1;
                item.Render();
            }
        }
    }

    public partial class MainWindow
    {
        /// <summary>
        /// Returns null when no tally is being deleted. Within each group, a surviving mark moves
        /// down by the number of deleted marks below it. Deleting {2,4} turns survivor 5 into 3 and
        /// survivor 3 into 2, while survivor 1 is unchanged and is not listed.
        /// </summary>
        private TallyDeletePlan BuildTallyDeletePlan(IEnumerable<BaseVisual> doomed)
        {
            HashSet<TallyVisual> hashSet = new HashSet<TallyVisual>((doomed ?? Enumerable.Empty<BaseVisual>()).OfType<TallyVisual>());
            if (hashSet.Count == 0)
            {
                return null;
            }
            TallyDeletePlan f = new TallyDeletePlan();
            foreach (IGrouping<string, TallyVisual> item2 in hashSet.GroupBy((TallyVisual t) => GroupEntry.TrimName(t.GroupName), StringComparer.OrdinalIgnoreCase))
            {
                List<int> list = item2.Select((TallyVisual t) => t.Number).ToList();
                foreach (ValueTuple<int, TallyVisual> item in EnumerateTallies())
                {
                    TallyVisual s = item.Item2;
                    if (s != null && !hashSet.Contains(s) && string.Equals(GroupEntry.TrimName(s.GroupName), item2.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        int removed = list.Count((int x) => x < s.Number);
                        if (removed > 0)
                        {
                            f.Survivors.Add(new ValueTuple<TallyVisual, int, int>(s, s.Number, s.Number - removed));
                        }
                    }
                }
            }
            return f;
        }

        // 三个按钮分别对应「自动编号 / 保留编号 / 什么都不做」
        private bool TryConfirmTallyDelete(IEnumerable<BaseVisual> items, out TallyDeletePlan plan)
        {
            // No dialog appears when no survivor would change. Yes keeps the renumbering plan, and
            // No replaces it with an empty plan, so marks are deleted without renumbering. Cancel
            // returns false with a null plan.
            plan = BuildTallyDeletePlan(items);
            if (plan == null || !plan.HasChanges)
            {
                return true;
            }
            int num = (items ?? Enumerable.Empty<BaseVisual>()).OfType<TallyVisual>().Count();
            MessageBoxResult messageBoxResult = UiMessageBox.Show(this, Loc.Tf("这一批里有 {0} 枚点数标记要删除，同一组里排在它们后面的 {1} 枚可以把编号自动减 1，保持编号连续。", num, plan.Survivors.Count) + Environment.NewLine + Environment.NewLine + Loc.T("自动重排：后面的标记依次上前，编号不留空号。") + Environment.NewLine + Loc.T("保留编号：只删选中的这几枚，其它标记的编号不变。") + Environment.NewLine + Loc.T("取消：什么都不删。"), Loc.T("删除点数标记"), MessageBoxButton.YesNoCancel, (MessageBoxImage)MbiOffState, Loc.T("自动重排编号"), Loc.T("保留编号"));
            if (messageBoxResult == MessageBoxResult.Cancel)
            {
                plan = null;
                return false;
            }
            if (messageBoxResult != MessageBoxResult.Yes)
            {
                plan = new TallyDeletePlan();
            }
            return true;
        }
    }

    public partial class MainWindow
    {
        /// <summary>
        /// A null selection yields an empty list.
        /// </summary>
        private List<TallyVisual> SelectedTallies()
        {
            return ((IEnumerable<BaseVisual>)_selection ?? Enumerable.Empty<BaseVisual>()).OfType<TallyVisual>().ToList();
        }

        /// <summary>
        /// Snapshots the old and new group name and code per mark before anything is mutated. If
        /// nothing differs under an exact ordinal comparison, where a case-only change still counts
        /// as a change, only the panel is refreshed. Otherwise the change is applied and recorded
        /// for undo.
        /// </summary>
        private void ApplyTallyGroupToMarks(List<TallyVisual> list, string newName, string newCode)
        {
            if (list == null || list.Count == 0)
            {
                return;
            }
            List<ValueTuple<TallyVisual, string, string>> before = list.Select((TallyVisual t) => new ValueTuple<TallyVisual, string, string>(t, t.GroupName, t.GroupCode)).ToList();
            List<ValueTuple<TallyVisual, string, string>> after = list.Select((TallyVisual t) => new ValueTuple<TallyVisual, string, string>(t, newName, newCode)).ToList();
            bool flag = false;
            for (int i = 0; i < before.Count; i++)
            {
                if (!string.Equals(before[i].Item2, after[i].Item2, StringComparison.Ordinal) || !string.Equals(before[i].Item3, after[i].Item3, StringComparison.Ordinal))
                {
                    flag = true;
                }
            }
            if (!flag)
            {
                UpdateTallyGroupRowState();
                return;
            }
            foreach (ValueTuple<TallyVisual, string, string> item in after)
            {
                item.Item1.GroupName = item.Item2;
                item.Item1.GroupCode = item.Item3;
                item.Item1.Render();
            }
            Record(new AnnotationActionCommand(delegate
            {
                foreach (ValueTuple<TallyVisual, string, string> item3 in before)
                {
                    item3.Item1.GroupName = item3.Item2;
                    item3.Item1.GroupCode = item3.Item3;
                    item3.Item1.Render();
                }
            }, delegate
            {
                foreach (ValueTuple<TallyVisual, string, string> item2 in after)
                {
                    item2.Item1.GroupName = item2.Item2;
                    item2.Item1.GroupCode = item2.Item3;
                    item2.Item1.Render();
                }
            }));
            MarkDirty();
            UpdateTallyGroupRowState();
        }

        /// <summary>
        /// The group box and the manage button are always enabled. The reset button is enabled only
        /// while the current group's numbers are not exactly 1..n.
        /// </summary>
        private void UpdateTallyGroupRowState()
        {
            if (CmbTallyGroup == null)
            {
                return;
            }
            MarkTallyGroupUserData();
            List<TallyVisual> selectedMarks = SelectedTallies();
            CmbTallyGroup.IsEnabled = true;
            if (BtnTallyManageGroups != null)
            {
                BtnTallyManageGroups.IsEnabled = true;
            }
            if (BtnTallyResetNumbers != null)
            {
                BtnTallyResetNumbers.IsEnabled = TallyNumbersNeedReset();
            }
            // _supProp is raised while the boxes are filled and restored to its earlier value in
            // finally, so an outer caller's setting survives, even if an exception is thrown.
            bool suppressProp = _supProp;
            _supProp = true;
            try
            {
                // With a selection, the first selected mark's group and code are shown. Otherwise
                // the panel shows the current group name and its code, or an empty code when there
                // is no current group.
                if (selectedMarks.Count > 0)
                {
                    CmbTallyGroup.Text = selectedMarks[0].GroupName;
                    if (TxtTallyCode != null)
                    {
                        TxtTallyCode.Text = selectedMarks[0].GroupCode;
                    }
                }
                else
                {
                    CmbTallyGroup.Text = _tallyGroupName;
                    if (TxtTallyCode != null)
                    {
                        TxtTallyCode.Text = CurrentTallyGroup?.Code ?? "";
                    }
                }
            }
            finally
            {
                _supProp = suppressProp;
            }
        }
    }
}
