/*
 * Declares the five named outcomes a heartbeat check can return.
 */
namespace LormeLio;

/// <summary>Internal watchdog outcome.</summary>
internal enum HeartbeatAction
{
    Ok,
    SleepReset,
    Waiting,
    WarnHang,
    KillHung,
}
