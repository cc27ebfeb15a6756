using System.IO;

using Garvevex.SCP;
using Garvevex.DeviceActions;

namespace Garvevex.Satlink
{
	public class SetupSend : FileSend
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

		/// <summary>
		/// If the device reports being in service mode it is switched to monitor mode before the
		/// upload, then restarted after the upload.
		/// </summary>
		protected override void SendFile()
		{
			// send our request for Service Mode
			Packet send;
			Packet receive;

			send = new Packet(EOpcodes.ServiceModeSet);
			receive = new Packet();		


			if (port.Send(send, receive))
			{
				// are we now in Service Mode?
				bool receivedServiceMode = receive.GetBool(0);

				// receivedServiceMode is used again below to decide whether a restart is needed
				// once the setup has been written.
				if (receivedServiceMode)
				{
					send = new Packet(EOpcodes.MonitorModeSet);
					receive = new Packet();

					if (!port.Send(send, receive))
					{
						// communication failure
						status = "Failed communicating with Satlink.";
						error = true;
					}

				}

				if (error == false)
				{				

					// open our resource
					FileStream file = new FileStream(localFile, FileMode.Open, FileAccess.Read);
					BinaryReader binaryReader = new BinaryReader(file);		

					// where it can be put into an array
					byte[] unitSetupArray = new byte[file.Length];

					// Reads the whole local file in one call, so the setup must fit in one packet.
					binaryReader.Read(unitSetupArray, 0, (int)file.Length);

					// and send it to the Satlink
					send = new Packet(EOpcodes.SatlinkSetupPut);
					receive = new Packet();

					send.AddData(unitSetupArray);

					if (port.Send(send, receive))
					{
						// did a service mode get sent to us? if so we exited service mode
						if (receivedServiceMode)
						{
							// if we sent a service mode and left it
							// we should "restart"
							send = new Packet(EOpcodes.Restart);
							receive = new Packet();

							if (port.Send(send, receive))
							{
								// we got confirmation of restart


								if (receive.GetData().Length > 0)
								{
									status = "Failed restarting: " + receive.GetString(0);
									error = true;
								}
							}
							else
							{
								status = "Failed communicating with Satlink.";
								error = true;
							}
						}

					}
					else
					{
						status = "Failed communicating with Satlink.";
						error = true;
					}

					// clean up
					binaryReader.Close();
					file.Close();				
				}
			}
			else
			{
				// communication failure
				status = "Failed communicating with Satlink.";
				error = true;
			}
		}

		public SetupSend(SCPPort port)
		{
			this.port = port;
		}
	}
}
