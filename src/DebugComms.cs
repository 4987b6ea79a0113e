/*
 * Receives debug text over TCP on port 12345 on every interface. Init must run before
 * GetPendingMessage, which does not wait for a connection: it returns null when none is queued,
 * and otherwise accepts one, reads until the sender closes, and returns that text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace PSSCommon
{
	public class DebugComms
	{
		static TcpListener Listener;
		
		public static void Init()
		{
			if( Listener == null )
			{
				Listener = new TcpListener( IPAddress.Any, 12345 );
				Listener.Start();
			}
		}

		public static string GetPendingMessage()
		{
			string retString = null;
			if( Listener.Pending() )
			{
				using( TcpClient tcpClient = Listener.AcceptTcpClient() )
				{
					Console.WriteLine("Accepted connection from " + tcpClient.Client.RemoteEndPoint);
					
					using( StreamReader streamReader = new StreamReader( tcpClient.GetStream() ) )
					{
						retString = streamReader.ReadToEnd();
						Console.WriteLine("Got message: " + retString);
					}
				}
			}
			return retString;
		}
	}
}
