/*
 * Declares reading a BrowserAddress from a window handle under a given rule.
 */
namespace Roost.Windows.BrowserContext;

public interface IBrowserAddressReader
{
    BrowserAddress Read(IntPtr windowHandle, BrowserAddressRule rule);
}
