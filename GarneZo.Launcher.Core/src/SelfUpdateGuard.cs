/*
 * Limits how many times a self-update to a given sequence number is started, by keeping the
 * sequence and its attempt count in a small JSON file. TryBegin checks Allows and then records one
 * more attempt, so a third start for the same sequence is refused while a new sequence starts
 * again at 1.
 */
using System.Text.Json;

namespace GarneZo.Launcher.Core;

public sealed class SelfUpdateGuard
{
	private readonly string _path;

	public const int MaxAttempts = 2;

	public SelfUpdateGuard(string path)
	{
		_path = path;
	}

	public bool TryBegin(long sequence)
	{
		if (!Allows(sequence))
		{
			return false;
		}

		var (recorded, attempts) = Read();
		return Write(sequence, ((recorded == sequence) ? attempts : 0) + 1);
	}

	public bool Allows(long sequence)
	{
		var (recorded, attempts) = Read();
		// A file that exists but cannot be read or parsed blocks every sequence until Clear
		// deletes it; a missing file reads as sequence 0 with no attempts and allows any sequence.
		if (!recorded.HasValue)
		{
			return false;
		}

		return recorded != sequence || attempts < MaxAttempts;
	}

	public void Clear()
	{
		try
		{
			if (File.Exists(_path))
			{
				File.Delete(_path);
			}
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
		}
	}

	private (long? Sequence, int Attempts) Read()
	{
		try
		{
			if (!File.Exists(_path))
			{
				return (Sequence: 0L, Attempts: 0);
			}

			using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(_path));
			JsonElement root = doc.RootElement;
			return (Sequence: root.GetProperty("sequence").GetInt64(), Attempts: root.GetProperty("attempts").GetInt32());
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException || ex is FormatException)
		{
			return (Sequence: null, Attempts: MaxAttempts);
		}
	}

	private bool Write(long sequence, int attempts)
	{
		try
		{
			// GetFullPath gives a bare file name a directory, so GetDirectoryName does not return
			// an empty string.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
			File.WriteAllText(_path, JsonSerializer.Serialize(new
			{
				sequence = sequence,
				attempts = attempts,
				startedUtc = DateTime.UtcNow
			}));
			return true;
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			return false;
		}
	}
}
