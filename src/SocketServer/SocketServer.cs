/*
 * Runs a TCP relay on port 9999 for Flash XMLSocket clients. StartListening binds the listener and
 * then blocks, starting one thread per accepted client, until StopListening stops it. Each client
 * thread splits the incoming bytes into null-terminated messages and passes each one to OnMessage.
 * A policy request is answered only to its sender, and any other message is written back to every
 * connected client, the sender included. The client list is shared by all these threads and is
 * only touched under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using GoldPocket.Util.Tracing;

namespace FlashServer
{
	/// <summary>
	/// Serves Flash XMLSocket clients: answers policy file requests and relays every other message to all clients.
	/// </summary>
	public class SocketServer
	{
		private const int Port = 9999;
		/// <summary>
		/// The policy text embeds Port and ends with the null byte that marks the end of an
		/// XMLSocket message.
		/// </summary>
		private static readonly byte[] m_policy = Encoding.UTF8.GetBytes("<cross-domain-policy><allow-access-from domain=\"*\" to-ports=\"" + Port + "\" /></cross-domain-policy>\0");
		private TcpListener m_listener = null;
		private List<TcpClient> m_clients = new List<TcpClient>();

		//-------------------------------------------------------
		public int StartListening()
		{
			try
			{
				m_listener = new TcpListener(IPAddress.Any, Port);
				m_listener.Start();
			}
			catch (SocketException e)
			{
				// A failed bind, for example when the port is taken, is traced and reported to the
				// caller as -1.
				TraceWrapper.TraceInfo(e.ToString());
				return -1;
			}
			try
			{
				while (true)
				{
					TcpClient client = m_listener.AcceptTcpClient();
					lock (m_clients)
						m_clients.Add(client);
					// Each client gets its own thread, so a client that is slow to send never
					// holds up the accept loop.
					new Thread(() => Serve(client)).Start();
				}
			}
			catch (SocketException)
			{
				// Stopping the listener makes the blocked AcceptTcpClient throw, which ends the
				// loop with 0.
				return 0;
			}
		}

		//-------------------------------------------------------
		public void StopListening()
		{
			m_listener.Stop();
			lock (m_clients)
			{
				foreach (TcpClient client in m_clients)
					client.Close();
				m_clients.Clear();
			}
		}

		//-------------------------------------------------------
		private void Serve(TcpClient client)
		{
			List<byte> message = new List<byte>();
			byte[] buffer = new byte[4096];
			int read;
			try
			{
				// Read returns 0 once the peer closes the connection. A read can hold several
				// messages or part of one: "a\0b" passes [a,0] on and keeps "b" for the next read.
				while ((read = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
					for (int i = 0; i < read; i++)
					{
						message.Add(buffer[i]);
						if (buffer[i] == 0)
						{
							OnMessage(client, message.ToArray());
							message.Clear();
						}
					}
			}
			catch (Exception)
			{
			}
			lock (m_clients)
				m_clients.Remove(client);
			client.Close();
		}

		//-------------------------------------------------------
		private void OnMessage(TcpClient sender, byte[] message)
		{
			// Length - 1 drops the terminator before the text is compared.
			bool policyRequest = Encoding.UTF8.GetString(message, 0, message.Length - 1) == "<policy-file-request/>";
			byte[] reply = policyRequest ? m_policy : message;
			TcpClient[] clients;
			lock (m_clients)
				clients = policyRequest ? new TcpClient[] { sender } : m_clients.ToArray();
			foreach (TcpClient client in clients)
				lock (client)
				{
					try
					{
						client.GetStream().Write(reply, 0, reply.Length);
					}
					catch (Exception)
					{
					}
				}
		}
	}
}
