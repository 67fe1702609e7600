namespace Renlato.Windows.Platform;

/// <summary>
/// The host's test-only state switch. This build carries no test mode: every
/// argv token is ignored, so the binary keeps exactly its argv grammar.
/// </summary>
public static class DevTestMode
{
    /// <summary>
    /// As a const, this value is baked into assemblies that reference it.
    /// </summary>
    public const bool Compiled = false;

    /// <summary>Never arms the endpoint in this build.</summary>
    public static bool Parse(IEnumerable<string> args, PlatformEndpoint endpoint)
    {
        // Neither argument is read, so null args or endpoint never throws.
        return false;
    }
}
