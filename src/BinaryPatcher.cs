/*
 * Loads eight embedded byte resources as search/replace pairs, finds an asset file in the working
 * directory or a data subfolder, and patches it in place. replacer streams the file in fixed-size
 * blocks and records where each pattern starts, including matches that span two blocks. It writes
 * replacements only when exactly two matches were found, each for a different pattern. When that
 * fails, Main can reverse the pair array so each replacement becomes the search pattern, undoing
 * an earlier patch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

class BinaryPatcher
{
	const bool DEBUG = false;
	const int bufferSize = 65535;

	public static void showInfo()
	{
		Console.WriteLine(@"
Binary File Patcher 
       
bfpatch.exe source search replace [+ search replace] [+ ...]

Search occurrences of file ""search"" in ""source"" and binary replace it with file ""replace"".


Author: Sam Sample (author@mail.example)
Version: 0.1");
	}

	/// <summary>
	/// Compares length bytes of a1 from index 0 with a2 from secondOffset, walking backwards; a
	/// length of zero returns true. Callers pass buffer and pattern in either order.
	/// </summary>
	static bool safeCompare(byte[] a1, byte[] a2, int secondOffset, int length)
	{
		while (length-- > 0)
		{
			if (a1[length] != a2[length + secondOffset])
				return false;
		}

		return true;
	}

	/// <summary>
	/// pairs holds the search/replace data: even indices are patterns and odd indices are their
	/// replacements. The file is edited in place.
	/// </summary>
	public static bool replacer(byte[][] pairs, string outputFile)
	{
		//Create search list
		int matcherCount = pairs.Length / 2;

		// Per pattern, partial matches carried across block boundaries: each entry holds {pattern
		// bytes already matched, absolute file offset of the match start}.
		List<long[]>[] matchers = new List<long[]>[matcherCount];
		// Per pattern, absolute offsets of confirmed matches.
		List<long>[] pos = new List<long>[matcherCount];
		byte[][] patterns = new byte[matcherCount][];

		for (int i = 0; i < matcherCount; i++)
		{
			patterns[i] = pairs[i*2];
		}

	    byte[] buffer = new byte[bufferSize];

		using (FileStream file = new FileStream(outputFile, FileMode.Open, FileAccess.ReadWrite))
		{
			long length = file.Length;
    		long cnt = 0;

    		Console.Write("Searching: 0%");
			do
			{
				int chars = file.Read(buffer, 0, bufferSize);

				for (int c = 0; c < matcherCount; c++)
				{
					if (matchers[c] != null)
					{
						for (int m = matchers[c].Count; m-- > 0;)
						{
							// Bytes still needed to finish a carried match. For example, a 10-byte
							// pattern with 4 bytes matched at the end of the previous block gives
							// len 6: if the new block holds 6 or more bytes and they equal
							// pattern[4..9], the match is confirmed. A shorter block only advances
							// the matched count.
							int len = patterns[c].Length - (int)matchers[c][m][0];
			                int inBuffer = Math.Min(len, chars);

			                if (safeCompare(buffer, patterns[c], (int)matchers[c][m][0], inBuffer))
			                {
			                    if (inBuffer == len)
			                    {
			                        if (pos[c] == null)
			                            pos[c] = new List<long>();

				                    pos[c].Add(matchers[c][m][1]);
									// After a completed match, every pending partial match is
									// dropped, and setting c ends the outer loop as well.
									Array.Clear(matchers, 0, matcherCount);
									c = matcherCount;
			                        break;
			                    }
			                    else
			                    {
			                        matchers[c][m][0] += chars;
			                    }
						    }
			                else
			                {
			                    matchers[c].RemoveAt(m);
			                }
			            }
			        }
				}

	            for (int i = 0; i < chars; i++)
				{

					for (int n = 0; n < matcherCount; n++)
					{
			            if (patterns[n][0] == buffer[i])
			            {
			                // Compare only as much of the pattern as fits before the block ends.
			                int len = Math.Min(patterns[n].Length, chars - i);

			                if (safeCompare(patterns[n], buffer, i, len))
			                {
			                    if (len == patterns[n].Length)
			                    {
			                        if (pos[n] == null)
			                            pos[n] = new List<long>();

			                        // file.Position is the end of the current block, so this gives
			                        // the match's absolute start offset.
			                        pos[n].Add(file.Position - chars + i);
									Array.Clear(matchers, 0, matcherCount);
			                        // Skips past the matched bytes so overlapping matches are not
			                        // recorded; break stops testing other patterns at this byte.
			                        i += len - 1;
			                        break;
			                    }
			                    else
			                    {
			                        if (matchers[n] == null)
			                            matchers[n] = new List<long[]>();

			                        // The pattern runs off the block end, so chars - i of its
			                        // bytes are already matched.
			                        matchers[n].Add(new long[] { chars-i, file.Position - chars + i});
			                    }
					    	}
						}
					}
			    }

				Console.Write("\rSearching: {0}%  ", 100 * (cnt += chars) / length);

			}
		    while (file.Position != length);

		    Console.WriteLine();

			buffer = null;

	    	//Check occurrences
			int count = 0;
			int maxLength = 0;
			for (int c = 0; c < matcherCount; c++)
			{
				if (pos[c] != null)
				{
					if (pos[c].Count > maxLength)
						maxLength = pos[c].Count;

					count += pos[c].Count;
				}
			}

			// Patching goes ahead only with two matches in total and no pattern matched more than
			// once.
			if (count != 2 || maxLength != 1)
				return false;

			// Do work
			Console.Write("Replacing: 0%");

			int replCount = 0;
			for (int i = 0; i < matcherCount; i++)
			{
				//Check pattern matches
				if (pos[i] != null)
				{
					byte[] replacement = pairs[i*2 + 1];

					foreach(long position in pos[i])
					{
						file.Position = position;
						// The write is clipped to the length the file had when scanning began.
						file.Write(replacement, 0, (int)Math.Min(replacement.Length, length - position));
						
						Console.Write("\rReplacing: {0}%  ", 100 * (++replCount) / count);
					}
				}
			}
			
			Console.WriteLine();
			file.Close();
		}

		return true;
	}

	static void Main()
	{
		showInfo();

		string[] arrayNames = new string[]	{ "fontmap_s", "fontmap_r", "texture_s", "texture_r", 
											  "fontmap_old_s", "fontmap_old_r", "texture_old_s", "texture_old_r" };

		byte[][] buffer = new byte[arrayNames.Length][];
		Assembly assem = Assembly.GetExecutingAssembly();

		for (int i = 0; i < arrayNames.Length; i++)
		{
			using (Stream stream = assem.GetManifestResourceStream(arrayNames[i]))
			{
				buffer[i] = (new BinaryReader(stream)).ReadBytes((int)stream.Length);
			}
		}

		string fileName = "sharedassets3.assets";

		// First looks in the working directory, then in the data subfolder.
		if (!File.Exists(fileName))
		{
			fileName = Path.Combine("DungeonoftheEndless_Data", "sharedassets3.assets");
			
			if (!File.Exists(fileName))
			{
				Console.WriteLine("Cannot allocate sharedassets3.assets file.\r\nPut patch file into Dungeon of the Endless data dirrectory.");
				Console.ReadKey(true);
				return;
			}
		}
		
		if (replacer(buffer, fileName))
		{
			Console.WriteLine("Font files were successfully patched!");
			Console.ReadKey(true);
			return;
		}
		else
		{
			Console.WriteLine("Nothing to patch.\r\nTry to unpatch? (yes/no)");
		}

		string key;
		do
		{
			key = Console.ReadKey(true).Key.ToString();
			if (key == "Y")
			{
				// Reversing swaps each pair's order, so the replacements are searched for and the
				// original patterns are written back.
				Array.Reverse(buffer);
				if (replacer(buffer, fileName))
				{
					Console.WriteLine("Font files were successfully unpatched!");
				}
				else
				{
					Console.WriteLine("Nothing to unpatch either. Sorry. :(");
				}
				Console.ReadKey(true);
				return;
			}
		} while (key != "N");
	}
}
