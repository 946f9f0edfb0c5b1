/*
 * Feeds a file's bytes to ReadBytesAsync callers in small delayed chunks and ends by throwing
 * EndOfStreamException rather than returning zero.
 */
namespace ObnoTec.Communication
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Replays a recorded device byte stream as a connection, at about the serial rate of 9600 baud.</summary>
	public class FileReader : BaseReader
	{
		private readonly FileStream stream;
		private readonly CancellationToken token;

		public FileReader(string file, CancellationToken token = default)
		{
			stream = File.OpenRead(file);
			this.token = token;
		}

		public override async Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
		{
			// At most 96 bytes per 100 ms wait gives roughly 960 bytes a second.
			count = Math.Min(count, 96);
			// Cancelling the token throws from this delay or from the read below.
			await Task.Delay(100, token).ConfigureAwait(false);
			int read = await stream.ReadAsync(buffer, offset, count, token).ConfigureAwait(false);
			if (read == 0)
			{
				throw new EndOfStreamException();
			}
			return read;
		}

		protected override void Dispose(bool disposing)
		{
			stream.Dispose();
		}
	}
}
