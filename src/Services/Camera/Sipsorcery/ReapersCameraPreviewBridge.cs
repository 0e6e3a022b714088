/*
 * Opens a camera through the Microsoft.MixedReality.WebRTC library, which is loaded at runtime and
 * reached only by reflection. Its frame event is wired to an emitted delegate, and each ARGB32
 * frame is copied into a packed byte array and raised as LocalFrameReady. StartAsync loads the
 * assembly, builds a device config and invokes a static CreateAsync. It then subscribes and waits
 * up to five seconds for ReceiveFrameObject to complete the shared first-frame signal. StopAsync
 * clears the shared fields under the lock and then detaches and disposes the source, and Dispose
 * runs StopAsync before marking the instance disposed. HasAnyCamera is a separate COM probe that
 * needs no started instance.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;

namespace ObneBex.Services.Camera.Sipsorcery
{
    public sealed class ReapersCameraPreviewBridge : IDisposable
    {
        /// <summary>
        /// Guards videoSource, frameReadyEvent, frameReadyHandler, running and starting, and the
        /// disposed check made after the source is created.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Cached by the first successful LoadWebRtcAssembly, so later starts skip the file search.
        /// </summary>
        private Assembly webRtcAssembly;
        private Type videoSourceType;
        /// <summary>
        /// The source, the event and the exact delegate instance subscribed to it are kept together
        /// so StopAsync can unsubscribe that same delegate.
        /// </summary>
        private object videoSource;
        private EventInfo frameReadyEvent;
        private Delegate frameReadyHandler;
        /// <summary>
        /// Can be set before any start; StartAsync pushes it to each new source, and
        /// ReceiveFrameObject drops every frame while it is false.
        /// </summary>
        private bool cameraEnabled;
        private bool running;
        /// <summary>
        /// Set while a start is creating the source or waiting for the first frame, so an
        /// overlapping StartAsync returns at once instead of opening a second device.
        /// </summary>
        private bool starting;
        /// <summary>
        /// Stamped on every outgoing frame; replaced only by a non-blank, trimmed userName.
        /// </summary>
        private string localUserName = "local";
        /// <summary>
        /// Recreated on each start and completed with true by the first delivered frame; StopAsync
        /// sets it to null.
        /// </summary>
        private TaskCompletionSource<bool> firstFrameSource;
        private bool disposed;
        private DateTime lastFrameUtc = DateTime.MinValue;

        public event EventHandler<CameraConferenceVideoFrame> LocalFrameReady;
        public event EventHandler<string> StatusChanged;

        public bool IsRunning { get { return running; } }

        /// <summary>
        /// Time of the last frame handed to LocalFrameReady; DateTime.MinValue before the first.
        /// </summary>
        public DateTime LastFrameUtc { get { return lastFrameUtc; } }

        /// <summary>
        /// Opens the Windows default camera.
        /// </summary>
        public Task StartAsync(string userName)
        {
            // A null device id leaves the config's device members at their defaults.
            return StartAsync(userName, null);
        }

        public void SetEnabled(bool enabled)
        {
            SetCameraEnabled(enabled);
        }

        /// <summary>
        /// Asks DirectShow whether any video input device is installed; false when DirectShow
        /// cannot be reached.
        /// </summary>
        public static bool HasAnyCamera()
        {
            object enumerator = null;
            IEnumMoniker monikers = null;
            try
            {
                // Passing false makes GetTypeFromCLSID return null instead of throwing when the
                // class is not registered.
                Type deviceEnumType = Type.GetTypeFromCLSID(new Guid("62BE5D10-60EB-11D0-BD3B-00A0C911CE86"), false);
                if (deviceEnumType == null) return false;
                enumerator = Activator.CreateInstance(deviceEnumType);
                Guid videoInputCategory = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
                // PreserveSig hands back the raw HRESULT, where 0 is S_OK; any other value counts
                // as no camera.
                int hr = ((ICreateDevEnum)enumerator).CreateClassEnumerator(ref videoInputCategory, out monikers, 0);
                // S_FALSE with no enumerator means the category is empty.
                if (hr != 0 || monikers == null) return false;
                IMoniker[] first = new IMoniker[1];
                // Next returns 0 only when it fetched the one requested moniker, and that is
                // enough to prove a device exists.
                bool found = monikers.Next(1, first, IntPtr.Zero) == 0 && first[0] != null;
                // The moniker is needed only to prove existence, so it is released straight away.
                if (first[0] != null) Marshal.ReleaseComObject(first[0]);
                return found;
            }
            catch (Exception ex)
            {
                AppLogger.Error("HasAnyCamera failed.", ex);
                return false;
            }
            finally
            {
                if (monikers != null) Marshal.ReleaseComObject(monikers);
                // The COM wrappers are released in finally so a throw part way through does not
                // leave them alive.
                if (enumerator != null && Marshal.IsComObject(enumerator)) Marshal.ReleaseComObject(enumerator);
            }
        }

        /// <summary>
        /// COM binds members by vtable slot, so the declared methods must stay in the native
        /// interface's order.
        /// </summary>
        [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICreateDevEnum
        {
            [PreserveSig]
            int CreateClassEnumerator([In] ref Guid deviceClass, [Out] out IEnumMoniker enumMoniker, [In] int flags);
        }

        public async Task StartAsync(string userName, string cameraDeviceId)
        {
            // Checking and setting starting inside one lock makes concurrent callers see either a
            // running bridge or one already starting.
            lock (syncRoot)
            {
                ThrowIfDisposed();
                if (running || starting)
                {
                    return;
                }

                starting = true;

                if (!string.IsNullOrWhiteSpace(userName))
                {
                    localUserName = userName.Trim();
                }
            }

            // Created before the source exists so that no delivered frame can find the signal
            // missing.
            firstFrameSource = new TaskCompletionSource<bool>();
            RaiseStatus("Opening the default camera...");

            try
            {
                LoadWebRtcAssembly();

                Type configType = webRtcAssembly.GetType("Microsoft.MixedReality.WebRTC.LocalVideoDeviceInitConfig", true);
                object config = Activator.CreateInstance(configType);
                if (!string.IsNullOrWhiteSpace(cameraDeviceId))
                {
                    // The same id is written under three candidate names; SetMemberValue ignores
                    // names the config type lacks, so whichever member exists receives it.
                    SetMemberValue(config, "videoDevice", cameraDeviceId);
                    SetMemberValue(config, "VideoDevice", cameraDeviceId);
                    SetMemberValue(config, "VideoDeviceId", cameraDeviceId);
                }

                RaiseStatus(string.IsNullOrWhiteSpace(cameraDeviceId)
                    ? "Opening the Windows default camera..."
                    : "Opening camera device: " + cameraDeviceId);

                MethodInfo createMethod = FindCreateAsyncMethod(videoSourceType);
                if (createMethod == null)
                {
                    throw new MissingMethodException("DeviceVideoTrackSource.CreateAsync was not found.");
                }

                // The invoke result is normally a Task<T> whose T is known only at runtime, so
                // AwaitTaskResultAsync reads its Result reflectively.
                object task = InvokeCreateAsync(createMethod, config);
                object createdSource = await AwaitTaskResultAsync(task).ConfigureAwait(false);
                if (createdSource == null)
                {
                    throw new InvalidOperationException("Camera source creation returned no device.");
                }

                EventInfo evt = videoSourceType.GetEvent("Argb32VideoFrameReady", BindingFlags.Instance | BindingFlags.Public);
                if (evt == null)
                {
                    throw new MissingMemberException("Argb32VideoFrameReady event was not found.");
                }

                Delegate handler = BuildFrameDelegate(evt.EventHandlerType);
                // Frames that arrive before running becomes true are dropped by
                // ReceiveFrameObject, so they cannot complete the first-frame signal early.
                evt.AddEventHandler(createdSource, handler);
                SetEnabled(createdSource, cameraEnabled);

                lock (syncRoot)
                {
                    // Dispose can run during the await above; this source never reached the fields
                    // StopAsync clears, so it is unsubscribed and disposed here.
                    if (disposed)
                    {
                        try { evt.RemoveEventHandler(createdSource, handler); } catch (Exception ex) { AppLogger.Error("StartAsync failed.", ex); }
                        DisposeObject(createdSource);
                        return;
                    }

                    videoSource = createdSource;
                    frameReadyEvent = evt;
                    frameReadyHandler = handler;
                    running = true;
                }

                // Races the first-frame signal against a 5000 ms delay.
                Task completed = await Task.WhenAny(
                    firstFrameSource.Task,
                    Task.Delay(5000)).ConfigureAwait(false);

                // Either the delay won the race or the signal carried false; both count as a
                // camera that produced no frames.
                if (completed != firstFrameSource.Task || !firstFrameSource.Task.Result)
                {
                    // Stopping before the throw releases the device and resets running, and the
                    // catch below then reports the error and rethrows it.
                    await StopAsync().ConfigureAwait(false);
                    throw new InvalidOperationException("The camera opened, but no video frames were received. Close other camera apps and check Windows camera privacy permissions.");
                }

                RaiseStatus("Real camera preview is active.");
            }
            catch (Exception ex)
            {
                RaiseStatus("Camera preview failed: " + GetBaseExceptionMessage(ex));
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            finally
            {
                // Clears starting on every exit, including the early return after disposal, so a
                // later StartAsync is not blocked.
                lock (syncRoot)
                {
                    starting = false;
                }
            }
        }

        public Task StopAsync()
        {
            object sourceToStop;
            EventInfo evtToStop;
            Delegate handlerToStop;

            // Fields are cleared under the lock so ReceiveFrameObject's running check drops late
            // frames, while the library calls run after the lock is released.
            lock (syncRoot)
            {
                sourceToStop = videoSource;
                evtToStop = frameReadyEvent;
                handlerToStop = frameReadyHandler;

                videoSource = null;
                frameReadyEvent = null;
                frameReadyHandler = null;
                running = false;
                firstFrameSource = null;
            }

            if (sourceToStop != null)
            {
                if (evtToStop != null && handlerToStop != null)
                {
                    try { evtToStop.RemoveEventHandler(sourceToStop, handlerToStop); } catch (Exception ex) { AppLogger.Error("StopAsync failed.", ex); }
                }
                DisposeObject(sourceToStop);
            }

            // Reported even when nothing was running; the work is synchronous, so an already
            // completed task is returned.
            RaiseStatus("Real camera preview stopped.");
            return Task.FromResult(true);
        }

        public void SetCameraEnabled(bool enabled)
        {
            // Only enabling is pushed to a live source; a false value is enforced by
            // ReceiveFrameObject discarding frames.
            cameraEnabled = enabled;
            if (enabled)
            {
                lock (syncRoot)
                {
                    if (videoSource != null)
                    {
                        SetEnabled(videoSource, true);
                    }
                }
            }

            RaiseStatus(enabled ? "Camera video enabled." : "Camera preview paused safely.");
        }

        private void LoadWebRtcAssembly()
        {
            // Both parts must already be cached to skip loading; otherwise the assembly is
            // searched for again.
            if (webRtcAssembly != null && videoSourceType != null)
            {
                return;
            }

            string path = FindAssemblyPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new FileNotFoundException("Microsoft.MixedReality.WebRTC.dll was not found.");
            }

            // LoadFrom loads from the exact path that FindAssemblyPath found.
            webRtcAssembly = Assembly.LoadFrom(path);
            videoSourceType = webRtcAssembly.GetType("Microsoft.MixedReality.WebRTC.DeviceVideoTrackSource", true);
        }

        private static string FindAssemblyPath()
        {
            // Looks in three fixed spots under the base directory first, then walks up parent
            // folders.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] direct = new string[] {
                Path.Combine(baseDir, "Microsoft.MixedReality.WebRTC.dll"),
                Path.Combine(baseDir, "References", "Microsoft.MixedReality.WebRTC.dll"),
                Path.Combine(baseDir, "ThirdParty", "WebRTC", "Microsoft.MixedReality.WebRTC.dll")
            };

            for (int i = 0; i < direct.Length; i++)
            {
                if (File.Exists(direct[i])) return direct[i];
            }

            var dir = new DirectoryInfo(baseDir);
            // Checks at most eight levels, starting at the base directory, and stops early at the
            // drive root when Parent is null.
            for (int i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
            {
                string refPath = Path.Combine(dir.FullName, "References", "Microsoft.MixedReality.WebRTC.dll");
                if (File.Exists(refPath)) return refPath;

                string packageRoot = Path.Combine(dir.FullName, "packages", "Microsoft.MixedReality.WebRTC.2.0.2");
                if (Directory.Exists(packageRoot))
                {
                    // The package folder is searched recursively, and the first path
                    // Directory.GetFiles lists is used.
                    string[] matches = Directory.GetFiles(packageRoot, "Microsoft.MixedReality.WebRTC.dll", SearchOption.AllDirectories);
                    if (matches.Length > 0) return matches[0];
                }
            }

            // An empty result makes LoadWebRtcAssembly throw FileNotFoundException.
            return "";
        }

        private static MethodInfo FindCreateAsyncMethod(Type sourceType)
        {
            MethodInfo[] methods = sourceType.GetMethods(BindingFlags.Public | BindingFlags.Static);
            MethodInfo bestWithConfig = null;
            MethodInfo bestNoArg = null;
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo m = methods[i];
                if (!string.Equals(m.Name, "CreateAsync", StringComparison.Ordinal)) continue;
                ParameterInfo[] p = m.GetParameters();
                // A parameterless overload is kept only as a fallback.
                if (p.Length == 0)
                {
                    bestNoArg = m;
                }
                else
                {
                    for (int j = 0; j < p.Length; j++)
                    {
                        string typeName = p[j].ParameterType.Name;
                        // The match is on a case-insensitive substring of the type name, so by-ref
                        // parameter types, whose names end in "&", still match.
                        if (typeName.IndexOf("LocalVideoDeviceInitConfig", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            bestWithConfig = m;
                            break;
                        }
                    }
                }
            }

            // A config-taking overload wins over the parameterless one; among several of either
            // kind, the last one listed is returned.
            return bestWithConfig ?? bestNoArg;
        }

        private static object InvokeCreateAsync(MethodInfo method, object configuration)
        {
            ParameterInfo[] p = method.GetParameters();
            object[] args = new object[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                // The config goes to every parameter whose type accepts it, and the rest get their
                // declared defaults or null; reflection turns null into the type's default for
                // value-type parameters.
                if (configuration != null && p[i].ParameterType.IsInstanceOfType(configuration))
                {
                    args[i] = configuration;
                }
                else if (p[i].HasDefaultValue)
                {
                    args[i] = p[i].DefaultValue;
                }
                else
                {
                    args[i] = null;
                }
            }

            return method.Invoke(null, args);
        }

        private static async Task<object> AwaitTaskResultAsync(object taskObject)
        {
            // A non-Task result is treated as the finished value.
            Task task = taskObject as Task;
            if (task == null)
            {
                return taskObject;
            }

            // Awaiting a faulted task rethrows its exception into StartAsync's catch.
            await task.ConfigureAwait(false);
            PropertyInfo resultProperty = task.GetType().GetProperty("Result", BindingFlags.Instance | BindingFlags.Public);
            // A type without a public Result property yields null, which StartAsync treats as a
            // failed creation.
            return resultProperty == null ? null : resultProperty.GetValue(task, null);
        }
        /// <summary>
        /// Emits a method whose first argument is this bridge and whose remaining arguments match
        /// the delegate's signature. Only the first delegate argument is forwarded, boxed, to
        /// ReceiveFrameObject.
        /// </summary>
        private Delegate BuildFrameDelegate(Type delegateType)
        {
            MethodInfo invokeMethod = delegateType.GetMethod("Invoke");
            ParameterInfo[] parameters = invokeMethod.GetParameters();
            Type[] dynamicArgs = new Type[parameters.Length + 1];
            dynamicArgs[0] = typeof(ReapersCameraPreviewBridge);
            for (int i = 0; i < parameters.Length; i++)
            {
                dynamicArgs[i + 1] = parameters[i].ParameterType;
            }

            // Tying the method to this type with skipVisibility true lets the emitted IL call the
            // private ReceiveFrameObject.
            DynamicMethod dm = new DynamicMethod("ReapersCameraFrameRelay", invokeMethod.ReturnType, dynamicArgs, typeof(ReapersCameraPreviewBridge), true);
            ILGenerator il = dm.GetILGenerator();

            il.Emit(OpCodes.Ldarg_0);
            if (parameters.Length > 0)
            {
                Type firstParam = parameters[0].ParameterType;
                il.Emit(OpCodes.Ldarg_1);
                // A by-ref frame argument is a managed pointer, so the struct is first copied out
                // with ldobj and then boxed.
                if (firstParam.IsByRef)
                {
                    Type elementType = firstParam.GetElementType();
                    il.Emit(OpCodes.Ldobj, elementType);
                    il.Emit(OpCodes.Box, elementType);
                }
                else if (firstParam.IsValueType)
                {
                    // Value types are boxed to match ReceiveFrameObject's object parameter, while
                    // reference types are passed as they are.
                    il.Emit(OpCodes.Box, firstParam);
                }
            }
            else
            {
                // A delegate with no parameters forwards null, which ReceiveFrameObject ignores.
                il.Emit(OpCodes.Ldnull);
            }

            MethodInfo receive = typeof(ReapersCameraPreviewBridge).GetMethod("ReceiveFrameObject", BindingFlags.Instance | BindingFlags.NonPublic);
            il.Emit(OpCodes.Call, receive);

            // A non-void delegate must return a value, so the method returns a zero-initialized
            // value type or null for reference types.
            if (invokeMethod.ReturnType != typeof(void))
            {
                if (invokeMethod.ReturnType.IsValueType)
                {
                    LocalBuilder local = il.DeclareLocal(invokeMethod.ReturnType);
                    il.Emit(OpCodes.Ldloca_S, local);
                    il.Emit(OpCodes.Initobj, invokeMethod.ReturnType);
                    il.Emit(OpCodes.Ldloc, local);
                }
                else
                {
                    il.Emit(OpCodes.Ldnull);
                }
            }

            il.Emit(OpCodes.Ret);
            // Passing this closes the delegate over the bridge, which fills the extra first
            // argument.
            return dm.CreateDelegate(delegateType, this);
        }

        private void ReceiveFrameObject(object frame)
        {
            try
            {
                // Frames are also dropped after StopAsync or Dispose and while the camera is
                // disabled.
                if (frame == null || disposed || !running || !cameraEnabled)
                {
                    return;
                }

                // Convert.ToInt32 turns a missing member's null into 0, which the size check below
                // then rejects.
                int width = Convert.ToInt32(GetMemberValue(frame, "width", "Width"));
                int height = Convert.ToInt32(GetMemberValue(frame, "height", "Height"));
                int stride = Convert.ToInt32(GetMemberValue(frame, "stride", "Stride"));
                object dataValue = GetMemberValue(frame, "data", "Data");
                // Any data value that is not an IntPtr becomes IntPtr.Zero, and the frame is
                // rejected.
                IntPtr data = dataValue is IntPtr ? (IntPtr)dataValue : IntPtr.Zero;

                // Each pixel is 4 bytes, so a 640-pixel-wide frame needs a stride of at least 2560
                // bytes.
                if (width <= 0 || height <= 0 || stride < width * 4 || data == IntPtr.Zero)
                {
                    return;
                }

                // Packs rows with no padding: at 640x480 with stride 2560 one copy moves 1,228,800
                // bytes, while stride 2688 takes 480 row copies that each skip 128 padding bytes.
                int rowBytes = width * 4;
                byte[] pixels = new byte[rowBytes * height];
                if (stride == rowBytes)
                {
                    Marshal.Copy(data, pixels, 0, pixels.Length);
                }
                else
                {
                    for (int y = 0; y < height; y++)
                    {
                        IntPtr source = IntPtr.Add(data, y * stride);
                        Marshal.Copy(source, pixels, y * rowBytes, rowBytes);
                    }
                }

                CameraConferenceVideoFrame output = new CameraConferenceVideoFrame();
                output.UserName = localUserName;
                output.Bgra32 = pixels;
                output.Width = width;
                output.Height = height;
                // Stride is the packed row size because padding was removed during the copy.
                output.Stride = rowBytes;
                output.IsLocal = true;
                output.TimestampUtc = DateTime.UtcNow;
                // Recorded before handlers run, so LastFrameUtc already covers the frame they
                // receive.
                lastFrameUtc = output.TimestampUtc;

                EventHandler<CameraConferenceVideoFrame> handler = LocalFrameReady;
                if (handler != null)
                {
                    handler(this, output);
                }

                // The field is read once into a local because StopAsync may null it at any time;
                // TrySetResult lets every later frame call it without throwing.
                TaskCompletionSource<bool> signal = firstFrameSource;
                if (signal != null)
                {
                    signal.TrySetResult(true);
                }
            }
            catch (Exception ex)
            {
                // Conversion errors and exceptions from LocalFrameReady handlers become status
                // messages instead of reaching the library's callback.
                RaiseStatus("Camera frame conversion failed: " + GetBaseExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Tries each name in order, checking a field before a property for each, public or not,
        /// and returns null when none match.
        /// </summary>
        private static object GetMemberValue(object instance, params string[] names)
        {
            Type type = instance.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                FieldInfo field = type.GetField(names[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(instance);
                PropertyInfo property = type.GetProperty(names[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (property != null) return property.GetValue(instance, null);
            }
            return null;
        }

        /// <summary>
        /// Missing members and read-only properties are ignored, and conversion or assignment
        /// failures are only logged.
        /// </summary>
        private static void SetMemberValue(object instance, string name, object value)
        {
            if (instance == null) return;
            Type type = instance.GetType();
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                try { field.SetValue(instance, Convert.ChangeType(value, field.FieldType)); } catch (Exception ex) { AppLogger.Error("SetMemberValue failed.", ex); }
                return;
            }

            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (property != null && property.CanWrite)
            {
                try { property.SetValue(instance, Convert.ChangeType(value, property.PropertyType), null); } catch (Exception ex) { AppLogger.Error("SetMemberValue failed.", ex); }
            }
        }

        private static void SetEnabled(object source, bool enabled)
        {
            if (source == null) return;
            // A source without a writable public Enabled property is left unchanged.
            PropertyInfo enabledProperty = source.GetType().GetProperty("Enabled", BindingFlags.Public | BindingFlags.Instance);
            if (enabledProperty != null && enabledProperty.CanWrite)
            {
                try { enabledProperty.SetValue(source, enabled, null); } catch (Exception ex) { AppLogger.Error("SetEnabled failed.", ex); }
            }
        }

        private static void DisposeObject(object instance)
        {
            // Objects that do not implement IDisposable are left alone.
            IDisposable disposable = instance as IDisposable;
            if (disposable != null)
            {
                try { disposable.Dispose(); } catch (Exception ex) { AppLogger.Error("DisposeObject failed.", ex); }
            }
        }

        private static string GetBaseExceptionMessage(Exception exception)
        {
            // Walks down to the innermost exception, so a TargetInvocationException from
            // reflection that wraps a FileNotFoundException is reported as "FileNotFoundException:
            // ...".
            Exception current = exception;
            while (current.InnerException != null) current = current.InnerException;
            return current.GetType().Name + ": " + current.Message;
        }

        private void RaiseStatus(string message)
        {
            EventHandler<string> handler = StatusChanged;
            if (handler != null)
            {
                // A null message is sent as an empty string.
                handler(this, message ?? "");
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("ReapersCameraPreviewBridge");
            }
        }

        public void Dispose()
        {
            // A second Dispose does nothing; StopAsync completes synchronously, so GetResult does
            // not wait on any asynchronous work.
            if (disposed) return;
            try { StopAsync().GetAwaiter().GetResult(); } catch (Exception ex) { AppLogger.Error("Dispose failed.", ex); }
            disposed = true;
        }
    }
}
