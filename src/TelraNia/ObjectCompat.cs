namespace TelraNia
{
    /// <summary>多选面板的共同属性（描边色、填充色、线宽、线型）能否用在某个对象上。</summary>
    internal enum ObjectCompat
    {
        /// <summary>不适用：PDF 自带对象、图片、拭除区、锁定的对象。</summary>
        None,
        /// <summary>适用。</summary>
        Style
    }
}
