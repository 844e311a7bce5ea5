/*
 * Tests BinaryPatcher.replacer by writing ASCII text to a temporary file, running the patcher on
 * it with byte arrays read from the patcher assembly's embedded resources, then checking the
 * returned flag and the file's resulting bytes. The resources helper supplies the arrays, run owns
 * the temporary file, and assertPatched combines both for the success cases.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

public class BinaryPatcherTests
{
	// The resources in the order that Main loads them.
	static byte[][] resources()
	{
		string[] arrayNames = { "fontmap_s", "fontmap_r", "texture_s", "texture_r",
								"fontmap_old_s", "fontmap_old_r", "texture_old_s", "texture_old_r" };
		byte[][] buffer = new byte[arrayNames.Length][];
		Assembly assem = typeof(BinaryPatcher).Assembly;

		for (int i = 0; i < arrayNames.Length; i++)
		{
			using (Stream stream = assem.GetManifestResourceStream(arrayNames[i]))
			{
				// The whole stream length is read at once, so each entry holds one complete
				// resource.
				buffer[i] = new BinaryReader(stream).ReadBytes((int)stream.Length);
			}
		}

		return buffer;
	}

	static byte[] run(byte[][] pairs, string content, out bool result)
	{
		string fileName = Path.GetTempFileName();
		try
		{
			File.WriteAllBytes(fileName, Encoding.ASCII.GetBytes(content));
			result = BinaryPatcher.replacer(pairs, fileName);
			// The file is read back before the finally block deletes it.
			return File.ReadAllBytes(fileName);
		}
		finally
		{
			File.Delete(fileName);
		}
	}

	static void assertPatched(byte[][] pairs, string content, string expected)
	{
		byte[] output = run(pairs, content, out bool result);
		Assert.True(result);
		Assert.Equal(expected, Encoding.ASCII.GetString(output));
	}

	[Fact]
	public void PatchReplacesFontmapAndTexture()
	{
		assertPatched(resources(), "head fontmap_s mid texture_s tail", "head fontmap_r mid texture_r tail");
	}

	[Fact]
	public void PatchReplacesOlderGameVersion()
	{
		assertPatched(resources(), "head texture_old_s mid fontmap_old_s tail", "head texture_old_r mid fontmap_old_r tail");
	}

	[Fact]
	public void UnpatchWritesOriginalsBack()
	{
		byte[][] pairs = resources();
		// Reversing swaps each adjacent pair (entries 0,1 end up at 7,6), so every _r entry comes
		// before its _s entry.
		Array.Reverse(pairs);
		assertPatched(pairs, "head fontmap_r mid texture_r tail", "head fontmap_s mid texture_s tail");
	}

	[Fact]
	public void PatternAcrossBufferBoundaryIsReplaced()
	{
		// fontmap_s starts 4 bytes before the end of the first 65535-byte buffer.
		string filler = new string('.', 65535 - 4);
		// The filler is 65531 characters, so the 9 characters of fontmap_s span offsets 65531 to
		// 65539 and split 4 and 5 across the boundary.
		assertPatched(resources(), filler + "fontmap_s texture_s", filler + "fontmap_r texture_r");
	}

	[Theory]
	[InlineData("head fontmap_s mid fontmap_s tail")]
	[InlineData("head fontmap_s tail")]
	public void WrongNumberOfHitsLeavesFileUnchanged(string content)
	{
		// A repeated fontmap_s and a missing texture_s both fail, and the file must keep its exact
		// input bytes.
		byte[] output = run(resources(), content, out bool result);
		Assert.False(result);
		Assert.Equal(content, Encoding.ASCII.GetString(output));
	}
}
