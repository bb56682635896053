/*
 * Lists four image source kinds: none, file, URL and unsupported.
 */
namespace Prilalor.Core.Capture;

internal enum ImageSourceKind
{
    None,
    File,
    Url,
    Unsupported,
}
