/*
 * Immutable admin operation outcome; Fail yields an unsuccessful result with null Output.
 */
namespace Verity.Installer.Admin
{
    public sealed record AdminResult(
        bool Success,
        string Message,
        string? Output = null)
    {
        public static AdminResult Fail(string message)
            => new(false, message);
    }
}
