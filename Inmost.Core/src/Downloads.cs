/*
 * Names the events a download handles and the phases it moves through.
 */
namespace Inmost.Core;

public enum DownloadEvent { Press, Progress, Finished, Failed }

public enum DownloadPhase { Idle, Downloading, Done, Failed }
