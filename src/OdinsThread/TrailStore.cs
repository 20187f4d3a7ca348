using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OdinsThread;

/// <summary>
/// Reads and writes a trail as a small binary file, one per character and world: a header, then each
/// point as two 32-bit floats for its position, a double for its time and a byte of flags.
/// </summary>
internal static class TrailStore
{
	/// <summary>Distinguishes a trail file from someone else's, and from an older format of our own.</summary>
	private const uint Magic = 0x5248_544F;   // 'OTHR' as bytes on disk
	/// <summary>
	/// Any other value is refused by Load rather than read with the wrong layout.
	/// </summary>
	private const int FormatVersion = 1;

	internal static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "OdinsThread");

	/// <summary>Named from the character and the world, so one character's past never shadows another's.</summary>
	internal static string PathFor(PlayerProfile profile, ZNet net)
	{
		if (profile == null || net == null)
		{
			// Without a character or a world there is nothing to name the file after, and nothing is
			// written.
			return null;
		}

		string world = net.GetWorldName();
		if (string.IsNullOrEmpty(world))
		{
			return null;
		}

		string file = profile.GetFilename();
		// Falls back to the display name when the profile has no file name.
		if (string.IsNullOrEmpty(file))
		{
			file = profile.GetName();
		}

		// UID as well as name: worlds are recreated, and a recreated world must not inherit its
		// predecessor's past.
		string name = $"{Clean(file)}__{Clean(world)}_{net.GetWorldUID():x}.thread";
		return Path.Combine(Folder, name);
	}

	internal static List<TrailPoint> Load(string path)
	{
		List<TrailPoint> points = new();
		if (!File.Exists(path))
		{
			return points;
		}

		using BinaryReader r = new(File.OpenRead(path));
		// A wrong header throws instead of returning empty, so a caller cannot mistake a foreign
		// file for no trail.
		if (r.ReadUInt32() != Magic)
		{
			throw new InvalidDataException("not an Odin's Thread file");
		}

		int version = r.ReadInt32();
		if (version != FormatVersion)
		{
			throw new InvalidDataException($"file version {version}, this build reads {FormatVersion}");
		}

		int count = r.ReadInt32();
		// Bounds the allocation below before any point is read from a damaged or foreign file.
		if (count < 0 || count > 10_000_000)
		{
			throw new InvalidDataException($"implausible point count {count}");
		}

		// A file shorter than count says throws EndOfStreamException partway through the loop.
		points.Capacity = count;
		for (int i = 0; i < count; i++)
		{
			points.Add(new TrailPoint
			{
				X = r.ReadSingle(),
				Z = r.ReadSingle(),
				Time = r.ReadDouble(),
				Flags = r.ReadByte()
			});
		}

		return points;
	}

	/// <summary>Written to a neighbour and renamed into place, so a crash cannot leave half a file.</summary>
	internal static void Save(string path, List<TrailPoint> points)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));

		// The temporary file sits beside the target, in the same folder, so the rename stays on
		// one volume.
		string temp = path + ".tmp";
		using (BinaryWriter w = new(File.Create(temp)))
		{
			w.Write(Magic);
			w.Write(FormatVersion);
			w.Write(points.Count);
			foreach (TrailPoint p in points)
			{
				w.Write(p.X);
				w.Write(p.Z);
				w.Write(p.Time);
				w.Write(p.Flags);
			}
		}

		// File.Move does not overwrite, so an existing file is replaced instead; no backup is kept.
		if (File.Exists(path))
		{
			File.Replace(temp, path, null);
		}
		else
		{
			File.Move(temp, path);
		}
	}

	internal static void Delete(string path)
	{
		if (File.Exists(path))
		{
			File.Delete(path);
		}
	}

	private static string Clean(string s)
	{
		StringBuilder sb = new(s.Length);
		char[] bad = Path.GetInvalidFileNameChars();
		foreach (char c in s)
		{
			sb.Append(Array.IndexOf(bad, c) >= 0 ? '-' : c);
		}

		// Trimmed so that leading or trailing spaces do not end up in a file name.
		return sb.ToString().Trim();
	}
}
