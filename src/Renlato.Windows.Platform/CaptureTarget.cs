/*
 * Declares a two-value enumeration, Direct or Picker, with no attached behavior.
 */
namespace Renlato.Windows.Platform;

public enum CaptureTarget
{
    Direct,
    Picker,
}
