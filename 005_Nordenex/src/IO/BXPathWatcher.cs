using System;
using System.Web.Caching;

namespace Nordenex.IO
{
	/// <summary>
	/// <p>Hides the <see cref="CacheDependency"/> class to elinimate direct calls to it.</p>
	/// 
	/// <p>In principle, is wrapper over <see cref="CacheDependency"/> class.</p> 
	/// </summary>
	public class BXPathWatcher : IDisposable
	{
		/// <summary>
		/// Set to null after disposal; HasChanged treats that state as changed.
		/// </summary>
		private CacheDependency dep;
		private string path;

		/// <summary>
		/// Construcor for <see cref="BXPathWatcher"/> class.
		/// </summary>
		/// <param name="path">Path to contained file</param>
		public BXPathWatcher(string path)
		{
			this.path = path;
			// The dependency starts monitoring when it is constructed, so only changes made after
			// this point are reported.
			dep = new CacheDependency(path);
		}

		/// <summary>
		/// Returns the path to a passed directory.
		/// </summary>
		public string Path
		{
			get
			{
				return path;
			}
		}

		/// <summary>
		/// Flag that value of a desired file was changed.
		/// </summary>
		public bool HasChanged
		{
			get
			{
				// A disposed watcher reports true, so callers re-read the file instead of trusting
				// stale data. Once a change is seen it stays true until Reload.
				return dep == null || dep.HasChanged;
			}
		}

		/// <summary>
		/// Implementation of IDisposable interface. Dispose the <see cref="BXPathWatcher"/> instance and all
		/// objects that it handles.
		/// </summary>
		public void Dispose()
		{
			// Dispose cache dependency
			DisposeDependency();

			// Dont call destructor
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Safe to call more than once, because the field is cleared after the first dispose.
		/// </summary>
		private void DisposeDependency()
		{
			if (dep != null)
			{
				dep.Dispose();
				dep = null;
			}
		}

		/// <summary>
		/// Reloads the <see cref="BXPathWatcher"/> instance.
		/// </summary>
		public void Reload()
		{
			DisposeDependency();
			// The old dependency is disposed first so its file monitor is released. A new one then
			// resets HasChanged to false for the same path.
			dep = new CacheDependency(path);
		}
	}
}
