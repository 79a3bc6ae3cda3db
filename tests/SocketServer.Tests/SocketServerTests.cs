/*
 * Starts the server through a service subclass or a separate console process, then talks to it
 * over real sockets on port 9999. Connect retries while the server is still starting, and Receive
 * reads exactly one null-terminated message. One test checks policy replies and relaying, one
 * checks the -1 result when the port is taken, and one checks the /console switch.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Jalvemex.Flash.SocketServer;
using Xunit;

public class SocketServerTests
{
	private class Service : SocketServerWindowsService
	{
		/// <summary>
		/// OnStart and OnStop are only reachable from a subclass, so these methods expose them to
		/// the tests.
		/// </summary>
		public void StartService() { OnStart(null); }
		public void StopService() { OnStop(); }
	}

	//-------------------------------------------------------
	private static TcpClient Connect()
	{
		for (int i = 0; ; i++)
		{
			try
			{
				// The loop retries about 50 times, 100 ms apart, before the SocketException
				// escapes. The 5 s receive timeout keeps a missing reply from hanging the test.
				return new TcpClient("127.0.0.1", 9999) { ReceiveTimeout = 5000 };
			}
			catch (SocketException) when (i < 50)
			{
				Thread.Sleep(100);
			}
		}
	}

	private static void Send(TcpClient client, string messages)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(messages);
		client.GetStream().Write(bytes, 0, bytes.Length);
	}

	private static string Receive(TcpClient client)
	{
		byte[] bytes = new byte[4096];
		int length = 0;
		while (length == 0 || bytes[length - 1] != 0)
			length += client.GetStream().Read(bytes, length, 1);
		return Encoding.UTF8.GetString(bytes, 0, length - 1);
	}

	//-------------------------------------------------------
	[Fact]
	public void ServiceRelaysMessagesAndAnswersPolicyRequests()
	{
		Service service = new Service();
		service.StartService();
		using (TcpClient first = Connect())
		using (TcpClient second = Connect())
		{
			// Both messages go out in one write, so this also checks that the server splits them.
			// The policy reply goes only to second, while "héllo" reaches both clients.
			Send(second, "<policy-file-request/>\0héllo\0");
			Assert.Equal("<cross-domain-policy><allow-access-from domain=\"*\" to-ports=\"9999\" /></cross-domain-policy>", Receive(second));
			Assert.Equal("héllo", Receive(second));
			Assert.Equal("héllo", Receive(first));
			// second never reads these relays, so writes back to it back up. third must still get
			// its policy reply, because policy replies go only to the sender.
			new Thread(() => { try { while (true) Send(second, new string('x', 100000) + "\0"); } catch (Exception) { } }).Start();
			Thread.Sleep(2000);
			using (TcpClient third = Connect())
			{
				Send(third, "<policy-file-request/>\0");
				Assert.StartsWith("<cross-domain-policy>", Receive(third));
			}
		}
		service.StopService();
		// After the service stops, nothing is listening on the port, so the connect is refused.
		Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9999));
	}

	[Fact]
	public void StartListeningFailsWhilePortIsTaken()
	{
		TcpListener holder = new TcpListener(IPAddress.Any, 9999);
		holder.Start();
		try
		{
			Assert.Equal(-1, new FlashServer.SocketServer().StartListening());
		}
		finally
		{
			holder.Stop();
		}
	}

	[Fact]
	public void ConsoleSwitchStartsServer()
	{
		ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(SocketServerWindowsService).Assembly.Location + "\" /console") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
		using (Process program = Process.Start(start))
		{
			try
			{
				// The test waits for the "Ready" line on standard output before it connects to the
				// server.
				Assert.Equal("Ready", program.StandardOutput.ReadLine());
				using (TcpClient client = Connect())
				{
					Send(client, "<policy-file-request/>\0");
					Assert.StartsWith("<cross-domain-policy>", Receive(client));
				}
			}
			finally
			{
				program.Kill();
			}
		}
	}
}
