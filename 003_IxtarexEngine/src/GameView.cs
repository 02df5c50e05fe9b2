namespace Ixtarex.Engine
{
	using System;
	using Ixtarex.Templates;
	public partial class GameView : IDisposable, INativeReference
	{
		private bool autoDestroy = true;
		/// <summary>
		/// Takes ownership of a native handle. With autoDestroy false the native object is owned
		/// elsewhere, so the finalizer is suppressed and CloseHandle never destroys it.
		/// </summary>
		protected void InitSelf(global::System.IntPtr _self, bool autoDestroy = true)
		{
			this.self = _self;
			this.autoDestroy = autoDestroy;
			// call GC.SuppressFinalize to correctly implement the disposable pattern.
			if (!autoDestroy)
				GC.SuppressFinalize(this);
		}
		private void CloseHandle()
		{
			// Destroys only handles this instance owns; zeroing self afterwards makes a second
			// call a no-op and makes the guarded members throw ObjectDisposedException.
			if (self != IntPtr.Zero && autoDestroy)
			{
				GameView_Destruct(self);
				self = IntPtr.Zero;
			}
		}
		void IDisposable.Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}
		protected event Action Disposing;
		/// <summary>
		/// Disposing subscribers run only on an explicit Dispose, not from a finalizer. The native
		/// handle is closed either way, and the disposed flag makes repeated calls harmless.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if( !disposed )
			{
				if( disposing )
				{
					var handler = Disposing;
					if( handler != null )
						handler();
				}
				CloseHandle();
				disposed = true;
			}
		}
		/// <summary>
		/// The finalizer only warns and never calls Dispose(false), so a GameView that is not
		/// disposed keeps its native object alive.
		/// </summary>
		~GameView()
		{
			Console.WriteLine( "WARNING: Object of type GameView was not disposed" );
		}
	}

	public partial class GameView
	{
		#region ExtensionMethods
		/// <summary>
		/// Line trace that hits ANY collider if any
		/// </summary>
		/// <param name="layerMask">Which layers cn be hit</param>
		/// <returns>Point in world space. Null if no intersection</returns>
		public CollisionResult CollideSceneWithScreenPos( Vector2 screenPos, CollisionMask layerMask = CollisionMask.DefaultQuery )
		{
			// With no camera attached, ScreenToWorld yields a default Line3, and the trace runs
			// along that line.
			var worldLine = ScreenToWorld( screenPos );
			return GameApplication.Instance.World.CollideClosestWithLine( worldLine, layerMask );
		}
		/// <summary>
		/// Line trace that hits ANY collider if any
		/// </summary>
		/// <param name="layerMask">Which layers cn be hit</param>
		/// <returns>List of Points in world space sorted by distance to start of the line. If there are no intersections, returns and empty list.</returns>
		public System.Collections.Generic.IEnumerable<CollisionResult> CollideAllSceneWithScreenPos( Vector2 screenPos, CollisionMask layerMask = CollisionMask.DefaultQuery )
		{
			var worldLine = ScreenToWorld( screenPos );
			return GameApplication.Instance.World.CollideAllWithLine( worldLine, layerMask );
		}
		#endregion
	}
}
