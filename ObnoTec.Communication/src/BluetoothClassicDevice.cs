/*
 * Opens an RFCOMM serial-port link to a Bluetooth classic device by its address and wraps it in a
 * reader, which is returned as the connection. When the reader's PIN handshake does not succeed at
 * once, ConnectAsync polls for acceptance every 100 ms until the PIN is accepted, Aborted is set
 * or 30 seconds pass. It reports progress through ConnectionStatus and the PIN flags inherited
 * from BaseDevice.
 */
namespace ObnoTec.Communication
{
	using InTheHand.Net;
	using InTheHand.Net.Bluetooth;
	using InTheHand.Net.Sockets;
	using ObnoTec.Communication.Exceptions;
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>A Bluetooth classic device reached over the serial-port (RFCOMM) service; it may ask for a PIN.</summary>
	public class BluetoothClassicDevice : BaseBluetoothDevice
	{
		private static readonly TimeSpan pinTimeout = TimeSpan.FromSeconds(30);

		private readonly ulong address;
		private readonly CancellationToken token;
		private string _deviceTypeId;

		public BluetoothClassicDevice(string name, ulong address, CancellationToken token)
		{
			this.address = address;
			this.token = token;
			SetName(name);
		}

		public override ulong Address => address;

		public string DeviceTypeId { get => _deviceTypeId; set => SetField(ref _deviceTypeId, value, nameof(DeviceTypeId)); }

		public override async Task<IConnection> ConnectAsync()
		{
			Aborted = false;
			ConnectionStatus = "Connecting";
			var client = new BluetoothClient();
			BluetoothClassicReader reader = null;
			try
			{
				// Connect blocks, so it runs on the thread pool; a token that is already cancelled
				// makes this await throw.
				await Task.Run(() => client.Connect(new BluetoothAddress(address), BluetoothService.SerialPort), token).ConfigureAwait(false);
				reader = new BluetoothClassicReader(client, token);
				if (!await reader.InitializeWithPinAsync(Pin).ConfigureAwait(false))
				{
					// The device asked for the PIN: wait until it accepts it.
					IsPinRequired = true;
					ConnectionStatus = "Waiting for PIN";
					var start = DateTime.Now;
					while (!await reader.IsPinAcceptedAsync().ConfigureAwait(false))
					{
						// Example: if the PIN is still refused 30.1 s after start, the 30 s limit
						// is exceeded and the attempt ends here; setting Aborted ends it on the
						// next 100 ms poll.
						if (Aborted || DateTime.Now - start > pinTimeout)
						{
							IsPinInvalid = true;
							throw new BluetoothAbortedException("PIN not accepted");
						}
						await Task.Delay(100, token).ConfigureAwait(false);
					}
					IsPinInvalid = false;
				}
				ConnectionStatus = "Connected";
				return reader;
			}
			catch
			{
				// Every failure, including the abort exception above and a cancelled delay, clears
				// the status and frees the reader if it was created, or else the bare client,
				// before the exception is rethrown.
				ConnectionStatus = "";
				if (reader != null) reader.Dispose(); else client.Dispose();
				throw;
			}
		}
	}
}
