/*
 * Shows the back camera in a MAUI view on Android through CameraX, records video into the gallery
 * and saves still snapshots of the preview. Connecting the handler starts an asynchronous bind of
 * preview, video capture and an overlay effect. The recorder fields are set only once that
 * listener has run, so a recording call made before then does nothing. The overlay draw listener
 * paints date, device serial and speed from DataBank onto frames on its own thread. Results and
 * errors go back to the CameraPreview view through RaiseSaved, RaiseFailed and its IsRecording
 * flag, and disconnecting stops the recording, unbinds the camera and releases the overlay and its
 * thread.
 */
using Android.Content;
using Android.Graphics;
using Android.Hardware.Camera2;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using AndroidX.Camera.Video;
using AndroidX.Core.Content;
using Java.Lang;
using Java.Util;
using CYMEVIK.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Handlers;
using Uri = Android.Net.Uri;
using AndroidX.Camera.Lifecycle;
using AndroidX.Camera.Core;
using AndroidX.Camera.Effects;
using AndroidX.Core.Util;
using AndroidX.Lifecycle;
using IConsumer = AndroidX.Core.Util.IConsumer;
using Boolean = Java.Lang.Boolean;
using Exception = System.Exception;
using Color = Android.Graphics.Color;
using Paint = Android.Graphics.Paint;
using RectF = Android.Graphics.RectF;

namespace CYMEVIK.Controls
{
    public class CameraPreviewHandler : ViewHandler<CameraPreview, AndroidX.Camera.View.PreviewView>
    {
        /// <summary>
        /// Hands the static PropMapper to the base handler. It is built from ViewMapper with
        /// nothing added, so it maps no CameraPreview-specific properties.
        /// </summary>
        public CameraPreviewHandler() : base(PropMapper) { }

        protected override AndroidX.Camera.View.PreviewView CreatePlatformView()
            => new AndroidX.Camera.View.PreviewView(Context);

        protected override void ConnectHandler(AndroidX.Camera.View.PreviewView platformView)
        {
            base.ConnectHandler(platformView);
            // Starting the camera after base.ConnectHandler means PlatformView is already set when
            // the bind listener later hands its SurfaceProvider to the preview.
            StartCamera();
        }

        protected override void DisconnectHandler(AndroidX.Camera.View.PreviewView platformView)
        {
            // Each release step is wrapped on its own, so a throw from one doesn't skip the rest.
            // Unbinding before closing the effect stops the camera feeding it, and the GL thread
            // quits last because the effect works through a handler on that thread.
            try { _activeRecording?.Stop(); } catch { }
            try { _cameraProvider?.UnbindAll(); } catch { }
            try { _overlayEffect?.Close(); } catch { }
            try { _overlayThread?.QuitSafely(); } catch { }
            // Clearing these lets a later connect start fresh; StartRecording checks
            // _activeRecording, so leaving it set would block new recordings.
            _activeRecording = null;
            _overlayEffect = null;
            _overlayThread = null;
            base.DisconnectHandler(platformView);
        }

        /// <summary>
        /// The provider, capture, recorder, effect and thread fields are filled inside the
        /// StartCamera listener and stay null until the provider future completes; StartRecording's
        /// null check on _videoCapture relies on that.
        /// </summary>
        ProcessCameraProvider _cameraProvider;
        VideoCapture _videoCapture;
        Recorder _recorder;
        /// <summary>
        /// Non-null means a recording is running. StartRecording refuses a second one, and
        /// StopRecording, DisconnectHandler and a failed finalize event clear it.
        /// </summary>
        Recording _activeRecording;
        OverlayEffect _overlayEffect;
        HandlerThread _overlayThread;

        // CameraX: видео (FHD) + превью + OverlayEffect с часами/серийником/скоростью,
        // тот же кадр сохраняется и в видео и в фото.
        void StartCamera()
        {
            // GetInstance is asynchronous. The listener runs on the main executor, so PlatformView
            // and the activity are used on the UI thread, and Get() inside it returns the
            // completed result without blocking.
            var future = ProcessCameraProvider.GetInstance(Context);
            future.AddListener(new Runnable(() =>
            {
                try
                {
                    _cameraProvider = (ProcessCameraProvider)future.Get();

                    var preview = new Preview.Builder().Build();
                    preview.SetSurfaceProvider(
                        ContextCompat.GetMainExecutor(Context), PlatformView.SurfaceProvider);

                    // FHD is tried first. If the camera lacks it, the fallback picks the closest
                    // quality above SD, or the closest below SD if nothing above is supported.
                    var quality = QualitySelector.From(Quality.Fhd,
                        FallbackStrategy.HigherQualityOrLowerThan(Quality.Sd));
                    _recorder = new Recorder.Builder().SetQualitySelector(quality).Build();
                    _videoCapture = VideoCapture.WithOutput(_recorder);

                    // Наложение: GL-поток для Overlay-эффекта
                    _overlayThread = new HandlerThread("CymevikOverlayGL");
                    _overlayThread.Start();
                    // The overlay effect's work is posted to this dedicated thread's looper
                    // instead of the UI thread, which is why DisconnectHandler must quit it.
                    var handler = new Handler(_overlayThread.Looper);

                    _overlayEffect = new OverlayEffect(
                        3,
                        0,
                        handler, new OverlayErrorConsumer(this));
                    // Set before the group is bound, so no frame reaches the effect without a draw
                    // listener.
                    _overlayEffect.SetOnDrawListener(new OverlayDrawListener());

                    // The camera is tied to the current activity's lifecycle, so CameraX opens and
                    // closes it as that activity starts and stops.
                    var owner = Platform.CurrentActivity as ILifecycleOwner;

                    // Preview, video capture and the effect are bound together as one group in a
                    // single call.
                    var group = new UseCaseGroup.Builder()
                        .AddUseCase(preview)
                        .AddUseCase(_videoCapture)
                        .AddEffect(_overlayEffect)
                        .Build();

                    // Releases whatever this provider had bound before, so a reconnect replaces
                    // the old group instead of adding to it.
                    _cameraProvider.UnbindAll();
                    _cameraProvider.BindToLifecycle(owner, CameraSelector.DefaultBackCamera, group);
                }
                catch (Exception ex)
                {
                    // Any setup failure, including the cast of Get() or the bind itself, becomes a
                    // Failed event prefixed "StartCamera:". Fields set before the throw keep their
                    // values.
                    VirtualView?.RaiseFailed("StartCamera: " + ex.Message);
                }
            }), ContextCompat.GetMainExecutor(Context));
        }

        // Снимок кадра PreviewView (вместе с наложением) в галерею
        public void CaptureScreenshot()
        {
            try
            {
                // Bitmap copies what the preview shows right now. A null means no frame is
                // available yet, and that is reported instead of saving.
                var bmp = PlatformView.Bitmap;
                if (bmp == null)
                {
                    VirtualView?.RaiseFailed("Снимок: пустой кадр");
                    return;
                }
                // Exceptions from saving, such as a failing output stream, are caught below and
                // reported with the "Снимок:" prefix.
                SaveBitmapToGallery(bmp);
            }
            catch (Exception ex)
            {
                VirtualView?.RaiseFailed("Снимок: " + ex.Message);
            }
        }

        void SaveBitmapToGallery(Bitmap bmp)
        {
            // The timestamp has one-second resolution, so two snapshots within the same second get
            // the same display name.
            var name = $"CYMEVIK_{DateTime.Now:yyyyMMdd_HHmmss}";
            var values = new ContentValues();
            values.Put(MediaStore.IMediaColumns.DisplayName, name);
            values.Put(MediaStore.IMediaColumns.MimeType, "image/png");
            // RelativePath exists only from Android 10 (Q). On earlier versions the entry is
            // created without the Pictures/CYMEVIK subfolder.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
                values.Put(MediaStore.IMediaColumns.RelativePath, Android.OS.Environment.DirectoryPictures + "/CYMEVIK");

            var resolver = Context.ContentResolver;
            // If Insert returns null, nothing is written and no failure is raised, so the snapshot
            // is dropped without notice.
            var uri = resolver.Insert(MediaStore.Images.Media.ExternalContentUri, values);
            if (uri != null)
            {
                using (var os = resolver.OpenOutputStream(uri))
                {
                    // PNG is lossless, so the quality of 100 has no effect. Flush runs before the
                    // using block disposes the stream.
                    bmp.Compress(Bitmap.CompressFormat.Png, 100, os);
                    os.Flush();
                }
            }
        }

        // ---------------- Запись ----------------
        public void StartRecording()
        {
            // Does nothing before the camera has bound (_videoCapture still null) or while a
            // recording runs, so repeated taps start only one recording.
            if (_videoCapture == null || _activeRecording != null) return;
            try
            {
                var name = $"CYMEVIK_{DateTime.Now:yyyyMMdd_HHmmss}";
                var values = new ContentValues();
                values.Put(MediaStore.IMediaColumns.DisplayName, name);
                values.Put(MediaStore.IMediaColumns.MimeType, "video/mp4");
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
                    values.Put(MediaStore.IMediaColumns.RelativePath, Android.OS.Environment.DirectoryMovies + "/CYMEVIK");

                // The video goes through MediaStore into Movies/CYMEVIK on Android 10 and later.
                // It is named by the same second-resolution timestamp as snapshots.
                var options = new MediaStoreOutputOptions.Builder(
                        Context.ContentResolver, MediaStore.Video.Media.ExternalContentUri)
                    .SetContentValues(values).Build();

                // Audio is not enabled on the pending recording, so the file holds video only.
                // Events from the recording arrive on the main executor through
                // RecordEventConsumer.
                var pending = _recorder.PrepareRecording(Context, options);
                _activeRecording = pending.Start(
                    ContextCompat.GetMainExecutor(Context), new RecordEventConsumer(this));

                // IsRecording is set only after Start returns, so a throw from Start leaves the
                // view not recording.
                if (VirtualView != null) VirtualView.IsRecording = true;
            }
            catch (Exception ex)
            {
                VirtualView?.RaiseFailed("StartRecording: " + ex.Message);
            }
        }

        public void StopRecording()
        {
            // Stop only asks the recording to end; the Finalize event with the saved URI or error
            // arrives later in RecordEventConsumer. Clearing the field at once lets StartRecording
            // begin again right away. With nothing recording, this only resets IsRecording.
            try { _activeRecording?.Stop(); } catch { }
            _activeRecording = null;
            if (VirtualView != null) VirtualView.IsRecording = false;
        }

        /// <summary>
        /// Both forward to the view. OnFinalized passes null when the finalize event carries no
        /// output URI.
        /// </summary>
        internal void OnFinalized(string uri) => VirtualView?.RaiseSaved(uri);
        internal void OnError(string err) => VirtualView?.RaiseFailed(err);

        class RecordEventConsumer : Java.Lang.Object, IConsumer
        {
            private readonly CameraPreviewHandler _handler;
            public RecordEventConsumer(CameraPreviewHandler handler) => _handler = handler;
            public void Accept(Java.Lang.Object value)
            {
                // Only the Finalize event is handled; every other recording event type is ignored.
                if (value is VideoRecordEvent.Finalize f)
                {
                    if (f.HasError)
                    {
                        // The recording has ended, so the handler lets go of it and a later start
                        // records again, as the page that shows the error expects.
                        _handler.StopRecording();
                        _handler.OnError($"RecordError code={f.Error}");
                    }
                    else
                        _handler.OnFinalized(f.OutputResults?.OutputUri?.ToString());
                }
            }
        }

        class OverlayErrorConsumer : Java.Lang.Object, IConsumer
        {
            private readonly CameraPreviewHandler _handler;
            public OverlayErrorConsumer(CameraPreviewHandler handler) => _handler = handler;
            /// <summary>
            /// value is the Throwable the effect reports, and its string form becomes the message
            /// after "Overlay:".
            /// </summary>
            public void Accept(Java.Lang.Object value) => _handler.OnError($"Overlay: {value}");
        }

        /// <summary>
        /// Called by the overlay effect for each frame on the overlay thread. The four paints are
        /// built once and only their sizes change per frame.
        /// </summary>
        class OverlayDrawListener : Java.Lang.Object, AndroidX.Arch.Core.Util.IFunction
        {
            private readonly Paint _bg;
            private readonly Paint _border;
            private readonly Paint _label;
            private readonly Paint _value;

            public OverlayDrawListener()
            {
                // Alpha 200 of 255 gives a mostly opaque black box behind the text. The border and
                // labels are white, and the values are green in a bold monospace face.
                _bg = new Paint { AntiAlias = true, Color = Color.Argb(200, 0, 0, 0) };
                _bg.SetStyle(Paint.Style.Fill);
                _border = new Paint { AntiAlias = true, Color = Color.White };
                _border.SetStyle(Paint.Style.Stroke);
                _label = new Paint { AntiAlias = true, Color = Color.White };
                _label.SetTypeface(Typeface.Create(Typeface.Default, TypefaceStyle.Bold));
                _value = new Paint { AntiAlias = true, Color = Color.Argb(255, 50, 205, 50) };
                _value.SetTypeface(Typeface.Create(Typeface.Monospace, TypefaceStyle.Bold));
            }

            public Java.Lang.Object Apply(Java.Lang.Object input)
            {
                var canvas = input.JavaCast<AndroidX.Camera.Effects.Frame>().OverlayCanvas;
                // Clear mode erases the previous drawing, whereas a transparent colour drawn in
                // the default mode would leave it in place.
                canvas.DrawColor(Color.Transparent, PorterDuff.Mode.Clear);

                int canvasW = canvas.Width;   // ширина оверлея (= высота кадра)
                int canvasH = canvas.Height;  // высота оверлея (= ширина кадра)

                // Отрисовка в координатах экрана (портрет) с поворотом на 90°.
                canvas.Save();
                // Translating and then rotating by -90° maps a point (x, y) in the rotated system
                // to canvas (y, canvasH − x), so text drawn left to right runs up the canvas.
                canvas.Translate(0, canvasH);
                canvas.Rotate(-90f);

                int w = canvasH;   // ширина в координатах экрана
                int h = canvasW;   // высота в координатах экрана

                // Sizes scale with the screen-space width. For a 1920×1080 canvas, w = 1080, so
                // text is 43.2 px, padding 19.44, gap 12.96, top margin 96 (5% of h = 1920) and
                // border max(2, 2.59) = 2.59 px.
                float small = w * 0.04f;   // уменьшенный шрифт всех строк
                float pad = small * 0.45f;
                float gap = small * 0.30f;
                float margin = h * 0.05f;

                _label.TextSize = small;
                _value.TextSize = small;
                _border.StrokeWidth = System.Math.Max(2f, small * 0.06f);

                // Values are read from DataBank on every frame, so the overlay follows changes in
                // speed and serial. A blank serial shows a dashed placeholder.
                string dateStr = DateTime.Now.ToString("dd.MM.yyyy  HH:mm:ss");
                string serialStr = string.IsNullOrWhiteSpace(DataBank.DeviceSerial)
                    ? "CYMEVIK № -----" : "CYMEVIK № " + DataBank.DeviceSerial;
                string labelSpeed = "Скор: ";
                string valSpeed = DataBank.CurrentSpeed.ToString("F1") + " км/ч";

                float wDate = _label.MeasureText(dateStr);
                float wSerial = _value.MeasureText(serialStr);
                float wSpeed = _label.MeasureText(labelSpeed) + _value.MeasureText(valSpeed);
                // The box is as wide as the longest of the three rows, and the speed row is
                // measured as its two differently painted parts.
                float contentW = System.Math.Max(wDate, System.Math.Max(wSerial, wSpeed));

                var fm = _label.GetFontMetrics();
                // Ascent is negative, so Descent − Ascent is the full height of one line. The
                // label metrics are used for every row because both paints have the same text
                // size.
                float lineH = fm.Descent - fm.Ascent;   // одна строка в текущем масштабе

                float boxW = contentW + 2 * pad;
                // Three rows, two gaps between them, and padding above and below.
                float boxH = 3 * lineH + 2 * gap + 2 * pad;

                // The box is centred across the screen width and placed one margin below the top
                // edge.
                float left = (w - boxW) / 2f;
                float top = margin;
                float right = left + boxW;
                float bottom = top + boxH;

                float radius = small * 0.20f;
                var rect = new RectF(left, top, right, bottom);
                canvas.DrawRoundRect(rect, radius, radius, _bg);
                // The fill is drawn first and the stroke second on the same rect, so the border
                // stays on top.
                canvas.DrawRoundRect(rect, radius, radius, _border);

                float x = left + pad;
                // Subtracting Ascent moves the first baseline down so the tallest glyphs start
                // exactly pad below the box top. Each following baseline is one line plus one gap
                // lower.
                float yDate = top + pad - fm.Ascent;
                float ySerial = yDate + lineH + gap;
                float ySpeed = ySerial + lineH + gap;

                canvas.DrawText(dateStr, x, yDate, _label);
                canvas.DrawText(serialStr, x, ySerial, _value);
                canvas.DrawText(labelSpeed, x, ySpeed, _label);
                // The value starts where the label text ends, so both paints share one row.
                canvas.DrawText(valSpeed, x + _label.MeasureText(labelSpeed), ySpeed, _value);
                // Restore undoes the rotation so the transform doesn't carry past this draw.
                // Returning true tells the effect to use this overlay for the frame.
                canvas.Restore();
                return Boolean.True;
            }
        }

        /// <summary>
        /// Static, so it exists before any constructor passes it to the base handler.
        /// </summary>
        public static IPropertyMapper<CameraPreview, CameraPreviewHandler> PropMapper =
            new PropertyMapper<CameraPreview, CameraPreviewHandler>(ViewMapper);
    }
}
