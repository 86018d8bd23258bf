/*
 * Keeps a signed-in account and refresh token between launches, encrypted with Windows DPAPI for
 * the current user, plus a random device id in plain text beside it. Save serializes to JSON,
 * encrypts through Run and writes by temp file and rename; Load reverses that and deletes a file
 * it cannot use. Stores for both slots in one folder share device.id. Off Windows, Protect and
 * Unprotect return null, so Save fails and Load deletes any file it finds.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarneZo.Launcher.Core;

public sealed record SavedAccount(string Account, string Refresh, string DeviceId);

public sealed class AccountStore
{
	/// <summary>
	/// These lowercase names are the JSON keys, matched by exact case when read; a file with other
	/// keys loads with null fields and is deleted.
	/// </summary>
	private sealed record Stored(string account, string refresh, string deviceId);

	private struct DataBlob
	{
		public int Size;

		public nint Data;
	}

	/// <summary>
	/// Makes both crypt32 calls fail rather than show a prompt.
	/// </summary>
	private const int UiForbidden = 1;

	/// <summary>
	/// Data protected with other entropy bytes will not decrypt with these, so changing them makes
	/// Load delete existing account files.
	/// </summary>
	private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarneZo.Launcher/account.bin/v1");

	public const string FileName = "account.bin";

	public const string Client2FileName = "account2.bin";

	public const string DeviceFileName = "device.id";

	public string Dir { get; }

	public string Name { get; }

	public string FilePath => Path.Combine(Dir, Name);

	public string DevicePath => Path.Combine(Dir, DeviceFileName);

	public AccountStore(string dir = null, string name = FileName)
	{
		Dir = dir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarneZo");
		if (name != FileName && name != Client2FileName)
		{
			throw new ArgumentException("unknown account file", "name");
		}

		Name = name;
	}

	public static AccountStore ForClient(int slot, string dir = null)
	{
		// Any slot other than 2, including 0 or negatives, maps to the first account file.
		return new AccountStore(dir, (slot == 2) ? Client2FileName : FileName);
	}

	/// <summary>
	/// Returns null when no file exists. A file is deleted if it cannot be decrypted or parsed, or
	/// if it lacks a non-empty account, a refresh token or a valid device id; one that cannot be
	/// read is kept.
	/// </summary>
	public SavedAccount Load()
	{
		try
		{
			if (!File.Exists(FilePath))
			{
				return null;
			}

			// An empty or undecryptable file gives null here, which skips parsing and reaches
			// Forget.
			byte[] json = Unprotect(File.ReadAllBytes(FilePath));
			Stored stored = ((json == null) ? null : JsonSerializer.Deserialize<Stored>(json));
			string account;
			if (stored != null)
			{
				account = stored.account;
				if (account != null && account.Length > 0)
				{
					string refresh = stored.refresh;
					if (refresh != null && refresh.Length > 0 && IsDeviceId(stored.deviceId))
					{
						return new SavedAccount(account, refresh, stored.deviceId);
					}
				}
			}
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			// The file could not be read this time; it stays for the next try.
			return null;
		}
		catch (JsonException)
		{
		}

		Forget();
		return null;
	}

	public bool Save(SavedAccount account)
	{
		try
		{
			// The existing file is replaced only after encryption succeeds.
			byte[] blob = Protect(JsonSerializer.SerializeToUtf8Bytes(new Stored(account.Account, account.Refresh, account.DeviceId)));
			if (blob == null)
			{
				return false;
			}

			WriteAtomic(FilePath, blob);
			return true;
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			return false;
		}
	}

	public void Forget()
	{
		try
		{
			File.Delete(FilePath);
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
		}
	}

	public string DeviceId()
	{
		try
		{
			if (File.Exists(DevicePath))
			{
				// Trimming lets a file that ends in a newline still pass the check.
				string stored = File.ReadAllText(DevicePath).Trim();
				if (IsDeviceId(stored))
				{
					return stored;
				}
			}
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
		}

		// Sixteen random bytes give the 32 lowercase hex digits IsDeviceId expects; if the write
		// fails the id is still returned but not stored, so a later call makes a new one.
		string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
		try
		{
			WriteAtomic(DevicePath, Encoding.ASCII.GetBytes(id));
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
		}

		return id;
	}

	public static string DeviceName()
	{
		string machineName = Environment.MachineName;
		if (machineName.Length <= 64)
		{
			return machineName;
		}

		return machineName.Substring(0, 64);
	}

	public static bool IsDeviceId(string id)
	{
		if (id != null && id.Length == 32)
		{
			// IsHexDigit accepts both cases, so an uppercase id from the file passes and is
			// returned unchanged.
			return id.All(Uri.IsHexDigit);
		}

		return false;
	}

	private void WriteAtomic(string path, byte[] bytes)
	{
		Directory.CreateDirectory(Dir);
		// The target is replaced only after the whole content is in the .tmp sibling; a failed
		// write leaves the old file as it was.
		string temp = path + ".tmp";
		File.WriteAllBytes(temp, bytes);
		File.Move(temp, path, overwrite: true);
	}

	public static byte[] Protect(byte[] plain)
	{
		return Run(plain, Entropy, protect: true);
	}

	public static byte[] Unprotect(byte[] blob)
	{
		return Run(blob, Entropy, protect: false);
	}

	public static byte[] ProtectWith(byte[] plain, byte[] entropy)
	{
		return Run(plain, entropy, protect: true);
	}

	private static byte[] Run(byte[] input, byte[] entropyBytes, bool protect)
	{
		// Empty input returns null before any native call.
		if (!OperatingSystem.IsWindows() || input.Length == 0)
		{
			return null;
		}

		// Pinned so the addresses passed to native code stay valid during the call; released in
		// finally.
		GCHandle inputHandle = GCHandle.Alloc(input, GCHandleType.Pinned);
		GCHandle entropyHandle = GCHandle.Alloc(entropyBytes, GCHandleType.Pinned);
		DataBlob outputBlob = default(DataBlob);
		try
		{
			DataBlob inputBlob = new DataBlob
			{
				Size = input.Length,
				Data = inputHandle.AddrOfPinnedObject()
			};
			DataBlob entropyBlob = new DataBlob
			{
				Size = entropyBytes.Length,
				Data = entropyHandle.AddrOfPinnedObject()
			};
			// Protect stores the fixed description in the blob; unprotect passes 0 so the
			// description is not returned.
			if (!(protect ? CryptProtectData(ref inputBlob, "GarneZo", ref entropyBlob, 0, 0, UiForbidden, ref outputBlob) : CryptUnprotectData(ref inputBlob, 0, ref entropyBlob, 0, 0, UiForbidden, ref outputBlob)) || outputBlob.Data == 0)
			{
				return null;
			}

			byte[] result = new byte[outputBlob.Size];
			Marshal.Copy(outputBlob.Data, result, 0, outputBlob.Size);
			return result;
		}
		finally
		{
			// crypt32 allocates the output buffer, so it is copied out and then released with
			// LocalFree, on the failure path too when a buffer came back.
			if (outputBlob.Data != 0)
			{
				LocalFree(outputBlob.Data);
			}

			inputHandle.Free();
			entropyHandle.Free();
		}
	}

	[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool CryptProtectData(ref DataBlob data, string description, ref DataBlob entropy, nint reserved, nint prompt, int flags, ref DataBlob output);

	[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool CryptUnprotectData(ref DataBlob data, nint description, ref DataBlob entropy, nint reserved, nint prompt, int flags, ref DataBlob output);

	[DllImport("kernel32.dll")]
	private static extern nint LocalFree(nint mem);
}
