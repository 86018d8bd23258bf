/*
 * Reads files embedded in the assembly under the bundled/ prefix and copies the launcher's
 * PowerShell scripts out to a folder. ExtractScripts rewrites a script only when the copy on disk
 * is missing or differs, and deletes scripts listed as retired.
 */
using System.Text;

namespace GarneZo.Launcher.Core;

public static class Bundled
{
	public const string ServersJson = "servers.json";

	public const string ClientPatchJson = "client-patch.json";

	public const string NewsJson = "news.json";

	public static readonly string[] Scripts = new string[1] { "launch_official.ps1" };

	public static readonly string[] RetiredScripts = new string[2] { "quavetec_firewall.ps1", "client_firewall.ps1" };

	public static byte[] Bytes(string name)
	{
		using Stream stream = typeof(Bundled).Assembly.GetManifestResourceStream("bundled/" + name);
		if (stream == null)
		{
			return null;
		}

		using MemoryStream memoryStream = new MemoryStream();
		stream.CopyTo(memoryStream);
		return memoryStream.ToArray();
	}

	public static string Text(string name)
	{
		byte[] bytes = Bytes(name);
		if (bytes == null)
		{
			return null;
		}

		// GetString does not drop a byte-order mark by itself, so StripBom removes the three UTF-8
		// BOM bytes first; otherwise the text would begin with U+FEFF.
		return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetString(StripBom(bytes));
	}

	private static byte[] StripBom(byte[] b)
	{
		if (b.Length < 3 || b[0] != 239 || b[1] != 187 || b[2] != 191)
		{
			return b;
		}

		return b[3..];
	}

	public static string ExtractScripts(string dir)
	{
		Directory.CreateDirectory(dir);
		foreach (string name in Scripts)
		{
			byte[] content = Bytes(name) ?? throw new FileNotFoundException("bundled script missing from the launcher", name);
			string path = Path.Combine(dir, name);
			if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(content))
			{
				if (File.Exists(path))
				{
					// Clearing attributes such as read-only lets the overwrite succeed.
					File.SetAttributes(path, FileAttributes.Normal);
				}

				File.WriteAllBytes(path, content);
			}
		}

		foreach (string name in RetiredScripts)
		{
			string path = Path.Combine(dir, name);
			if (File.Exists(path))
			{
				File.SetAttributes(path, FileAttributes.Normal);
				File.Delete(path);
			}
		}

		return dir;
	}

	/// <summary>
	/// A script missing from the resources throws FileNotFoundException, which is an IOException,
	/// so it is also reported here as false with the exception.
	/// </summary>
	public static bool TryExtractScripts(string dir, out Exception error)
	{
		try
		{
			ExtractScripts(dir);
			error = null;
			return true;
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			error = ex;
			return false;
		}
	}
}
