/*
 * A WPF startup splash window that themes itself from a skin key, shows the running assembly's
 * version, fills the native window surface with its background color, loops a sweep animation
 * across a loading track, and accepts status text from any thread. The constructor runs the theme
 * before the window handle exists, so the Background brush it sets is what the SourceInitialized
 * handler later copies into the composition target. The Loaded handler starts the animation once
 * layout has given the track a real width. SetStatus is the only public entry point after
 * construction and marshals itself onto the window's dispatcher when called from another thread.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class StartupLoadingWindow : Window
    {
        /// <summary>
        /// The parameterless constructor passes "rcz-unified-pro", which matches none of the keys
        /// tested in ApplyLocalTheme, so it always gets the fallback palette with no skin art
        /// shown.
        /// </summary>
        public StartupLoadingWindow()
            : this("rcz-unified-pro")
        {
        }

        internal StartupLoadingWindow(string skinKey)
        {
            // InitializeComponent must run first because every later step reads or writes named
            // XAML elements.
            InitializeComponent();
            // The skin manager call is skipped in the designer, so design-time previews show only
            // the local theme.
            if (!DesignerProperties.GetIsInDesignMode(this)) RczSkinManager.PrepareWindowForFirstPaint(this);
            ApplyLocalTheme(skinKey);

            try
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                VersionText.Text = version == null ? "VERSION" : "VERSION " + version.ToString();
            }
            catch
            {
                VersionText.Text = "VERSION";
            }

            // SourceInitialized fires when the window handle is created, which happens after this
            // constructor returns, so ApplyLocalTheme has already set Background by then.
            SourceInitialized += StartupLoadingWindow_SourceInitialized;
            Loaded += StartupLoadingWindow_Loaded;
        }

        private void StartupLoadingWindow_SourceInitialized(object sender, EventArgs e)
        {
            // The handler unsubscribes itself so the composition color is applied once, for the
            // first handle only.
            SourceInitialized -= StartupLoadingWindow_SourceInitialized;

            try
            {
                IntPtr handle = new WindowInteropHelper(this).Handle;
                // A zero handle yields no HwndSource, and the null check below then skips the
                // color step.
                HwndSource source = handle == IntPtr.Zero ? null : HwndSource.FromHwnd(handle);
                // Only a SolidColorBrush has one color to copy; ApplyLocalTheme assigns one, so
                // this holds unless Background is replaced before the handle is created.
                SolidColorBrush backgroundBrush = Background as SolidColorBrush;
                if (source != null && source.CompositionTarget != null && backgroundBrush != null)
                {
                    // Setting the composition target's background color makes the native surface
                    // use the theme's outer color, so the area behind WPF content matches the
                    // window brush instead of the default fill.
                    source.CompositionTarget.BackgroundColor = backgroundBrush.Color;
                }
            }
            catch
            {
                // The window still opens even if DWM color setup is unavailable.
            }
        }

        private void ApplyLocalTheme(string skinKey)
        {
            // Each flag is an exact, case-insensitive match, so "RCZ-Sunset" counts but
            // "rcz-midnight" never sets the midnight-flat flag. Because the keys are distinct, at
            // most one flag is true. A null key compares unequal to all of them, so it gets the
            // fallback palette, like any unknown key.
            bool isHalloween = string.Equals(skinKey, "rcz-halloween", StringComparison.OrdinalIgnoreCase);
            bool isChristmas = string.Equals(skinKey, "rcz-christmas", StringComparison.OrdinalIgnoreCase);
            bool isEaster = string.Equals(skinKey, "rcz-easter", StringComparison.OrdinalIgnoreCase);
            bool isCelestial = string.Equals(skinKey, "rcz-celestial", StringComparison.OrdinalIgnoreCase);
            bool isGreenMonster = string.Equals(skinKey, "rcz-green-monster", StringComparison.OrdinalIgnoreCase);
            bool isFrozenRequiem = string.Equals(skinKey, "rcz-frozen-requiem", StringComparison.OrdinalIgnoreCase);
            bool isHerbalDream = string.Equals(skinKey, "rcz-herbal-dream-420", StringComparison.OrdinalIgnoreCase);
            bool isSilverBullet = string.Equals(skinKey, "rcz-silver-bullet", StringComparison.OrdinalIgnoreCase);
            bool isSunset = string.Equals(skinKey, "rcz-sunset", StringComparison.OrdinalIgnoreCase);
            bool isRoseNoir = string.Equals(skinKey, "rcz-rose-noir", StringComparison.OrdinalIgnoreCase);
            bool isBubbleLuxe = string.Equals(skinKey, "rcz-bubble-luxe", StringComparison.OrdinalIgnoreCase);
            bool isImperialLuxe = string.Equals(skinKey, "rcz-imperial-luxe", StringComparison.OrdinalIgnoreCase);
            bool isEventHorizon = string.Equals(skinKey, "rcz-event-horizon", StringComparison.OrdinalIgnoreCase);
            bool isReaperAscendant = string.Equals(skinKey, "rcz-reaper-ascendant", StringComparison.OrdinalIgnoreCase);
            bool isNeonCathedral = string.Equals(skinKey, "rcz-neon-cathedral", StringComparison.OrdinalIgnoreCase);
            bool isSunshine = string.Equals(skinKey, "rcz-sunshine", StringComparison.OrdinalIgnoreCase);
            bool isMidnight = string.Equals(skinKey, "rcz-midnight", StringComparison.OrdinalIgnoreCase);
            bool isMidnightFlat = string.Equals(skinKey, "rcz-midnight-flat", StringComparison.OrdinalIgnoreCase);

            // These eight locals are assigned in every branch of the chain below, so each is
            // definitely assigned before use; the names are palette slots and do not line up
            // one-to-one with the elements they later color.
            Color outerBackground;
            Color panelBackground;
            Color trackBackground;
            Color border;
            Color title;
            Color subtitle;
            Color initializing;
            Color status;

            // The first matching branch supplies the palette; branch order does not change the
            // result because only one flag can be true.
            if (isSilverBullet)
            {
                outerBackground = Color.FromRgb(0x09, 0x0A, 0x0C);
                panelBackground = Color.FromRgb(0x14, 0x17, 0x1A);
                trackBackground = Color.FromRgb(0x0F, 0x11, 0x14);
                border = Color.FromRgb(0xD6, 0xDA, 0xDF);
                title = Color.FromRgb(0x9E, 0xA6, 0xAF);
                subtitle = Color.FromRgb(0xF5, 0xF6, 0xF7);
                initializing = Color.FromRgb(0xB6, 0xBB, 0xC1);
                status = Color.FromRgb(0xE7, 0xEA, 0xED);
            }
            else if (isSunset)
            {
                outerBackground = Color.FromRgb(0x0D, 0x08, 0x04);
                panelBackground = Color.FromRgb(0x2A, 0x12, 0x05);
                trackBackground = Color.FromRgb(0x12, 0x0A, 0x05);
                border = Color.FromRgb(0xFF, 0xC2, 0x47);
                title = Color.FromRgb(0xFF, 0x7A, 0x18);
                subtitle = Color.FromRgb(0xFF, 0xF8, 0xEA);
                initializing = Color.FromRgb(0xD9, 0xB9, 0x8C);
                status = Color.FromRgb(0xFF, 0xD6, 0x6B);
            }
            else if (isRoseNoir)
            {
                outerBackground = Color.FromRgb(0x09, 0x06, 0x09);
                panelBackground = Color.FromRgb(0x16, 0x08, 0x11);
                trackBackground = Color.FromRgb(0x14, 0x0A, 0x10);
                border = Color.FromRgb(0xF2, 0x38, 0x88);
                title = Color.FromRgb(0xD9, 0xA0, 0x78);
                subtitle = Color.FromRgb(0xFF, 0xF1, 0xF7);
                initializing = Color.FromRgb(0xD7, 0xA6, 0xB9);
                status = Color.FromRgb(0xFF, 0x9F, 0xC7);
            }
            else if (isBubbleLuxe)
            {
                outerBackground = Color.FromRgb(0x16, 0x07, 0x11);
                panelBackground = Color.FromRgb(0x2C, 0x0E, 0x27);
                trackBackground = Color.FromRgb(0x23, 0x0A, 0x1F);
                border = Color.FromRgb(0xFF, 0x4F, 0xA3);
                title = Color.FromRgb(0xFF, 0xE1, 0xEE);
                subtitle = Color.FromRgb(0xFF, 0xF8, 0xFC);
                initializing = Color.FromRgb(0xF2, 0xB5, 0xD6);
                status = Color.FromRgb(0xFF, 0xAD, 0xD3);
            }
            else if (isImperialLuxe)
            {
                outerBackground = Color.FromRgb(0x05, 0x04, 0x05);
                panelBackground = Color.FromRgb(0x18, 0x0F, 0x12);
                trackBackground = Color.FromRgb(0x0A, 0x08, 0x09);
                border = Color.FromRgb(0xD7, 0xB5, 0x6D);
                title = Color.FromRgb(0x8B, 0x28, 0x47);
                subtitle = Color.FromRgb(0xFF, 0xF9, 0xEC);
                initializing = Color.FromRgb(0xCB, 0xB9, 0x95);
                status = Color.FromRgb(0xFF, 0xE3, 0xA0);
            }
            else if (isNeonCathedral)
            {
                outerBackground = Color.FromRgb(0x03, 0x02, 0x05);
                panelBackground = Color.FromRgb(0x18, 0x0C, 0x19);
                trackBackground = Color.FromRgb(0x07, 0x04, 0x09);
                border = Color.FromRgb(0xFF, 0xD1, 0x66);
                title = Color.FromRgb(0xFF, 0x4F, 0xA3);
                subtitle = Color.FromRgb(0xFF, 0xF8, 0xF0);
                initializing = Color.FromRgb(0xC8, 0xBB, 0xCB);
                status = Color.FromRgb(0xFF, 0xF0, 0xB5);
            }
            else if (isHalloween)
            {
                outerBackground = Color.FromRgb(0x07, 0x02, 0x05);
                panelBackground = Color.FromRgb(0x16, 0x07, 0x0A);
                trackBackground = Color.FromRgb(0x0D, 0x04, 0x09);
                border = Color.FromRgb(0xFF, 0x8A, 0x1F);
                title = Color.FromRgb(0x8F, 0x5C, 0xFF);
                subtitle = Color.FromRgb(0xFF, 0xF4, 0xE8);
                initializing = Color.FromRgb(0xC6, 0xB8, 0xD9);
                status = Color.FromRgb(0xD9, 0xFF, 0x9A);
            }
            else if (isChristmas)
            {
                outerBackground = Color.FromRgb(0x02, 0x07, 0x06);
                panelBackground = Color.FromRgb(0x06, 0x17, 0x11);
                trackBackground = Color.FromRgb(0x03, 0x0E, 0x0B);
                border = Color.FromRgb(0x38, 0xD3, 0x8A);
                title = Color.FromRgb(0xD8, 0x3C, 0x4A);
                subtitle = Color.FromRgb(0xFF, 0xFD, 0xF7);
                initializing = Color.FromRgb(0xC2, 0xDA, 0xD2);
                status = Color.FromRgb(0xE7, 0xC6, 0x6A);
            }
            else if (isEaster)
            {
                outerBackground = Color.FromRgb(0x03, 0x10, 0x15);
                panelBackground = Color.FromRgb(0x08, 0x21, 0x29);
                trackBackground = Color.FromRgb(0x05, 0x14, 0x1A);
                border = Color.FromRgb(0x66, 0xDD, 0xE6);
                title = Color.FromRgb(0xC9, 0xA0, 0xFF);
                subtitle = Color.FromRgb(0xFF, 0xF9, 0xF0);
                initializing = Color.FromRgb(0xBE, 0xD7, 0xDC);
                status = Color.FromRgb(0xF2, 0xCF, 0x71);
            }
            else if (isCelestial)
            {
                outerBackground = Color.FromRgb(0x01, 0x05, 0x0D);
                panelBackground = Color.FromRgb(0x03, 0x11, 0x1F);
                trackBackground = Color.FromRgb(0x03, 0x0D, 0x18);
                border = Color.FromRgb(0x48, 0xE6, 0xD2);
                title = Color.FromRgb(0x58, 0xBF, 0xFF);
                subtitle = Color.FromRgb(0xF4, 0xFD, 0xFF);
                initializing = Color.FromRgb(0xA9, 0xDD, 0xE5);
                status = Color.FromRgb(0xC9, 0xF7, 0xFF);
            }
            else if (isGreenMonster)
            {
                outerBackground = Color.FromRgb(0x01, 0x05, 0x02);
                panelBackground = Color.FromRgb(0x05, 0x12, 0x09);
                trackBackground = Color.FromRgb(0x03, 0x0C, 0x06);
                border = Color.FromRgb(0x66, 0xFF, 0x45);
                title = Color.FromRgb(0x12, 0xB8, 0x4D);
                subtitle = Color.FromRgb(0xF7, 0xFF, 0xF5);
                initializing = Color.FromRgb(0xA8, 0xD8, 0xA1);
                status = Color.FromRgb(0xCF, 0xFF, 0xBD);
            }
            else if (isFrozenRequiem)
            {
                outerBackground = Color.FromRgb(0x02, 0x07, 0x0C);
                panelBackground = Color.FromRgb(0x07, 0x14, 0x1E);
                trackBackground = Color.FromRgb(0x04, 0x0D, 0x13);
                border = Color.FromRgb(0x84, 0xE7, 0xFF);
                title = Color.FromRgb(0x25, 0x8F, 0xC4);
                subtitle = Color.FromRgb(0xF9, 0xFE, 0xFF);
                initializing = Color.FromRgb(0xA9, 0xD3, 0xE2);
                status = Color.FromRgb(0xC9, 0xF4, 0xFF);
            }
            else if (isEventHorizon)
            {
                outerBackground = Color.FromRgb(0x01, 0x02, 0x08);
                panelBackground = Color.FromRgb(0x05, 0x07, 0x12);
                trackBackground = Color.FromRgb(0x05, 0x03, 0x12);
                border = Color.FromRgb(0xA9, 0x6C, 0xFF);
                title = Color.FromRgb(0x6B, 0xE7, 0xFF);
                subtitle = Color.FromRgb(0xF6, 0xFC, 0xFF);
                initializing = Color.FromRgb(0xBC, 0xBC, 0xDC);
                status = Color.FromRgb(0xE8, 0xFB, 0xFF);
            }
            else if (isReaperAscendant)
            {
                outerBackground = Color.FromRgb(0x01, 0x02, 0x03);
                panelBackground = Color.FromRgb(0x09, 0x0C, 0x0F);
                trackBackground = Color.FromRgb(0x04, 0x06, 0x08);
                border = Color.FromRgb(0xB8, 0xC3, 0xC9);
                title = Color.FromRgb(0xD5, 0x2F, 0x46);
                subtitle = Color.FromRgb(0xF6, 0xF1, 0xE8);
                initializing = Color.FromRgb(0xAA, 0xB2, 0xB8);
                status = Color.FromRgb(0xED, 0xE4, 0xD6);
            }
            else if (isSunshine)
            {
                outerBackground = Color.FromRgb(0x04, 0x04, 0x00);
                panelBackground = Color.FromRgb(0x1D, 0x19, 0x07);
                trackBackground = Color.FromRgb(0x0B, 0x0A, 0x02);
                border = Color.FromRgb(0xFF, 0xD8, 0x4A);
                title = Color.FromRgb(0xFF, 0xB0, 0x00);
                subtitle = Color.FromRgb(0xFF, 0xFD, 0xF2);
                initializing = Color.FromRgb(0xD8, 0xC8, 0x8C);
                status = Color.FromRgb(0xFF, 0xF1, 0xA3);
            }
            else if (isMidnight)
            {
                outerBackground = Color.FromRgb(0x00, 0x00, 0x00);
                panelBackground = Color.FromRgb(0x0D, 0x0E, 0x10);
                trackBackground = Color.FromRgb(0x05, 0x06, 0x07);
                border = Color.FromRgb(0xF4, 0xF5, 0xF6);
                title = Color.FromRgb(0xA6, 0xAB, 0xB1);
                subtitle = Color.FromRgb(0xFC, 0xFC, 0xFD);
                initializing = Color.FromRgb(0xA8, 0xAD, 0xB3);
                status = Color.FromRgb(0xFF, 0xFF, 0xFF);
            }
            else if (isMidnightFlat)
            {
                outerBackground = Color.FromRgb(0x00, 0x00, 0x00);
                panelBackground = Color.FromRgb(0x0A, 0x0A, 0x0B);
                trackBackground = Color.FromRgb(0x03, 0x03, 0x04);
                border = Color.FromRgb(0xFA, 0xFA, 0xFA);
                title = Color.FromRgb(0xB9, 0xBD, 0xC2);
                subtitle = Color.FromRgb(0xFD, 0xFD, 0xFD);
                initializing = Color.FromRgb(0xB1, 0xB5, 0xBA);
                status = Color.FromRgb(0xFF, 0xFF, 0xFF);
            }
            else if (isHerbalDream)
            {
                outerBackground = Color.FromRgb(0x02, 0x0B, 0x04);
                panelBackground = Color.FromRgb(0x05, 0x17, 0x09);
                trackBackground = Color.FromRgb(0x08, 0x22, 0x0D);
                border = Color.FromRgb(0x5C, 0xFF, 0x52);
                title = Color.FromRgb(0xE8, 0xC6, 0x45);
                subtitle = Color.FromRgb(0xF3, 0xFC, 0xFF);
                initializing = Color.FromRgb(0xAF, 0xD3, 0xA4);
                status = Color.FromRgb(0xCE, 0xE7, 0xC5);
            }
            else
            {
                // Fallback palette for the default key, a null key and any unrecognised key.
                outerBackground = Color.FromRgb(0x03, 0x08, 0x0D);
                panelBackground = Color.FromRgb(0x05, 0x0D, 0x12);
                trackBackground = Color.FromRgb(0x0A, 0x17, 0x1E);
                border = Color.FromRgb(0x00, 0xEF, 0xFF);
                title = Color.FromRgb(0xFF, 0x2A, 0x95);
                subtitle = Color.FromRgb(0xF3, 0xFC, 0xFF);
                initializing = Color.FromRgb(0x8F, 0xB3, 0xBE);
                status = Color.FromRgb(0xB8, 0xD6, 0xE0);
            }

            // Only these two art elements are null-checked before use; the six art elements below
            // are written to directly.
            if (EventHorizonArt != null)
            {
                EventHorizonArt.Visibility = isEventHorizon ? Visibility.Visible : Visibility.Collapsed;
            }
            if (ReaperAscendantArt != null)
            {
                ReaperAscendantArt.Visibility = isReaperAscendant ? Visibility.Visible : Visibility.Collapsed;
            }
            // The subtitle is replaced only for skins with a named tagline; every other skin keeps
            // the text defined in XAML. Because only one flag can be true, at most one of these
            // assignments runs.
            if (isRoseNoir)
            {
                SubtitleText.Text = "ROSE NOIR • COUTURE NIGHT";
            }
            else if (isBubbleLuxe)
            {
                SubtitleText.Text = "BUBBLE LUXE • CANDY GLASS";
            }
            else if (isEventHorizon)
            {
                SubtitleText.Text = "EVENT HORIZON • QUANTUM PRISM";
            }
            else if (isReaperAscendant)
            {
                SubtitleText.Text = "REAPER ASCENDANT • DEATH'S CROWN";
            }
            // Each skin's art element is visible only when its own flag is set, so switching keys
            // always collapses the art of every other skin listed here.
            RoseNoirArt.Visibility = isRoseNoir ? Visibility.Visible : Visibility.Collapsed;
            BubbleLuxeArt.Visibility = isBubbleLuxe ? Visibility.Visible : Visibility.Collapsed;
            if (isFrozenRequiem) SubtitleText.Text = "FROZEN REQUIEM • BLACK GLACIER";
            if (isGreenMonster) SubtitleText.Text = "GREEN MONSTER • RCZ BIO-REACTOR";
            if (isHalloween) SubtitleText.Text = "HALLOWEEN • RCZ HAUNTED CATHEDRAL";
            if (isChristmas) SubtitleText.Text = "CHRISTMAS • RCZ ROYAL WINTER CATHEDRAL";
            if (isEaster) SubtitleText.Text = "EASTER • RCZ LUMINOUS SPRING SANCTUARY";
            if (isCelestial) SubtitleText.Text = "CELESTIAL • RCZ ASTRAL CATHEDRAL";
            HalloweenArt.Visibility = isHalloween ? Visibility.Visible : Visibility.Collapsed;
            ChristmasArt.Visibility = isChristmas ? Visibility.Visible : Visibility.Collapsed;
            EasterArt.Visibility = isEaster ? Visibility.Visible : Visibility.Collapsed;
            CelestialArt.Visibility = isCelestial ? Visibility.Visible : Visibility.Collapsed;
            GreenMonsterArt.Visibility = isGreenMonster ? Visibility.Visible : Visibility.Collapsed;
            FrozenRequiemArt.Visibility = isFrozenRequiem ? Visibility.Visible : Visibility.Collapsed;

            // This brush is the one the SourceInitialized handler reads, so the outer window color
            // and the native surface color stay the same.
            Background = new SolidColorBrush(outerBackground);
            RootBorder.Background = new SolidColorBrush(panelBackground);
            RootBorder.BorderBrush = new SolidColorBrush(border);

            // Slot-to-element mapping: the title uses the border color, the subtitle, producer and
            // version lines use the initializing color, and the initializing line uses the
            // subtitle color.
            TitleText.Foreground = new SolidColorBrush(border);
            SubtitleText.Foreground = new SolidColorBrush(initializing);
            InitializingText.Foreground = new SolidColorBrush(subtitle);
            StatusText.Foreground = new SolidColorBrush(status);
            LoadingTrackBorder.Background = new SolidColorBrush(trackBackground);
            ProducerText.Foreground = new SolidColorBrush(initializing);
            VersionText.Foreground = new SolidColorBrush(initializing);

            // Alpha 70 out of 255 (0x46) gives a faint edge; with the fallback palette, border
            // 00EFFF becomes #4600EFFF, and SweepStopD becomes #46FF2A95 from title FF2A95.
            SweepStopA.Color = Color.FromArgb(70, border.R, border.G, border.B);
            SweepStopB.Color = border;
            // The third stop is the title color for Rose Noir, Bubble Luxe and any skin without
            // its own entry; the listed skins get a fixed lighter highlight instead. For Event
            // Horizon the fixed value equals that skin's title color.
            SweepStopC.Color = isRoseNoir || isBubbleLuxe ? title : (isSilverBullet ? Color.FromRgb(0xF2, 0xF3, 0xF4) :
                (isSunset ? Color.FromRgb(0xFF, 0xE2, 0x7A) :
                (isImperialLuxe ? Color.FromRgb(0xFF, 0xF1, 0xC1) :
                (isEventHorizon ? Color.FromRgb(0x6B, 0xE7, 0xFF) :
                (isReaperAscendant ? Color.FromRgb(0xF6, 0xF1, 0xE8) :
                (isSunshine ? Color.FromRgb(0xFF, 0xF6, 0xC7) :
                (isMidnightFlat ? Color.FromRgb(0xFF, 0xFF, 0xFF) : title)))))));
            SweepStopD.Color = Color.FromArgb(70, title.R, title.G, title.B);
        }

        private void StartupLoadingWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Starting here rather than in the constructor lets layout run first, so ActualWidth
            // on the track is normally its rendered width.
            StartActivityAnimation();
        }

        private void StartActivityAnimation()
        {
            // If either named element is absent, the window stays static rather than throwing.
            if (LoadingTrackCanvas == null || LoadingSweepTransform == null)
            {
                return;
            }

            double width = LoadingTrackCanvas.ActualWidth;
            // A width under 120, such as 0 before layout completes, falls back to 520, so the
            // sweep still travels a full track's distance.
            if (width < 120)
            {
                width = 520;
            }

            DoubleAnimation animation = new DoubleAnimation();
            // Starting 170 units before the left edge and ending 170 past the right edge gives the
            // same margin at both ends. For a 600-wide track the X offset runs from -170 to 770,
            // covering 940 units every 1150 ms.
            animation.From = -170;
            animation.To = width + 170;
            animation.Duration = new Duration(TimeSpan.FromMilliseconds(1150));
            // The width is captured once, so resizing the window later does not rescale the sweep
            // path.
            animation.RepeatBehavior = RepeatBehavior.Forever;
            // SnapshotAndReplace discards any earlier animation on X, so a second call restarts
            // the sweep instead of layering two animations.
            LoadingSweepTransform.BeginAnimation(TranslateTransform.XProperty, animation, HandoffBehavior.SnapshotAndReplace);
        }

        public void SetStatus(string message)
        {
            // Calls from another thread are queued onto the window's dispatcher at DataBind
            // priority and return at once without waiting for the update.
            if (!Dispatcher.CheckAccess())
            {
                // Once the dispatcher has begun shutting down, the message is dropped instead of
                // queued.
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                {
                    Dispatcher.BeginInvoke(new Action<string>(SetStatus), System.Windows.Threading.DispatcherPriority.DataBind, message);
                }
                return;
            }

            if (StatusText != null)
            {
                // Blank, whitespace-only or null messages show the default startup line; anything
                // else is trimmed, so "  Loading  " is shown as "Loading".
                StatusText.Text = string.IsNullOrWhiteSpace(message) ? "Starting Reapers Chat Zone..." : message.Trim();
            }
        }
    }
}
