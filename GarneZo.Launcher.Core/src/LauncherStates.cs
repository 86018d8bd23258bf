namespace GarneZo.Launcher.Core;

/// <summary>
/// Each enum's default value is its first member: None here, Ok and Checking below. An unset field
/// of these types therefore reads as that member.
/// </summary>
public enum AutoUpdateAction { None, Download, Restart, WaitForGame }

public enum CharactersStatus { Ok, SignedOut, Unavailable }

public enum ClientStatus { Ready, NeedsInstall, NeedsUpdate }

public enum LoginFailure { None, Network, Server, Session, Banned, Maintenance, TooManyAttempts }

public enum LoginOutcome { Succeeded, InvalidCredentials, NotOffered, Failed }

public enum NewsSource { Site, Cache, Bundled, None }

public enum PlannedState { Unchanged, Download, Staged }

public enum SessionState { Playing, LoggedOut, Revoked, Banned, Unknown }

public enum SlotState { Ready, NeedsAccount, Open, Starting, Waiting, Updating }

public enum StatusLevel { Good, Fair, Poor, Offline }

public enum TicketFailure { None, Busy, Network, Server }

public enum TicketOutcome { Issued, NotOffered, Failed }

public enum TokenWrite { Written, Unsupported, Failed }

public enum TrayAction { None, HideToTray, Restore, Exit }

public enum UpdateGateState { Checking, Downloading, Pending, Restart, UpToDate, Offline, Refused, Failed, Folder, Paused }
