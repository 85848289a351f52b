/*
 * Runs LogDecoder.exe as a separate process in a fresh temporary folder and checks its console
 * output and output file. One test uses input larger than two 65536-byte buffers, and the other
 * passes bad arguments.
 */
using System.IO;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class LogDecoderTests
	{
		[Fact]
		public void DecodesAFileLargerThanOneBuffer()
		{
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			// 2 × 65536 + 17 = 131089 bytes: two full buffers and a last read of 17.
			var data = new byte[65536 * 2 + 17];
			for (int i = 0; i < data.Length; i++)
				data[i] = (byte)(i * 7);
			File.WriteAllBytes(Path.Combine(dir, "in.log"), data);

			// The tool runs in dir, so the relative file names resolve there, and the message
			// shows the full output path.
			string output = Programs.Run("LogDecoder.exe", "in.log out.log", dir);

			Assert.Contains("Decoding completed. Log stored at " + Path.Combine(dir, "out.log"), output);
			// The key in the source is all zeros, so decoding leaves every byte as it is.
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "out.log")));
		}

		[Fact]
		public void RefusesBadArguments()
		{
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			File.WriteAllText(Path.Combine(dir, "in.log"), "x");

			Assert.Contains("Incorrect arguments count.", Programs.Run("LogDecoder.exe", "in.log", dir));
			// An absolute path to the same file still counts as the same as the source.
			Assert.Contains("Destination file could not be the same as source", Programs.Run("LogDecoder.exe", "in.log " + Path.Combine(dir, "in.log"), dir));
			Assert.Contains("Cannot found source file: " + Path.Combine(dir, "missing.log"), Programs.Run("LogDecoder.exe", "missing.log out.log", dir));
			// None of the refused runs creates out.log.
			Assert.False(File.Exists(Path.Combine(dir, "out.log")));
		}
	}
}
