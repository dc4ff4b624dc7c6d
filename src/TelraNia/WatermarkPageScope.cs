/*
 * Gives each scope a second name with the same value, so either spelling stores and compares
 * identically.
 */
namespace TelraNia
{
    // 水印的适用页；按 int 存进设置（wm_scope）。批处理沿用另一套叫法（AllPages / OddPages / CustomRange）。
    public enum WatermarkPageScope
    {
        All = 0,
        Odd = 1,
        Range = 2,
        AllPages = All,
        OddPages = Odd,
        CustomRange = Range,
    }
}
