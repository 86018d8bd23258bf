/*
 * Decides how long to wait before retrying an update, keeping separate counts for ordinary
 * failures and for integrity failures tied to one sequence number.
 */
namespace GarneZo.Launcher.Core;

public sealed class RetrySchedule
{
	public const int MaxIntegrityRetries = 3;

	public static readonly Backoff IntegrityBackoff = new(
		TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(60));

	private int _failures;

	private int _integrityFailures;

	private long? _integritySequence;

	private DateTime _integrityNotBefore;

	public int Failures => _failures;

	public int IntegrityFailures => _integrityFailures;

	/// <summary>
	/// Integrity failures restart at 1 when the sequence changes and wait 30, 60, 60 minutes, then
	/// null once past three; ordinary failures wait 15 s, 30 s, 60 s, doubling to a 5-minute cap,
	/// and only UpToDate or Manual resets them.
	/// </summary>
	public TimeSpan? After(UpdateGateState state, bool integrity, long sequence, DateTime utcNow)
	{
		if (state == UpdateGateState.UpToDate)
		{
			_failures = 0;
			_integrityFailures = 0;
			_integritySequence = null;
			return null;
		}

		if (!UpdateGate.RetriesByItself(state))
		{
			return null;
		}

		if (integrity)
		{
			if (_integritySequence != sequence)
			{
				_integritySequence = sequence;
				_integrityFailures = 0;
			}

			_integrityFailures++;
			if (_integrityFailures > MaxIntegrityRetries)
			{
				return null;
			}

			TimeSpan delay = IntegrityBackoff.Delay(_integrityFailures);
			_integrityNotBefore = utcNow + delay;
			return delay;
		}

		_failures++;
		return UpdateGate.RetryBackoff.Delay(_failures);
	}

	public bool HoldsDownload(long sequence, DateTime utcNow)
	{
		return _integritySequence == sequence && _integrityFailures > 0 && (_integrityFailures > MaxIntegrityRetries || utcNow < _integrityNotBefore);
	}

	/// <summary>
	/// Null when nothing is held or retries are exhausted; an exhausted hold lasts until the
	/// sequence changes or UpToDate resets it.
	/// </summary>
	public TimeSpan? ResumesIn(long sequence, DateTime utcNow)
	{
		if (!HoldsDownload(sequence, utcNow) || _integrityFailures > MaxIntegrityRetries)
		{
			return null;
		}

		return _integrityNotBefore - utcNow;
	}

	public void Manual()
	{
		_failures = 0;
	}
}
