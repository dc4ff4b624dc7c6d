/*
 * Exposes the constructor's second argument as the read-only Payload property.
 */
namespace Rendering
{
    /// <summary>两个值的一对（排序时把一个键对象和它的载荷绑在一起）；Payload 是第二个值。</summary>
    internal sealed class KeyedPayload<T1, T2>
    {
        public KeyedPayload(T1 first, T2 second)
        {
            Payload = second;
        }

        public T2 Payload { get; }
    }
}
