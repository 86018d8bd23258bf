namespace GarneZo.Launcher.Core;

/// <summary>
/// Speed & ETA from a rolling window of byte deltas.
///
/// <see cref="Credit"/> tells the meter to discount bytes it did not actually transfer,
/// which would otherwise count as a speed spike and wreck the ETA.
///
/// Deliberately not thread-safe: one meter per progress reporter.
/// </summary>
public sealed class TransferMeter
{
    public TimeSpan Window { get; init; } = TimeSpan.FromSeconds(5);

    private readonly Queue<(DateTime At, long Done)> _samples = new();
    private (DateTime At, long Done) _last;
    private long _credit;

    public void Credit(long bytes) => _credit += Math.Max(0, bytes);

    public void Add(long bytesDone, DateTime now)
    {
        // Credit is subtracted from every later sample. Example: a sample at 0, then 600 credited,
        // then a sample at 1000 counts as 400.
        _last = (now, bytesDone - _credit);
        _samples.Enqueue(_last);
        // At least two samples are always kept, even when older than Window, so a stalled transfer
        // still has a span to measure.
        while (_samples.Count > 2 && now - _samples.Peek().At > Window)
        {
            _samples.Dequeue();
        }
    }

    /// <summary>0 until at least 250 ms and two samples exist; never negative.</summary>
    public double BytesPerSecond
    {
        get
        {
            if (_samples.Count < 2)
            {
                return 0;
            }

            (DateTime At, long Done) oldest = _samples.Peek();
            double seconds = (_last.At - oldest.At).TotalSeconds;
            // Example: 5,000,000 bytes over 2 s gives 2,500,000 B/s. A drop caused by a late
            // credit clamps to 0.
            return seconds < 0.25 ? 0 : Math.Max(0, (_last.Done - oldest.Done) / seconds);
        }
    }

    public TimeSpan? Remaining(long bytesLeft)
    {
        double speed = BytesPerSecond;
        // Null while no speed is known. Example: 10,000,000 bytes left at 2,500,000 B/s gives 4 s.
        return speed > 0 ? TimeSpan.FromSeconds(Math.Max(0, bytesLeft) / speed) : null;
    }
}
