namespace Licensing
{
    /// <summary>
    /// 差异类别。数值即计数数组的下标：Counts[(int)Kind]，0 = A 独有、1 = B 独有、2 = 完全相同、3 = 都有但不同。
    /// </summary>
    internal enum DiffKind
    {
        OnlyInA = 0,
        OnlyInB = 1,
        Identical = 2,
        Differ = 3
    }
}
