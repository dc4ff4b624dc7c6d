namespace Rendering
{
    /// <summary>两个值的一对（排序时把一个键对象和它的载荷绑在一起）；P 是第二个值。</summary>
    internal sealed class a<T1, T2>
    {
        public a(T1 first, T2 second)
        {
            P = second;
        }

        public T2 P { get; }
    }
}
