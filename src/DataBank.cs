namespace CYMEVIK;

/// <summary>
/// Values shared between the pages: the display toggles, the latest reading from the device, the
/// device serial and the state of the running recording.
/// </summary>
public static class DataBank
{
    public static bool standartCheck = true;
    public static bool speedCheck = true;
    /// <summary>
    /// While set, MainPage drops the bytes that arrive from the device.
    /// </summary>
    public static bool infBlueCheck;

    public static float CurrentSpeed { get; private set; }
    public static float CurrentOdom { get; private set; }

    /// <summary>
    /// Entered in SettingPage and kept in Preferences; MainPage loads it at start.
    /// </summary>
    public static string DeviceSerial { get; set; } = "";

    /// <summary>
    /// Set while a recording runs, null otherwise.
    /// </summary>
    public static DateTime? RecordStartTime { get; set; }
    public static bool SpeedShotDoneThisRecording { get; set; }

    /// <summary>
    /// Raised once per recording, by the first pushed speed above zero.
    /// </summary>
    public static event Action? SpeedShotTriggered;

    public static void PushSpeed(float speed, float odometer)
    {
        CurrentSpeed = speed;
        CurrentOdom = odometer;
        if (RecordStartTime != null && !SpeedShotDoneThisRecording && speed > 0)
        {
            SpeedShotDoneThisRecording = true;
            SpeedShotTriggered?.Invoke();
        }
    }
}
