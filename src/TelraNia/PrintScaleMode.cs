namespace TelraNia
{
    // 打印缩放方式；ActualSize（默认值）不分块时等同旧版的整页打印。
    public enum PrintScaleMode
    {
        ActualSize = 0,
        FitToPaper,
        CustomPercent,
        EngineeringRatio,
    }
}
