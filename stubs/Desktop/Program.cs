// Stands in for the Codex desktop app: a process named Codex that waits until it is ended,
// so that WindowsDesktopApplication can find, quit, kill and launch a real process.
System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
