/*
 * Routes every right-rail accordion action, whether header clicks, open requests or visual
 * refreshes, through one controller. That controller is created on first use from the three
 * panels, their chevrons and the voice scroll viewer.
 */
using System.Windows;
using System.Windows.Controls;
using ObneBex.Services.Camera;
using ObneBex.Services.UI;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using RoutedEventArgs = System.Windows.RoutedEventArgs;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Built on first use from the named XAML elements. The references are read at that moment,
        /// so the first call must come after those elements exist.
        /// </summary>
        private RightRailAccordionPresentationController EnsureRightRailAccordionPresentationController()
        {
            if (rightRailAccordionPresentationController == null)
            {
                rightRailAccordionPresentationController = new RightRailAccordionPresentationController(
                    VoiceToolsPanel,
                    RightSocialPanel,
                    RoomToolsPanel,
                    VoiceChevron,
                    SocialChevron,
                    RoomChevron,
                    VoicePanelScrollViewer);
            }

            return rightRailAccordionPresentationController;
        }

        private void InitializeTopLevelPanelStartupState()
        {
            // Applies the controller's startup layout, going through the same lazy accessor as the
            // click handlers.
            EnsureRightRailAccordionPresentationController().ApplyStartupStateOnce();
        }

        private void VoiceToolsHeader_Click(object sender, RoutedEventArgs e)
        {
            AppLogger.Info("Accordion header click: Live Voice.");
            EnsureRightRailAccordionPresentationController().Toggle(VoiceToolsPanel);
            // Marking the event handled stops the click from bubbling further up the element tree.
            e.Handled = true;
        }

        private void RightSocialHeader_Click(object sender, RoutedEventArgs e)
        {
            AppLogger.Info("Accordion header click: Social and Appearance.");
            EnsureRightRailAccordionPresentationController().Toggle(RightSocialPanel);
            e.Handled = true;
        }

        private void RoomToolsHeader_Click(object sender, RoutedEventArgs e)
        {
            AppLogger.Info("Accordion header click: Room Tools.");
            EnsureRightRailAccordionPresentationController().Toggle(RoomToolsPanel);
            e.Handled = true;
        }

        private void OpenTopLevelPanel(System.Windows.FrameworkElement target)
        {
            EnsureRightRailAccordionPresentationController().Open(target);
        }

        private void UpdateProfessionalAccordionVisuals()
        {
            EnsureRightRailAccordionPresentationController().RefreshVisuals();
        }
    }
}
