namespace ObneBex
{
    /// <summary>
    /// Renderer quality picked in the FX settings; Balanced is the fallback for unknown names.
    /// </summary>
    public enum MainFxQualityMode
    {
        Performance,
        Balanced,
        Quality,
        Cinematic
    }

    /// <summary>
    /// Which of the two main-window effect surfaces a configuration is for.
    /// </summary>
    public enum MainFxRenderLayer
    {
        Background,
        Foreground
    }
}
