/*
 * Routes clicks and double-clicks from the conference roster, paging, chat, invite and friend
 * controls to callbacks supplied by the host window. The controller keeps no conference state of
 * its own and only forwards events; for the add-friend request it passes the trimmed friend-box
 * text. Nothing is subscribed until Attach is called, and Dispose removes exactly what Attach
 * added. The attached flag makes both calls idempotent. Any control or callback may be null: a
 * missing control is simply not wired, and a missing callback turns its event into a no-op.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Owns routed wiring for Conference' primary roster, chat, invite and friend
    /// controls. The WPF window remains the authority for conference state; delegates
    /// preserve the existing async/synchronous workflow boundaries.
    /// </summary>
    internal sealed class ConferencePrimaryCommandController : IDisposable
    {
        /// <summary>
        /// These controls are held so their events can be subscribed and unsubscribed. The roster
        /// and the friend box are also read when their events fire.
        /// </summary>
        private readonly ListBox peopleList;
        private readonly Button selectAllButton;
        private readonly Button clearButton;
        private readonly Button returnButton;
        private readonly Button previousPageButton;
        private readonly Button nextPageButton;
        private readonly Button startButton;
        private readonly Button sendButton;
        private readonly Button refreshButton;
        private readonly Button incomingAcceptButton;
        private readonly Button incomingDeclineButton;
        private readonly Button addFriendButton;
        private readonly TextBox addFriendTextBox;
        private readonly Image screenSharePreviewImage;

        /// <summary>
        /// Task-returning callbacks are awaited inside async void handlers, so an exception they
        /// raise is not caught anywhere in this class.
        /// </summary>
        private readonly Func<Task> startSelectedAsync;
        private readonly Action selectAll;
        private readonly Action clearSelection;
        private readonly Action returnToConference;
        private readonly Action showPreviousPage;
        private readonly Action showNextPage;
        private readonly Func<Task> sendConferenceChatAsync;
        private readonly Func<Task> refreshAsync;
        private readonly Func<Task> acceptIncomingAsync;
        private readonly Func<Task> declineIncomingAsync;
        private readonly Action<string> addFriendRequested;
        private readonly Action openScreenShareViewer;

        /// <summary>
        /// True between Attach and Dispose. It stops any handler from being subscribed twice, which
        /// would make one click run its callback twice.
        /// </summary>
        private bool attached;

        /// <summary>
        /// Only stores references and hooks no events, so a controller that is constructed but not
        /// attached reacts to nothing.
        /// </summary>
        public ConferencePrimaryCommandController(
            ListBox peopleList,
            Button selectAllButton,
            Button clearButton,
            Button returnButton,
            Button previousPageButton,
            Button nextPageButton,
            Button startButton,
            Button sendButton,
            Button refreshButton,
            Button incomingAcceptButton,
            Button incomingDeclineButton,
            Button addFriendButton,
            TextBox addFriendTextBox,
            Image screenSharePreviewImage,
            Func<Task> startSelectedAsync,
            Action selectAll,
            Action clearSelection,
            Action returnToConference,
            Action showPreviousPage,
            Action showNextPage,
            Func<Task> sendConferenceChatAsync,
            Func<Task> refreshAsync,
            Func<Task> acceptIncomingAsync,
            Func<Task> declineIncomingAsync,
            Action<string> addFriendRequested,
            Action openScreenShareViewer)
        {
            this.peopleList = peopleList;
            this.selectAllButton = selectAllButton;
            this.clearButton = clearButton;
            this.returnButton = returnButton;
            this.previousPageButton = previousPageButton;
            this.nextPageButton = nextPageButton;
            this.startButton = startButton;
            this.sendButton = sendButton;
            this.refreshButton = refreshButton;
            this.incomingAcceptButton = incomingAcceptButton;
            this.incomingDeclineButton = incomingDeclineButton;
            this.addFriendButton = addFriendButton;
            this.addFriendTextBox = addFriendTextBox;
            this.screenSharePreviewImage = screenSharePreviewImage;
            this.startSelectedAsync = startSelectedAsync;
            this.selectAll = selectAll;
            this.clearSelection = clearSelection;
            this.returnToConference = returnToConference;
            this.showPreviousPage = showPreviousPage;
            this.showNextPage = showNextPage;
            this.sendConferenceChatAsync = sendConferenceChatAsync;
            this.refreshAsync = refreshAsync;
            this.acceptIncomingAsync = acceptIncomingAsync;
            this.declineIncomingAsync = declineIncomingAsync;
            this.addFriendRequested = addFriendRequested;
            this.openScreenShareViewer = openScreenShareViewer;
        }

        /// <summary>
        /// Calling Attach again while attached returns at once. After Dispose clears the flag,
        /// Attach can subscribe again.
        /// </summary>
        public void Attach()
        {
            if (attached)
            {
                return;
            }

            attached = true;

            if (peopleList != null)
            {
                // The roster uses MouseDoubleClick, while the preview image below counts clicks
                // itself through ClickCount because it listens to MouseLeftButtonDown.
                peopleList.MouseDoubleClick += PeopleList_MouseDoubleClick;
            }

            if (selectAllButton != null)
            {
                selectAllButton.Click += SelectAllButton_Click;
            }

            if (clearButton != null)
            {
                clearButton.Click += ClearButton_Click;
            }

            if (returnButton != null)
            {
                returnButton.Click += ReturnButton_Click;
            }

            if (previousPageButton != null)
            {
                previousPageButton.Click += PreviousPageButton_Click;
            }

            if (nextPageButton != null)
            {
                nextPageButton.Click += NextPageButton_Click;
            }

            if (startButton != null)
            {
                startButton.Click += StartButton_Click;
            }

            if (sendButton != null)
            {
                sendButton.Click += SendButton_Click;
            }

            if (refreshButton != null)
            {
                refreshButton.Click += RefreshButton_Click;
            }

            if (incomingAcceptButton != null)
            {
                incomingAcceptButton.Click += IncomingAcceptButton_Click;
            }

            if (incomingDeclineButton != null)
            {
                incomingDeclineButton.Click += IncomingDeclineButton_Click;
            }

            if (addFriendButton != null)
            {
                addFriendButton.Click += AddFriendButton_Click;
            }

            if (screenSharePreviewImage != null)
            {
                screenSharePreviewImage.MouseLeftButtonDown += ScreenSharePreviewImage_MouseLeftButtonDown;
            }
        }

        /// <summary>
        /// A double-click starts a conference only when at least one person is selected, so
        /// double-clicking with nothing selected does nothing.
        /// </summary>
        private async void PeopleList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (peopleList != null && peopleList.SelectedItems.Count > 0 && startSelectedAsync != null)
            {
                await startSelectedAsync();
            }
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (selectAll != null) selectAll();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (clearSelection != null) clearSelection();
        }

        private void ReturnButton_Click(object sender, RoutedEventArgs e)
        {
            if (returnToConference != null) returnToConference();
        }

        private void PreviousPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (showPreviousPage != null) showPreviousPage();
        }

        private void NextPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (showNextPage != null) showNextPage();
        }

        /// <summary>
        /// Unlike the roster double-click, the start button calls the start callback with any
        /// selection, including none, and leaves that check to the callback.
        /// </summary>
        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (startSelectedAsync != null)
            {
                await startSelectedAsync();
            }
        }

        /// <summary>
        /// Send and refresh hand off entirely to the host; any text or roster data they need is
        /// read by the callbacks, not passed from here.
        /// </summary>
        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            if (sendConferenceChatAsync != null)
            {
                await sendConferenceChatAsync();
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (refreshAsync != null)
            {
                await refreshAsync();
            }
        }

        /// <summary>
        /// Accept and decline change no control state here; each handler only awaits its callback.
        /// </summary>
        private async void IncomingAcceptButton_Click(object sender, RoutedEventArgs e)
        {
            if (acceptIncomingAsync != null)
            {
                await acceptIncomingAsync();
            }
        }

        private async void IncomingDeclineButton_Click(object sender, RoutedEventArgs e)
        {
            if (declineIncomingAsync != null)
            {
                await declineIncomingAsync();
            }
        }

        private void AddFriendButton_Click(object sender, RoutedEventArgs e)
        {
            if (addFriendRequested != null)
            {
                // The callback always receives a string: the box's text with surrounding
                // whitespace removed, or an empty string when no box was given. Blank input is not
                // filtered here, so "   " arrives as "" and the callback must decide what to do
                // with it.
                addFriendRequested(addFriendTextBox == null ? string.Empty : addFriendTextBox.Text.Trim());
            }
        }

        private void ScreenSharePreviewImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // MouseLeftButtonDown fires on every press, and ClickCount counts presses in a quick
            // series. A count of 1 is a single click and returns early; 2, or 3 for a triple
            // click, opens the viewer.
            if (e.ClickCount < 2) return;
            if (openScreenShareViewer != null) openScreenShareViewer();
            // The double click is marked handled even when no viewer callback exists, so parent
            // elements do not also react to it.
            e.Handled = true;
        }

        public void Dispose()
        {
            // Dispose does nothing on a controller that was never attached or is already disposed.
            // Unsubscribing uses the same null checks as Attach, so each removal matches a
            // subscription that was actually made.
            if (!attached)
            {
                return;
            }

            attached = false;
            if (peopleList != null) peopleList.MouseDoubleClick -= PeopleList_MouseDoubleClick;
            if (selectAllButton != null) selectAllButton.Click -= SelectAllButton_Click;
            if (clearButton != null) clearButton.Click -= ClearButton_Click;
            if (returnButton != null) returnButton.Click -= ReturnButton_Click;
            if (previousPageButton != null) previousPageButton.Click -= PreviousPageButton_Click;
            if (nextPageButton != null) nextPageButton.Click -= NextPageButton_Click;
            if (startButton != null) startButton.Click -= StartButton_Click;
            if (sendButton != null) sendButton.Click -= SendButton_Click;
            if (refreshButton != null) refreshButton.Click -= RefreshButton_Click;
            if (incomingAcceptButton != null) incomingAcceptButton.Click -= IncomingAcceptButton_Click;
            if (incomingDeclineButton != null) incomingDeclineButton.Click -= IncomingDeclineButton_Click;
            if (addFriendButton != null) addFriendButton.Click -= AddFriendButton_Click;
            if (screenSharePreviewImage != null) screenSharePreviewImage.MouseLeftButtonDown -= ScreenSharePreviewImage_MouseLeftButtonDown;
        }
    }
}
