/*
 * Runs the client side of private conferences and the account session. Attach requests go out over
 * the chat server connection, and the caller waits on a TaskCompletionSource that a later reply
 * completes. Other conference operations are HTTPS POSTs to the file-server gateway, authorized by
 * a ticket that is also requested over the chat connection. Pipe-delimited replies are parsed into
 * result objects and copied into the privateConferenceSync-guarded conference fields before the
 * conference windows are refreshed. The remaining helpers handle sign-out, saved-token expiry,
 * login throttling and cooldowns, and weak tracking of this window's buttons for shared button
 * effects.
 */
using Microsoft.Win32;
using System;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragDrop = System.Windows.DragDrop;
using Keyboard = System.Windows.Input.Keyboard;
using DragEventArgs = System.Windows.DragEventArgs;
using Label = System.Windows.Controls.Label;
using MenuItem = System.Windows.Controls.MenuItem;
using Brush = System.Windows.Media.Brush;
using ContextMenuService = System.Windows.Controls.ContextMenuService;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using NAudio.FileFormats.Mp3;
using ProgressBar = System.Windows.Controls.ProgressBar;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using TextBox = System.Windows.Controls.TextBox;
using Emoji.Wpf;
using NAudio.Utils;
using NAudio.Wave.SampleProviders;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Registers a waiter, sends the attach packet, and waits up to 10 seconds for
        /// CompletePrivateConferenceAttach to deliver the server's answer. Only one waiter slot
        /// exists. A second call overwrites the first call's waiter, so the first call can only end
        /// by timing out.
        /// </summary>
        private async System.Threading.Tasks.Task<PrivateConferenceAttachResponse> AttachPrivateConferenceAsync(string conferenceId, string attachToken)
        {
            // Both values are cleaned before the emptiness check, so input that cleans down to
            // nothing fails here and no packet is sent.
            conferenceId = CleanNetworkText(conferenceId);
            attachToken = CleanNetworkText(attachToken);
            if (string.IsNullOrWhiteSpace(conferenceId) || string.IsNullOrWhiteSpace(attachToken))
                return PrivateConferenceAttachResponse.Fail("Private conference authorization data was incomplete.");

            // The waiter is stored before the packet is sent, so a very fast reply always finds a
            // registered completion.
            TaskCompletionSource<PrivateConferenceAttachResponse> completion = new TaskCompletionSource<PrivateConferenceAttachResponse>();
            lock (privateConferenceSync)
            {
                privateConferenceAttachCompletion = completion;
                pendingPrivateConferenceAttachId = conferenceId;
            }

            // The reply is not returned by this send. It arrives through
            // CompletePrivateConferenceAttach, which completes the waiter stored above.
            await SendCurrentServerPacketAsync("CONFATTACH|" + conferenceId + "|" + attachToken);

            // WhenAny finishes with whichever task ends first. If the delay wins, the server did
            // not answer within 10 seconds.
            if (await System.Threading.Tasks.Task.WhenAny(completion.Task, System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(10))) != completion.Task)
            {
                lock (privateConferenceSync)
                {
                    // The pending slot is cleared only if it still holds this call's waiter. A
                    // later attach that has already replaced it keeps its own registration.
                    if (ReferenceEquals(privateConferenceAttachCompletion, completion))
                    {
                        privateConferenceAttachCompletion = null;
                        pendingPrivateConferenceAttachId = string.Empty;
                    }
                }
                return PrivateConferenceAttachResponse.Fail("The private conference server did not confirm the session in time.");
            }

            // The task has already completed at this point, so this await just unwraps the
            // response without waiting.
            return await completion.Task;
        }

        /// <summary>
        /// Takes and clears the pending waiter under the lock, then completes it outside the lock.
        /// If no attach is pending, the response is dropped. TrySetResult does not throw when the
        /// waiter was already completed. A null response becomes a generic failure, so the awaiting
        /// caller always receives a result object.
        /// </summary>
        private void CompletePrivateConferenceAttach(PrivateConferenceAttachResponse response)
        {
            TaskCompletionSource<PrivateConferenceAttachResponse> completion = null;
            lock (privateConferenceSync)
            {
                completion = privateConferenceAttachCompletion;
                privateConferenceAttachCompletion = null;
                pendingPrivateConferenceAttachId = string.Empty;
            }
            if (completion != null)
                completion.TrySetResult(response ?? PrivateConferenceAttachResponse.Fail("Private conference attach failed."));
        }

        private PrivateConferenceAttachResponse ParsePrivateConferenceAttachResponse(string line)
        {
            // Splits into at most 8 pieces, so any extra '|' stays inside the last field. Field 1
            // is the conference id, 2 the host, 3 the count, 4 the capacity, 5 the lock flag, 6
            // the '^'-separated members and 7 the key flag. For example,
            // "X|c1|Ann|3|10|LOCKED|Ann^Bo|KEYON" gives count 3, capacity 10, locked, two members
            // and key on.
            string[] parts = line.Split(new char[] { '|' }, 8);
            if (parts.Length < 6)
                return PrivateConferenceAttachResponse.Fail("Private conference attach response was incomplete.");

            PrivateConferenceAttachResponse result = new PrivateConferenceAttachResponse();
            result.Success = true;
            result.ConferenceId = CleanDisplayText(parts[1]);
            result.HostUser = CleanUserDisplayName(parts[2]);
            int count = 0;
            int capacity = 0;
            // A failed TryParse leaves 0, and the clamps below then apply. A count of "x" becomes
            // 1 and a capacity of "" becomes 2, so an attached conference never reports an empty
            // room or a capacity under two.
            int.TryParse(parts[3], out count);
            int.TryParse(parts[4], out capacity);
            result.Count = Math.Max(1, count);
            result.Capacity = Math.Max(2, capacity);
            result.Locked = string.Equals(CleanDisplayText(parts[5]), "LOCKED", StringComparison.OrdinalIgnoreCase);
            if (parts.Length >= 7)
            {
                // Blank entries, such as those produced by "Ann^^Bo" or a trailing '^', are
                // skipped after cleaning.
                foreach (string member in parts[6].Split(new char[] { '^' }))
                {
                    string cleanMember = CleanUserDisplayName(member);
                    if (!string.IsNullOrWhiteSpace(cleanMember))
                        result.Members.Add(cleanMember);
                }
            }
            // A reply with only seven fields leaves the join key reported as disabled.
            result.KeyEnabled = parts.Length >= 8 && string.Equals(CleanDisplayText(parts[7]), "KEYON", StringComparison.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// Replaces the local conference snapshot with a successful attach reply. A null or failed
        /// response changes nothing. Members are de-duplicated case-insensitively, keeping the
        /// first spelling, and the signed-in user is appended if absent. For example, "Ann^ann^Bo"
        /// with username "Cy" yields Ann, Bo, Cy.
        /// </summary>
        private void ApplyPrivateConferenceAttachResponse(PrivateConferenceAttachResponse response)
        {
            if (response == null || !response.Success) return;
            lock (privateConferenceSync)
            {
                privateConferenceId = response.ConferenceId ?? string.Empty;
                privateConferenceHost = response.HostUser ?? string.Empty;
                privateConferenceLocked = response.Locked;
                privateConferenceKeyEnabled = response.KeyEnabled;
                // Capacity is clamped again here, so a response object built in code with capacity
                // 0 still stores 2.
                privateConferenceCapacity = Math.Max(2, response.Capacity);
                privateConferenceMembers.Clear();
                foreach (string member in response.Members)
                {
                    if (!privateConferenceMembers.Any(delegate(string value) { return string.Equals(value, member, StringComparison.OrdinalIgnoreCase); }))
                        privateConferenceMembers.Add(member);
                }
                if (!string.IsNullOrWhiteSpace(username) && !privateConferenceMembers.Any(delegate(string value) { return string.Equals(value, username, StringComparison.OrdinalIgnoreCase); }))
                    privateConferenceMembers.Add(username);
            }
            // The camera controller update and the window refresh run after the lock is released.
            cameraConferenceController.HostUser = response.HostUser ?? string.Empty;
            RefreshPrivateConferenceWindows();
        }

        /// <summary>
        /// Copies a successful HTTPS result into the same shared fields as the attach path. Unlike
        /// the attach path, it does not add the local user to the member list and it does not
        /// refresh any window. The stored join key is overwritten only when retainJoinKey is true;
        /// otherwise the previous key is kept.
        /// </summary>
        private void ApplyPrivateConferenceHttpResult(PrivateConferenceClientResult result, bool retainJoinKey)
        {
            if (result == null || !result.Success) return;
            lock (privateConferenceSync)
            {
                privateConferenceId = result.ConferenceId ?? string.Empty;
                privateConferenceHost = result.HostUser ?? string.Empty;
                privateConferenceLocked = result.Locked;
                privateConferenceKeyEnabled = result.KeyEnabled;
                privateConferenceCapacity = Math.Max(2, result.Capacity);
                if (retainJoinKey) privateConferenceJoinKey = result.JoinKey ?? string.Empty;
                privateConferenceMembers.Clear();
                foreach (string member in result.Members)
                {
                    if (!privateConferenceMembers.Any(delegate(string value) { return string.Equals(value, member, StringComparison.OrdinalIgnoreCase); }))
                        privateConferenceMembers.Add(member);
                }
            }
        }

        /// <summary>
        /// Reports whether the gateway's capabilities endpoint advertises the unified conference
        /// API. A previous answer is reused for five minutes unless forceRefresh is set. Any
        /// failure, including a non-HTTPS gateway rejected by GetPrivateConferenceHttpsEndpoint,
        /// counts as unavailable and is cached the same way. The windows are refreshed after every
        /// real probe.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> ProbeUnifiedConferenceServerAsync(bool forceRefresh)
        {
            DateTime now = DateTime.UtcNow;
            lock (privateConferenceSync)
            {
                // The comparison is strictly less-than. A probe stamped at minute 0 is reused at
                // minute 4, but at exactly minute 5 a new request is made.
                if (!forceRefresh && privateConferenceUnifiedApiChecked
                    && now - privateConferenceUnifiedApiCheckedUtc < TimeSpan.FromMinutes(5))
                    return privateConferenceUnifiedApiAvailable;
            }

            bool available = false;
            string version = string.Empty;
            try
            {
                string endpoint = GetPrivateConferenceHttpsEndpoint("capabilities");
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, endpoint))
                using (HttpResponseMessage response = await PrivateConferenceHttpClient.SendAsync(request))
                {
                    string payload = await response.Content.ReadAsStringAsync();
                    string compact = (payload ?? string.Empty).Trim();
                    string[] parts = compact.Split(new char[] { '|' });
                    // All conditions must hold: a success status, at least four fields, "OK" and
                    // "CONFERENCE_CAPS" in the first two fields, and the three capability markers
                    // anywhere in the body. The capacity marker must match its exact text, so a
                    // different capacity list or order fails the probe.
                    available = response.IsSuccessStatusCode
                        && parts.Length >= 4
                        && string.Equals(parts[0], "OK", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(parts[1], "CONFERENCE_CAPS", StringComparison.OrdinalIgnoreCase)
                        && compact.IndexOf("CAPACITIES=10,25,50,100", StringComparison.OrdinalIgnoreCase) >= 0
                        && compact.IndexOf("KEYACCESS=1", StringComparison.OrdinalIgnoreCase) >= 0
                        && compact.IndexOf("LOCKING=1", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The version is read whenever a third field exists, but it is kept only when
                    // the probe succeeds.
                    if (parts.Length >= 3) version = CleanDisplayText(parts[2]);
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, and the probe continues on to cache a
                // negative result.
                AppLogger.Info("Unified conference API probe did not succeed: " + ex.GetType().Name);
            }

            lock (privateConferenceSync)
            {
                privateConferenceUnifiedApiChecked = true;
                privateConferenceUnifiedApiAvailable = available;
                privateConferenceUnifiedApiVersion = available ? version : string.Empty;
                // The cache time is when the probe started, not when the response arrived, so a
                // slow probe expires slightly sooner.
                privateConferenceUnifiedApiCheckedUtc = now;
            }
            RefreshPrivateConferenceWindows();
            return available;
        }

        /// <summary>
        /// Converts the cached capability check into a client result. It passes false, so it never
        /// forces a network request within the five-minute window.
        /// </summary>
        private async System.Threading.Tasks.Task<PrivateConferenceClientResult> RequireUnifiedConferenceServerAsync()
        {
            bool available = await ProbeUnifiedConferenceServerAsync(false);
            if (available) return PrivateConferenceClientResult.Ok();
            return PrivateConferenceClientResult.Fail(
                "The connected server does not support the unified Conference Access & Security API yet. "
                + "Install the matching Batch 2.9.4 server, then use RECHECK SERVER.");
        }

        /// <summary>
        /// Asks the chat server for a gateway ticket and returns the string that completes the
        /// stored waiter. Only one request may run at a time: a second concurrent call throws
        /// rather than replacing the first. The call throws on an 8-second timeout or a blank
        /// ticket.
        /// </summary>
        private async System.Threading.Tasks.Task<string> RequestPrivateConferenceHttpTicketAsync()
        {
            TaskCompletionSource<string> completion = new TaskCompletionSource<string>();
            lock (privateConferenceSync)
            {
                if (privateConferenceHttpTicketCompletion != null)
                    throw new InvalidOperationException("A private conference authorization request is already running.");
                privateConferenceHttpTicketCompletion = completion;
            }

            try
            {
                // The waiter is registered above before this send, so a reply cannot arrive while
                // the slot is still empty.
                await SendCurrentServerPacketAsync("CONFHTTPTICKET|REQUEST");
                if (await System.Threading.Tasks.Task.WhenAny(completion.Task, System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(8))) != completion.Task)
                    throw new TimeoutException("Private conference authorization timed out.");
                string ticket = await completion.Task;
                if (string.IsNullOrWhiteSpace(ticket))
                    throw new InvalidOperationException("Private conference authorization was not returned by the server.");
                return ticket;
            }
            finally
            {
                // Runs on success, timeout and every exception alike, so the slot is always
                // released and a later request can start.
                lock (privateConferenceSync)
                {
                    if (ReferenceEquals(privateConferenceHttpTicketCompletion, completion))
                        privateConferenceHttpTicketCompletion = null;
                }
            }
        }

        /// <summary>
        /// POSTs the body as UTF-8 text/plain to the gateway operation, with the cleaned username
        /// and ticket in custom headers. Transport and parse errors become failure results rather
        /// than exceptions. The endpoint is built before the try, though, so a missing or non-HTTPS
        /// gateway still throws to the caller. The request is not in a using block, so the finally
        /// block disposes it.
        /// </summary>
        private async System.Threading.Tasks.Task<PrivateConferenceClientResult> PostPrivateConferenceRequestAsync(string operation, string body, string ticket)
        {
            string endpoint = GetPrivateConferenceHttpsEndpoint(operation);
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.TryAddWithoutValidation("X-RCZ-Username", CleanNetworkText(username));
            request.Headers.TryAddWithoutValidation("X-RCZ-Conference-Ticket", CleanNetworkText(ticket));
            request.Headers.TryAddWithoutValidation("Cache-Control", "no-store");
            request.Content = new StringContent(body ?? string.Empty, Encoding.UTF8, "text/plain");

            try
            {
                using (HttpResponseMessage response = await PrivateConferenceHttpClient.SendAsync(request))
                {
                    string payload = await response.Content.ReadAsStringAsync();
                    // Only the two key operations turn a 404 into the older-server message. A 404
                    // for any other operation falls through to the normal parse.
                    if (response.StatusCode == HttpStatusCode.NotFound
                        && (string.Equals(operation, "enablekey", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(operation, "disablekey", StringComparison.OrdinalIgnoreCase)))
                        return PrivateConferenceClientResult.Fail(
                            "ACCESS & SECURITY requires the Batch 2.9 conference server. "
                            + "The connected server is still using the older conference-control API.");
                    PrivateConferenceClientResult result = ParsePrivateConferenceHttpResult(payload);
                    // A non-success status whose body still parses as OK is reported as rejected.
                    // An "ERR|" body keeps the server's own text, because it already parses as a
                    // failure.
                    if (!response.IsSuccessStatusCode && result.Success)
                        return PrivateConferenceClientResult.Fail("Conference request was rejected by the HTTPS gateway.");
                    return result;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private conference HTTPS request failed for operation " + operation + ".", ex);
                return PrivateConferenceClientResult.Fail("Private conference HTTPS connection failed. Check the server gateway and try again.");
            }
            finally
            {
                request.Dispose();
            }
        }

        private string GetPrivateConferenceHttpsEndpoint(string operation)
        {
            string gatewayUrl = NetworkEndpointSettings.Current.FileServerBaseUrl ?? string.Empty;
            Uri gateway;
            if (!Uri.TryCreate(gatewayUrl, UriKind.Absolute, out gateway) || !string.Equals(gateway.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Private Conference requires the production HTTPS gateway.");
            string path = gateway.GetLeftPart(UriPartial.Path).TrimEnd('/');
            return path + "/conference/" + CleanNetworkText(operation).ToLowerInvariant();
        }

        /// <summary>
        /// Parses a gateway reply. "ERR|text" becomes a failure carrying the cleaned text.
        /// Otherwise the reply needs at least nine fields with "OK" first. The split limit of 11
        /// keeps any extra '|' inside the last field. Fields 1 to 10 are action, conference id,
        /// join key, attach token, host, count, capacity, lock flag, '^'-separated members and key
        /// flag.
        /// </summary>
        private PrivateConferenceClientResult ParsePrivateConferenceHttpResult(string payload)
        {
            payload = (payload ?? string.Empty).Trim();
            if (payload.StartsWith("ERR|", StringComparison.OrdinalIgnoreCase))
                return PrivateConferenceClientResult.Fail(CleanDisplayText(payload.Substring(4)));

            string[] parts = payload.Split(new char[] { '|' }, 11);
            if (parts.Length < 9 || !string.Equals(parts[0], "OK", StringComparison.OrdinalIgnoreCase))
                return PrivateConferenceClientResult.Fail("Private conference server returned an invalid response.");

            PrivateConferenceClientResult result = new PrivateConferenceClientResult();
            result.Success = true;
            result.Action = CleanDisplayText(parts[1]);
            result.ConferenceId = CleanDisplayText(parts[2]);
            result.JoinKey = CleanDisplayText(parts[3]);
            result.AttachToken = CleanDisplayText(parts[4]);
            result.HostUser = CleanUserDisplayName(parts[5]);
            int count;
            int capacity;
            int.TryParse(parts[6], out count);
            int.TryParse(parts[7], out capacity);
            // Count is clamped to 0 here, while the attach parser clamps it to 1. Capacity has the
            // same floor of 2 in both parsers.
            result.Count = Math.Max(0, count);
            result.Capacity = Math.Max(2, capacity);
            result.Locked = string.Equals(CleanDisplayText(parts[8]), "LOCKED", StringComparison.OrdinalIgnoreCase);
            if (parts.Length >= 10)
            {
                foreach (string member in parts[9].Split(new char[] { '^' }))
                {
                    string cleanMember = CleanUserDisplayName(member);
                    if (!string.IsNullOrWhiteSpace(cleanMember)) result.Members.Add(cleanMember);
                }
            }
            if (parts.Length >= 11)
            {
                result.KeyEnabled = string.Equals(CleanDisplayText(parts[10]), "KEYON", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // Without an eleventh field, the key state is inferred. It is on if a join key
                // came back or the action is JOIN, ENABLEKEY or ROTATE. For example,
                // "OK|CREATE|c1||t|Ann|1|10|OPEN" gives key off.
                result.KeyEnabled = !string.IsNullOrWhiteSpace(result.JoinKey)
                    || string.Equals(result.Action, "JOIN", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(result.Action, "ENABLEKEY", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(result.Action, "ROTATE", StringComparison.OrdinalIgnoreCase);
            }
            return result;
        }

        /// <summary>
        /// Requires an active room connection, an open writer and a non-blank username. Any one of
        /// these missing throws.
        /// </summary>
        private void EnsurePrivateConferenceConnectionReady()
        {
            if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null || string.IsNullOrWhiteSpace(username))
                throw new InvalidOperationException("Connect to Reapers Chat Zone before using Private Conference.");
        }

        /// <summary>
        /// Adds the host check on top of the connection check. The two cases surface as different
        /// exception types: InvalidOperationException when not connected,
        /// UnauthorizedAccessException when not the host.
        /// </summary>
        private void EnsurePrivateConferenceHost()
        {
            EnsurePrivateConferenceConnectionReady();
            if (!ConferencePrivateSessionActive || !ConferencePrivateSessionIsHost)
                throw new UnauthorizedAccessException("Only the private conference host can use this control.");
        }

        /// <summary>
        /// Trims, upper-cases, removes spaces and turns '_' into '-'. For example, "rcz_cf_abcde"
        /// becomes "RCZ-CF-ABCDE", while " rcz cf" becomes "RCZCF", because spaces are removed
        /// rather than converted to hyphens.
        /// </summary>
        private static string NormalizePrivateConferenceJoinKey(string value)
        {
            return (value ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty).Replace("_", "-");
        }

        /// <summary>
        /// After normalizing, the key must split into exactly seven '-' segments. The first two
        /// must be "RCZ" and "CF", and the other five must each have five characters from the
        /// 32-character alphabet below, which leaves out I, O, 0 and 1.
        /// "RCZ-CF-ABCDE-FGHJK-LMNPQ-RSTUV-WXYZ2" passes; changing any group to "ABCD0" fails.
        /// </summary>
        private static bool IsPrivateConferenceJoinKeyFormatValid(string value)
        {
            value = NormalizePrivateConferenceJoinKey(value);
            string[] segments = value.Split(new char[] { '-' });
            if (segments.Length != 7 || !string.Equals(segments[0], "RCZ", StringComparison.Ordinal) || !string.Equals(segments[1], "CF", StringComparison.Ordinal))
                return false;
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            for (int segmentIndex = 2; segmentIndex < segments.Length; segmentIndex++)
            {
                if (segments[segmentIndex].Length != 5) return false;
                for (int characterIndex = 0; characterIndex < segments[segmentIndex].Length; characterIndex++)
                {
                    if (alphabet.IndexOf(segments[segmentIndex][characterIndex]) < 0) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Resets every shared conference field, with capacity returning to its default of 10.
        /// privateConferenceAttachCompletion is left in place, so an attach still in flight can
        /// still be completed by a late reply. No window is refreshed here.
        /// </summary>
        private void ClearPrivateConferenceState(string reason)
        {
            lock (privateConferenceSync)
            {
                privateConferenceId = string.Empty;
                privateConferenceHost = string.Empty;
                privateConferenceJoinKey = string.Empty;
                privateConferenceLocked = false;
                privateConferenceKeyEnabled = false;
                privateConferenceCapacity = 10;
                privateConferenceMembers.Clear();
                pendingPrivateConferenceAttachId = string.Empty;
            }
            AppLogger.Info("Private conference local state cleared. Reason=" + CleanDisplayText(reason));
        }

        /// <summary>
        /// A failure in the access window is logged and swallowed, so ConferenceRefreshWindow still
        /// runs afterwards.
        /// </summary>
        private void RefreshPrivateConferenceWindows()
        {
            try
            {
                if (privateConferenceAccessWindow != null)
                    privateConferenceAccessWindow.RefreshFromMainWindow();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private conference access refresh failed.", ex);
            }
            ConferenceRefreshWindow();
        }

        /// <summary>
        /// Shows the agreement modally. It returns true only when ShowDialog returned true and the
        /// window reports Accepted, so closing or cancelling yields false. If the window cannot be
        /// shown at all, the user is warned and false is returned, which keeps account creation
        /// blocked.
        /// </summary>
        private bool ShowAccountCreationAgreementWindow(Window owner)
        {
            try
            {
                Windows.DesignerEditable.AccountCreationAgreementDesignerWindow agreementWindow = new Windows.DesignerEditable.AccountCreationAgreementDesignerWindow();
                agreementWindow.Owner = owner ?? this;
                agreementWindow.AgreementVersion = "2026-08-20.1";
                bool? result = agreementWindow.ShowDialog();
                return result.GetValueOrDefault() && agreementWindow.Accepted;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Account creation agreement window failed.", ex);
                RczMessageBox.Show(owner ?? this,
                    "The account agreement could not be displayed. Account creation is unavailable until the agreement can be reviewed.",
                    "Account Agreement Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// The flag makes registration happen once. Class handlers fire for every Button in the
        /// application, and passing true means they also run for Loaded and Unloaded events that
        /// were already marked handled.
        /// </summary>
        private void RegisterGlobalButtonFxClassHandlers()
        {
            if (globalButtonFxClassHandlersRegistered)
                return;
            globalButtonFxClassHandlersRegistered = true;
            EventManager.RegisterClassHandler(typeof(Button), FrameworkElement.LoadedEvent, new RoutedEventHandler(GlobalFxButton_Loaded), true);
            EventManager.RegisterClassHandler(typeof(Button), FrameworkElement.UnloadedEvent, new RoutedEventHandler(GlobalFxButton_Unloaded), true);
        }

        /// <summary>
        /// Registers a loaded button once, holding it through a WeakReference so the list does not
        /// keep it alive. Buttons owned by other windows are ignored. An already-tracked button is
        /// re-styled at its existing index. The index passed on is the button's list position,
        /// which can shift after pruning removes earlier entries.
        /// </summary>
        private void RegisterButtonForGlobalFx(Button button)
        {
            if (button == null)
                return;
            Window owner = Window.GetWindow(button);
            if (!ReferenceEquals(owner, this))
                return;

            // Dead references are removed first, so they cannot be matched and the new button's
            // index reflects only live buttons.
            PruneRegisteredGlobalFxButtons();
            for (int i = 0; i < registeredGlobalFxButtons.Count; i++)
            {
                Button existingButton;
                if (registeredGlobalFxButtons[i].TryGetTarget(out existingButton)
                    && ReferenceEquals(existingButton, button))
                {
                    ApplyButtonFxToSingleButton(button, i);
                    return;
                }
            }

            registeredGlobalFxButtons.Add(new WeakReference<Button>(button));
            ApplyButtonFxToSingleButton(button, registeredGlobalFxButtons.Count - 1);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries that have not been visited yet.
        /// </summary>
        private void PruneRegisteredGlobalFxButtons()
        {
            for (int i = registeredGlobalFxButtons.Count - 1; i >= 0; i--)
            {
                Button button;
                if (!registeredGlobalFxButtons[i].TryGetTarget(out button) || button == null)
                    registeredGlobalFxButtons.RemoveAt(i);
            }
        }

        /// <summary>
        /// An exception escaping an async void handler would be raised on the dispatcher, so every
        /// failure is caught, logged and shown as a system message.
        /// </summary>
        private async void HeaderAccountOptionsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try { PlayButtonClickSound(); await ShowAccountOptionsWindow(); }
            catch (Exception ex) { AppLogger.Error("Could not open account options from the header menu.", ex); AddSystemMessage("Could not open account options: " + ex.Message); }
        }

        private async void HeaderSignOutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try { PlayButtonClickSound(); await SignOutAccountAsync(); }
            catch (Exception ex) { AppLogger.Error("Could not sign out from the header menu.", ex); AddSystemMessage("Could not sign out: " + ex.Message); }
        }

        /// <summary>
        /// Signs out after a Yes/No confirmation that defaults to No. The sequence is: mark the
        /// session as signing out, best-effort server notifications, disconnect, clear private chat
        /// history, forget password and token while optionally keeping the username, then reset
        /// room fields and the UI. The finally block always restores the sign-in button to its
        /// original label and re-enables it.
        /// </summary>
        private async System.Threading.Tasks.Task SignOutAccountAsync()
        {
            Button signInButton = HeaderSignInButton;
            if (signInButton == null) { AppLogger.Error("Sign out could not start because HeaderSignInButton was unavailable."); return; }
            MessageBoxResult confirmation = RczMessageBox.Show(this,
                "Sign out of Reapers Chat Zone?\n\nYou will leave the current room and your active login session will be closed.",
                "Confirm Sign Out", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (confirmation != MessageBoxResult.Yes) return;

            signInButton.IsEnabled = false;
            signInButton.Content = "SIGNING OUT...";
            // The phase change and the cleared server-auth flag happen before any network step, so
            // the header already shows the signed-out state while the notifications run.
            accountSession.TransitionTo(AccountSessionPhase.SigningOut, "User requested sign out.");
            serverAuthenticatedApplicationSession = false;
            RefreshHeaderAccountPresentation();
            try
            {
                fightRoomDisclaimerAcceptedThisSession = false;
                CompleteReturningHomeState("return-to-Home transition completed");
                CompleteRoomSwitchState("room switch completed or cancelled");
                pendingRoomSwitchName = "";
                roomSwitchRetryCount = 0;
                // Failure to revoke elevation or to send QUIT within 500 ms is logged only. The
                // local disconnect below still runs.
                try
                {
                    await RevokeCreatorElevationSessionAsync();
                    await SendCurrentServerPacketWithTimeoutAsync("QUIT|", 500);
                }
                catch (Exception ex) { AppLogger.Error("Server quit notification failed during sign out.", ex); }

                SetHomeWaitingState(false, "left Home");
                DisconnectFromServer(false,
                    Services.Lifetime.ConnectionSessionResetKind.SignOut);
                PrivateChatRuntimeWindow.ClearAllPrivateSessionHistory();

                rememberAccountPassword = false;
                rememberedAccountToken = "";
                rememberedAccountTokenExpiresUtc = "";
                // The remembered username is kept only when remember-username is on. The password
                // and token are always saved as blank.
                SaveAccountLoginSettings(rememberAccountUsername ? rememberedAccountUsername : "", "", rememberAccountUsername, false);
                roomName = "";
                privateRoomEnabled = false;
                privateRoomPassword = "";
                currentRoomIsPrivate = false;
                currentUserIsPrivateRoomHost = false;
                currentUserIsCreator = false;
                if (RoomNameTextBox != null)
                {
                    RoomNameTextBox.IsReadOnly = false;
                    RoomNameTextBox.IsEnabled = true;
                    RoomNameTextBox.Text = "";
                }
                if (DisconnectButton != null)
                    SetLeaveRoomActionPresentation("LEAVE ROOM", false,
                        true);
                UpdateCurrentRoomDisplay("");
                UpdateControlState();
                UpdateHeaderUsername();
                UpdateHeaderOnlineStatus();
                PlayLeaveSound();
                AddSystemMessage("Signed out successfully.");
            }
            catch (Exception ex)
            {
                PlayErrorSound();
                AddSystemMessage("Sign out could not be completed: " + ex.Message);
                AppLogger.Error("Professional account sign out failed.", ex);
            }
            finally
            {
                try { UpdateHeaderUsername(); UpdateHeaderOnlineStatus(); if (signInButton != null) { signInButton.IsEnabled = true; signInButton.Content = "SIGN IN"; } }
                catch (Exception ex) { AppLogger.Error("Sign out UI cleanup failed.", ex); }
            }
        }

        /// <summary>
        /// Blanks the in-memory password if one is set and logs only the reason text, never the
        /// password. The catch blanks it again, so the field ends empty even if logging throws.
        /// </summary>
        private void ClearTransientAccountPassword(string reason)
        {
            try
            {
                if (!string.IsNullOrEmpty(accountPassword))
                {
                    accountPassword = "";
                    AppLogger.Info("Transient account password cleared after " + (reason ?? "authentication") + ".");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClearTransientAccountPassword failed.", ex);
                accountPassword = "";
            }
        }

        /// <summary>
        /// Requires local verification and a non-blank session token. A blank expiry counts as no
        /// expiry and returns true, whereas IsSavedTokenExpired treats a blank expiry as expired.
        /// Any exception reads as not logged in.
        /// </summary>
        private bool HasActiveAccountLogin()
        {
            try
            {
                if (!accountLoginVerifiedLocally)
                    return false;
                if (!string.IsNullOrWhiteSpace(accountSessionToken))
                {
                    if (string.IsNullOrWhiteSpace(accountSessionExpiresUtc))
                        return true;

                    return !IsSavedTokenExpired(accountSessionExpiresUtc);
                }
                return false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("HasActiveAccountLogin failed.", ex);
                return false;
            }
        }


        /// <summary>
        /// True when the server confirmed the session, or when the user is the creator and the room
        /// connection is active. Otherwise false, including on any exception.
        /// </summary>
        private bool HasAuthenticatedApplicationSession()
        {
            try
            {
                if (serverAuthenticatedApplicationSession)
                    return true;

                if (currentUserIsCreator && IsConnectionActive(CurrentConnectionRoomState))
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("HasAuthenticatedApplicationSession failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Parses with the invariant culture. Text without an offset is assumed to be UTC, and all
        /// results are converted to UTC. Blank or unparsable text counts as expired, and the expiry
        /// instant itself already counts as expired.
        /// </summary>
        private bool IsSavedTokenExpired(string expiresUtcText)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(expiresUtcText))
                    return true;

                DateTime expiresUtc;

                if (!DateTime.TryParse(expiresUtcText, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out expiresUtc))
                {
                    return true;
                }

                return DateTime.UtcNow >= expiresUtc;
            }
            catch (Exception ex)
            {
                AppLogger.Error("IsSavedTokenExpired failed.", ex);
                return true;
            }
        }
        /// <summary>
        /// On blank or unparsable input, it returns false with MinValue, so callers never work with
        /// a half-parsed date.
        /// </summary>
        private bool TryParseTokenExpiryUtc(string expiresUtcText, out DateTime expiresUtc)
        {
            expiresUtc = DateTime.MinValue;

            try
            {
                if (string.IsNullOrWhiteSpace(expiresUtcText))
                    return false;

                return DateTime.TryParse(
                    expiresUtcText,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out expiresUtc);
            }
            catch (Exception ex)
            {
                AppLogger.Error("TryParseTokenExpiryUtc failed.", ex);
                expiresUtc = DateTime.MinValue;
                return false;
            }
        }

        /// <summary>
        /// Near expiry means 48 hours or less remain, or the text cannot be parsed. 47.5 hours left
        /// gives true and 49 hours gives false. An already-expired token also gives true, because
        /// the remaining time is negative.
        /// </summary>
        private bool IsSavedTokenNearExpiry(string expiresUtcText)
        {
            try
            {
                DateTime expiresUtc;

                if (!TryParseTokenExpiryUtc(expiresUtcText, out expiresUtc))
                    return true;

                TimeSpan remaining = expiresUtc - DateTime.UtcNow;
                return remaining.TotalHours <= 48;
            }
            catch (Exception ex)
            {
                AppLogger.Error("IsSavedTokenNearExpiry failed.", ex);
                return true;
            }
        }

        /// <summary>
        /// Larger units are truncated toward zero. 1.9 days shows "1 day(s)", 23.5 hours shows "23
        /// hour(s)", and 40 minutes falls through to "expires soon".
        /// </summary>
        private string GetTokenTimeRemainingText(string expiresUtcText)
        {
            try
            {
                DateTime expiresUtc;

                if (!TryParseTokenExpiryUtc(expiresUtcText, out expiresUtc))
                    return "No saved token expiry found";

                TimeSpan remaining = expiresUtc - DateTime.UtcNow;

                if (remaining.TotalSeconds <= 0)
                    return "Saved token expired";

                if (remaining.TotalDays >= 1)
                    return "Saved token expires in " + ((int)remaining.TotalDays).ToString() + " day(s)";

                if (remaining.TotalHours >= 1)
                    return "Saved token expires in " + ((int)remaining.TotalHours).ToString() + " hour(s)";

                return "Saved token expires soon";
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetTokenTimeRemainingText failed.", ex);
                return "Saved token status unavailable";
            }
        }

        /// <summary>
        /// The active session token takes precedence; the remembered token's expiry is reported
        /// only when no session token exists.
        /// </summary>
        private string GetAccountTokenStatusText()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(accountSessionToken))
                    return GetTokenTimeRemainingText(accountSessionExpiresUtc);

                if (!string.IsNullOrWhiteSpace(rememberedAccountToken))
                    return GetTokenTimeRemainingText(rememberedAccountTokenExpiresUtc);

                return "No saved login token";
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetAccountTokenStatusText failed.", ex);
                return "Saved token status unavailable";
            }
        }


        /// <summary>
        /// Returns true to block a submission in two cases: an active cooldown, which also shows
        /// the remaining seconds, or a silent debounce when less than 750 ms have passed since the
        /// last accepted submission. For example, 14.2 seconds left shows "15 seconds". Only
        /// accepted submissions update the timestamp, and an exception lets the attempt through.
        /// </summary>
        private bool IsAccountLoginRateLimited()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                if (now < accountLoginBlockedUntilUtc)
                {
                    TimeSpan remaining = accountLoginBlockedUntilUtc - now;
                    int seconds = Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds));
                    RczMessageBox.Show("Login is temporarily paused after repeated unsuccessful attempts. Try again in " + seconds.ToString() + " seconds.", "Login Cooldown");
                    return true;
                }
                if (lastAccountLoginSubmissionUtc != DateTime.MinValue)
                {
                    TimeSpan elapsed = now - lastAccountLoginSubmissionUtc;
                    if (elapsed.TotalMilliseconds < 750)
                        return true;
                }
                lastAccountLoginSubmissionUtc = now;
            }
            catch (Exception ex)
            {
                AppLogger.Error("IsAccountLoginRateLimited failed.", ex);
            }
            return false;
        }

        /// <summary>
        /// Counts failures, capped at 20. Failures 3–4 pause login for 15 seconds, 5–6 for one
        /// minute, and 7 or more for five minutes; fewer than 3 apply no pause. A new block end is
        /// stored only if it is later than the current one, so a pause is never shortened. For
        /// example, the fifth failure blocks until now plus 60 seconds.
        /// </summary>
        private void RegisterAccountLoginFailure()
        {
            try
            {
                failedAccountLoginAttempts = Math.Min(20, failedAccountLoginAttempts + 1);
                TimeSpan cooldown = TimeSpan.Zero;

                if (failedAccountLoginAttempts >= 7)
                    cooldown = TimeSpan.FromMinutes(5);
                else if (failedAccountLoginAttempts >= 5)
                    cooldown = TimeSpan.FromMinutes(1);
                else if (failedAccountLoginAttempts >= 3)
                    cooldown = TimeSpan.FromSeconds(15);

                if (cooldown > TimeSpan.Zero)
                {
                    DateTime candidate = DateTime.UtcNow.Add(cooldown);
                    if (candidate > accountLoginBlockedUntilUtc)
                        accountLoginBlockedUntilUtc = candidate;

                    AddSystemMessage("Login temporarily paused after repeated unsuccessful attempts. Wait before trying again.");
                    AppLogger.Warn("Account login cooldown applied. FailedAttempts=" + failedAccountLoginAttempts.ToString() + "; CooldownSeconds=" + ((int)cooldown.TotalSeconds).ToString() + ".");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("RegisterAccountLoginFailure failed.", ex);
            }
        }

        /// <summary>
        /// Clears the failure count, the block time and the debounce timestamp, so the next failure
        /// starts again from the first tier.
        /// </summary>
        private void RegisterAccountLoginSuccess()
        {
            try
            {
                failedAccountLoginAttempts = 0;
                accountLoginBlockedUntilUtc = DateTime.MinValue;
                lastAccountLoginSubmissionUtc = DateTime.MinValue;
            }
            catch (Exception ex)
            {
                AppLogger.Error("RegisterAccountLoginSuccess failed.", ex);
            }
        }

        /// <summary>
        /// Maps server text to one of three fixed messages by case-insensitive keywords; the server
        /// text itself is never shown. Verification words are checked first, so a message
        /// containing both "email" and "locked" yields the verification message.
        /// </summary>
        private static string GetSafeLoginFailureMessage(string serverMessage)
        {
            string cleanMessage = (serverMessage ?? string.Empty).Trim();
            string lower = cleanMessage.ToLowerInvariant();

            if (lower.Contains("verify") || lower.Contains("verification") || lower.Contains("email"))
                return "This account still needs email verification. Reopen Sign In to continue email verification.";

            if (lower.Contains("disabled") || lower.Contains("suspended") || lower.Contains("locked") || lower.Contains("banned"))
                return "This account is currently unavailable. Contact support if you believe this is an error.";

            return "The username or password was not accepted, or the account is unavailable.";
        }
    }
}
