using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>PC Boost's cards in the protection overview: free space on the Windows drive, and
/// temporary files piling up.</summary>
internal sealed class BoostProtectionSource : IProtectionSource
{
    /// <summary>Same limit as Smart boost's note.</summary>
    private const long TempLimit = 1L * 1024 * 1024 * 1024;

    public string Name => "PC Boost";

    public async Task<IReadOnlyList<ProtectionItem>> CheckAsync(CancellationToken ct)
    {
        var list = new List<ProtectionItem>();

        var (free, total) = SystemStatus.Disk();
        // A drive that reports zero total size gets no card at all. This also keeps the division
        // below from dividing by zero.
        if (total > 0)
        {
            double share = (double)free / total;
            var drive = SystemStatus.SystemDrive.TrimEnd('\\');
            // For example, 40 GB free of 500 GB gives 0.08. That is below 0.10, so it is Notice;
            // below 0.05 it would be Warn.
            var low = share < 0.10;
            list.Add(new ProtectionItem("boost.disk", "Free space on " + drive,
                $"{Fmt.Bytes(free)} free of {Fmt.Bytes(total)}.",
                share < 0.05 ? Severity.Warn : low ? Severity.Notice : Severity.Good, 5)
            {
                FixLabel = low ? "Free up space" : null,
                Fix = low ? _ => { Navigator.Go("storage"); return Task.FromResult(false); } : null,
                Advice = low ? "Windows slows down and updates fail when the drive is nearly full. Clean temporary files or remove big files you no longer need." : null,
            });
        }

        var (temp, _) = await MemoryBoost.UserTempSizeAsync(ct);
        // The test is strictly greater than 1 GiB (1,073,741,824 bytes), so exactly 1 GiB still
        // counts as Good.
        var many = temp > TempLimit;
        list.Add(new ProtectionItem("boost.temp", "Temporary files", Fmt.Bytes(temp) + " of temporary files.",
            many ? Severity.Notice : Severity.Good, 3)
        {
            FixLabel = many ? "Clean" : null,
            Fix = many ? _ => { Navigator.Go("boost"); return Task.FromResult(false); } : null,
            Advice = many ? "Clean them in PC Boost or Storage > Deep cleanup." : null,
        });
        return list;
    }
}
