/*
 * Records describing a Windows release, the running instance's update state, and update
 * request/reply messages. SoftwareVersion validates itself and reports which client builds it
 * supports. SoftwareState holds the installed version and an optional available one, with the
 * phase, progress and error. A reply may carry a SoftwareState.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PocketVibe.Core;

public sealed record SoftwareVersion(
	string Version,
	int Build,
	int Release,
	int Revision,
	int MinimumClient,
	int? MaximumClient = null)
{
	/// <summary>
	/// Derived from Build alone, so Build 42 gives "1.0.42"; it is left out of JSON.
	/// </summary>
	[JsonIgnore]
	public string PackageVersion => $"1.0.{Build}";

	/// <summary>
	/// A null MaximumClient means no upper bound: with minimum 3, client 7 passes and 2 fails.
	/// </summary>
	public bool Supports(int client) => client >= MinimumClient && client <= (MaximumClient ?? int.MaxValue);

	public void Validate()
	{
		// A null MaximumClient makes the lifted comparison false, so it passes; Version needs
		// three digit groups such as "2.10.0".
		if (Version is null || !Regex.IsMatch(Version, @"^\d+\.\d+\.\d+$", RegexOptions.CultureInvariant) ||
			Build <= 0 || Release <= 0 || Revision is < 0 or > 99999 ||
			MinimumClient <= 0 || MaximumClient < MinimumClient) throw new InvalidDataException("Invalid Windows release version.");
	}
}

public sealed record SoftwareState(
	string Instance,
	int Pid,
	long UpdatedAt,
	SoftwareVersion Installed)
{
	public string Platform => "windows";

	public bool SupportsAutomatic => false;

	public bool Automatic => false;

	public string Phase { get; init; } = "idle";

	public SoftwareVersion? Available { get; init; }

	public int? ClientBuild { get; init; }

	public int? TargetBuild { get; init; }

	public double? Progress { get; init; }

	public long? CheckedAt { get; init; }

	public string? Error { get; init; }

	[JsonIgnore]
	public bool Busy => Phase is "checking" or "downloading" or "preparing" or "installing";
}

public sealed record UpdateParameters(
	string Action,
	int ClientBuild,
	double CreatedAt,
	int? TargetBuild = null,
	bool? Automatic = null);
public sealed record UpdateRequest(string Id, string Method, UpdateParameters Params);
public sealed record UpdateReply(string Id, bool Ok, SoftwareState? Data = null, string? Error = null, bool? Uncertain = null);
