/*
 * Copies a source file to a destination file in 64 KB chunks, running each chunk through an
 * in-place XOR step before writing. It first checks the argument count, that the two paths differ
 * and that the source exists. Any exception is caught and printed.
 */
using System;
using System.IO;

namespace LogDecoder
{
	static class Program
	{
		private static void Main(string[] args)
		{
			try
			{

				if (args.Length != 2)
				{
					Console.WriteLine("Incorrect arguments count.");
					PrintUsage();
					return;
				}

				var sourceFileName = args[0];
				var destFileName = args[1];
				var sourceFile = new FileInfo(sourceFileName);
				var destFile = new FileInfo(destFileName);

				// Comparing full paths catches one file given in both relative and absolute form.
				if (sourceFile.FullName == destFile.FullName)
				{
					Console.WriteLine("Destination file could not be the same as source: " + sourceFile.FullName);
					return;
				}

				if (!sourceFile.Exists)
				{
					Console.WriteLine("Cannot found source file: " + sourceFile.FullName);
					return;
				}

				Console.WriteLine("Decoding. Please wait...");


				using (var sourceStream = sourceFile.OpenRead())
				{
					// Create overwrites a destination file that already exists.
					using (var destStream = destFile.Create())
					{
						var buffer = new byte[65536];
						int count;

						do
						{
							// A read of zero bytes ends the loop and writes nothing; a shorter read
							// does not end it, since a stream may return less before its end.
							count = sourceStream.Read(buffer, 0, buffer.Length);
							// Only the first count bytes are decoded and written, so leftovers
							// from an earlier, longer read are ignored.
							DecodeBuffer(buffer, count);
							destStream.Write(buffer, 0, count);
						} while (count > 0);
					}
				}

				Console.WriteLine("Decoding completed. Log stored at " + destFile.FullName);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Exception occured during decoding: ");
				Console.WriteLine(ex);
			}
		}

		/// <summary>
		/// Each byte is XORed with every key byte in turn, which equals one XOR with all the key
		/// bytes combined, so running it twice restores the input.
		/// </summary>
		private static void DecodeBuffer(byte[] buffer, int count)
		{
			var decodingKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
			for (int i = 0; i < count; i++)
			{
				for (int j = 0; j < decodingKey.Length; j++)
				{
					buffer[i] = (byte)(buffer[i] ^ decodingKey[j]);
				}
			}
		}

		private static void PrintUsage()
		{
			Console.WriteLine("Please use the following syntax:");
			Console.WriteLine("\tLogDecoder <encodedLogFileName> <outputFileName>");
		}
	}
}
