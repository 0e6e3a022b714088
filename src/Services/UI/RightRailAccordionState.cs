namespace ObneBex.Services.UI
{
    /// <summary>
    /// The right-rail accordion's state holder owned by MainWindow. The open and closed state of
    /// each panel lives on the panels themselves and is applied by
    /// RightRailAccordionPresentationController, so this holds nothing the code reads yet.
    /// </summary>
    internal sealed class RightRailAccordionState
    {
    }
}
