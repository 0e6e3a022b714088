namespace ObneBex
{
    /// <summary>
    /// Button tones RczSkinManager.ApplyUnifiedButtonTone maps to skin resource keys.
    /// </summary>
    public enum RczButtonTone
    {
        Primary,
        Secondary,
        Success,
        Danger
    }
}
