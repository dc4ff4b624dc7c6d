namespace TelraNia.Ui
{
    /// <summary>Look of a UiButton, picked by its template.</summary>
    public enum UiButtonAppearance
    {
        Secondary,
        Primary,
        Accent,
        Subtle,
        /// <summary>The default look, which is Secondary.</summary>
        Default = Secondary,
    }
}
