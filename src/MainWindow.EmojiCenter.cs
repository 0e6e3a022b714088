/*
 * Builds the particle studio page as a tree of WPF panels from the window's current particle
 * state, in three cards: live output switches, image sources (server presets, one custom image and
 * five favorite slots), and one tuning workspace for a chosen target. The page keeps no state of
 * its own. Each button or combo handler first changes window fields or calls a start, stop, save
 * or apply method, and most then queue a full rebuild by calling this same method with the same
 * rootPanel and passing the result to Emojis.ReplaceContent. Labels, selections and slider
 * positions are therefore read once per build, and the closures capture the indices and objects of
 * that build. The edited favorite slot and the tuning target are kept in
 * customParticleCreatorFavoriteEditSlot and customParticleCreatorTuningTarget, so they survive
 * every rebuild.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Markup;
using NAudio.Wave;
using WF = System.Windows.Forms;
using WD = System.Drawing;
using WM = System.Windows.Media;
using WMI = System.Windows.Media.Imaging;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns a fresh StackPanel on every call and never adds to rootPanel itself. rootPanel
        /// is only handed on to each queued rebuild so the new content replaces the old in the same
        /// host. Any state a handler wants the next page to show must be written before that
        /// rebuild is queued.
        /// </summary>
        private UIElement BuildCustomParticleCreatorRuntimeContent(StackPanel rootPanel)
        {
            // Both Ensure calls come first so that the state they prepare exists before any line
            // below reads it for labels, the preset list or the favorite slots.
            EnsureCustomParticleDualLaneState();
            EnsureCustomParticleCloudLoaded();

            StackPanel panel = new StackPanel { Margin = new Thickness(5) };
            TextBlock title = CreateCreatorHeading("RCZ PARTICLE STUDIO PRO");
            title.FontSize = 21;
            panel.Children.Add(title);
            panel.Children.Add(CreateCreatorNote("Simple workflow: choose what runs, choose an image source, choose a behavior, then tune one target. Tuning controls appear once and never rewrite another layer."));

            // "CUSTOM / MANUAL" is also the fallback name whenever a combo selection is null.
            // Choosing it in the behavior combo changes only the help text and applies nothing.
            string[] behaviorChoices = { "CUSTOM / MANUAL", "RAINING", "GENTLE FLOAT", "RISE UP", "WIND SWEEP LEFT -> RIGHT", "WIND SWEEP RIGHT -> LEFT", "SOFT VORTEX", "WINDY VORTEX", "CENTER BURST", "RANDOM FIELD", "STORM SWIRL" };

            // A negative index means no preset is selected. If presets exist, the page falls back
            // to the first one, so -1 with four presets becomes 0. With no presets the index stays
            // negative and selectedCloudPreset is null, which later marks the PRESET IMAGE target
            // unavailable.
            int selectedCloudIndex = GetSelectedCustomParticleCloudPresetIndex();
            if (selectedCloudIndex < 0 && CustomParticlePresetCount > 0) selectedCloudIndex = 0;
            CustomParticlePresetDefinition selectedCloudPreset = selectedCloudIndex >= 0 ? GetCustomParticlePreset(selectedCloudIndex) : null;

            // Keeps the edited slot inside 0..4 for the five favorites. A stored value such as -1
            // or 5 is reset to 0 and written back to the field, so later rebuilds open the same
            // slot.
            if (customParticleCreatorFavoriteEditSlot < 0 || customParticleCreatorFavoriteEditSlot >= 5) customParticleCreatorFavoriteEditSlot = 0;
            int favoriteIndex = customParticleCreatorFavoriteEditSlot;
            // selectedFavorite may be null or unsaved, and both cases are checked before it is
            // named or tuned. imageLayer is the one custom-image layer object, and the
            // custom-image sliders and choices below write straight into it.
            CustomParticleFavorite selectedFavorite = GetCustomParticleFavorite(favoriteIndex);
            CustomParticleFavorite imageLayer = customParticleImageCreatorLayer;

            // ----------------------------------------------------------------
            // 1. LIVE OUTPUT
            // ----------------------------------------------------------------
            Border outputCard = CreateCreatorCard("1 // LIVE OUTPUT", "Only the main power controls live here. Regular particles and image layers can run together.", greenBrush);
            // Every card's Child is cast to StackPanel in the same way, and the card's rows are
            // added through that panel.
            StackPanel outputPanel = outputCard.Child as StackPanel;
            WrapPanel powerWrap = new WrapPanel { Margin = new Thickness(0, 2, 0, 5) };
            // Captions and the second argument are computed from the state at build time. That is
            // why every toggle handler below ends with a rebuild: without it the caption would
            // still show the old ON/OFF.
            Button regularButton = CreateCreatorButton(customParticleSystemEnabled ? "REGULAR PARTICLES: ON" : "REGULAR PARTICLES: OFF", customParticleSystemEnabled, 175, 32);
            Button imageButton = CreateCreatorButton(IsCustomParticleImageCreatorActive() ? "CUSTOM IMAGE: ON" : "CUSTOM IMAGE: OFF", IsCustomParticleImageCreatorActive(), 155, 32);
            Button stopImagesButton = CreateCreatorButton("STOP CUSTOM + PRESETS", true, 165, 32);
            Button stopAllButton = CreateCreatorButton("STOP EVERYTHING", true, 140, 32);
            // One shared margin gives the four buttons a 7-pixel gap to the right and 5 below, so
            // they wrap into rows when the card is narrow.
            foreach (Button actionButton in new[] { regularButton, imageButton, stopImagesButton, stopAllButton })
            {
                actionButton.Margin = new Thickness(0, 0, 7, 5);
                powerWrap.Children.Add(actionButton);
            }
            outputPanel.Children.Add(powerWrap);
            // The handler reads customParticleSystemEnabled again at click time rather than using
            // the build-time caption, so it always flips the real current state.
            regularButton.Click += (s, e) =>
            {
                string result = customParticleSystemEnabled ? DisableCustomParticleSystem() : EnableCustomParticleSystem();
                // The active source count is read after the enable or disable call, so the logged
                // number already includes the lane that was just switched.
                WriteConsoleLine(join(result, "Active sources: " + GetActiveCustomParticleSourceCount().ToString()));
                // RefreshPresetTools runs before the rebuild. The rebuild is handed to QueueOnUi
                // as a lambda rather than called inside the handler of a button that the rebuild
                // discards.
                RefreshPresetTools();
                QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
            };
            imageButton.Click += (s, e) =>
            {
                // Works the same way as the regular toggle, but for the custom image lane. Start
                // is called with true, the same flag the custom-image toggle in the sources card
                // passes.
                string result = IsCustomParticleImageCreatorActive() ? StopCustomParticleImageCreator() : StartCustomParticleImageCreator(true);
                WriteConsoleLine(join(result, "Active sources: " + GetActiveCustomParticleSourceCount().ToString()));
                RefreshPresetTools();
                QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
            };
            stopImagesButton.Click += (s, e) =>
            {
                // Stops the custom image and the preset images but leaves the regular lane alone,
                // as the appended console text states.
                string result = StopCustomParticleImageSourcesAndPresets();
                WriteConsoleLine(join(result, "Regular particles were kept if they were running."));
                RefreshPresetTools();
                QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
            };
            stopAllButton.Click += (s, e) =>
            {
                // Stops every lane. The appended text says favorites were stopped too, which is
                // why the favorite count row reads again only after the rebuild.
                string result = StopAllCustomParticleSources();
                WriteConsoleLine(join(result, "Favorites also stopped. Nothing else was disturbed."));
                RefreshPresetTools();
                QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
            };
            // The four status rows are snapshots taken at build time. The favorite and preset rows
            // show counts, for example "2 running", from the two Get...Count calls.
            outputPanel.Children.Add(CreateCreatorStatusRow("Regular particles", customParticleSystemEnabled ? "ON" : "OFF"));
            outputPanel.Children.Add(CreateCreatorStatusRow("Custom image", IsCustomParticleImageCreatorActive() ? "ON" : "OFF"));
            outputPanel.Children.Add(CreateCreatorStatusRow("Favorites", GetActiveCustomParticleFavoriteCount().ToString() + " running"));
            outputPanel.Children.Add(CreateCreatorStatusRow("Preset images", GetActiveCustomParticlePresetCount().ToString() + " running"));
            panel.Children.Add(outputCard);

            // ----------------------------------------------------------------
            // 2. IMAGE SOURCES
            // ----------------------------------------------------------------
            Border sourceCard = CreateCreatorCard("2 // IMAGE SOURCES", "Choose one server preset image for the Preset Image lane, load your own Custom Image, or run saved Favorites. Changing presets replaces only the previous server preset.", pinkBrush);
            StackPanel sourcePanel = sourceCard.Child as StackPanel;
            sourcePanel.Children.Add(CreateCreatorSectionLabel("SERVER PRESET IMAGE"));

            // With at least one preset, the page shows the full picker and action row. Otherwise
            // only a note and a refresh button appear, because every preset action needs a valid
            // index.
            if (CustomParticlePresetCount > 0)
            {
                ComboBox presetSelect = CreateCreatorComboBox();
                for (int i = 0; i < CustomParticlePresetCount; i++)
                {
                    CustomParticlePresetDefinition presetDefinition = GetCustomParticlePreset(i);
                    // A missing definition still gets a one-based placeholder label, so index 2
                    // shows as "Preset 3". This keeps combo positions aligned with preset indices.
                    presetSelect.Items.Add(presetDefinition == null ? ("Preset " + (i + 1).ToString()) : presetDefinition.Name);
                }
                // SelectedIndex is set before SelectionChanged is subscribed. Setting it
                // afterwards would fire the handler during the build and queue a rebuild of a page
                // that is itself being built, which would repeat on every build.
                presetSelect.SelectedIndex = selectedCloudIndex;
                sourcePanel.Children.Add(presetSelect);
                // The handler stores the chosen preset before it refreshes and rebuilds, because the
                // rebuilt page takes its selection from GetSelectedCustomParticleCloudPresetIndex.
                presetSelect.SelectionChanged += (s, e) =>
                {
                    SelectCustomParticleCloudPreset(presetSelect.SelectedIndex);
                    RefreshPresetTools();
                    QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
                };

                WrapPanel presetWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 8) };
                // The ON/OFF state here covers only the selected preset. Other presets that may
                // also be running do not change this caption.
                Button presetApplyButton = CreateCreatorButton(IsCustomParticlePresetActive(selectedCloudIndex) ? "PRESET IMAGE: ON" : "PRESET IMAGE: OFF", IsCustomParticlePresetActive(selectedCloudIndex), 145, 30);
                Button presetRefreshButton = CreateCreatorButton(customParticleCloudRefreshing ? "SYNCING..." : "REFRESH PRESETS", false, 135, 30);
                Button presetCopyButton = CreateCreatorButton("COPY TO CUSTOM IMAGE", false, 165, 30);
                Button presetResetButton = CreateCreatorButton("RESET PRESET", true, 110, 30);
                // While a sync is in progress, the button is built disabled with the "SYNCING..."
                // caption. It only becomes clickable again after a later rebuild sees
                // customParticleCloudRefreshing as false.
                presetRefreshButton.IsEnabled = !customParticleCloudRefreshing;
                foreach (Button actionButton in new[] { presetApplyButton, presetRefreshButton, presetCopyButton, presetResetButton })
                {
                    actionButton.Margin = new Thickness(0, 0, 7, 5);
                    presetWrap.Children.Add(actionButton);
                }
                sourcePanel.Children.Add(presetWrap);

                // The preset handlers use the index as it was when this page was built, not
                // whatever the picker shows by the time they run.
                int presetIndexForActions = selectedCloudIndex;
                presetApplyButton.Click += (s, e) =>
                {
                    // Toggles only this preset. Start is passed true, matching the other start
                    // calls on this page, and the appended console text confirms that the regular
                    // and custom-image lanes were not touched.
                    string result = IsCustomParticlePresetActive(presetIndexForActions) ? StopCustomParticlePreset(presetIndexForActions) : StartCustomParticlePreset(presetIndexForActions, true);
                    WriteConsoleLine(join(result, "Regular and custom-image lanes were left alone."));
                    RefreshPresetTools();
                    QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
                };
                // Only starts the refresh, passing false. No refresh of the tools or rebuild
                // follows here, so the caption changes only when something else rebuilds the page.
                presetRefreshButton.Click += (s, e) => StartCustomParticleCloudRefresh(false);
                presetCopyButton.Click += (s, e) =>
                {
                    // Loads the preset's picture into the custom image lane. The preset entry
                    // itself stays in place, so both can run side by side afterwards.
                    string result = LoadCustomParticlePresetIntoImageCreator(presetIndexForActions, true);
                    WriteConsoleLine(join(result, "The preset image remains independent. The copy is now treated as your Custom Image."));
                    RefreshPresetTools();
                    QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
                };
                // The reset's return text is written to the console, and no RefreshPresetTools or
                // rebuild follows it.
                presetResetButton.Click += (s, e) => WriteConsoleLine(ResetCustomParticlePresetTuning(presetIndexForActions));
            }
            else
            {
                // An empty preset list still offers a refresh. The button is left-aligned so it is
                // not stretched across the card.
                sourcePanel.Children.Add(CreateCreatorNote("No server preset images are loaded yet."));
                Button presetRefreshButton = CreateCreatorButton(customParticleCloudRefreshing ? "SYNCING..." : "REFRESH PRESETS", false, 135, 30);
                presetRefreshButton.IsEnabled = !customParticleCloudRefreshing;
                presetRefreshButton.Margin = new Thickness(0, 6, 0, 8);
                presetRefreshButton.HorizontalAlignment = HorizontalAlignment.Left;
                presetRefreshButton.Click += (s, e) => StartCustomParticleCloudRefresh(false);
                sourcePanel.Children.Add(presetRefreshButton);
            }

            sourcePanel.Children.Add(CreateCreatorSectionLabel("CUSTOM IMAGE"));
            // The loaded-image row shows the text returned by GetCustomParticleImageCreatorStatus,
            // read once at build time.
            sourcePanel.Children.Add(CreateCreatorStatusRow("Loaded image", GetCustomParticleImageCreatorStatus()));
            WrapPanel customWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 8) };
            Button uploadButton = CreateCreatorButton("UPLOAD / REPLACE", false, 140, 30);
            Button customToggleButton = CreateCreatorButton(IsCustomParticleImageCreatorActive() ? "CUSTOM IMAGE: ON" : "CUSTOM IMAGE: OFF", IsCustomParticleImageCreatorActive(), 145, 30);
            Button customClearButton = CreateCreatorButton("CLEAR", true, 85, 30);
            foreach (Button actionButton in new[] { uploadButton, customToggleButton, customClearButton })
            {
                actionButton.Margin = new Thickness(0, 0, 7, 5);
                customWrap.Children.Add(actionButton);
            }
            sourcePanel.Children.Add(customWrap);
            uploadButton.Click += (s, e) =>
            {
                // Opens the upload picker with true and logs whatever text it returns, then
                // rebuilds so the loaded-image row and toggle caption are read again.
                string result = ShowCustomParticleImageUploadPicker(true);
                WriteConsoleLine(result);
                RefreshPresetTools();
                QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
            };
            customToggleButton.Click += (s, e) =>
            {
                // Same toggle as the one in the live output card, but it logs the result without
                // the active source count.
                string result = IsCustomParticleImageCreatorActive() ? StopCustomParticleImageCreator() : StartCustomParticleImageCreator(true);
                WriteConsoleLine(result);
                RefreshPresetTools();
                QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
            };
            // Clear only logs its result. It does not refresh or rebuild, so the loaded-image row
            // keeps its old text until the next rebuild.
            customClearButton.Click += (s, e) => WriteConsoleLine(ClearCustomParticleImageCreatorPicture());

            sourcePanel.Children.Add(CreateCreatorSectionLabel("FAVORITES 1-5"));
            sourcePanel.Children.Add(CreateCreatorNote("Each saved Favorite can run independently. Use SELECT to edit or save a slot; use F1-F5 for quick ON/OFF."));
            ComboBox favoriteSelect = CreateCreatorComboBox();
            // Labels all five slots, whether saved or not. For example, an unsaved slot 0 shows
            // "FAVORITE 1 // EMPTY", and a saved one shows its normalized name.
            for (int i = 0; i < 5; i++)
            {
                CustomParticleFavorite favorite = GetCustomParticleFavorite(i);
                favoriteSelect.Items.Add("FAVORITE " + (i + 1).ToString() + " // " + (favorite != null && favorite.Saved ? NormalizeCustomParticleFavoriteName(favorite.Name, i) : "EMPTY"));
            }
            // As with the preset picker, the selection is set before the handler is attached, so
            // building the page does not trigger a rebuild.
            favoriteSelect.SelectedIndex = favoriteIndex;
            sourcePanel.Children.Add(favoriteSelect);
            favoriteSelect.SelectionChanged += (s, e) =>
            {
                // Clamps the picked index into 0..4 before storing it. A SelectedIndex of -1,
                // which means nothing is selected, becomes slot 0. Only the field changes here;
                // the rebuild then reads the new slot into favoriteIndex and selectedFavorite.
                customParticleCreatorFavoriteEditSlot = Math.Max(0, Math.Min(4, favoriteSelect.SelectedIndex));
                QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
            };

            TextBox favoriteName = CreateFriendTextBox();
            // Pre-fills the name box with the saved name, or "Favorite N" for an unsaved slot, so
            // index 1 shows "Favorite 2".
            favoriteName.Text = selectedFavorite != null && selectedFavorite.Saved ? NormalizeCustomParticleFavoriteName(selectedFavorite.Name, favoriteIndex) : "Favorite " + (favoriteIndex + 1).ToString();
            favoriteName.Margin = new Thickness(0, 5, 0, 5);
            sourcePanel.Children.Add(favoriteName);
            WrapPanel favoriteSaveWrap = new WrapPanel { Margin = new Thickness(0, 2, 0, 7) };
            Button saveRegularButton = CreateCreatorButton("SAVE REGULAR", false, 120, 29);
            Button saveImageButton = CreateCreatorButton("SAVE CUSTOM IMAGE", false, 145, 29);
            Button savePresetButton = CreateCreatorButton("SAVE PRESET IMAGE", false, 145, 29);
            Button clearFavoriteButton = CreateCreatorButton("CLEAR SLOT", true, 95, 29);
            foreach (Button actionButton in new[] { saveRegularButton, saveImageButton, savePresetButton, clearFavoriteButton })
            {
                actionButton.Margin = new Thickness(0, 0, 6, 5);
                favoriteSaveWrap.Children.Add(actionButton);
            }
            sourcePanel.Children.Add(favoriteSaveWrap);
            saveRegularButton.Click += (s, e) =>
            {
                // favoriteName.Text is read at click time, so a name typed after the build is
                // used. The lane is passed as the same label text shown to the user: "REGULAR",
                // "CUSTOM IMAGE" or "PRESET IMAGE".
                string result = SaveCustomParticleLaneFavorite("REGULAR", favoriteIndex, favoriteName.Text);
                WriteConsoleLine(result);
                RefreshPresetTools();
                QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
            };
            saveImageButton.Click += (s, e) =>
            {
                string result = SaveCustomParticleLaneFavorite("CUSTOM IMAGE", favoriteIndex, favoriteName.Text);
                WriteConsoleLine(result);
                RefreshPresetTools();
                QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
            };
            savePresetButton.Click += (s, e) =>
            {
                string result = SaveCustomParticleLaneFavorite("PRESET IMAGE", favoriteIndex, favoriteName.Text);
                WriteConsoleLine(result);
                RefreshPresetTools();
                QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
            };
            clearFavoriteButton.Click += (s, e) =>
            {
                // Any return value of ClearCustomParticleFavorite is not used. The console message
                // is built here from the one-based slot number.
                ClearCustomParticleFavorite(favoriteIndex); string result = "Favorite " + (favoriteIndex + 1).ToString() + " cleared.";
                WriteConsoleLine(result);
                RefreshPresetTools();
                QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
            };
            WrapPanel favoriteRunWrap = new WrapPanel { Margin = new Thickness(0, 1, 0, 0) };
            // One quick ON/OFF button per slot, independent of the slot being edited above. Their
            // captions come from each favorite's Active flag at build time.
            for (int i = 0; i < 5; i++)
            {
                // A per-iteration copy is needed because a for-loop variable is shared by every
                // closure made in the loop. Without it, every button would see i as 5 after the
                // loop and pass an out-of-range slot.
                int favoriteIndexInner = i;
                // A null favorite counts as off, so empty slots show "OFF" and are not
                // dereferenced.
                bool favoriteActive = GetCustomParticleFavorite(i) != null && GetCustomParticleFavorite(i).Active;
                Button actionButton = CreateCreatorButton("F" + (i + 1).ToString() + " " + (favoriteActive ? "ON" : "OFF"), favoriteActive, 76, 29);
                actionButton.Margin = new Thickness(0, 0, 6, 5);
                actionButton.Click += (s, e) =>
                {
                    string result = ToggleCustomParticleFavoriteSlot(favoriteIndexInner);
                    WriteConsoleLine(result);
                    RefreshPresetTools();
                    QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
                };
                favoriteRunWrap.Children.Add(actionButton);
            }
            sourcePanel.Children.Add(favoriteRunWrap);
            panel.Children.Add(sourceCard);

            // ----------------------------------------------------------------
            // 3. BEHAVIOR + TUNING
            // ----------------------------------------------------------------
            string[] tuningTargetChoices = { "REGULAR PARTICLES", "CUSTOM IMAGE", "PRESET IMAGE", "FAVORITE" };
            // Any stored target not in the four choices, including null, is reset to "REGULAR
            // PARTICLES" and written back, so SelectedItem below always matches an item.
            if (Array.IndexOf(tuningTargetChoices, customParticleCreatorTuningTarget) < 0) customParticleCreatorTuningTarget = "REGULAR PARTICLES";
            Border tuningCard = CreateCreatorCard("3 // BEHAVIOR + TUNING", "Select one target. The controls below edit only that target. There is one tuning workspace—no duplicated slider walls.", cyanBrush);
            StackPanel tuningPanel = tuningCard.Child as StackPanel;
            tuningPanel.Children.Add(CreateCreatorSectionLabel("TUNING TARGET"));
            ComboBox tuningTarget = CreateCreatorComboBox();
            foreach (string target in tuningTargetChoices) tuningTarget.Items.Add(target);
            tuningTarget.SelectedItem = customParticleCreatorTuningTarget;
            tuningPanel.Children.Add(tuningTarget);
            // Stores the new target and rebuilds. A null selection falls back to "REGULAR
            // PARTICLES" so the field never holds null.
            tuningTarget.SelectionChanged += (s, e) =>
            {
                customParticleCreatorTuningTarget = tuningTarget.SelectedItem == null ? "REGULAR PARTICLES" : tuningTarget.SelectedItem.ToString();
                QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
            };

            // Default no-op delegates let the commit and reset buttons work for any target.
            // applyBehavior stays null unless a branch sets it, and the behavior handler checks
            // for that.
            string targetName = customParticleCreatorTuningTarget;
            bool targetAvailable = true;
            string currentBehavior = "CUSTOM / MANUAL";
            Action<string> applyBehavior = null;
            Action applyLiveTuning = () => { };
            Action commitTarget = () => { };
            Action resetTarget = () => { };

            // Each branch binds the four delegates to one target's storage: window fields for
            // regular particles, the imageLayer object for the custom image, the preset's runtime
            // settings for a preset, and the selectedFavorite object for a favorite.
            if (targetName == "REGULAR PARTICLES")
            {
                // The behavior shown is derived from seven current settings, so a hand-tuned layer
                // can match none of the named behaviors. In that case the combo shows whatever
                // name FindCustomParticleBehaviorName returns.
                currentBehavior = FindCustomParticleBehaviorName(behaviorChoices,
                    customParticleFlowMode, customParticleDriftMode, customParticleSpawnPattern, customParticleWindStrength, customParticleGravityStrength, customParticleTurbulenceStrength, customParticleSpinRate);
                applyBehavior = behavior => ApplyCustomParticleBehaviorToRegularLayer(behavior);
                applyLiveTuning = () => ApplyCustomParticleLiveSettings();
                commitTarget = () => ApplyCustomParticleRegularLayerChange(false);
                resetTarget = () => ResetCustomParticleStudioKeepingEnabled();
            }
            else if (targetName == "CUSTOM IMAGE")
            {
                // Same derivation as for regular particles, but read from the custom image layer's
                // own properties.
                currentBehavior = FindCustomParticleBehaviorName(behaviorChoices,
                    imageLayer.FlowMode, imageLayer.DriftMode, imageLayer.SpawnPattern, imageLayer.WindStrength, imageLayer.GravityStrength, imageLayer.TurbulenceStrength, imageLayer.SpinRate);
                applyBehavior = behavior => ApplyCustomParticleBehaviorToImageLayer(behavior);
                applyLiveTuning = () => ApplyCustomParticleImageCreatorLiveSettings();
                commitTarget = () => ApplyCustomParticleImageLayerChange(false);
                resetTarget = () => ResetCustomParticleImageCreatorTuning();
            }
            else if (targetName == "PRESET IMAGE")
            {
                // PRESET IMAGE can only be tuned when a preset exists. Otherwise all delegates
                // stay as no-ops and only a note is shown.
                targetAvailable = selectedCloudPreset != null;
                if (targetAvailable)
                {
                    // Behavior is derived from the preset's runtime settings, not from its
                    // definition, so it reflects local tuning.
                    CustomParticlePresetRuntimeSettings runtime = GetCustomParticlePresetRuntimeSettings(selectedCloudPreset);
                    currentBehavior = FindCustomParticleBehaviorName(behaviorChoices,
                        runtime.FlowMode, runtime.DriftMode, runtime.SpawnPattern, runtime.WindStrength, runtime.GravityStrength, runtime.TurbulenceStrength, runtime.SpinRate);
                    // Preset delegates all end with RefreshPresetTools and use selectedCloudIndex
                    // from this build. If the picker changes, the handler rebuilds the page before
                    // these can run with the new index.
                    applyBehavior = behavior =>
                    {
                        ApplyCustomParticleBehaviorToCloudPreset(selectedCloudIndex, behavior);
                        RefreshPresetTools();
                    };
                    applyLiveTuning = () => RefreshPresetTools();
                    commitTarget = () =>
                    {
                        ApplyCustomParticlePresetRuntimeChange(selectedCloudIndex);
                        RefreshPresetTools();
                    };
                    resetTarget = () =>
                    {
                        ResetCustomParticlePresetTuning(selectedCloudIndex);
                        RefreshPresetTools();
                    };
                }
            }
            else
            {
                // A favorite is tunable only when its slot is saved. An empty or null slot shows a
                // note instead of the workspace.
                targetAvailable = selectedFavorite != null && selectedFavorite.Saved;
                if (targetAvailable)
                {
                    currentBehavior = FindCustomParticleBehaviorName(behaviorChoices,
                        selectedFavorite.FlowMode, selectedFavorite.DriftMode, selectedFavorite.SpawnPattern, selectedFavorite.WindStrength, selectedFavorite.GravityStrength, selectedFavorite.TurbulenceStrength, selectedFavorite.SpinRate);
                    applyBehavior = behavior =>
                    {
                        ApplyCustomParticleBehaviorToFavorite(favoriteIndex, selectedFavorite, behavior);
                        RefreshPresetTools();
                    };
                    // For favorites, live tuning and commit call the same method, so "SAVE CURRENT
                    // TUNING" repeats what each slider move already applied.
                    applyLiveTuning = () => ApplyCustomParticleFavoriteLiveSettings();
                    commitTarget = () => ApplyCustomParticleFavoriteLiveSettings();
                    resetTarget = () => ResetCustomParticleFavoriteTuning(favoriteIndex, selectedFavorite);
                }
            }

            // When the target is unavailable, the behavior combo, buttons, sliders and advanced
            // card are all skipped, so none of the branches below can read a null preset or
            // favorite.
            if (!targetAvailable)
            {
                tuningPanel.Children.Add(CreateCreatorNote(targetName == "PRESET IMAGE" ? "No server preset image is available. Refresh presets and select one above." : "The selected Favorite slot is empty. Save something into it first."));
            }
            else
            {
                tuningPanel.Children.Add(CreateCreatorStatusRow("Editing", targetName));
                tuningPanel.Children.Add(CreateCreatorSectionLabel("PRESET BEHAVIOR"));
                ComboBox behaviorCombo = CreateCreatorComboBox();
                foreach (string behaviorOption in behaviorChoices) behaviorCombo.Items.Add(behaviorOption);
                // Set before the handler is attached, so showing the current behavior does not
                // re-apply it or rebuild during the build.
                behaviorCombo.SelectedItem = currentBehavior;
                tuningPanel.Children.Add(behaviorCombo);
                TextBlock behaviorHelp = CreateCreatorNote(GetCustomParticleBehaviorDescription(currentBehavior));
                tuningPanel.Children.Add(behaviorHelp);
                behaviorCombo.SelectionChanged += (s, e) =>
                {
                    // The help text updates for every choice, but only a named behavior is
                    // applied, logged and rebuilt. Picking "CUSTOM / MANUAL" leaves all settings
                    // as they are.
                    string selection = behaviorCombo.SelectedItem == null ? "CUSTOM / MANUAL" : behaviorCombo.SelectedItem.ToString();
                    behaviorHelp.Text = GetCustomParticleBehaviorDescription(selection);
                    if (selection != "CUSTOM / MANUAL" && applyBehavior != null)
                    {
                        applyBehavior(selection);
                        // target_behavior_notice is given the target and the chosen behavior and
                        // logged. The rebuild after it moves every slider to the values the
                        // behavior just set.
                        WriteConsoleLine(target_behavior_notice(targetName, selection));
                        QueueOnUi(() => Emojis.ReplaceContent(rootPanel, BuildCustomParticleCreatorRuntimeContent(rootPanel)));
                    }
                };

                WrapPanel tuningActionWrap = new WrapPanel { Margin = new Thickness(0, 7, 0, 7) };
                Button commitButton = CreateCreatorButton("SAVE CURRENT TUNING", false, 155, 29);
                Button resetTargetButton = CreateCreatorButton("RESET THIS TARGET", true, 140, 29);
                commitButton.Margin = new Thickness(0, 0, 7, 0);
                resetTargetButton.Margin = new Thickness(0);
                // These buttons call whichever delegates the target branch assigned, so the same
                // two buttons save or reset a different layer per target.
                commitButton.Click += (s, e) => commitTarget();
                resetTargetButton.Click += (s, e) => resetTarget();
                tuningActionWrap.Children.Add(commitButton);
                tuningActionWrap.Children.Add(resetTargetButton);
                tuningPanel.Children.Add(tuningActionWrap);

                // Two equal star columns split the sliders, with a fixed 14-pixel gutter column
                // between them that holds nothing.
                Grid workspace = new Grid { Margin = new Thickness(0, 2, 0, 6) };
                workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
                workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                StackPanel leftColumn = new StackPanel();
                StackPanel rightColumn = new StackPanel();
                Grid.SetColumn(leftColumn, 0);
                Grid.SetColumn(rightColumn, 2);
                workspace.Children.Add(leftColumn);
                workspace.Children.Add(rightColumn);

                if (targetName == "REGULAR PARTICLES")
                {
                    // The component editor is added to tuningPanel before the workspace grid,
                    // which is only added further down, so it appears above the sliders.
                    AddCreatorComponentEditor(tuningPanel, values => SetCustomParticleComponentValues(values), () => SaveCustomParticleComponentValues());
                    // Amount is a plain count from 3 to 150. The slider value is rounded both for
                    // display and for storage, so 12.6 shows and stores 13.
                    AddCreatorSlider(leftColumn, "Amount", "Maximum particles alive.", customParticleAmountLimit, 3, 150, 1, value => ((int)Math.Round(value)).ToString(), value => customParticleAmountLimit = (int)Math.Round(value), ApplyCustomParticleLiveSettings, () => CommitCustomParticleAmountLimit());
                    // Percentage sliders show the multiplier times 100 and store the slider value
                    // divided by 100. A density of 1.25 shows "125%", and dragging to 80 stores
                    // 0.8.
                    AddCreatorSlider(leftColumn, "Density", "How quickly the layer fills.", customParticleDensityMultiplier * 100, 25, 250, 0, value => ((int)Math.Round(value)).ToString() + "%", value => customParticleDensityMultiplier = value / 100.0, ApplyCustomParticleLiveSettings, () => CommitCustomParticleDensity());
                    AddCreatorSlider(leftColumn, "Speed", "Overall movement speed.", customParticleSpeedMultiplier * 100, 25, 250, 0, value => ((int)Math.Round(value)).ToString() + "%", value => customParticleSpeedMultiplier = value / 100.0, ApplyCustomParticleLiveSettings, () => CommitCustomParticleSpeed());
                    AddCreatorSlider(leftColumn, "Size", "Overall particle scale.", customParticleSizeMultiplier * 100, 35, 250, 0, value => ((int)Math.Round(value)).ToString() + "%", value => customParticleSizeMultiplier = value / 100.0, ApplyCustomParticleLiveSettings, () => CommitCustomParticleSize());
                    AddCreatorSlider(leftColumn, "Opacity", "Overall transparency.", customParticleOpacityMultiplier * 100, 15, 150, 0, value => ((int)Math.Round(value)).ToString() + "%", value => customParticleOpacityMultiplier = value / 100.0, ApplyCustomParticleLiveSettings, () => CommitCustomParticleOpacity());
                    AddCreatorSlider(leftColumn, "Lifetime", "How long each particle lives.", customParticleLifetimeMultiplier * 100, 40, 300, 0, value => ((int)Math.Round(value)).ToString() + "%", value => customParticleLifetimeMultiplier = value / 100.0, ApplyCustomParticleLiveSettings, () => CommitCustomParticleLifetime());
                    AddCreatorSlider(rightColumn, "Wind strength", "Horizontal force.", customParticleWindStrength * 100, 0, 100, 0, value => ((int)Math.Round(value)).ToString() + "%", value => customParticleWindStrength = value / 100.0, ApplyCustomParticleLiveSettings, () => CommitCustomParticleWindStrength());
                    // Gravity is the only signed percentage. The range -100..100 maps to
                    // -1.0..1.0, so -40 stores -0.4, and the help text says negative values push
                    // up.
                    AddCreatorSlider(rightColumn, "Gravity", "Positive pulls down; negative pushes up.", customParticleGravityStrength * 100, -100, 100, 0, value => ((int)Math.Round(value)).ToString() + "%", value => customParticleGravityStrength = value / 100.0, ApplyCustomParticleLiveSettings, () => CommitCustomParticleGravity());
                    AddCreatorSlider(rightColumn, "Turbulence", "Random motion strength.", customParticleTurbulenceStrength * 100, 0, 100, 0, value => ((int)Math.Round(value)).ToString() + "%", value => customParticleTurbulenceStrength = value / 100.0, ApplyCustomParticleLiveSettings, () => CommitCustomParticleTurbulence());
                    // Spin is not scaled: the slider range -360..360 is stored as is, and the
                    // display rounds, so 89.6 shows "90".
                    AddCreatorSlider(rightColumn, "Spin", "Rotation speed.", customParticleSpinRate, -360, 360, 15, value => ((int)Math.Round(value)).ToString(), value => customParticleSpinRate = value, ApplyCustomParticleLiveSettings, () => CommitCustomParticleSpin());
                    AddCreatorSlider(rightColumn, "Speed variation", "Random speed difference.", customParticleSpeedVariation * 100, 0, 90, 0, value => ((int)Math.Round(value)).ToString() + "%", value => customParticleSpeedVariation = value / 100.0, ApplyCustomParticleLiveSettings, () => CommitCustomParticleSpeedVariation());
                    AddCreatorSlider(rightColumn, "Size variation", "Random size difference.", customParticleSizeVariation * 100, 0, 90, 0, value => ((int)Math.Round(value)).ToString() + "%", value => customParticleSizeVariation = value / 100.0, ApplyCustomParticleLiveSettings, () => CommitCustomParticleSizeVariation());
                }
                else if (targetName == "CUSTOM IMAGE")
                {
                    // Same layout and ranges as the regular sliders, but setters write into
                    // imageLayer, and live changes go through the image creator's own apply
                    // method.
                    AddCreatorComponentEditor(tuningPanel, values => SetCustomParticleComponentValues(imageLayer, values), () => SaveCustomParticleImageComponentValues());
                    AddCreatorSlider(leftColumn, "Amount", "Maximum image copies alive.", imageLayer.AmountLimit, 3, 150, 1, value => ((int)Math.Round(value)).ToString(), value => imageLayer.AmountLimit = (int)Math.Round(value), ApplyCustomParticleImageCreatorLiveSettings, () => CommitCustomParticleImageAmountLimit());
                    AddCreatorSlider(leftColumn, "Density", "How quickly the image layer fills.", imageLayer.DensityMultiplier * 100, 25, 250, 0, value => ((int)Math.Round(value)).ToString() + "%", value => imageLayer.DensityMultiplier = value / 100.0, ApplyCustomParticleImageCreatorLiveSettings, () => CommitCustomParticleImageDensity());
                    AddCreatorSlider(leftColumn, "Speed", "Image movement speed.", imageLayer.SpeedMultiplier * 100, 25, 250, 0, value => ((int)Math.Round(value)).ToString() + "%", value => imageLayer.SpeedMultiplier = value / 100.0, ApplyCustomParticleImageCreatorLiveSettings, () => CommitCustomParticleImageSpeed());
                    AddCreatorSlider(leftColumn, "Size", "Image scale.", imageLayer.SizeMultiplier * 100, 35, 250, 0, value => ((int)Math.Round(value)).ToString() + "%", value => imageLayer.SizeMultiplier = value / 100.0, ApplyCustomParticleImageCreatorLiveSettings, () => CommitCustomParticleImageSize());
                    AddCreatorSlider(leftColumn, "Opacity", "Image transparency.", imageLayer.OpacityMultiplier * 100, 15, 150, 0, value => ((int)Math.Round(value)).ToString() + "%", value => imageLayer.OpacityMultiplier = value / 100.0, ApplyCustomParticleImageCreatorLiveSettings, () => CommitCustomParticleImageOpacity());
                    AddCreatorSlider(leftColumn, "Lifetime", "How long each image copy lives.", imageLayer.LifetimeMultiplier * 100, 40, 300, 0, value => ((int)Math.Round(value)).ToString() + "%", value => imageLayer.LifetimeMultiplier = value / 100.0, ApplyCustomParticleImageCreatorLiveSettings, () => CommitCustomParticleImageLifetime());
                    AddCreatorSlider(rightColumn, "Wind strength", "Horizontal image force.", imageLayer.WindStrength * 100, 0, 100, 0, value => ((int)Math.Round(value)).ToString() + "%", value => imageLayer.WindStrength = value / 100.0, ApplyCustomParticleImageCreatorLiveSettings, () => CommitCustomParticleImageWindStrength());
                    AddCreatorSlider(rightColumn, "Gravity", "Positive down; negative upward.", imageLayer.GravityStrength * 100, -100, 100, 0, value => ((int)Math.Round(value)).ToString() + "%", value => imageLayer.GravityStrength = value / 100.0, ApplyCustomParticleImageCreatorLiveSettings, () => CommitCustomParticleImageGravity());
                    AddCreatorSlider(rightColumn, "Turbulence", "Random image motion.", imageLayer.TurbulenceStrength * 100, 0, 100, 0, value => ((int)Math.Round(value)).ToString() + "%", value => imageLayer.TurbulenceStrength = value / 100.0, ApplyCustomParticleImageCreatorLiveSettings, () => CommitCustomParticleImageTurbulence());
                    AddCreatorSlider(rightColumn, "Spin", "Image rotation speed.", imageLayer.SpinRate, -360, 360, 15, value => ((int)Math.Round(value)).ToString(), value => imageLayer.SpinRate = value, ApplyCustomParticleImageCreatorLiveSettings, () => CommitCustomParticleImageSpin());
                    AddCreatorSlider(rightColumn, "Speed variation", "Random speed difference.", imageLayer.SpeedVariation * 100, 0, 90, 0, value => ((int)Math.Round(value)).ToString() + "%", value => imageLayer.SpeedVariation = value / 100.0, ApplyCustomParticleImageCreatorLiveSettings, () => CommitCustomParticleImageSpeedVariation());
                    AddCreatorSlider(rightColumn, "Size variation", "Random size difference.", imageLayer.SizeVariation * 100, 0, 90, 0, value => ((int)Math.Round(value)).ToString() + "%", value => imageLayer.SizeVariation = value / 100.0, ApplyCustomParticleImageCreatorLiveSettings, () => CommitCustomParticleImageSizeVariation());
                }
                else if (targetName == "PRESET IMAGE")
                {
                    // The runtime settings are fetched again for this build, and the sliders write
                    // into the object returned here.
                    CustomParticlePresetRuntimeSettings runtime = GetCustomParticlePresetRuntimeSettings(selectedCloudPreset);
                    AddCreatorComponentEditor(tuningPanel, values => SetCustomParticleComponentValues(runtime, values), () => commitTarget());
                    // Preset sliders use the shared delegates, so a move calls RefreshPresetTools
                    // and a commit applies the runtime change for selectedCloudIndex and then
                    // refreshes.
                    AddCreatorSlider(leftColumn, "Amount", "Maximum preset-image copies alive.", runtime.AmountLimit, 3, 150, 1, value => ((int)Math.Round(value)).ToString(), value => runtime.AmountLimit = (int)Math.Round(value), applyLiveTuning, commitTarget);
                    AddCreatorSlider(leftColumn, "Density", "How quickly the preset fills.", runtime.DensityMultiplier * 100, 25, 250, 0, value => ((int)Math.Round(value)).ToString() + "%", value => runtime.DensityMultiplier = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(leftColumn, "Speed", "Preset-image movement speed.", runtime.SpeedMultiplier * 100, 25, 250, 0, value => ((int)Math.Round(value)).ToString() + "%", value => runtime.SpeedMultiplier = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(leftColumn, "Size", "Preset-image scale.", runtime.SizeMultiplier * 100, 35, 250, 0, value => ((int)Math.Round(value)).ToString() + "%", value => runtime.SizeMultiplier = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(leftColumn, "Opacity", "Preset-image transparency.", runtime.OpacityMultiplier * 100, 15, 150, 0, value => ((int)Math.Round(value)).ToString() + "%", value => runtime.OpacityMultiplier = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(leftColumn, "Lifetime", "How long each preset image lives.", runtime.LifetimeMultiplier * 100, 40, 300, 0, value => ((int)Math.Round(value)).ToString() + "%", value => runtime.LifetimeMultiplier = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(rightColumn, "Wind strength", "Horizontal force.", runtime.WindStrength * 100, 0, 100, 0, value => ((int)Math.Round(value)).ToString() + "%", value => runtime.WindStrength = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(rightColumn, "Gravity", "Positive down; negative upward.", runtime.GravityStrength * 100, -100, 100, 0, value => ((int)Math.Round(value)).ToString() + "%", value => runtime.GravityStrength = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(rightColumn, "Turbulence", "Random preset movement.", runtime.TurbulenceStrength * 100, 0, 100, 0, value => ((int)Math.Round(value)).ToString() + "%", value => runtime.TurbulenceStrength = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(rightColumn, "Spin", "Preset-image rotation speed.", runtime.SpinRate, -360, 360, 15, value => ((int)Math.Round(value)).ToString(), value => runtime.SpinRate = value, applyLiveTuning, commitTarget);
                    AddCreatorSlider(rightColumn, "Speed variation", "Random speed difference.", runtime.SpeedVariation * 100, 0, 90, 0, value => ((int)Math.Round(value)).ToString() + "%", value => runtime.SpeedVariation = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(rightColumn, "Size variation", "Random size difference.", runtime.SizeVariation * 100, 0, 90, 0, value => ((int)Math.Round(value)).ToString() + "%", value => runtime.SizeVariation = value / 100.0, applyLiveTuning, commitTarget);
                }
                else
                {
                    // Favorite sliders write straight into selectedFavorite, and the component
                    // editor's commit goes through the same commitTarget as the sliders.
                    AddCreatorComponentEditor(tuningPanel, values => SetCustomParticleComponentValues(selectedFavorite, values), () => commitTarget());
                    AddCreatorSlider(leftColumn, "Amount", "Maximum Favorite particles/images alive.", selectedFavorite.AmountLimit, 3, 150, 1, value => ((int)Math.Round(value)).ToString(), value => selectedFavorite.AmountLimit = (int)Math.Round(value), applyLiveTuning, commitTarget);
                    AddCreatorSlider(leftColumn, "Density", "How quickly the Favorite fills.", selectedFavorite.DensityMultiplier * 100, 25, 250, 0, value => ((int)Math.Round(value)).ToString() + "%", value => selectedFavorite.DensityMultiplier = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(leftColumn, "Speed", "Favorite movement speed.", selectedFavorite.SpeedMultiplier * 100, 25, 250, 0, value => ((int)Math.Round(value)).ToString() + "%", value => selectedFavorite.SpeedMultiplier = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(leftColumn, "Size", "Favorite particle/image scale.", selectedFavorite.SizeMultiplier * 100, 35, 250, 0, value => ((int)Math.Round(value)).ToString() + "%", value => selectedFavorite.SizeMultiplier = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(leftColumn, "Opacity", "Favorite transparency.", selectedFavorite.OpacityMultiplier * 100, 15, 150, 0, value => ((int)Math.Round(value)).ToString() + "%", value => selectedFavorite.OpacityMultiplier = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(leftColumn, "Lifetime", "How long Favorite particles/images live.", selectedFavorite.LifetimeMultiplier * 100, 40, 300, 0, value => ((int)Math.Round(value)).ToString() + "%", value => selectedFavorite.LifetimeMultiplier = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(rightColumn, "Wind strength", "Horizontal force.", selectedFavorite.WindStrength * 100, 0, 100, 0, value => ((int)Math.Round(value)).ToString() + "%", value => selectedFavorite.WindStrength = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(rightColumn, "Gravity", "Positive down; negative upward.", selectedFavorite.GravityStrength * 100, -100, 100, 0, value => ((int)Math.Round(value)).ToString() + "%", value => selectedFavorite.GravityStrength = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(rightColumn, "Turbulence", "Random Favorite movement.", selectedFavorite.TurbulenceStrength * 100, 0, 100, 0, value => ((int)Math.Round(value)).ToString() + "%", value => selectedFavorite.TurbulenceStrength = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(rightColumn, "Spin", "Favorite rotation speed.", selectedFavorite.SpinRate, -360, 360, 15, value => ((int)Math.Round(value)).ToString(), value => selectedFavorite.SpinRate = value, applyLiveTuning, commitTarget);
                    AddCreatorSlider(rightColumn, "Speed variation", "Random speed difference.", selectedFavorite.SpeedVariation * 100, 0, 90, 0, value => ((int)Math.Round(value)).ToString() + "%", value => selectedFavorite.SpeedVariation = value / 100.0, applyLiveTuning, commitTarget);
                    AddCreatorSlider(rightColumn, "Size variation", "Random size difference.", selectedFavorite.SizeVariation * 100, 0, 90, 0, value => ((int)Math.Round(value)).ToString() + "%", value => selectedFavorite.SizeVariation = value / 100.0, applyLiveTuning, commitTarget);
                }

                // The grid is added only after both columns are filled, so the advanced card added
                // later always sits below the sliders.
                tuningPanel.Children.Add(workspace);

                // RczSkinManager.AdaptColor receives a fixed semi-transparent cyan so the advanced
                // card's border follows the active skin.
                Border advancedCard = new Border
                {
                    Margin = new Thickness(0, 7, 0, 0),
                    Padding = new Thickness(10),
                    BorderBrush = new SolidColorBrush(RczSkinManager.AdaptColor(WM.Color.FromArgb(100, 120, 205, 230))),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(7)
                };
                StackPanel advanced = new StackPanel();
                advancedCard.Child = advanced;
                advanced.Children.Add(CreateCreatorSectionLabel("ADVANCED MOVEMENT"));
                advanced.Children.Add(CreateCreatorNote("Use these only when a behavior preset needs fine adjustment."));

                // The advanced card covers the same four targets, but the options differ: regular
                // particles get shape and color choices, the custom image gets tint buttons, and a
                // preset gets no fade or color.
                if (targetName == "REGULAR PARTICLES")
                {
                    // Each choice is given the normalized current value, so a stored value that is
                    // not in the list is presented as a known option. Its setter writes the field
                    // and then the apply action runs.
                    AddCreatorChoice(advanced, "Flow path", "Main direction of travel.", new[] { "RAIN DOWN", "WIND LEFT TO RIGHT", "WIND RIGHT TO LEFT", "RISE FROM BOTTOM", "FLOAT", "VORTEX" }, NormalizeCustomParticleFlow(customParticleFlowMode), value => customParticleFlowMode = value, () => ApplyCustomParticleLiveSettings());
                    AddCreatorChoice(advanced, "Spawn location", "Where new particles appear.", new[] { "FLOW EDGE", "RANDOM FIELD", "CENTER BURST" }, NormalizeCustomParticleSpawnPattern(customParticleSpawnPattern), value => customParticleSpawnPattern = value, () => ApplyCustomParticleLiveSettings());
                    AddCreatorChoice(advanced, "Wind direction", "Direction used by wind strength.", new[] { "NO WIND", "WIND FROM LEFT", "WIND FROM RIGHT" }, NormalizeCustomParticleDrift(customParticleDriftMode), value => customParticleDriftMode = value, () => ApplyCustomParticleLiveSettings());
                    AddCreatorChoice(advanced, "Fade", "How particles fade in/out.", new[] { "SMOOTH", "SOFT", "QUICK", "PULSE", "NONE" }, NormalizeCustomParticleFadeMode(customParticleFadeMode), value => customParticleFadeMode = value, () => ApplyCustomParticleLiveSettings());
                    advanced.Children.Add(CreateCreatorSectionLabel("REGULAR APPEARANCE"));
                    // Shape and color mode exist only for the regular lane, where particles are
                    // procedural rather than images.
                    AddCreatorChoice(advanced, "Shape", "Procedural particle shape.", new[] { "SOFT DOT", "SOLID DOT", "RING", "DIAMOND", "STAR", "SPARK", "SHARD" }, NormalizeCustomParticleShape(customParticleShape), value => customParticleShape = value, () => ApplyCustomParticleLiveSettings());
                    AddCreatorChoice(advanced, "Color mode", "How the two colors are used.", new[] { "SOLID", "DUAL GLOW", "RANDOM TWO COLOR" }, NormalizeCustomParticleColorMode(customParticleColorMode), value => customParticleColorMode = value, () => ApplyCustomParticleLiveSettings());
                    WrapPanel colorWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                    Button primaryButton = CreateCreatorButton("PRIMARY COLOR", false, 120, 29);
                    Button secondaryButton = CreateCreatorButton("SECONDARY COLOR", false, 135, 29);
                    primaryButton.Margin = new Thickness(0, 0, 7, 5);
                    secondaryButton.Margin = new Thickness(0, 0, 7, 5);
                    colorWrap.Children.Add(primaryButton);
                    colorWrap.Children.Add(secondaryButton);
                    // pickColor receives a title, a setter for the chosen color text and an apply
                    // action. Unlike the combos, these buttons do not rebuild the page.
                    primaryButton.Click += (s, e) => pickColor("Primary particle color", color => customParticleTintHex = color, () => ApplyCustomParticleLiveSettings());
                    secondaryButton.Click += (s, e) => pickColor("Secondary particle color", color => customParticleSecondaryTintHex = color, () => ApplyCustomParticleLiveSettings());
                    advanced.Children.Add(colorWrap);
                }
                else if (targetName == "CUSTOM IMAGE")
                {
                    // The same flow, spawn, wind and fade options as the regular lane, written
                    // into imageLayer and applied through the image creator's live settings.
                    AddCreatorChoice(advanced, "Flow path", "Main direction of travel.", new[] { "RAIN DOWN", "WIND LEFT TO RIGHT", "WIND RIGHT TO LEFT", "RISE FROM BOTTOM", "FLOAT", "VORTEX" }, NormalizeCustomParticleFlow(imageLayer.FlowMode), value => imageLayer.FlowMode = value, () => ApplyCustomParticleImageCreatorLiveSettings());
                    AddCreatorChoice(advanced, "Spawn location", "Where new image copies appear.", new[] { "FLOW EDGE", "RANDOM FIELD", "CENTER BURST" }, NormalizeCustomParticleSpawnPattern(imageLayer.SpawnPattern), value => imageLayer.SpawnPattern = value, () => ApplyCustomParticleImageCreatorLiveSettings());
                    AddCreatorChoice(advanced, "Wind direction", "Direction used by wind strength.", new[] { "NO WIND", "WIND FROM LEFT", "WIND FROM RIGHT" }, NormalizeCustomParticleDrift(imageLayer.DriftMode), value => imageLayer.DriftMode = value, () => ApplyCustomParticleImageCreatorLiveSettings());
                    AddCreatorChoice(advanced, "Fade", "How image copies fade in/out.", new[] { "SMOOTH", "SOFT", "QUICK", "PULSE", "NONE" }, NormalizeCustomParticleFadeMode(imageLayer.FadeMode), value => imageLayer.FadeMode = value, () => ApplyCustomParticleImageCreatorLiveSettings());
                    WrapPanel colorWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                    Button tintButton = CreateCreatorButton("IMAGE TINT", false, 110, 29);
                    Button secondaryTintButton = CreateCreatorButton("SECOND TINT", false, 115, 29);
                    tintButton.Margin = new Thickness(0, 0, 7, 5);
                    secondaryTintButton.Margin = new Thickness(0, 0, 7, 5);
                    colorWrap.Children.Add(tintButton);
                    colorWrap.Children.Add(secondaryTintButton);
                    // Tints are stored on imageLayer as TintHex and SecondaryTintHex, then applied
                    // live.
                    tintButton.Click += (s, e) => pickColor("Custom image tint", color => imageLayer.TintHex = color, () => ApplyCustomParticleImageCreatorLiveSettings());
                    secondaryTintButton.Click += (s, e) => pickColor("Secondary custom image tint", color => imageLayer.SecondaryTintHex = color, () => ApplyCustomParticleImageCreatorLiveSettings());
                    advanced.Children.Add(colorWrap);
                }
                else if (targetName == "PRESET IMAGE")
                {
                    CustomParticlePresetRuntimeSettings runtime = GetCustomParticlePresetRuntimeSettings(selectedCloudPreset);
                    // Preset choices only change the runtime settings and call RefreshPresetTools.
                    // They are not committed through ApplyCustomParticlePresetRuntimeChange as the
                    // slider commits are.
                    AddCreatorChoice(advanced, "Flow path", "Main direction of travel.", new[] { "RAIN DOWN", "WIND LEFT TO RIGHT", "WIND RIGHT TO LEFT", "RISE FROM BOTTOM", "FLOAT", "VORTEX" }, NormalizeCustomParticleFlow(runtime.FlowMode), value => runtime.FlowMode = value, () => RefreshPresetTools());
                    AddCreatorChoice(advanced, "Spawn location", "Where new preset images appear.", new[] { "FLOW EDGE", "RANDOM FIELD", "CENTER BURST" }, NormalizeCustomParticleSpawnPattern(runtime.SpawnPattern), value => runtime.SpawnPattern = value, () => RefreshPresetTools());
                    AddCreatorChoice(advanced, "Wind direction", "Direction used by wind strength.", new[] { "NO WIND", "WIND FROM LEFT", "WIND FROM RIGHT" }, NormalizeCustomParticleDrift(runtime.DriftMode), value => runtime.DriftMode = value, () => RefreshPresetTools());
                    // Presets offer no fade or color controls here. The note points to copying the
                    // preset to Custom Image, where tint buttons exist.
                    advanced.Children.Add(CreateCreatorNote("Preset-image artwork and server color recipe stay intact. Copy the preset to Custom Image above if you want to recolor the artwork locally."));
                }
                else
                {
                    // Favorite choices write into selectedFavorite and apply through the same
                    // favorite live-settings method used by its sliders.
                    AddCreatorChoice(advanced, "Flow path", "Main direction of travel.", new[] { "RAIN DOWN", "WIND LEFT TO RIGHT", "WIND RIGHT TO LEFT", "RISE FROM BOTTOM", "FLOAT", "VORTEX" }, NormalizeCustomParticleFlow(selectedFavorite.FlowMode), value => selectedFavorite.FlowMode = value, () => ApplyCustomParticleFavoriteLiveSettings());
                    AddCreatorChoice(advanced, "Spawn location", "Where new Favorite particles/images appear.", new[] { "FLOW EDGE", "RANDOM FIELD", "CENTER BURST" }, NormalizeCustomParticleSpawnPattern(selectedFavorite.SpawnPattern), value => selectedFavorite.SpawnPattern = value, () => ApplyCustomParticleFavoriteLiveSettings());
                    AddCreatorChoice(advanced, "Wind direction", "Direction used by wind strength.", new[] { "NO WIND", "WIND FROM LEFT", "WIND FROM RIGHT" }, NormalizeCustomParticleDrift(selectedFavorite.DriftMode), value => selectedFavorite.DriftMode = value, () => ApplyCustomParticleFavoriteLiveSettings());
                    AddCreatorChoice(advanced, "Fade", "How Favorite particles/images fade.", new[] { "SMOOTH", "SOFT", "QUICK", "PULSE", "NONE" }, NormalizeCustomParticleFadeMode(selectedFavorite.FadeMode), value => selectedFavorite.FadeMode = value, () => ApplyCustomParticleFavoriteLiveSettings());
                }

                // The advanced card is added inside the available branch, so an unavailable target
                // shows neither sliders nor advanced options.
                tuningPanel.Children.Add(advancedCard);
            }
            panel.Children.Add(tuningCard);

            // The closing card only holds static workflow text. softTextBrush is passed where the
            // other cards pass their accent brushes.
            Border tip = CreateCreatorCard("PRO WORKFLOW", "1. Turn Regular and/or Custom Image on.  2. Pick a server preset or Favorite if wanted.  3. Choose the Tuning Target.  4. Pick a Behavior.  5. Fine-tune once in the shared workspace.", softTextBrush);
            panel.Children.Add(tip);
            // The caller decides where this panel goes. Every rebuild passes it to
            // Emojis.ReplaceContent together with rootPanel.
            return panel;
        }
    }
}
