namespace CYMEVIK.Controls;

// Объявление команд и свойств кастомного элемента камеры
public class CameraPreview : View
{
    // Событие срабатывает когда файл записан — передаёт URI сохранённого видео
    public event EventHandler<string>? RecordingSaved;

    // Событие срабатывает при ошибке записи
    public event EventHandler<string>? RecordingFailed;

    // Флаг состояния записи — видно из Handler
    public bool IsRecording { get; internal set; }

    // Команда из MainPage: начать запись видео
    public void StartRecording()
    {
#if ANDROID
        (Handler as CameraPreviewHandler)?.StartRecording();
#endif
    }

    // Команда из MainPage: остановить и сохранить запись
    public void StopRecording()
    {
#if ANDROID
        (Handler as CameraPreviewHandler)?.StopRecording();
#endif
    }

    // Вызывается из Handler (Android поток) — переключаем на UI поток
    internal void RaiseSaved(string uri) =>
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(
            () => RecordingSaved?.Invoke(this, uri));

    /// <summary>
    /// Marshals onto the main thread, so RecordingFailed handlers may touch UI directly.
    /// </summary>
    internal void RaiseFailed(string error) =>
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(
            () => RecordingFailed?.Invoke(this, error));

    // Команда: сделать скриншот
    public void CaptureScreenshot()
    {
#if ANDROID
        (Handler as CameraPreviewHandler)?.CaptureScreenshot();
#endif
    }
}
