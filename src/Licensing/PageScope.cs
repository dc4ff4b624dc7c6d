/*
 * Because aliases share the same values, a switch can use only one name for each value.
 */
namespace Licensing
{
    // 比较的页范围：全部页、当前页、自定义页码。各处叫法不一，别名指向同一个值。
    public enum PageScope
    {
        All = 0,
        Current = 1,
        Custom = 2,
        AllPages = All,
        CurrentPage = Current,
        CustomPages = Custom,
        CustomSpec = Custom,
    }
}
