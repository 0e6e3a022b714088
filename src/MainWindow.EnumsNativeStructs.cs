/*
 * Nested types that MainWindow shares across its partial files: enums for the theme, connection
 * and room state, header presence, push-to-talk input path and notification level, plus structs
 * laid out like the Win32 structures they are named after. Fields sit in sequential order, so
 * native calls can read and write them directly.
 */
using System;
using System.Windows;
namespace ObneBex
{
    public partial class MainWindow : Window
    {
        private enum AccessibilityThemeMode
        {
            Dark,
            Light,
            HighContrast
        }

        private enum ConnectionRoomState
        {
            Offline,
            Connecting,
            ConnectedRoom,
            HomeWaiting,
            SwitchingRoom,
            ReturningHome,
            Disconnecting
        }

        /// <summary>
        /// Fields follow the Win32 FLASHWINFO order, and Size must hold this struct's byte size
        /// before use.
        /// </summary>
        private struct FlashWindowInfo
        {
            internal uint Size;
            internal IntPtr WindowHandle;
            internal uint Flags;
            internal uint Count;
            internal uint Timeout;
        }
        public enum HeaderPresenceState
        {
            Offline,
            Online,
            Away,
            DoNotDisturb
        }

        /// <summary>
        /// Fields follow the Win32 MINMAXINFO order, so reordering them would misread values
        /// written by native code.
        /// </summary>
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }
        /// <summary>
        /// As with Win32 MONITORINFO, cbSize must be set before the call; rcWork is the monitor
        /// area minus the taskbar.
        /// </summary>
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        private struct POINT
        {
            public int X;
            public int Y;
        }

        private enum PttCertificationInputPath
        {
            None,
            Mouse,
            Keyboard
        }

        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private enum RoomNotificationProfile
        {
            Silent,
            Subtle,
            Standard,
            Active
        }
    }
}
