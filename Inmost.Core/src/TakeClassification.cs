/*
 * Enumerations for a dictation take: rewrite engine, how capture ended, how a take ends, escape
 * and pause handling, dictation state and rewrite guard classes.
 */
namespace Inmost.Core;

public enum RewriteEngine { Rules, Local }

public enum CaptureEnd { Stopped, StopTimedOut, DeviceFailed }

public enum TakeEnd { Continue, Stop }

public enum EscapeAction { Ignore, Pause, Discard }

public enum PauseHold { Audio, Engine, Text }

public enum DictationState { Idle, Listening, Working, Paused, Problem }

public enum RewriteGuardClass
{
    SameWords,
    FewerWords,
    Reword,
}
