namespace PdfTools
{
    // 页面设置的存取（PageSetupStore 把它放进设置表）。
    internal interface IPageSetupStorage
    {
    }
}
