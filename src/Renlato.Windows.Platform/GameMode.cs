/*
 * Declares two enums: GameMode with three values, and GameWindowMatch distinguishing None, One and
 * Several.
 */
namespace Renlato.Windows.Platform;

public enum GameMode
{
    Check,
    Install,
    Open,
}

public enum GameWindowMatch
{
    None,
    One,
    Several,
}
