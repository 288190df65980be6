/*
 * Holds the saved pairing settings, which Migrate moves off the legacy sandbox relay and Validate
 * checks strictly, plus a record pairing a code with an id.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PocketVibe.Core;

public sealed record Configuration(string RelayURL, string MacToken, string CodexHome) {
    public Configuration Migrate() => RelayURL == Activation.LegacySandbox
        ? this with { RelayURL = Activation.Sandbox } : this;

    [JsonIgnore]
    public string HostId => MacToken.Split('_')[1];

    public void Validate() {
        // CodexHome must start with a drive letter and a slash or backslash, and no colon may
        // appear after that prefix.
        if (RelayURL is not (Activation.Production or Activation.Sandbox) ||
            !Regex.IsMatch(MacToken ?? "", "\\AM_[a-f0-9]{32}_[a-f0-9]{32}_[a-f0-9]{64}\\z") ||
            !Regex.IsMatch(CodexHome ?? "", "\\A[a-zA-Z]:[\\\\/]") ||
            CodexHome[2..].Contains(':')) throw new InvalidDataException("The saved pairing is invalid.");
    }
}

public sealed record Redemption(string Code, Guid Id);
