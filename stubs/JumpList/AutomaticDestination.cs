// Stand-in for the jump list library, which no registry serves: it reads the entries of an
// *.automaticDestinations-ms file, a compound file whose DestList stream lists the recent items.
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic
{
	public class DestListEntry
	{
		public DestListEntry(string path, DateTime lastModified)
		{
			Path = path;
			LastModified = lastModified;
		}

		/// <summary>The item's full path.</summary>
		public string Path { get; }

		/// <summary>When the item was last used, as UTC.</summary>
		public DateTime LastModified { get; }
	}

	public class AutomaticDestination
	{
		// DestList layout: a 32-byte header (format version, entry count, ...), then each entry:
		// 112 bytes of ids, names and numbers holding its last-used FILETIME at offset 100, 16 more
		// bytes from version 3 on, the path's length in UTF-16 characters, the path, and from
		// version 3 on 4 trailing bytes.
		private const int HeaderSize = 32;
		private const int EntryFixedSize = 112;
		private const int LastModifiedOffset = 100;

		public AutomaticDestination(string file)
		{
			using var root = RootStorage.OpenRead(file);
			using var stream = root.OpenStream("DestList");
			using var reader = new BinaryReader(stream, Encoding.Unicode);
			var version = reader.ReadInt32();
			var count = reader.ReadInt32();
			reader.ReadBytes(HeaderSize - 8);
			var entries = new List<DestListEntry>();
			for (var i = 0; i < count; i++)
			{
				var fixedPart = reader.ReadBytes(EntryFixedSize + (version >= 3 ? 16 : 0));
				var lastModified = DateTime.FromFileTimeUtc(BitConverter.ToInt64(fixedPart, LastModifiedOffset));
				var path = new string(reader.ReadChars(reader.ReadUInt16()));
				if (version >= 3)
					reader.ReadBytes(4);
				entries.Add(new DestListEntry(path, lastModified));
			}
			DestListEntries = entries;
		}

		public IReadOnlyList<DestListEntry> DestListEntries { get; }
	}
}
