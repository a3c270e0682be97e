using Il2CppInterop.Runtime;
using UnityEngine;

namespace DRGSMultiplayer.Game;

/// <summary>
/// Diagnostics helper: logs the stack trace for every Unity Error/Exception log line,
/// skipping an identical stack trace repeated within 2 seconds so spammy errors don't flood the log.
/// </summary>
internal static class UnityLogTap
{
    static Application.LogCallback? _cb;
    static string? _lastStack;
    static double _lastAt;

    public static void Install()
    {
        try
        {
            // Capture stack traces per log line FIRST (otherwise the handler reports "").
            Application.SetStackTraceLogType(LogType.Error, StackTraceLogType.ScriptOnly);
            Application.SetStackTraceLogType(LogType.Exception, StackTraceLogType.ScriptOnly);

            // The converted delegate is kept in a static field so it stays reachable while
            // subscribed.
            _cb = DelegateSupport.ConvertDelegate<Application.LogCallback>(OnLog);
            Application.logMessageReceived += _cb;
            Plugin.Log.LogInfo("[diag] Unity log tap installed (stack traces for game errors)");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[diag] Unity log tap failed: {e.Message}");
        }
    }

    static void OnLog(string condition, string stackTrace, LogType type)
    {
        try
        {
            // Only errors and exceptions are handled. Warnings and info lines pass through
            // untouched.
            if (type != LogType.Error && type != LogType.Exception) return;
            string st = string.IsNullOrWhiteSpace(stackTrace) ? "(no stack trace available)" : stackTrace.TrimEnd();
            double now = Time.realtimeSinceStartupAsDouble;
            // De-dup identical consecutive error bursts (within 2 seconds).
            if (st == _lastStack && now - _lastAt < 2.0) return;
            // Only the latest stack is remembered, so alternating errors A, B, A are each logged.
            _lastStack = st;
            _lastAt = now;
            string message = condition ?? "";
            // Long messages are cut to 160 characters. The full stack is still logged.
            if (message.Length > 160) message = message.Substring(0, 160) + "...";
            Plugin.Log.LogWarning($"[diag] stack for Unity {type} \"{message}\":\n{st}");
        }
        catch { /* never let logging throw */ }
    }
}
