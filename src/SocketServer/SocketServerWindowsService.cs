/*
 * Hosts a FlashServer.SocketServer either as a Windows service or, when the first argument is
 * "/console", as a console process. In service mode, the constructor creates a thread that runs
 * OnSpawnerStart. OnStart launches that thread, which calls StartListening on the shared static
 * server. OnStop calls StopListening on that same instance. Console mode builds its own separate
 * server on a new thread and keeps Main waiting until a line is read from standard input.
 */
using System.Threading;
using System.ServiceProcess;
using System.ComponentModel;
using System;

using GoldPocket.Util.Tracing;


using FlashServer;

namespace Jalvemex.Flash.SocketServer
{
	/// <summary>
	/// Windows service that hosts the socket server.
	/// </summary>
	public class SocketServerWindowsService : ServiceBase
	{
		/// <summary>
		/// Static, so the worker thread in OnSpawnerStart and the OnStop handler act on the same
		/// instance; console mode never touches it.
		/// </summary>
		private static FlashServer.SocketServer m_newServer = new FlashServer.SocketServer();
        /// <summary>
        /// Created once in the constructor and started in OnStart.
        /// </summary>
        private System.Threading.Thread m_spawnerStartThread = null;

        
        private System.ComponentModel.Container components = null;


        //-------------------------------------------------------
		public SocketServerWindowsService() 
		{
			InitializeComponent();
            
            TraceWrapper.TraceInfo("Before creating m_spawnerStartThread");
			m_spawnerStartThread = new System.Threading.Thread(new System.Threading.ThreadStart (OnSpawnerStart));
            TraceWrapper.TraceInfo("After creating m_spawnerStartThread");
		}

		/// <summary>
		/// The main entry point for the process
		/// </summary>
		private static void Main(string[] args) 
		{
			// Only an exact, case-sensitive "/console" as the first argument selects console mode;
			// any other arguments lead to service mode.
			if (args.Length > 0 && args[0] == "/console")
			{
				StartAsConsoleApp();
				return;
			}
            TraceWrapper.TraceInfo("Before creating service to run");
            System.ServiceProcess.ServiceBase[] ServicesToRun;
 
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new SocketServerWindowsService() };
            TraceWrapper.TraceInfo("After creating service to run");

            TraceWrapper.TraceInfo("Before run service");
			// ServiceBase.Run blocks until the service stops, so the trace after it is written
			// only at shutdown.
			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
            TraceWrapper.TraceInfo("After run service");
		}


		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.AutoLog = true;
			this.ServiceName = "Jalvemex.Flash.SocketServer";
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        //--------------------------------------------------------------------------------


		//-----------------------------------------------------
		protected override void OnStart(string[] args)
		{
            try
            {
                TraceWrapper.TraceInfo("Before start m_spawnerStartThread");
			    // Exceptions from starting the thread are traced rather than rethrown, so OnStart
			    // still returns normally.
			    m_spawnerStartThread.Start();	
                TraceWrapper.TraceInfo("After start m_spawnerStartThread");                   		
            }
            catch(Exception e)
            {
                TraceWrapper.TraceInfo(e.ToString());
            }
		}
 
 
		protected override void OnStop()
		{
            try
            {
                m_newServer.StopListening();
            }
            catch (Exception e)
            {
                TraceWrapper.TraceInfo(e.ToString());
            }
		}
 
        //------------------------------------------------------
		public void OnSpawnerStart ()
		{               
            TraceWrapper.TraceInfo("Before start listening");
			// A return of -1 is treated as failure and stops the service from this worker thread;
			// any other value just continues to the trace.
			if (m_newServer.StartListening() == -1 )
				this.Stop();       
            TraceWrapper.TraceInfo("After start listening");
		}

        
        //-----------------------------------------------------
		protected static void StartAsConsoleApp ()
		{
            try
            {                               
                Thread spawnerStartThread = new System.Threading.Thread (new System.Threading.ThreadStart (OnSpawnerStartConsoleApp));
                spawnerStartThread.Start();

                System.Console.WriteLine("Ready");

                // Waits for a line on standard input; once one is read, Main returns.
                System.Console.ReadLine();
            }
            catch (Exception e)
            {
                System.Console.WriteLine (e.ToString ());
            }
        }


        //------------------------------------------------------
		public static void OnSpawnerStartConsoleApp ()
		{
            // A new server local to this thread and separate from m_newServer; StartListening's
            // return value is ignored here.
            FlashServer.SocketServer newServer = new FlashServer.SocketServer();
            newServer.StartListening();
		}
	}
}
