using System.Text;

namespace GarneZo.Launcher.Core;

public static class Bundled
{
	public const string ServersJson = "servers.json";

	public const string ClientPatchJson = "client-patch.json";

	public const string NewsJson = "news.json";

	public static readonly string[] Scripts = new string[1] { "launch_official.ps1" };

	public static readonly string[] RetiredScripts = new string[2] { "quavetec_firewall.ps1", "client_firewall.ps1" };

	/// <summary>
	/// Resources are named "bundled/" plus the file name. Returns null when the resource is absent.
	/// </summary>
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
		byte[] array = Bytes(name);
		if (array == null)
		{
			return null;
		}

		return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetString(StripBom(array));
	}

	private static byte[] StripBom(byte[] b)
	{
		// Drops a leading UTF-8 byte order mark (EF BB BF) so it does not end up as U+FEFF in the
		// text.
		if (b.Length < 3 || b[0] != 239 || b[1] != 187 || b[2] != 191)
		{
			return b;
		}

		return b[3..];
	}

	public static string ExtractScripts(string dir)
	{
		Directory.CreateDirectory(dir);
		string[] scripts = Scripts;
		foreach (string text in scripts)
		{
			byte[] array = Bytes(text) ?? throw new FileNotFoundException("bundled script missing from the launcher", text);
			string path = Path.Combine(dir, text);
			// Rewrites only when the content differs. The read-only attribute is cleared first,
			// because writing over a read-only file throws.
			if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(array))
			{
				if (File.Exists(path))
				{
					File.SetAttributes(path, FileAttributes.Normal);
				}

				File.WriteAllBytes(path, array);
			}
		}

		string[] retiredScripts = RetiredScripts;
		// Scripts no longer shipped are removed so stale copies do not stay behind.
		foreach (string path2 in retiredScripts)
		{
			string text2 = Path.Combine(dir, path2);
			if (File.Exists(text2))
			{
				File.SetAttributes(text2, FileAttributes.Normal);
				File.Delete(text2);
			}
		}

		return dir;
	}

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
