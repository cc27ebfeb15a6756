using System.IO;
using Garvevex.SCP;
using Garvevex.DeviceActions;

namespace Garvevex.Satlink
{
	/// <summary>
	/// Fetches the setup file in a single request and reply, which is why both packet counters
	/// report 1.
	/// </summary>
	public class SetupGet : FileGet
	{
		protected SCPPort port;

		public override int CurrentPacket
		{
			get
			{
				// always 1
				return 1;
			}
		}

		public override int TotalPackets
		{
			get
			{
				// always 1
				return 1;
			}
		}

		protected override void GetFile()
		{
			// send our request for setup file
			Packet send = new Packet(EOpcodes.SatlinkSetupGet);
			Packet receivePacket = new Packet();

			if (port.Send(send, receivePacket))
			{
				byte[] receivedData = receivePacket.GetData();
			
				// get back the data
				// and save it
				// we got our data!
				status = "Saving " + receivedData.Length.ToString() + " bytes";

				// check cancel:
				if (cancel)
					return;
	
				// FileMode.Create replaces any existing local file; a cancel seen just above
				// leaves the old file untouched.
				FileStream file = new FileStream(localFile, FileMode.Create);

				BinaryWriter binaryWriter = new BinaryWriter(file);

				// write it all out
				binaryWriter.Write(receivedData);

				// cleanup
				binaryWriter.Close();
				file.Close();
			}
			else
			{
				// communication failure
				status = "Failed communicating with Satlink.";
				error = true;
			}
		}

		public SetupGet(SCPPort port)
		{
			InitStateVars();

			this.port = port;
		}
	}
}
