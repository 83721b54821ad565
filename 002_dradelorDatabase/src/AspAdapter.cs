namespace dradelor.Database
{
	using System;
	using System.Web;

	/// <summary>
	/// This module should be used in the web applications with one or more forms using Database providers.
	/// </summary>
	public class AspAdapter : IHttpModule
	{
		private bool isSubscribed = false;

		private HttpApplication application;
		private DbManager manager;

		#region IHttpModule Members

		/// <summary>
		/// This method is called by ASP Runtime which is wrapping this module.
		/// This is the main entry point (Init).
		/// </summary>
		/// <param name="context">The application the module is attached to.</param>
		public void Init(HttpApplication context)
		{
			//save the reference to the HttpApplication
			application = context;
			//init db manager
			manager = DbManager.Get();

			// Only caching mode needs per-request work; in the other mode no handler is attached,
			// so Dispose checks the flag before unsubscribing.
			if (DbManager.Mode == DbManagerMode.CacheConnections)
			{
				// The thread's instance may belong to another application instance, which serves
				// its requests at the same time: each application instance gets a manager of its own.
				manager = CachingDbManager.Create();
				//subscribe for events
				application.BeginRequest +=new EventHandler(OnBeginRequest);
                isSubscribed = true;
            }
		}

		/// <summary>
		/// Runs on the worker thread serving the request, so Init rebinds the shared manager to
		/// that thread.
		/// </summary>
		protected void OnBeginRequest(object sender, EventArgs e)
		{
			manager.Init();
		}

		/// <summary>
		/// This method is called by ASP Runtime which is wrapping this module
		/// when ASP Runtime disposes the module.
		/// </summary>
		public void Dispose()
		{
			// Unsubscribe only what Init attached.
			if (isSubscribed)
			{
				application.BeginRequest -=new EventHandler(OnBeginRequest);
			}
		}

		#endregion
	}
}
