/*
 * Reads and builds 12-byte startup approval values. When bit 0 of the first byte is set, the entry
 * counts as disabled, and a missing or empty value counts as enabled.
 */
namespace Synolin.Uninstaller.Domain.Startup;

public static class StartupApprovalParser
{
    public static bool IsEnabled(byte[]? approvalBytes)
    {
        if (approvalBytes is null || approvalBytes.Length == 0) return true;
        return (approvalBytes[0] & 0x01) == 0;
    }

    public static byte[] BuildApprovalBytes(bool enable, DateTime utcNow)
    {
        var value = new byte[12];
        value[0] = enable ? (byte)0x02 : (byte)0x03;
        if (!enable)
        {
            // Disabled values carry the time as a FILETIME in bytes 4 to 11; a non-UTC time is
            // converted to UTC first.
            var fileTime = utcNow.Kind == DateTimeKind.Utc ? utcNow.ToFileTimeUtc() : utcNow.ToUniversalTime().ToFileTimeUtc();
            BitConverter.TryWriteBytes(value.AsSpan(4, 8), fileTime);
        }
        return value;
    }
}
