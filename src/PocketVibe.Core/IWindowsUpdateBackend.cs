namespace PocketVibe.Core;
/// <summary>Windows binary updates through the digest-verifying Velopack channel.</summary>
public interface IWindowsUpdateBackend
{
    bool Ready { get; }
    Task<WindowsRelease?> Check(int? clientBuild, int? targetBuild);
    Task Download(WindowsRelease release, Action<int> progress, CancellationToken cancellation);
    void Apply(WindowsRelease release);
}
