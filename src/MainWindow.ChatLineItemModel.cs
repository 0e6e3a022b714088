/*
 * Holds the display data for one chat line and for one audio device choice. ChatLineItem carries a
 * message's timestamp, sender, prefix, text, link and image URLs, and separate font, size, weight
 * and brush settings for the prefix and the message. By default these are size 13.5 semi-bold
 * Segoe UI, a transparent prefix brush and MainWindow.PublicChatNormalBrush for the message. Only
 * IsFresh and values set through SetChatProperty raise PropertyChanged. AudioDeviceItem pairs a
 * device number with a name and gives fallback display text when the name is blank.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ObneBex.Services;
using ObneBex.Services.Security;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using NAudio.Wave;
using HttpClient = System.Net.Http.HttpClient;
using HttpRequestMessage = System.Net.Http.HttpRequestMessage;
using HttpMethod = System.Net.Http.HttpMethod;
using HttpContent = System.Net.Http.HttpContent;
using FormUrlEncodedContent = System.Net.Http.FormUrlEncodedContent;
using ByteArrayContent = System.Net.Http.ByteArrayContent;
using StreamContent = System.Net.Http.StreamContent;
using TextBox = System.Windows.Controls.TextBox;
using Application = System.Windows.Application;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using UserControl = System.Windows.Controls.UserControl;
using DataFormats = System.Windows.DataFormats;
using Cursors = System.Windows.Input.Cursors;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        public partial class ChatLineItem : INotifyPropertyChanged
        {
            /// <summary>
            /// These auto-properties raise no PropertyChanged when assigned, unlike IsFresh, so
            /// changing one after a listener has read it sends that listener no notice.
            /// </summary>
            public DateTime Timestamp { get; set; } = DateTime.Now;
            public string TimestampText { get; set; } = "";
            public string SenderName { get; set; } = "";
            public string PrefixText { get; set; } = "";
            public string MessageText { get; set; } = "";
            public string LinkUrl { get; set; } = "";
            public string ImageUrl { get; set; } = "";

            public FontFamily PrefixFontFamily { get; set; } = new FontFamily("Segoe UI");
            public FontFamily MessageFontFamily { get; set; } = new FontFamily("Segoe UI");

            public double PrefixFontSize { get; set; } = 13.5d;
            public double MessageFontSize { get; set; } = 13.5d;

            public FontWeight PrefixFontWeight { get; set; } = FontWeights.SemiBold;
            public FontWeight MessageFontWeight { get; set; } = FontWeights.SemiBold;

            public Brush PrefixBrush { get; set; } = Brushes.Transparent;
            public Brush MessageBrush { get; set; } = MainWindow.PublicChatNormalBrush;

            /// <summary>
            /// Shared setter that assigns a field and raises PropertyChanged only when the value
            /// really changes. For example, setting a string field that already holds "hi" to "hi"
            /// returns early, and no event fires.
            /// </summary>
            private void SetChatProperty<T>(ref T field, T value, string propertyName)
            {
                // The static object.Equals accepts null on either side and compares strings by
                // content, so a null field never throws here.
                if (Equals(field, value))
                    return;

                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Writes the isFresh field inline, with the same rule as SetChatProperty: assigning
            /// the current value raises no event.
            /// </summary>
            public bool IsFresh
            {
                get { return isFresh; }
                set
                {
                    if (isFresh == value)
                        return;

                    isFresh = value;
                    PropertyChanged?.Invoke(
                        this,
                        new PropertyChangedEventArgs(nameof(IsFresh))
                    );
                }
            }

            private string reactionsText = "";

            /// <summary>
            /// Both start as Collapsed.
            /// </summary>
            private Visibility imageVisibility = Visibility.Collapsed;
            private Visibility linkVisibility = Visibility.Collapsed;

            private string displayText = "";
            private string linkText = "";

            private Visibility avatarVisibility = Visibility.Collapsed;

            /// <summary>
            /// The default margin is 8 units above the item and 0 on the other sides.
            /// </summary>
            private Thickness itemMargin = new Thickness(0, 8, 0, 0);
        }

        private class AudioDeviceItem
        {
            public int DeviceNumber { get; set; }
            public string Name { get; set; }

            /// <summary>
            /// Gives the text shown for this device: a name that is null, empty or only whitespace
            /// becomes "Unknown audio device".
            /// </summary>
            public override string ToString()
            {
                return string.IsNullOrWhiteSpace(Name) ? "Unknown audio device" : Name;
            }
        }
    }
}
