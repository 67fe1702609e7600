using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Renlato.Windows.Steam;

/// <summary>Stable element of the fixed Steam diagnosis table.</summary>
public enum SteamIssue
{
    /// <summary>No local issue.</summary>
    None,
    /// <summary>The installed client could not be discovered.</summary>
    ClientNotFound,
    /// <summary>The configured client installation is incomplete.</summary>
    ClientIncomplete,
    /// <summary>The Steam registry location could not be read.</summary>
    LocationUnreadable,
    /// <summary>Selected local metadata is missing.</summary>
    MetadataMissing,
    /// <summary>Metadata is malformed.</summary>
    MalformedMetadata,
    /// <summary>Metadata exceeds the supported limit.</summary>
    MetadataTooLarge,
    /// <summary>A path or authority conversion is unsafe.</summary>
    UnsafePath,
    /// <summary>Local access was denied.</summary>
    AccessDenied,
    /// <summary>A local read failed without parser details.</summary>
    ReadFailed,
    /// <summary>No local state lookup is supported.</summary>
    UnknownState,
    /// <summary>Steam reported a transfer or staging operation.</summary>
    PendingTransfer,
    /// <summary>No safe selected install folder exists.</summary>
    InstallFolderMissing,
    /// <summary>No safe local executable was found.</summary>
    ExecutableMissing,
    /// <summary>A local executable exists but was not authenticated.</summary>
    ExecutableUnverified,
    /// <summary>More than one manifest claims the same app.
    /// </summary>
    DuplicateManifests,
    /// <summary>A selected manifest installdir belongs to another app.</summary>
    WrongAppId,
    /// <summary>No catalog title was selected to look for.</summary>
    NoCatalog,
}

/// <summary>Requestable application action.</summary>
public enum SteamAction { Install, Run }

/// <summary>Application interpretation of a local Steam state value.</summary>
public enum SteamInstallState { SteamMissing, Missing, Installed, Incomplete, NeedsAttention, Ambiguous }
